/*
 * Builds the music page, which shows a booth with the transport, seek and volume controls above a
 * scrolling list of songs that can be played or taken off. The constructor builds the layout once
 * through Build. On the real page it then hooks the player's Changed event to Refresh and its
 * Progress event to UpdateProgress, so the player drives every redraw. Refresh rebuilds the
 * picture, the labels and the song rows from the player's state, and then calls UpdateProgress for
 * the seek bar and clock. Dialogs and file drops all go through Add, which sorts folders from
 * files. In a preview there is no player, so these same methods paint fixed sample values instead.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using DeskPals.App.Pals;
using DeskPals.App.Player;
using DeskPals.App.Previews;

namespace DeskPals.App.Ui;

/// <summary>The Music page: Dot's booth with the player on top, and below it every song on the
/// list, to add to, play and take off. A preview lists the sample songs and leaves the real
/// player alone.</summary>
internal sealed class MusicWindow : PixelWindow
{
    protected override NavTarget? NavCurrent => NavTarget.Music;

    /// <summary>Null in a preview, so nothing on the page can reach the real player.</summary>
    private readonly MusicPlayer? _player;
    /// <summary>
    /// Left without a picture here: Refresh sets Dot's pose on every change.
    /// </summary>
    private readonly Image _dot = MusicPopup.Pic(null, 4);
    private readonly TextBlock _title = new()
    {
        FontFamily = MusicPopup.Font("PixelFont"), FontSize = 26, Foreground = Brushes.White,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    private readonly TextBlock _sub = new()
    {
        FontFamily = MusicPopup.Font("BodyFont"), FontSize = 14, Foreground = Meter.Hex(PlayerArt.Lilac),
        Margin = new Thickness(0, 3, 0, 14),
    };
    /// <summary>
    /// The three transport pictures are handed to MusicPopup.Transport in Build, and Refresh swaps
    /// their sources to match the play, shuffle and repeat state.
    /// </summary>
    private readonly Image _play = MusicPopup.Pic(null, 3);
    private readonly Image _shuffle = MusicPopup.Pic(null, 3);
    private readonly Image _repeat = MusicPopup.Pic(null, 3);
    private readonly Meter _seek = new(PlayerArt.Track, PlayerArt.Gold, 14);
    private readonly Meter _volume = new(PlayerArt.Track, PlayerArt.Lilac, 12) { Width = 150 };
    private readonly TextBlock _time = new()
    {
        FontFamily = MusicPopup.Font("BodyFont"), FontSize = 13, Foreground = Meter.Hex(PlayerArt.Sky),
        HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 3, 0, 0),
    };
    private readonly TextBlock _note = new() { Margin = new Thickness(0, 2, 0, 0) };
    private readonly StackPanel _rows = new();

    /// <param name="look">The page's colours: "peach" is the pop-up's own.</param>
    public MusicWindow(Services services, string look, bool preview = false)
    {
        // A preview is set up first, so the player is left null and none of the hooks below run.
        IsPreview = preview;
        if (preview) BringAlong("Dot");
        _player = preview ? null : services.Music;
        Width = 1137; Height = 800;
        MinWidth = 850; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/DeskPals.ico"));
        UIElement page = Build(look);
        Content = preview ? Preview.Wrap(page, "music", "Dot's music player, with sample songs.") : page;
        // Only a real player gets drop handling and event hooks, because a preview has nothing to
        // add to or to listen to.
        if (_player is { } p)
        {
            // Songs and folders of songs can be dropped anywhere on the page.
            AllowDrop = true;
            DragOver += (_, e) =>
            {
                // Only file drops show the copy cursor, so dragged text or other data is refused
                // before it is dropped.
                e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
                e.Handled = true;
            };
            // Dropped paths can mix files and folders, and Add splits them.
            Drop += (_, e) => { if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) Add(paths); };
            // The player outlives the page, so the handlers come off when it closes.
            p.Changed += Refresh;
            p.Progress += UpdateProgress;
            Closed += (_, _) =>
            {
                p.Changed -= Refresh;
                p.Progress -= UpdateProgress;
            };
        }
        // Runs on both kinds of page, so the first frame already shows the current song, or the
        // samples in a preview.
        Refresh();
    }

    private UIElement Build(string look)
    {
        // The booth: Dot on her decks beside the player, in the night colours the light
        // glyphs are drawn for.
        _dot.HorizontalAlignment = HorizontalAlignment.Center;
        StackPanel dj = new() { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 28, 0) };
        dj.Children.Add(_dot);
        dj.Children.Add(MusicPopup.Pic(PlayerArt.Booth(), 4));

        // The transport gets the same player, which may be null, so in a preview its buttons have
        // nothing to act on.
        StackPanel transport = MusicPopup.Transport(_player, _shuffle, _play, _repeat, false);
        transport.VerticalAlignment = VerticalAlignment.Center;

        // Seeking refreshes the clock straight away rather than waiting for the player's next
        // Progress tick.
        _seek.Moved += v =>
        {
            _player?.Seek(v);
            UpdateProgress();
        };
        // Volume follows every step of the drag, so the level changes while the handle moves.
        _volume.Moved += v => { if (_player is not null) _player.Volume = v; };
        // Kept once the drag ends, not on every step of it.
        _volume.Released += () => _player?.SaveVolume();
        StackPanel level = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        level.Children.Add(new TextBlock
        {
            Text = "VOLUME", FontFamily = MusicPopup.Font("PixelFont"), FontSize = 12, Foreground = Meter.Hex(PlayerArt.Sky),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
        });
        level.Children.Add(_volume);
        // The volume group is docked to the right, and the transport, added last, takes the space
        // left over.
        DockPanel controls = new() { Margin = new Thickness(0, 12, 0, 0) };
        DockPanel.SetDock(level, Dock.Right);
        controls.Children.Add(level);
        controls.Children.Add(transport);

        StackPanel player = new() { VerticalAlignment = VerticalAlignment.Center };
        foreach (UIElement part in new UIElement[] { _title, _sub, _seek, _time, controls }) player.Children.Add(part);
        DockPanel deckRow = new() { Margin = new Thickness(24, 18, 24, 18) };
        DockPanel.SetDock(dj, Dock.Left);
        // Dot is docked to the left and the player fills the rest; each is tagged through
        // Preview.Means under its own name.
        deckRow.Children.Add(Preview.Means(dj, "music.dot"));
        deckRow.Children.Add(Preview.Means(player, "music.player"));
        Border deck = new()
        {
            Child = deckRow, Background = Meter.Hex(PlayerArt.Night),
            BorderBrush = (Brush)FindResource("InkBrush"), BorderThickness = new Thickness(0, 0, 0, 4),
        };

        Button folder = new() { Content = "ADD A FOLDER", Style = (Style)FindResource("PixelButton"), Padding = new Thickness(14, 4, 14, 5), FontSize = 15 };
        folder.Click += (_, _) => AddFolder();
        Button add = new() { Content = "+ ADD SONGS", Style = (Style)FindResource("PixelButtonLilac"), Padding = new Thickness(14, 4, 14, 5), FontSize = 15, Margin = new Thickness(10, 0, 0, 0) };
        add.Click += (_, _) => AddSongs();
        StackPanel buttons = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        buttons.Children.Add(folder);
        buttons.Children.Add(add);
        _note.Style = (Style)FindResource("Soft");
        StackPanel words = new();
        words.Children.Add(new TextBlock { Text = "YOUR SONGS", FontFamily = MusicPopup.Font("PixelFont"), FontSize = 22, Foreground = Meter.Hex("#3B2A55") });
        words.Children.Add(_note);
        DockPanel head = new() { Margin = new Thickness(18, 16, 18, 10) };
        DockPanel.SetDock(buttons, Dock.Right);
        head.Children.Add(Preview.Means(buttons, "music.add"));
        head.Children.Add(words);

        ScrollViewer list = new() { Content = _rows, Padding = new Thickness(18, 0, 18, 16), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // A look of "peach" gets a fixed pale background, and any other value uses the theme's
        // CardBrush.
        DockPanel body = new() { Background = look == "peach" ? Meter.Hex("#FFF1E6") : (Brush)FindResource("CardBrush") };
        DockPanel.SetDock(deck, Dock.Top);
        DockPanel.SetDock(head, Dock.Top);
        body.Children.Add(deck);
        body.Children.Add(head);
        // Added last to the DockPanel, so the song list fills whatever height the deck and the
        // heading leave.
        body.Children.Add(Preview.Means(list, "music.songs"));

        // The same inked frame as the journal's page.
        Border frame = new() { Child = body, BorderBrush = (Brush)FindResource("InkBrush"), BorderThickness = new Thickness(3, 3, 3, 6) };
        return new Grid { Margin = new Thickness(24, 18, 24, 22), Children = { frame } };
    }

    private void Refresh()
    {
        // A preview plays the sample list, a few songs in, so the page looks lived in.
        IReadOnlyList<string> titles = _player is null ? SampleData.Songs : _player.Tracks.Select(MusicPlayer.TitleOf).ToList();
        // In a preview, the third sample song (index 2) is the current one and shows as playing.
        int index = _player?.Index ?? 2;
        bool playing = _player?.IsPlaying ?? true;
        // An index of -1 or one past the end means no current song. For example, with 3 songs and
        // index -1, has is false and the title reads PRESS PLAY.
        bool has = index >= 0 && index < titles.Count;
        // Dot stays at her decks while a song is current, even when paused, and goes idle only
        // when nothing is picked.
        _dot.Source = PlayerArt.Dot(playing || has ? Pose.Dj1 : Pose.Idle);
        _play.Source = PlayerArt.PlayButton(playing);
        _shuffle.Source = PlayerArt.Shuffle(_player?.Shuffle ?? false);
        _repeat.Source = PlayerArt.Repeat(_player?.Repeat ?? 0);
        // The volume is not reset while it is being dragged, or the handle would jump back under
        // the pointer.
        if (!_volume.Dragging) _volume.SetValue(_player?.Volume ?? 0.7);
        _title.Text = (has ? titles[index] : titles.Count > 0 ? "Press play" : "No songs yet").ToUpperInvariant();
        // A player error always takes this line, ahead of the state messages, which go from
        // playing to paused to "pick a song" to "add songs".
        _sub.Text = _player?.Error is { Length: > 0 } error ? error
            : playing ? "Dot is on the decks" : has ? "Paused" : titles.Count > 0 ? "Click a song to play it" : "Add songs, or drop them on this page";

        // The rows are rebuilt on every change, each with a cross that takes the song off the
        // list; the file itself stays where it is.
        _rows.Children.Clear();
        for (int i = 0; i < titles.Count; i++)
        {
            // Each row keeps its own copy of the index, because a lambda that captured the loop
            // variable would see its final value.
            int at = i;
            Border row = MusicPopup.SongRow(titles[i], i, i == index, playing, _player?.Length ?? TimeSpan.Zero, () =>
            {
                // Clicking the current row pauses or resumes, and any other row starts that song.
                if (_player is null) return;
                if (at == _player.Index) _player.Toggle();
                else _player.Play(at);
            });
            TextBlock remove = new()
            {
                Text = "×", FontFamily = MusicPopup.Font("PixelFont"), FontSize = 22, Foreground = Meter.Hex("#B3261E"),
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 4, 6),
                ToolTip = "Take this song off the list (the file stays on your PC)",
            };
            // The index comes from this build of the list, and every change rebuilds the rows, so
            // it matches the song that row shows.
            remove.MouseLeftButtonUp += (_, _) => _player?.Remove(at);
            // Screen readers hear which song the cross removes, not just the cross itself.
            AutomationProperties.SetName(remove, "Remove " + titles[i]);
            DockPanel line = new();
            DockPanel.SetDock(remove, Dock.Right);
            line.Children.Add(remove);
            line.Children.Add(row);
            _rows.Children.Add(line);
        }
        // An empty list shows a hint in place of the rows.
        if (titles.Count == 0)
            _rows.Children.Add(new TextBlock { Text = "No songs yet. Press + ADD SONGS, or drop songs on this page.", Style = (Style)FindResource("Soft") });
        UpdateProgress();
    }

    private void UpdateProgress()
    {
        // A preview shows a fixed position: 84 s of 210 s is 0.4, which matches the 1:24 / 3:30
        // label.
        if (_player is null)
        {
            _seek.SetValue(0.4);
            _time.Text = "1:24 / 3:30";
            return;
        }
        // A drag in progress owns the bar until it is let go.
        if (!_seek.Dragging) _seek.SetValue(_player.Length > TimeSpan.Zero ? _player.Position.TotalSeconds / _player.Length.TotalSeconds : 0);
        // With no current song the clock is left blank.
        _time.Text = _player.Index < 0 ? "" : MusicPlayer.Clock(_player.Position) + " / " + MusicPlayer.Clock(_player.Length);
    }

    /// <summary>Adds the songs among the paths, and those in folders, and says how it went.</summary>
    private void Add(IReadOnlyCollection<string> paths)
    {
        // A preview never adds anything.
        if (_player is null) return;
        // Paths that are not directories go to the player in one call, and each directory is
        // counted through AddFolder. The total is the number of songs actually added, so dropping
        // 2 new files and a folder with 3 new songs gives 5.
        int added = _player.Add(paths.Where(path => !Directory.Exists(path))) + paths.Where(Directory.Exists).Sum(_player.AddFolder);
        // A total of zero, for example when every song is already on the list, gets the message
        // naming the accepted extensions.
        _note.Text = added > 0
            ? $"Added {added} {(added == 1 ? "song" : "songs")}. Nothing is copied: Dot remembers where each one is."
            : "Nothing new to add. Dot plays " + string.Join(" ", MusicPlayer.Extensions) + " files that are not on the list yet.";
    }

    private void AddSongs()
    {
        // The Songs filter joins "*" plus each of MusicPlayer's extensions with ";", so the dialog
        // offers the same types the player takes, and All files covers anything else.
        OpenFileDialog dialog = new()
        {
            Title = "Add songs",
            Multiselect = true,
            Filter = "Songs|" + string.Join(";", MusicPlayer.Extensions.Select(e => "*" + e)) + "|All files (*.*)|*.*",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
        };
        // ShowDialog returns a nullable bool, and only true means files were picked.
        if (dialog.ShowDialog(this) == true) Add(dialog.FileNames);
    }

    private void AddFolder()
    {
        OpenFolderDialog dialog = new()
        {
            Title = "Pick a folder of songs",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
        };
        // The one chosen folder is wrapped as a collection, so it takes the same path through Add
        // as a dropped folder.
        if (dialog.ShowDialog(this) == true) Add([dialog.FolderName]);
    }
}
