/*
 * Shows the sticker pack as a modal picker, with one tab for each library group and a last Saved
 * tab that reads the store's kept stickers. Fill redraws the tiles for whichever tab is checked. A
 * left click records the key in Chosen and closes the dialog with a true result, and a right click
 * toggles the sticker in the store and redraws, so the frames and the Saved tab stay current.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DeskPals.App.Memories;

namespace DeskPals.App.Ui;

/// <summary>More stickers: the whole pack in tabs, plus the ones kept. Click one to put it on
/// the page; right-click keeps it in Saved stickers, or puts it back.</summary>
internal sealed class StickerPicker : PixelWindow
{
    private const string Ink = "#3B2A55";
    private readonly MemoryStore _store;
    private readonly WrapPanel _tiles = new();
    /// <summary>
    /// Starts as the first group's array, and the tab whose array is this same instance starts
    /// checked.
    /// </summary>
    private string[] _keys = StickerLibrary.Groups[0].Keys;

    /// <summary>The sticker picked, or null when the picker was closed without one.</summary>
    public string? Chosen { get; private set; }

    public StickerPicker(MemoryStore store)
    {
        _store = store;
        Title = "More stickers";
        Width = 760; Height = 620; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/DeskPals.ico"));

        DockPanel root = new() { Margin = new Thickness(28, 20, 28, 22) };
        StackPanel top = new();
        top.Children.Add(new TextBlock { Text = "MORE STICKERS", FontFamily = MemoriesWindow.Hand, FontWeight = FontWeights.Bold, FontSize = 34, Foreground = MemoriesWindow.Hex(Ink) });
        top.Children.Add(new TextBlock { Text = "Click one to put it on the page. Right-click to keep it in Saved stickers.", Style = (Style)FindResource("Soft"), Margin = new Thickness(0, 2, 0, 12) });
        // One tab a group, and one for the stickers kept, which changes as they are kept.
        WrapPanel tabs = new() { Margin = new Thickness(0, 0, 0, 10) };
        // The Saved tab carries a new empty array, and Fill reads an empty array as "show the
        // store's saved list".
        foreach (var (tab, keys) in StickerLibrary.Groups.Append(("Saved", Array.Empty<string>())))
        {
            // IsChecked compares array references, so only the first group's tab matches _keys at
            // start.
            RadioButton choice = new() { Content = tab.ToUpperInvariant(), GroupName = "tabs", Style = (Style)FindResource("PixelChoice"), FontSize = 13, IsChecked = keys == _keys, Margin = new Thickness(0, 0, 6, 6) };
            choice.Checked += (_, _) => { _keys = keys; Fill(); };
            tabs.Children.Add(choice);
        }
        top.Children.Add(tabs);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(new ScrollViewer { Content = _tiles, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
        Fill();
    }

    private void Fill()
    {
        _tiles.Children.Clear();
        // The Saved tab's array is empty: it lists the store's own, which right-clicks change.
        IEnumerable<string> keys = _keys.Length > 0 ? _keys : _store.SavedStickers;
        foreach (string key in keys)
        {
            // Kept tiles get a gold border and fill, and the rest get lilac on white.
            bool kept = _store.SavedStickers.Contains(key);
            StackPanel face = new() { Children = { StickerLibrary.Thumb(_store, key, 64) } };
            face.Children.Add(new TextBlock { Text = StickerLibrary.Label(key), FontSize = 12, Foreground = MemoriesWindow.Hex(Ink), HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) });
            Border tile = new()
            {
                Child = face, Width = 100, Padding = new Thickness(8), Margin = new Thickness(0, 0, 8, 8),
                BorderBrush = MemoriesWindow.Hex(kept ? "#E0A800" : "#D9CCFF"), BorderThickness = new Thickness(2),
                Background = MemoriesWindow.Hex(kept ? "#FFF3C4" : "#FFFFFF"), Cursor = Cursors.Hand,
                ToolTip = kept ? "Kept in Saved stickers. Right-click to put it back." : "Right-click to keep it in Saved stickers",
            };
            AutomationProperties.SetName(tile, StickerLibrary.Label(key));
            // Setting DialogResult closes the window, so the caller reads Chosen only after a true
            // result.
            tile.MouseLeftButtonUp += (_, _) => { Chosen = key; DialogResult = true; };
            // Marked handled before toggling, then Fill redraws every tile from the store.
            tile.MouseRightButtonUp += (_, e) => { e.Handled = true; _store.ToggleSaved(key); Fill(); };
            _tiles.Children.Add(tile);
        }
        // Only the Saved tab can end up with no tiles, so the hint speaks of it.
        if (_tiles.Children.Count == 0)
            _tiles.Children.Add(new TextBlock { Text = "None kept yet. Right-click a sticker in another tab to keep it here.", Style = (Style)FindResource("Soft") });
    }
}
