/*
 * Builds the journal window: a header, a row of folder tabs, and a zoomed, ruled page where the
 * open folder's moments are laid out as tilted instant photos under a sticker layer. Files come in
 * by drag-and-drop, the file and folder pickers, or the paste tile. A single media file goes
 * through the memory dialog, and anything else is copied in on background tasks behind a progress
 * card. The store's Changed event calls Refresh, which rebuilds the tabs and the photo tiles from
 * scratch rather than updating them. Saving as a PDF renders a cover and then the page cut into
 * fixed-height sheets, encodes each sheet as a JPEG and hands them to PdfWriter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using DeskPals.App.Memories;
using DeskPals.App.Pals;
using DeskPals.App.Previews;
using DeskPals.App.Util;
using Path = System.IO.Path;

namespace DeskPals.App.Ui;

/// <summary>
/// Pip's Memories: the journal page. Photos and videos are pasted onto a ruled sheet as
/// tilted instant photos with handwritten headings, sorted into folder tabs, with stickers
/// in the gutters, and the page can be saved as a PDF.
/// </summary>
internal sealed class MemoriesWindow : PixelWindow
{
    protected override NavTarget? NavCurrent => NavTarget.Memories;

    /// <summary>
    /// Handwriting font loaded from the app's embedded font resources by pack URI. It is shared by
    /// the tab labels, the photo captions and the PDF cover's folder line.
    /// </summary>
    internal static readonly FontFamily Hand = new(new Uri("pack://application:,,,/Assets/Fonts/"), "./#Permanent Marker");

    private readonly Services _services;
    private readonly MemoryStore _store;
    // The ruled page the moments sit on.
    private readonly WrapPanel _page = new() { Margin = new Thickness(0, 4, 0, 24), HorizontalAlignment = HorizontalAlignment.Center };
    private readonly Grid _pageHost = new() { Background = Brushes.Transparent };
    /// <summary>
    /// Assigned in the constructor, not at the field, because it needs the chosen store and a
    /// callback that reads _folder.
    /// </summary>
    private StickerLayer _stickers;
    private readonly WrapPanel _tabs = new() { Margin = new Thickness(78, 0, 24, 6) };
    private readonly TextBlock _note = new() { FontFamily = Font("BodyFont"), FontSize = 14, Foreground = Hex(Soft), Margin = new Thickness(0, 4, 0, 0) };
    /// <summary>
    /// Name of the open folder tab, or null for the "All" tab. It is compared case-insensitively
    /// everywhere, and Refresh resets it to null once the store no longer lists it.
    /// </summary>
    private string? _folder;
    /// <summary>
    /// Width in design units that the page is laid out for. At a scale of 1 the page is drawn 1700
    /// pixels wide.
    /// </summary>
    private const double DesignWidth = 1700;
    /// <summary>
    /// Width of a full-size photo in design units. Each layout slot is this plus 120, so two slots
    /// make the page 2 × 520 = 1040 wide.
    /// </summary>
    private double _photo = 400;
    /// <summary>
    /// Current zoom, kept in step with _scaler. It is needed to turn scroll offsets, which are in
    /// drawn pixels, back into design units.
    /// </summary>
    private double _scale = 1;
    // The sheet is drawn at this zoom, so any width fills the scroll area.
    private readonly ScaleTransform _scaler = new(1, 1);
    /// <summary>
    /// Anchored top-left so the zoomed page grows from the corner and the scroll area measures its
    /// scaled size.
    /// </summary>
    private readonly Grid _scaleHost = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    private readonly ScrollViewer _scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    internal const string Ink = "#3B2A55", Soft = "#7A5BCB", Lilac = "#A98CFF", Gold = "#FFCC4D", Paper = "#FBF8FF";
    internal const string RuleLine = "#D9E3FF", MarginLine = "#F3B6C3";

    /// <summary>
    /// Not hit-testable, so drag events still reach the elements beneath it while it covers the
    /// window.
    /// </summary>
    private readonly Grid _dropLayer = new() { Visibility = Visibility.Collapsed, IsHitTestVisible = false };
    /// <summary>
    /// Hit-testable, unlike the drop layer, so while it is shown it blocks clicks on the page and
    /// tabs during a paste or a PDF export.
    /// </summary>
    private readonly Grid _loadLayer = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock _dropSub = new() { FontFamily = Font("BodyFont"), FontSize = 17, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
    private readonly TextBlock _loadTitle = new() { FontFamily = Font("PixelFont"), FontSize = 22, Foreground = Hex(Ink), HorizontalAlignment = HorizontalAlignment.Center };
    private readonly TextBlock _loadLine = new() { FontFamily = Font("BodyFont"), FontSize = 15, Foreground = Hex(Soft), HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 440, Margin = new Thickness(0, 10, 0, 0) };
    private readonly Meter _loadBar = new("#E4DAFF", Gold, 22) { IsHitTestVisible = false };
    private readonly ScaleTransform _pulse = new(1, 1);
    private readonly TranslateTransform _hopA = new(), _hopB = new();      // Pips bounce on the two overlays
    /// <summary>
    /// Ticks every 220 ms while the drop overlay is up and takes it down once DragOver events stop
    /// arriving.
    /// </summary>
    private readonly DispatcherTimer _dragWatch = new() { Interval = TimeSpan.FromMilliseconds(220) };
    /// <summary>
    /// Time of the last DragOver. The watch compares it with the current time, and DragLeave moves
    /// it back so the overlay closes sooner.
    /// </summary>
    private DateTime _lastOver = DateTime.MinValue;
    /// <summary>
    /// Height in design units of one PDF sheet. At the export scale of 1.25 each sheet is 3000
    /// pixels tall.
    /// </summary>
    private const double PdfPageHeight = 2400;

    public MemoriesWindow(Services services, MemoryStore? store = null, bool preview = false)
    {
        // In a preview the window shows sample data and takes no drops.
        IsPreview = preview;
        if (preview) BringAlong(new[] { "Pip" });
        _services = services;
        // A preview always uses the sample journal. Otherwise the store passed in is used, and
        // when none is passed the shared store from the services.
        _store = preview ? SampleData.Journal() : store ?? services.Memories;
        Title = "Desk Pals - Memories";
        Width = 1137; Height = 800;
        MinWidth = 850; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/Notebook.ico"));
        // Photos can be dropped anywhere on the journal page.
        AllowDrop = !preview;
        // Only DragEnter builds the overlay. Later DragOver calls just refresh the timestamp
        // unless the overlay was already taken down.
        DragEnter += (_, e) => ShowDrop(e);
        // Both sides have to handle DragOver or Explorer shows the "no entry" cursor
        // and refuses the drop before it ever starts.
        DragOver += (_, e) =>
        {
            // Each DragOver keeps the overlay alive. The watch hides it once these stop for more
            // than 300 ms.
            _lastOver = DateTime.UtcNow;
            if (_dropLayer.Visibility != Visibility.Visible) ShowDrop(e);
            // Only file drops are accepted. Any other data shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        // The layer sits on top of everything, so the leave has to come from the watch.
        DragLeave += (_, _) => _lastOver = DateTime.UtcNow - TimeSpan.FromMilliseconds(250);
        // The overlay is taken down first, so the loader card or the memory dialog that the paste
        // opens is not shown under it.
        Drop += (_, e) =>
        {
            HideDrop();
            if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) PasteFiles(paths);
        };

        // The sticker layer is told which folder is open. "*" stands for the "All" view, and the
        // value is read through the callback each time, so it follows tab changes.
        _stickers = new StickerLayer(_store, () => _folder ?? "*");
        // When the page has to grow for the stickers, the scroll area follows it, so the
        // whole page can be scrolled to.
        _stickers.HeightNeeded += h => _pageHost.MinHeight = h;
        // In a preview the whole card is wrapped by Preview.Wrap with its caption; otherwise the
        // card is the content as built.
        Content = preview ? Preview.Wrap(Build(), "memories", "Pip's journal, filled with sample moments.") : Build();
        // A right-click on the page opens the sticker menu in the gutters or flashes a hint
        // elsewhere, as OnPageRightClick decides.
        _pageHost.MouseRightButtonUp += OnPageRightClick;
        // A left click anywhere on the page clears the sticker selection.
        _pageHost.MouseLeftButtonDown += (_, _) => _stickers.Deselect();
        // PreviewKeyDown tunnels, so the sticker keys are seen before the focused child gets them.
        PreviewKeyDown += OnStickerKey;
        // The store may be the shared one from the services, which can outlive this window.
        // Unsubscribing on Closed stops it from rebuilding a closed window.
        _store.Changed += Refresh;
        Closed += (_, _) => _store.Changed -= Refresh;
        Refresh();
    }

    internal static FontFamily Font(string key) => (FontFamily)Application.Current.FindResource(key);
    /// <summary>
    /// Makes a new brush on every call from a hex string such as "#3B2A55". An invalid string
    /// throws from the converter.
    /// </summary>
    internal static SolidColorBrush Hex(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
    /// <summary>Pip's photographs, nearest-neighbour so they stay crisp pixel art.</summary>
    private static Image Pic(BitmapSource source, double scale)
    {
        // Stretch.None and a LayoutTransform make layout size the image at its pixel size times
        // the scale, and nearest-neighbour scaling keeps each sprite pixel a sharp block.
        Image image = new() { Source = source, Stretch = Stretch.None, SnapsToDevicePixels = true };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        image.LayoutTransform = new ScaleTransform(scale, scale);
        return image;
    }

    private Button HeaderButton(string text, Action click, bool primary)
    {
        Button button = new()
        {
            Content = text,
            Margin = new Thickness(10, 0, 0, 0),
            Padding = new Thickness(14, 4, 14, 5),
            FontSize = 15,
            Style = (Style)FindResource(primary ? "PixelButtonLilac" : "PixelButton"),
        };
        button.Click += (_, _) => click();
        return button;
    }

    private TextBlock KeptLine()
    {
        // Sample data has no folder on disk, so a fixed line is shown instead of a path and a
        // link.
        if (_store.IsSample)
            return new TextBlock
            {
                Text = "Sample moments. Yours stay on this PC, never uploaded.", FontFamily = Font("BodyFont"), FontSize = 12.5, Foreground = Hex("#9B8FC0"),
                Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
            };
        string folder = _store.PhotosFolder;
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // Shortens the path when it lies under the roaming AppData folder. For example, a folder
        // under that path followed by "\DeskPals\Photos" is shown as "%APPDATA%\DeskPals\Photos".
        // Other paths are shown in full.
        string shown = folder.StartsWith(appData, StringComparison.OrdinalIgnoreCase) ? "%APPDATA%" + folder.Substring(appData.Length) : folder;
        TextBlock line = new()
        {
            FontFamily = Font("BodyFont"), FontSize = 12.5, Foreground = Hex("#9B8FC0"),
            Margin = new Thickness(0, 3, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis,
        };
        line.Inlines.Add(new Run("Kept on this PC only, never uploaded: " + shown + "   "));
        Hyperlink open = new(new Run("OPEN FOLDER"))
        { Foreground = Hex("#6A4FD0"), ToolTip = "Show the folder in Windows Explorer" };
        open.Click += (_, _) =>
        {
            // The folder is created first so the shell has something to open even before any photo
            // has been saved. Any failure is logged and the click does nothing else.
            try { Directory.CreateDirectory(folder); Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Error("Could not open the memories folder", ex); }
        };
        line.Inlines.Add(open);
        return line;
    }

    private FrameworkElement PdfButton()
    {
        // A little sheet with a red band, the words, and a down arrow.
        Grid sheet = new() { Width = 16, Height = 20, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        sheet.Children.Add(new Border { Background = Brushes.White, BorderBrush = Hex(Ink), BorderThickness = new Thickness(2) });
        sheet.Children.Add(new Border { Background = Hex("#E63946"), Height = 5, Margin = new Thickness(3, 5, 3, 0), VerticalAlignment = VerticalAlignment.Top });
        FrameworkElement arrow = LineArt.Icon("M12,4 V17 M6,12 L12,18 L18,12", Hex(Ink), 18, 3.5);
        arrow.Margin = new Thickness(8, 0, 0, 0);
        StackPanel content = new() { Orientation = Orientation.Horizontal };
        content.Children.Add(sheet);
        content.Children.Add(new TextBlock { Text = "SAVE AS PDF", VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(arrow);
        Button button = new()
        {
            Content = content,
            Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(14, 4, 14, 5), FontSize = 15,
            Style = (Style)FindResource("PixelButton"),
            Background = Hex("#B5C6FF"),
            ToolTip = "Save this page of the journal as a PDF",
        };
        button.Click += (_, _) => ExportPdf();
        AutomationProperties.SetName(button, "Save as PDF");
        return button;
    }

    private UIElement Build()
    {
        // One card for the whole journal: a ruled sheet with a margin line and binder holes,
        // the header and folder tabs at the top, and the zoomed page below.
        Grid card = new() { Margin = new Thickness(24, 18, 24, 22) };
        card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // A 16×32 tile with a one-pixel line at y = 31, repeated, gives a ruled line every 32
        // units. The PDF sheets draw their rules with the same spacing.
        DrawingBrush lines = new(new GeometryDrawing(Hex(RuleLine), null, new RectangleGeometry(new Rect(0, 31, 16, 1))))
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 16, 32), ViewportUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(0, 0, 16, 32), ViewboxUnits = BrushMappingMode.Absolute,
        };
        Grid page = new() { Background = Hex(Paper) };
        page.Children.Add(new Border { Background = lines });
        page.Children.Add(new Border { Width = 2, Background = Hex(MarginLine), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(62, 0, 0, 0) });

        // Three binder holes down the left edge, at 90, 370 and 650 from the top.
        for (int i = 0; i < 3; i++) page.Children.Add(new Border
        {
            Width = 20, Height = 20, Background = Hex("#E9E2FF"), BorderBrush = Hex(Lilac),
            BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(18, 90 + i * 280, 0, 0),
        });

        DockPanel content = new();
        DockPanel header = new() { Margin = new Thickness(78, 16, 24, 10) };
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(Preview.Means(PdfButton(), "memories.pdf"));
        buttons.Children.Add(Preview.Means(HeaderButton("▶ SLIDESHOW", StartSlideshow, true), "memories.slideshow"));
        buttons.Children.Add(Preview.Means(HeaderButton("+ ADD", AddFiles, false), "memories.add"));
        DockPanel.SetDock(buttons, Dock.Right);
        header.Children.Add(buttons);

        // Pip's camera pose from the sprite set, enlarged 2.5 times with Pic.
        Image pip = Pic(SpriteFactory.Get(PalCatalog.Get("Pip"))[Pose.Camera], 2.5);
        pip.Margin = new Thickness(0, 0, 16, 0);
        DockPanel.SetDock(pip, Dock.Left);
        header.Children.Add(pip);
        StackPanel titleCell = new() { VerticalAlignment = VerticalAlignment.Center };
        titleCell.Children.Add(new TextBlock
        {
            Text = "PIP'S MEMORIES", FontFamily = Font("PixelFont"), FontSize = 34, Foreground = Hex(Ink),
        });
        titleCell.Children.Add(new TextBlock { Text = "Paste your favourite moments, one by one. Drop photos and videos anywhere on the page.", Style = (Style)FindResource("Soft"), Margin = new Thickness(0, 2, 0, 0) });
        titleCell.Children.Add(_note);
        titleCell.Children.Add(KeptLine());
        header.Children.Add(titleCell);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(_tabs, Dock.Top);
        content.Children.Add(header);
        content.Children.Add(_tabs);
        // The stickers sit over the photos and grow with the page.
        _pageHost.Children.Add(_page);
        _pageHost.Children.Add(_stickers);

        Preview.Means(_tabs, "memories.folders");
        Preview.Means(_page, "memories.photo");
        Preview.Means(_stickers, "memories.stickers");
        // The zoom happens inside the scroll area, so the page keeps its design width and
        // only its drawn size follows the window.
        _scaleHost.LayoutTransform = _scaler;
        _scaleHost.Children.Add(_pageHost);
        _scroll.Content = _scaleHost;
        _scroll.SizeChanged += (_, _) =>
        {
            // The zoom is fitted to the scroll area's width, less 20 for the scroll bar, and
            // clamped to 0.45–1.5. For example, a width of 1040 gives 1020 / 1700 = 0.6. A width
            // of 700 gives 0.4, which clamps to 0.45.
            double width = Math.Max(300, _scroll.ActualWidth - 20);
            _scale = Math.Clamp(width / DesignWidth, 0.45, 1.5);
            _scaler.ScaleX = _scaler.ScaleY = _scale;
            // The page host's design width is set so that after scaling it exactly fills the
            // available width. At 0.6 that is 1020 / 0.6 = 1700. At the clamped 0.45 it is 680 /
            // 0.45 ≈ 1511, so the gutters beside the 1040-wide photo column shrink.
            _pageHost.Width = width / _scale;
            // The stickers need the photo column's width to work out the gutters on either side of
            // it.
            _stickers.CentreWidth = _page.Width;
        };
        content.Children.Add(_scroll);
        page.Children.Add(content);

        Border frame = new() { Child = page, BorderBrush = (Brush)FindResource("InkBrush"), BorderThickness = new Thickness(3, 3, 3, 6), Background = (Brush)FindResource("InkBrush") };
        card.Children.Add(frame);
        BuildOverlays(card);
        return card;
    }

    /// <summary>
    /// Bounces an overlay's Pip 16 units up and back every 640 ms with no end. Clearing the
    /// animation with BeginAnimation(null) stops it.
    /// </summary>
    private static void Hop(TranslateTransform t) => t.BeginAnimation(TranslateTransform.YProperty,
        new DoubleAnimation(0, -16, TimeSpan.FromMilliseconds(320))
        { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } });

    private void BuildOverlays(Grid root)
    {
        // While files are dragged over the window, a dim cover with a hopping Pip and a
        // dashed frame shows that they can be dropped anywhere.
        Border dim = new() { Background = new SolidColorBrush(Color.FromArgb(230, 20, 18, 28)) };
        // The drop overlay's Pip is larger than the header's, at 4.5 times, and hops through
        // _hopA.
        Image shot = Pic(SpriteFactory.Get(PalCatalog.Get("Pip"))[Pose.Camera], 4.5);
        shot.HorizontalAlignment = HorizontalAlignment.Center; shot.RenderTransform = _hopA;
        TextBlock word = new() { Text = "DROP HERE", FontFamily = Font("PixelFont"), FontSize = 44, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 14, 0, 0) };
        TextBlock hint = new() { Text = "Photos, videos or whole folders. Pip pastes them onto the page.", FontFamily = Font("BodyFont"), FontSize = 14, Foreground = Hex("#CFC4F5"), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0) };
        Rectangle frame = new()
        {
            Stroke = Hex("#B9A3FF"), StrokeThickness = 4, StrokeDashArray = [4, 3],
            Fill = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)),
        };
        StackPanel overlay = new() { VerticalAlignment = VerticalAlignment.Center };
        overlay.Children.Add(shot);
        overlay.Children.Add(word);
        overlay.Children.Add(_dropSub);
        overlay.Children.Add(hint);
        // The frame and words scale about their centre through _pulse, which ShowDrop animates.
        Grid overlayHost = new()
        {
            Width = 640, Height = 380, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(.5, .5), RenderTransform = _pulse,
        };
        overlayHost.Children.Add(frame);
        overlayHost.Children.Add(overlay);
        _dropLayer.Children.Add(dim);
        _dropLayer.Children.Add(overlayHost);

        // While the files are being pasted in, the page is covered by a card: Pip and
        // a line of how far it has got.
        Border loadDim = new() { Background = new SolidColorBrush(Color.FromArgb(230, 20, 18, 28)) };
        Image loadShot = Pic(SpriteFactory.Get(PalCatalog.Get("Pip"))[Pose.Camera], 3.5);
        loadShot.HorizontalAlignment = HorizontalAlignment.Center; loadShot.RenderTransform = _hopB;
        _loadTitle.Text = "PASTING YOUR MOMENTS";
        Border loadCard = new()
        {
            Width = 560, Background = Hex("#FFFDF6"), BorderBrush = Hex(Ink),
            BorderThickness = new Thickness(3), Padding = new Thickness(30, 22, 30, 26),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { Color = Colors.Black, Opacity = .5, BlurRadius = 20, ShadowDepth = 6 },
        };
        StackPanel loadWords = new();
        loadWords.Children.Add(loadShot);
        loadWords.Children.Add(new Border { Child = _loadTitle, Margin = new Thickness(0, 10, 0, 14) });
        loadWords.Children.Add(_loadBar);
        loadWords.Children.Add(_loadLine);
        loadCard.Child = loadWords;
        _loadLayer.Children.Add(loadDim);
        _loadLayer.Children.Add(loadCard);

        // The loader is stacked above the drop overlay, so if both are visible the progress card
        // stays on top.
        Panel.SetZIndex(_dropLayer, 50);
        Panel.SetZIndex(_loadLayer, 60);
        root.Children.Add(_dropLayer);
        root.Children.Add(_loadLayer);

        // A cancelled drag does not always say so, so while the overlay is up a watch
        // checks whether drags are still arriving and takes it down when they stop.
        _dragWatch.Tick += (_, _) =>
        {
            // With the 220 ms tick, the overlay goes away 300–520 ms after the last DragOver.
            // DragLeave moves _lastOver back by 250 ms rather than hiding outright, so an
            // unfinished drag takes the overlay down on the next tick after 50 ms more. If
            // DragOver events keep arriving, the time is refreshed and the overlay stays up.
            if (DateTime.UtcNow - _lastOver > TimeSpan.FromMilliseconds(300)) HideDrop();
        };
    }

    private void ShowDrop(DragEventArgs e)
    {
        // The time is refreshed even when the overlay is already up, so a re-entering drag keeps
        // it alive.
        _lastOver = DateTime.UtcNow;
        // The overlay stays up for the whole drag.
        if (_dropLayer.Visibility == Visibility.Visible) return;
        string[]? paths = e.Data.GetData(DataFormats.FileDrop) as string[];
        // Counts folders and media files among the dragged paths. Three photos and a text file
        // give "Release to paste 3 moments", and a folder counts as one. When nothing is usable,
        // or the data is not a file list, the count is 0 and the plain line is shown.
        int usable = paths?.Count(p => Directory.Exists(p) || MemoryStore.IsMedia(p)) ?? 0;
        _dropSub.Text = usable > 0 ? $"Release to paste {usable} {(usable == 1 ? "moment" : "moments")}" : "Release to paste";
        _dropLayer.Visibility = Visibility.Visible;
        // A slow breath on the frame, and Pip hopping.
        _pulse.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, 1.025, TimeSpan.FromMilliseconds(700)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
        _pulse.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, 1.025, TimeSpan.FromMilliseconds(700)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() });
        Hop(_hopA);
        _dragWatch.Start();
    }

    private void HideDrop()
    {
        // The watch is stopped first so it cannot tick again, and the animations are cleared,
        // since they would otherwise run on forever while hidden.
        _dragWatch.Stop();
        _dropLayer.Visibility = Visibility.Collapsed;
        _pulse.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _pulse.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        _hopA.BeginAnimation(TranslateTransform.YProperty, null);
    }

    private void ShowLoader(int total)
    {
        // Resets the bar and counter each time, because the same card serves both pasting and the
        // PDF export.
        _loadBar.SetValue(0);
        _loadTitle.Text = total == 1 ? "PASTING YOUR MOMENT" : "PASTING YOUR MOMENTS";
        _loadLine.Text = $"0 of {total}";
        _loadLayer.Visibility = Visibility.Visible;
        Hop(_hopB);
    }

    private void HideLoader()
    {
        _loadLayer.Visibility = Visibility.Collapsed;
        _hopB.BeginAnimation(TranslateTransform.YProperty, null);
    }

    internal void PreviewHint() => _stickers.ShowHint(true, true);

    /// <summary>Shows one of the two overlays with fake figures, for the gallery.</summary>
    internal void PreviewOverlay(bool loader)
    {
        if (loader)
        {
            // Fills the card as if halfway through a twelve-file paste: 0.42 on the bar and "5 of
            // 12" on the line.
            ShowLoader(12);
            _loadBar.SetValue(0.42);
            _loadLine.Text = "5 of 12  ·  Beach day.jpg";
            return;
        }
        // The drop overlay is shown without its animations or watch, so it stays up for the
        // gallery.
        _dropSub.Text = "Release to paste 12 moments";
        _dropLayer.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Turns a file name into a heading. "beach_day-2.jpg" becomes "beach day 2".
    /// </summary>
    private static string CleanName(string path) => Path.GetFileNameWithoutExtension(path).Replace('_', ' ').Replace('-', ' ').Trim();

    /// <summary>Pastes a pile of files and folders at once. Each folder becomes a journal
    /// folder of its own with up to 500 of its photos and videos; loose files go into the
    /// open folder.</summary>
    private async void PasteMany(List<string> paths)
    {
        // Every file to paste, paired with the journal folder it goes to, collected before
        // anything is written so the loader knows the total.
        List<(string Path, string Folder)> work = [];
        // Loose files go to the open folder, or to "Fun" when the "All" tab is open.
        string fallback = _folder ?? "Fun";
        string? lastFolder = null;
        foreach (string path in paths)
        {
            if (Directory.Exists(path))
            {
                // Each dropped directory becomes a journal folder named after it. If the store
                // returns null for that name, the directory's files go to the fallback folder.
                string folder = _store.AddFolder(new DirectoryInfo(path).Name, false) ?? fallback;
                lastFolder = folder;
                // Only the directory's own files are read, not its subfolders, and at most the
                // first 500 media files.
                foreach (string file in Directory.EnumerateFiles(path).Where(MemoryStore.IsMedia).Take(500))
                    work.Add((file, folder));
                continue;
            }
            // Loose paths that are not media, and paths that no longer exist as folders, are left
            // out.
            if (MemoryStore.IsMedia(path)) work.Add((path, fallback));
        }
        // An empty batch ends here with a note, before the loader is shown.
        if (work.Count == 0) { _note.Text = "Nothing was pasted. Pip takes photos (.jpg, .png, .gif, .webp...) and videos (.mp4, .mov, .wmv...)."; return; }
        ShowLoader(work.Count);
        int done = 0, ok = 0;
        foreach (var (path, folder) in work)
        {
            _loadLine.Text = $"{done + 1} of {work.Count}  ·  {Path.GetFileName(path)}";
            // Each file is added on a background task, so the loader can redraw between files. The
            // heading comes from the file name and the date from the file's last write time, with
            // an empty note, size 1 and two tape strips. A null result counts as a failed file.
            if (await Task.Run(() => _store.Add(path, CleanName(path), folder, File.GetLastWriteTime(path), "", false, 1, 2) != null)) ok++;
            done++;
            _loadBar.SetValue((double)done / work.Count);
        }
        HideLoader();
        // A single dropped or imported folder becomes the open tab. This is set before
        // NotifyChanged so that any rebuild it triggers shows the new folder.
        if (paths.Count == 1 && lastFolder != null) _folder = lastFolder;
        // NotifyChanged is called once, after the whole batch.
        _store.NotifyChanged();
        // For example, 10 files with 8 read give "Pasted 8 moments (2 could not be read)."
        _note.Text = ok != 0
            ? $"Pasted {ok} {(ok == 1 ? "moment" : "moments")}{(ok < work.Count ? $" ({work.Count - ok} could not be read)" : "")}. Click any photo to change its heading, folder or picture."
            : "Nothing could be pasted.";
    }

    private static string TagColour(string folder) => folder.ToLowerInvariant() switch
    {
        "love" => "#FF7FA8",
        "friends" => "#7FC4FF",
        "fun" => Gold,
        "lost memories" => "#B79A6A",
        _ => Lilac,
    };

    /// <summary>Same families, paler, for when the folder is not the one on the page.</summary>
    private static string TabTint(string? folder, bool open) => folder?.ToLowerInvariant() switch
    {
        null => open ? Lilac : "#E4DAFF",
        "love" => open ? "#FF8FB3" : "#FFE0EA",
        "friends" => open ? "#7FC4FF" : "#DDEFFF",
        "fun" => open ? "#FFD34D" : "#FFF3C4",
        "lost memories" => open ? "#C9A877" : "#EFE3D0",
        _ => open ? "#B9A3FF" : "#ECE5FF",
    };

    private void BuildTabs()
    {
        // The tabs are rebuilt from scratch on every Refresh, so each tab's captured "open" flag
        // and count are always current.
        _tabs.Children.Clear();
        // The "All" tab has a null folder. string.Equals treats two nulls as equal, so it shows as
        // open when _folder is null.
        Tab(null, "All");
        foreach (string folder in _store.Folders) Tab(folder, folder);
        Button add = new()
        {
            Content = "+ NEW FOLDER", Style = (Style)FindResource("PixelButton"), FontSize = 13,
            Padding = new Thickness(12, 4, 12, 5), Margin = new Thickness(18, 0, 8, 6),
        };
        add.Click += (_, _) => NewFolder();
        Button import = new()
        {
            Content = "IMPORT A FOLDER", Style = (Style)FindResource("PixelButton"), FontSize = 13,
            Padding = new Thickness(12, 4, 12, 5), Margin = new Thickness(0, 0, 8, 6),
            ToolTip = "Make a journal folder from a folder on this PC and paste its photos and videos in",
        };
        import.Click += (_, _) => ImportFolder();
        _tabs.Children.Add(add);
        _tabs.Children.Add(import);

        void Tab(string? folder, string label)
        {
            // Case-insensitive, matching how Refresh checks that the folder still exists.
            bool open = string.Equals(folder, _folder, StringComparison.OrdinalIgnoreCase);
            TextBlock name = new() { Text = label.ToUpperInvariant(), FontFamily = Hand, FontWeight = FontWeights.Bold, FontSize = 15, Foreground = Hex("#2A2438"), VerticalAlignment = VerticalAlignment.Center };
            Border count = new()
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13), BorderBrush = Hex(Ink), BorderThickness = new Thickness(2),
                Background = Hex("#FFFFFF"), Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = _store.Count(folder).ToString(), FontFamily = Hand, FontWeight = FontWeights.Bold, FontSize = 12, Foreground = Hex(Ink), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            StackPanel row = new() { Orientation = Orientation.Horizontal };
            row.Children.Add(name);
            row.Children.Add(count);
            // Only folders of your own can be removed; the built-in ones stay.
            bool custom = folder != null && !MemoryStore.DefaultFolders.Contains(folder, StringComparer.OrdinalIgnoreCase);
            TextBlock? cross = null;
            if (custom)
            {
                cross = new TextBlock
                {
                    Text = "×", FontFamily = Font("PixelFont"), FontSize = 18, Foreground = Hex("#B3261E"), Margin = new Thickness(10, -2, 0, 0),
                    Cursor = Cursors.Hand, Visibility = Visibility.Collapsed, ToolTip = "Remove this folder (its photos move to Fun)", VerticalAlignment = VerticalAlignment.Center,
                };
                cross.MouseLeftButtonUp += (_, e) =>
                {
                    // Handled stops the click from bubbling to the tab, which would otherwise open
                    // the folder that is being removed.
                    e.Handled = true;
                    int photos = _store.Count(folder);
                    string message = photos != 0
                        ? $"The {photos} {(photos == 1 ? "photo" : "photos")} in {folder} stay on your page, moved to Fun. Only the folder goes."
                        : "The folder " + folder + " is empty. Pip takes it away.";
                    // Removal needs a yes in the dialog. The message gives the number of photos
                    // that will move to Fun.
                    if (!PixelDialog.Confirm(this, "Remove this folder?", message, "Remove", "Keep it", true)) return;
                    // If the open folder is the one removed, the page falls back to "All" before
                    // the store changes.
                    if (string.Equals(_folder, folder, StringComparison.OrdinalIgnoreCase)) _folder = null;
                    _store.RemoveFolder(folder);
                };
                row.Children.Add(cross);
            }
            // The open tab gets the strong tint. Others are pale and take the strong tint only
            // while hovered.
            Border face = new() { Background = Hex(TabTint(folder, open)), Margin = new Thickness(3, 3, 3, 5), Padding = new Thickness(14, 5, 12, 6), Child = row };
            Grid tab = new() { Margin = new Thickness(0, 0, 8, 6), Cursor = Cursors.Hand, Background = Brushes.Transparent };
            tab.Children.Add(new Border { Background = Hex(Ink), Margin = new Thickness(3, 0, 3, 0) });
            tab.Children.Add(new Border { Background = Hex(Ink), Margin = new Thickness(0, 3, 0, 5) });
            tab.Children.Add(face);
            tab.MouseEnter += (_, _) =>
            {
                // The open tab is already at full tint, so hovering changes only the others. The
                // cross appears on hover on custom tabs only.
                if (!open) face.Background = Hex(TabTint(folder, true));
                if (cross != null) cross.Visibility = Visibility.Visible;
            };
            tab.MouseLeave += (_, _) =>
            {
                if (!open) face.Background = Hex(TabTint(folder, false));
                if (cross != null) cross.Visibility = Visibility.Collapsed;
            };
            // Selecting a tab sets the folder and rebuilds straight away.
            tab.MouseLeftButtonUp += (_, _) => { _folder = folder; Refresh(); };
            AutomationProperties.SetName(tab, label + " folder");
            // Custom folders also get a right-click menu. This path removes the folder without the
            // confirm dialog.
            if (custom)
            {
                MenuItem remove = new() { Header = "Remove this folder (its moments move to Fun)" };
                remove.Click += (_, _) =>
                {
                    if (string.Equals(_folder, folder, StringComparison.OrdinalIgnoreCase)) _folder = null;
                    _store.RemoveFolder(folder);
                };
                ContextMenu menu = new();
                menu.Items.Add(remove);
                tab.ContextMenu = menu;
                tab.ToolTip = "Hover and press the cross, or right-click, to remove this folder";
            }
            _tabs.Children.Add(tab);
        }
    }

    private void NewFolder()
    {
        string? name = NameDialog.Ask(this, "New folder", "What is this folder called? It can match a folder on your PC.");
        if (name == null) return;
        // The store returns the folder's name on success. On null nothing changes and no note is
        // shown.
        string? made = _store.AddFolder(name, true);
        if (made != null)
        {
            _folder = made;
            Refresh();
            _note.Text = "Made the folder " + made + ".";
        }
    }

    private void ImportFolder()
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Pick a folder of photos and videos",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        if (dialog.ShowDialog(this) != true) return;
        PasteMany(new List<string> { dialog.FolderName });
    }

    private void Refresh()
    {
        // A folder that has disappeared, for example after removal, sends the page back to "All"
        // before the tabs are built, so no tab is marked open for a missing folder.
        if (_folder != null && !_store.Folders.Contains(_folder, StringComparer.OrdinalIgnoreCase)) _folder = null;
        BuildTabs();
        BuildPage();
    }

    private static double TiltOf(Memory m)
    {
        // The tilt comes from the id's hash code. The magnitude is 3.5 + (hash % 6) × 0.8, so from
        // 3.5 to 7.5 degrees, and the sign comes from (hash / 7) parity. A hash of 20 gives 3.5 +
        // 2 × 0.8 = 5.1. String hash codes are stable within a run, so a photo keeps its tilt
        // across rebuilds in that run.
        int hash = Math.Abs(m.Id.GetHashCode());
        return (3.5 + hash % 6 * 0.8) * (hash / 7 % 2 == 0 ? 1 : -1);
    }

    /// <summary>One moment as an instant photo: the picture (or a play sign for a video),
    /// a handwritten heading and date, a shadow, the tilt and the tape.</summary>
    internal static FrameworkElement Polaroid(MemoryStore store, Memory m, double photo, double tilt, int tape = 2)
    {
        // The picture area is 5% taller than wide and clips the picture to its bounds.
        Grid frame = new() { Width = photo, Height = photo * 1.05, Background = Hex("#1B1245"), ClipToBounds = true };
        if (m.Video)
        {
            frame.Children.Add(new Viewbox
            {
                Width = photo * 0.4, Height = photo * 0.4,
                Child = new Polygon { Points = new PointCollection { new Point(0, 0), new Point(10, 6), new Point(0, 12) }, Fill = Hex(Gold) },
            });
            frame.Children.Add(new TextBlock { Text = "VIDEO", FontFamily = Font("PixelFont"), FontSize = 11, Foreground = Hex(Lilac), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 8) });
        }
        else
        {
            // The store is passed twice the photo width, for example 680 for a 340-wide photo, and
            // the picture fills the square-ish frame, cropping its edges.
            Image picture = new() { Source = store.Load(m, (int)(photo * 2)), Stretch = Stretch.UniformToFill };
            // The sample pictures are pixel art; real photos are smoothed.
            RenderOptions.SetBitmapScalingMode(picture, store.IsSample ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
            frame.Children.Add(picture);
        }
        // Moments in the "Lost memories" folder get a half-transparent tint over the picture.
        if (string.Equals(m.Category, "Lost memories", StringComparison.OrdinalIgnoreCase))
            frame.Children.Add(new Rectangle { Fill = Hex("#B88A4A"), Opacity = 0.5, IsHitTestVisible = false });

        StackPanel caption = new() { Width = photo, Margin = new Thickness(0, 10, 0, 2) };
        // Heading size scales with the photo but never drops below 15. A 400 photo gives 24.8, and
        // a 248 photo gives 15.4. An empty heading shows "Untitled".
        caption.Children.Add(Marker(m.Heading.Length > 0 ? m.Heading : "Untitled", Math.Max(15, photo * 0.062), true, "#2A2438", 0));
        // The date is printed as day, short month and year in invariant culture, so it reads the
        // same on every PC. Its size is max(12, photo × 0.046), for example 18.4 at 400.
        caption.Children.Add(Marker(m.Date.ToString("dd MMM yyyy", CultureInfo.InvariantCulture), Math.Max(12, photo * 0.046), false, "#1A1A1A", 1));
        caption.RenderTransformOrigin = new Point(0.5, 0.5);
        caption.RenderTransform = new RotateTransform(-1.5);

        StackPanel inside = new();
        inside.Children.Add(frame);
        inside.Children.Add(caption);
        Border card = new()
        {
            Background = Hex("#FFFDF6"), BorderBrush = Hex("#E4DFD4"), BorderThickness = new Thickness(1), Padding = new Thickness(10, 10, 10, 8),
            Child = inside,
            Effect = new DropShadowEffect { Color = Color.FromRgb(59, 42, 85), Opacity = 0.55, BlurRadius = 20, ShadowDepth = 8 },
        };
        // Tag holds the picture frame and DataContext the caption. PageCuts finds photo holders on
        // the page by their non-null Tag.
        Grid holder = new()
        {
            Tag = frame, DataContext = caption, Margin = new Thickness(30, 26, 30, 26),
            RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(tilt),
        };
        holder.Children.Add(card);
        // Tape goes on the holder, not the card, so it rotates with the photo and can hang over
        // its edges.
        AddTape(holder, tape, m.Id);
        return holder;
    }

    /// <summary>Marker-pen lettering, drawn twice with a slight offset so it looks inked.</summary>
    private static FrameworkElement Marker(string text, double size, bool smallCaps, string colour, double top)
    {
        TextBlock Make()
        {
            TextBlock block = new()
            {
                FontFamily = Hand, FontWeight = FontWeights.Bold, FontSize = size, Foreground = Hex(colour),
                TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            };
            if (!smallCaps)
            {
                block.Text = text.ToUpperInvariant();
                return block;
            }
            // In small-caps mode, each letter after the first of a word is drawn at 80% size, all
            // in capitals. "Beach day" gives full-size B and D, and smaller EACH and AY. A digit
            // does not start a word, so in "3rd" the r is small.
            bool wordStart = true;
            foreach (Rune rune in text.EnumerateRunes())
            {
                bool letter = Rune.IsLetter(rune);
                block.Inlines.Add(new Run(Rune.ToUpperInvariant(rune).ToString()) { FontSize = letter && !wordStart ? size * 0.8 : size });
                wordStart = !letter && !Rune.IsDigit(rune);
            }
            return block;
        }
        // The first copy is nudged by (0.35, 0.2) and drawn behind the second, giving the doubled,
        // inked edge.
        TextBlock shadow = Make();
        shadow.RenderTransform = new TranslateTransform(0.35, 0.2);
        Grid marker = new() { Margin = new Thickness(0, top, 0, 0) };
        marker.Children.Add(shadow);
        marker.Children.Add(Make());
        return marker;
    }

    /// <summary>Adds the tape strips to a photo and returns them: one across the top, two
    /// corners, or all four corners.</summary>
    internal static List<UIElement> AddTape(Grid host, int tape, string id)
    {
        Rectangle Strip(HorizontalAlignment h, VerticalAlignment v, double angle) => new()
        {
            Width = 72, Height = 22,
            Fill = Hex("#FFE66B"), Opacity = 0.82, Stroke = Hex("#F2D13F"), StrokeThickness = 1.5,
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { Opacity = 0.4, BlurRadius = 3, ShadowDepth = 1 },
            HorizontalAlignment = h, VerticalAlignment = v,
            Margin = new Thickness(h == HorizontalAlignment.Left ? -22 : 0, v == VerticalAlignment.Top ? -6 : 0,
                h == HorizontalAlignment.Right ? -22 : 0, v == VerticalAlignment.Bottom ? -6 : 0),
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(angle),
        };
        // Children present before the call are remembered, so only the strips added here are
        // returned.
        int before = host.Children.Count;
        if (tape > 0)
        {
            // An even hash mirrors the layout, so not every photo has its tape on the same
            // corners.
            bool flip = Math.Abs(id.GetHashCode()) % 2 == 0;
            // Tape 1 is a single wider strip across the top centre, raised 14 so it overhangs the
            // edge.
            if (tape == 1)
            {
                host.Children.Add(new Rectangle
                {
                    Width = 92, Height = 26,
                    Fill = Hex("#FFE66B"), Opacity = 0.82, Stroke = Hex("#F2D13F"), StrokeThickness = 1.5,
                    Effect = new DropShadowEffect { Opacity = 0.4, BlurRadius = 3, ShadowDepth = 1 },
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, -14, 0, 0),
                    RenderTransform = new RotateTransform(flip ? -2 : 2),
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    IsHitTestVisible = false,
                });
            }
            else
            {
                // Tape 2 or 3 puts two strips on opposite corners of one diagonal, and the flip
                // picks which diagonal. The negative margins of 22 and 6 pull each strip past the
                // corner.
                host.Children.Add(flip ? Strip(HorizontalAlignment.Left, VerticalAlignment.Top, -40) : Strip(HorizontalAlignment.Right, VerticalAlignment.Top, 40));
                host.Children.Add(flip ? Strip(HorizontalAlignment.Right, VerticalAlignment.Bottom, -40) : Strip(HorizontalAlignment.Left, VerticalAlignment.Bottom, 40));
                // Tape 4 or more adds the other diagonal. A tape of 0 or less adds nothing and
                // returns an empty list.
                if (tape >= 4)
                {
                    host.Children.Add(flip ? Strip(HorizontalAlignment.Right, VerticalAlignment.Top, 40) : Strip(HorizontalAlignment.Left, VerticalAlignment.Top, -40));
                    host.Children.Add(flip ? Strip(HorizontalAlignment.Left, VerticalAlignment.Bottom, 40) : Strip(HorizontalAlignment.Right, VerticalAlignment.Bottom, -40));
                }
            }
        }
        // Returns only the newly added strips, so callers can move or remove them later.
        return host.Children.Cast<UIElement>().Skip(before).ToList();
    }

    private static byte[] EncodeJpeg(BitmapSource bitmap, int quality = 90)
    {
        // Quality runs from 1 to 100. The cover uses 97 and the page sheets 90.
        JpegBitmapEncoder encoder = new() { QualityLevel = quality };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using MemoryStream stream = new();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>The first page of the PDF: a ruled sheet with Pip, the title, the folder
    /// and how many moments it holds.</summary>
    private BitmapSource RenderPdfCover(double width, double scale)
    {
        // Drawn in design units times the export scale, matching the sheet size that SavePdf
        // passes to PdfWriter.
        DrawingVisual visual = new();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.NearestNeighbor);
        SolidColorBrush ink = Hex(Ink);
        string title = _folder ?? "Every moment";
        int count = _store.Count(_folder);
        using (DrawingContext dc = visual.RenderOpen())
        {
            // Centres a line of text in the band from 120 to width − 120. Long titles wrap within
            // that band.
            void Centred(string text, double size, double y, Brush brush, FontFamily family, FontWeight? weight = null)
            {
                FormattedText formatted = new(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(family, FontStyles.Normal, weight ?? FontWeights.Normal, FontStretches.Normal), size * scale, brush, 1)
                {
                    TextAlignment = TextAlignment.Center,
                    MaxTextWidth = (width - 240) * scale,
                };
                dc.DrawText(formatted, new Point(120 * scale, y * scale));
            }

            Rect sheet = new(0, 0, width * scale, PdfPageHeight * scale);
            dc.DrawRectangle(Hex(Paper), null, sheet);
            for (double y = 31; y < PdfPageHeight; y += 32)
                dc.DrawRectangle(Hex(RuleLine), null, new Rect(0, y * scale, width * scale, Math.Max(1, scale)));
            dc.DrawRectangle(Hex(MarginLine), null, new Rect(62 * scale, 0, 2 * scale, PdfPageHeight * scale));
            // The camera sprite is enlarged 16 times with sharp pixels and drawn at its own pixel
            // size, not multiplied by the scale. It is centred across the width, with its top at
            // 560 design units.
            BitmapSource pip = Upscale(SpriteFactory.Get(PalCatalog.Get("Pip"))[Pose.Camera], 16);
            double side = pip.PixelWidth;
            dc.DrawImage(pip, new Rect(Math.Round((width * scale - side) / 2), Math.Round(560 * scale), side, side));
            Centred("PIP'S MEMORIES", 120, 1100, ink, Font("PixelFont"));
            Centred(title.ToUpperInvariant(), 70, 1290, Hex("#6A4FD0"), Hand, FontWeights.Bold);
            // Count of the open folder's moments, or of all of them on the "All" tab, with today's
            // date.
            Centred($"{count} {(count == 1 ? "moment" : "moments")}  ·  {DateTime.Today:d MMMM yyyy}", 40, 1420, Hex(Soft), Font("BodyFont"));
            Centred("Made with The Desk Pals", 30, 2260, Hex("#9B8FC0"), Font("BodyFont"));
        }
        // The bitmap is frozen, so SavePdf can encode it on a background task.
        RenderTargetBitmap bitmap = new((int)(width * scale), (int)(PdfPageHeight * scale), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Blows up pixel art by a whole factor, each pixel a sharp square.</summary>
    internal static BitmapSource Upscale(BitmapSource source, int factor)
    {
        // Converts to 32-bit BGRA first so each pixel is exactly four bytes, whatever the source
        // format.
        FormatConvertedBitmap converted = new(source, PixelFormats.Bgra32, null, 0);
        int w = converted.PixelWidth, h = converted.PixelHeight;
        byte[] pixels = new byte[w * h * 4];
        converted.CopyPixels(pixels, w * 4, 0);
        byte[] big = new byte[w * factor * h * factor * 4];
        // Every destination pixel (x, y) copies the source pixel (x / factor, y / factor). With
        // factor 16, a 10×10 image becomes 160×160, and source pixel (2, 3) fills the block from
        // (32, 48) to (47, 63).
        for (int y = 0; y < h * factor; y++)
            for (int x = 0; x < w * factor; x++)
                Buffer.BlockCopy(pixels, (y / factor * w + x / factor) * 4, big, (y * w * factor + x) * 4, 4);
        BitmapSource result = BitmapSource.Create(w * factor, h * factor, 96, 96, PixelFormats.Bgra32, null, big, w * factor * 4);
        result.Freeze();
        return result;
    }

    /// <summary>Where the page is cut into PDF pages: as low as possible, but never through
    /// a photo or a sticker, and never less than 840 down from the last cut.</summary>
    private List<double> PageCuts(double height)
    {
        // Vertical bands that no cut may pass through, in page-host coordinates.
        List<(double Top, double Bottom)> keep = [];
        // Only visible slots whose first child has a Tag are taken, which are the photo holders.
        // The paste tile's first child is a rectangle with no Tag, so it is skipped.
        foreach (Grid slot in _page.Children.OfType<Grid>().Where(g => g.Visibility == Visibility.Visible && g.Children.Count > 0 && g.Children[0] is FrameworkElement { Tag: not null }))
        {
            FrameworkElement piece = (FrameworkElement)slot.Children[0];
            // The holder's transformed bounds, mapped into the page host. The band is padded 12
            // above and 26 below to take in the tape and the shadow.
            Rect bounds = piece.TransformToAncestor(_pageHost).TransformBounds(new Rect(0, 0, piece.ActualWidth, piece.ActualHeight));
            keep.Add((bounds.Top - 12, bounds.Bottom + 26));
        }
        // Each sticker's vertical extent is padded by 8 on both sides.
        keep.AddRange(_stickers.Extents().Select(e => (e.Item1 - 8, e.Item2 + 8)));
        List<double> cuts = [0];
        double start = 0;
        // A new sheet is cut only while what is left is taller than one sheet. The last stretch
        // becomes the final sheet as it is.
        while (start + PdfPageHeight < height)
        {
            double limit = start + PdfPageHeight;
            double cut = limit;
            // The candidate cuts are the bottoms of all bands and the full-sheet limit, kept only
            // if they are more than 840 below the last cut and within the limit. They are tried
            // from the lowest up.
            foreach (double y in keep.Select(s => s.Bottom).Append(limit).Where(y => y > start + 840 && y <= limit).OrderByDescending(y => y))
            {
                // The first candidate not strictly inside any band wins. For example, from 0 with
                // a photo at 2200–2700 and another ending at 1900: 2400 falls inside the first
                // photo, so the cut is 1900. If every candidate falls inside a band, the cut stays
                // at the limit.
                if (!keep.Any(s => s.Top < y && s.Bottom > y))
                {
                    cut = y;
                    break;
                }
            }
            cuts.Add(cut);
            start = cut;
        }
        // The last entry closes the final sheet. The list always holds at least two values, so at
        // least one page sheet is made after the cover.
        cuts.Add(Math.Max(height, start + 1));
        return cuts;
    }

    private BitmapSource RenderPdfSlice(double width, double top, double contentHeight, double scale)
    {
        DrawingVisual visual = new();
        using (DrawingContext dc = visual.RenderOpen())
        {
            // Every sheet is drawn at full height with paper, rules and margin line. Below the
            // content on the last sheet only ruled paper shows.
            Rect sheet = new(0, 0, width * scale, PdfPageHeight * scale);
            dc.DrawRectangle(Hex(Paper), null, sheet);
            for (double y = 31; y < PdfPageHeight; y += 32)
                dc.DrawRectangle(Hex(RuleLine), null, new Rect(0, y * scale, width * scale, Math.Max(1, scale)));
            dc.DrawRectangle(Hex(MarginLine), null, new Rect(62 * scale, 0, 2 * scale, PdfPageHeight * scale));
            // The clip stops the page brush at this sheet's own cut. Otherwise content below the
            // cut, which belongs to the next sheet, would appear at the bottom.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, width * scale, Math.Min(contentHeight, PdfPageHeight) * scale)));
            // Maps the page host's band from top to top + 2400 onto the whole sheet, so the page
            // is drawn at the export scale. The host's background is transparent, so the sheet's
            // rules show through.
            VisualBrush page = new(_pageHost)
            {
                Stretch = Stretch.Fill,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = new Rect(0, top, width, PdfPageHeight),
                TileMode = TileMode.None,
            };
            dc.DrawRectangle(page, null, sheet);
            dc.Pop();
        }
        RenderTargetBitmap bitmap = new((int)(width * scale), (int)(PdfPageHeight * scale), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Writes the cover and the page, cut into sheets, to a PDF. Returns how many
    /// pages it has.</summary>
    internal async Task<int> SavePdf(string path)
    {
        // The "paste the next one" tile stays out of the PDF.
        UIElement? plus = _page.Children.Count > 0 ? _page.Children[_page.Children.Count - 1] : null;
        // Hidden rather than Collapsed, so the layout and the photo positions that PageCuts
        // measures stay the same.
        if (plus != null) plus.Visibility = Visibility.Hidden;
        try
        {
            // Export sizes come from the laid-out page host in design units, not from the zoomed
            // drawing, so the PDF does not depend on the window size.
            double width = _pageHost.ActualWidth;
            // At least 100 tall, so an empty page still makes a sheet.
            double height = Math.Max(_pageHost.ActualHeight, 100);
            // Export scale: design units are drawn 1.25 times larger. A 1700-wide page becomes
            // 2125 × 3000 pixels per sheet.
            double scale = 1.25;
            List<double> cuts = PageCuts(height);
            List<(byte[], int, int)> pages = [];
            int w = (int)(width * scale), h = (int)(PdfPageHeight * scale);
            BitmapSource cover = RenderPdfCover(width, scale);
            // The cover and the page sheets share one pixel size, so every PDF page has the same
            // shape.
            pages.Add((await Task.Run(() => EncodeJpeg(cover, 97)), w, h));
            for (int i = 0; i < cuts.Count - 1; i++)
            {
                // The count includes the cover. Cuts [0, 1900, 4300, 5000] give three sheets plus
                // the cover, so four pages, numbered from 2 here.
                _loadLine.Text = $"Page {i + 2} of {cuts.Count}";
                _loadBar.SetValue((i + 1d) / cuts.Count);
                // Rendering visuals must happen on the UI thread. Yielding first lets the loader's
                // text and bar draw before each heavy slice render.
                await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.Background);
                // Each sheet's content height is the gap between its two cuts, which
                // RenderPdfSlice uses for its clip.
                BitmapSource slice = RenderPdfSlice(width, cuts[i], cuts[i + 1] - cuts[i], scale);
                pages.Add((await Task.Run(() => EncodeJpeg(slice, 90)), w, h));
            }
            // Writing the file runs off the UI thread. Any exception travels back to ExportPdf
            // through the await.
            await Task.Run(() => PdfWriter.Write(path, pages, 595));
            return pages.Count;
        }
        finally
        {
            if (plus != null) plus.Visibility = Visibility.Visible;
        }
    }

    private async void ExportPdf()
    {
        // Checks the whole store, not just the open folder, so an empty folder tab can still be
        // exported.
        if (_store.Items.Count == 0)
        {
            _note.Text = "Paste a few moments first, then Pip can make a PDF.";
            return;
        }
        SaveFileDialog dialog = new()
        {
            Title = "Save the journal as a PDF",
            Filter = "PDF (*.pdf)|*.pdf",
            DefaultExt = ".pdf",
            AddExtension = true,
            FileName = $"Pip's Memories{(_folder == null ? "" : " - " + _folder)} {DateTime.Today:yyyy-MM-dd}.pdf",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(this) != true) return;
        // Clears the sticker selection before the page is rendered into sheets.
        _stickers.Deselect();
        // The loader is reused with a total of 1, then retitled for the export.
        ShowLoader(1);
        _loadTitle.Text = "MAKING YOUR PDF";
        _loadLine.Text = "Getting the pages ready...";
        try
        {
            // A short pause hands control back to the dispatcher so the loader card is drawn
            // before rendering begins.
            await Task.Delay(80);
            // The page count includes the cover.
            int count = await SavePdf(dialog.FileName);
            _note.Text = $"Saved the PDF ({count} pages): {dialog.FileName}";
            // Showing the file in Explorer is a nicety; the PDF is saved either way.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + dialog.FileName + "\"") { UseShellExecute = true }); }
            catch { }
        }
        catch (Exception ex)
        {
            Log.Error("Could not make the PDF", ex);
            _note.Text = "Pip could not make the PDF. Try a different folder to save it in.";
        }
        finally
        {
            HideLoader();
        }
    }

    private void OnPageRightClick(object sender, MouseButtonEventArgs e)
    {
        // Right-clicks on a sticker are left to the sticker layer.
        if (e.OriginalSource is DependencyObject source && _stickers.IsSticker(source)) return;
        Point at = e.GetPosition(_stickers);
        // The gutters are the strips beside the photo column. Gutters 60 or narrower take no
        // sticker menu. For example, a 1700-wide layer with 330 gutters opens the menu for X below
        // 330 or above 1370.
        double gutter = _stickers.GutterWidth;
        // Stickers live in the gutters either side of the photos.
        if (gutter > 60 && (at.X < gutter || at.X > _stickers.ActualWidth - gutter))
        {
            _stickers.ShowMenu(at);
            e.Handled = true;
            return;
        }
        // Anywhere else on the page, a right-click only flashes the sticker hint.
        _stickers.FlashHint();
    }

    private void OnStickerKey(object sender, KeyEventArgs e)
    {
        // While a text box has focus, Ctrl+V, Delete and Escape are left to it. A preview's
        // sample page takes no stickers either.
        if (Keyboard.FocusedElement is TextBox || IsPreview) return;
        // Ctrl with no other modifier pastes a sticker from the clipboard.
        if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control)
        {
            // The sticker lands in the left gutter about 180 below the top of the visible area, in
            // design units. A scroll offset of 600 at zoom 0.6 gives y = 600 / 0.6 + 180 = 1180,
            // and x is at least 100.
            Point at = new(Math.Max(100, _stickers.GutterWidth / 2), _scroll.VerticalOffset / _scale + 180);
            // The key is marked handled only when a sticker was pasted, so otherwise Ctrl+V goes
            // on to other handlers.
            if (_stickers.PasteFromClipboard(at)) e.Handled = true;
        }
        else if (e.Key == Key.Delete && _stickers.HasSelection)
        {
            _stickers.DeleteSelected();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && _stickers.HasSelection)
        {
            _stickers.Deselect();
            e.Handled = true;
        }
    }

    /// <summary>Lays the open folder's moments out two to a row, the right-hand one a
    /// little lower, tilted alternately, with the paste tile at the end.</summary>
    private void BuildPage()
    {
        // The column is sized for two full slots, so the wrap panel puts exactly two moments on a
        // row.
        _page.Width = 2 * (_photo + 120);
        _page.Children.Clear();
        int index = 0;
        // The store's list is copied first, so the loop works on a snapshot.
        foreach (Memory memory in _store.In(_folder).ToList())
        {
            // Odd positions are the right-hand column.
            bool right = index % 2 == 1;
            // Size 0 is small at 0.62, 2 is full at 1, and anything else is 0.85. With _photo at
            // 400 that gives 248, 400 or 340.
            double size = memory.Size == 0 ? 0.62 : memory.Size == 2 ? 1 : 0.85;
            // The tilt's magnitude comes from TiltOf, and the column sets its direction: left
            // photos lean one way and right ones the other.
            FrameworkElement piece = Polaroid(_store, memory, _photo * size, Math.Abs(TiltOf(memory)) * (right ? 1 : -1), memory.Tape);
            index++;
            // The right-hand photo starts 120 down instead of 26, giving the staggered rows.
            piece.Margin = new Thickness(0, right ? 120 : 26, 0, 72);
            piece.HorizontalAlignment = HorizontalAlignment.Center;
            piece.VerticalAlignment = VerticalAlignment.Top;
            piece.Cursor = Cursors.Hand;
            piece.ToolTip = "Click to change this memory";
            piece.MouseLeftButtonUp += (_, _) => Edit(memory);
            // Each photo sits in a fixed-width slot, so smaller photos keep their column and are
            // centred within it.
            Grid slot = new() { Width = _photo + 120, VerticalAlignment = VerticalAlignment.Top };
            slot.Children.Add(piece);
            _page.Children.Add(slot);
        }
        // The paste tile is always the last child. SavePdf relies on this to hide it during
        // export.
        _page.Children.Add(PlusTile());
        // The sticker layer gets the column width again after every rebuild, then reloads its
        // stickers for the open folder.
        _stickers.CentreWidth = _page.Width;
        _stickers.Reload();
    }

    private FrameworkElement PlusTile()
    {
        // Two crossed bars, 40 by 12 each, make the plus sign.
        Grid plus = new() { Width = 40, Height = 40, HorizontalAlignment = HorizontalAlignment.Center };
        plus.Children.Add(new Border { Width = 40, Height = 12, Background = Hex(Gold), BorderBrush = Hex("#B58A00"), BorderThickness = new Thickness(2), VerticalAlignment = VerticalAlignment.Center });
        plus.Children.Add(new Border { Width = 12, Height = 40, Background = Hex(Gold), BorderBrush = Hex("#B58A00"), BorderThickness = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Center });
        StackPanel words = new() { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(plus);
        words.Children.Add(new TextBlock { Text = "PASTE THE NEXT ONE", FontFamily = Font("PixelFont"), FontSize = 11, Foreground = Hex(Ink), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 14, 0, 0) });
        words.Children.Add(new TextBlock { Text = "or drop photos and videos here", FontFamily = Font("BodyFont"), FontSize = 12, Foreground = Hex("#9B8FC0"), TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
        // About the size of a full photo with its caption: 422 by 492 at the default photo width,
        // tilted slightly.
        Grid tile = new()
        {
            Width = _photo + 22, Height = _photo * 1.05 + 72, Margin = new Thickness(20), Cursor = Cursors.Hand,
            Background = Brushes.Transparent, RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform(1.2),
        };
        tile.Children.Add(new Rectangle { Stroke = Hex(Lilac), StrokeThickness = 2, StrokeDashArray = [4, 3], Fill = Hex("#F1EBFF"), Opacity = 0.9 });
        tile.Children.Add(words);
        // Clicking the tile opens the same file picker as the "+ ADD" button.
        tile.MouseLeftButtonUp += (_, _) => AddFiles();
        AutomationProperties.SetName(tile, "Paste the next photo or video");
        return Preview.Means(tile, "memories.add");
    }

    private void AddFiles()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Paste photos and videos",
            Multiselect = true,
            Filter = "Photos and videos|" + string.Join(";", MemoryStore.PhotoTypes.Concat(MemoryStore.VideoTypes).Select(e => "*" + e)) + "|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        // A cancelled dialog pastes nothing.
        if (dialog.ShowDialog(this) == true) PasteFiles(dialog.FileNames);
    }

    /// <summary>A single photo or video opens the dialog to head it; anything more is pasted
    /// straight in.</summary>
    private void PasteFiles(IEnumerable<string> paths)
    {
        List<string> all = paths.ToList();
        // Media paths that are not folders, counted only to pick the single-file route.
        List<string> media = all.Where(p => !Directory.Exists(p) && MemoryStore.IsMedia(p)).ToList();
        // Exactly one path that is a media file opens the memory dialog. A single folder, a single
        // non-media file, or several paths go to PasteMany, which reports when nothing could be
        // used.
        if (all.Count == 1 && media.Count == 1)
        {
            PasteOne(media[0]);
            return;
        }
        PasteMany(all);
    }

    private void PasteOne(string path)
    {
        // The dialog starts on the open folder, which is null on the "All" tab.
        MemoryDialog dialog = new(_store, path, null, _folder) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // The dialog's heading, folder, date, note, size and tape are used as chosen. A null
        // result means the store could not read the file.
        Memory? memory = _store.Add(path, dialog.Heading, dialog.Folder, dialog.Date, dialog.Note, true, dialog.Size, dialog.Tape);
        if (memory == null)
        {
            _note.Text = "Pip could not read that file.";
            return;
        }
        // A picture edited in the dialog replaces the stored one only after the memory exists.
        if (dialog.EditedPicture is { } edited) _store.ReplacePicture(memory, edited, dialog.EditState);
        _note.Text = "Pasted 1 moment.";
    }

    private void Edit(Memory memory)
    {
        // Opened on the existing memory, with no new file and no preset folder.
        MemoryDialog dialog = new(_store, null, memory, null) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // Removal ends the edit. None of the other dialog values are applied.
        if (dialog.Removed)
        {
            _store.Remove(memory);
            return;
        }
        // An edited picture takes priority. Restoring the original picture happens only when no
        // new edit was made.
        if (dialog.EditedPicture is { } edited) _store.ReplacePicture(memory, edited, dialog.EditState);
        else if (dialog.RestoreOriginal) _store.RestoreOriginal(memory);
        // The text fields, folder, size and tape are always written back, even when only the
        // picture changed.
        _store.Update(memory, dialog.Heading, dialog.Folder, dialog.Date, dialog.Note, dialog.Size, dialog.Tape);
    }

    private void StartSlideshow()
    {
        // Checks the whole store, as the PDF export does, before opening the setup dialog.
        if (_store.Items.Count == 0)
        {
            _note.Text = "Paste a few moments first, then Pip can show them.";
            return;
        }
        // The setup dialog starts from the open folder. Its choices of moments, timing, shuffle,
        // music, entrance and track go to the slideshow window, which is shown without a modal
        // wait.
        SlideshowSetup setup = new(_store, _services.Music, _folder) { Owner = this };
        if (setup.ShowDialog() != true) return;
        new SlideshowWindow(_store, _services.Music, setup.Chosen, setup.Seconds, setup.Shuffle, setup.WithMusic, setup.Entrance, setup.Track).Show();
    }
}
