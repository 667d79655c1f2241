/*
 * Builds a modal setup window for a photo slideshow. The user picks folders in a sliding row of
 * folder tiles, reorders the resulting photos by drag and drop, and chooses seconds per photo, an
 * entrance style, shuffle and a soundtrack. The picked-folder set and the ordered memory list are
 * the shared state. Refresh rebuilds the order from the picks, then redraws the folder row, the
 * photo strip and the summary, and every folder change goes through it. The caller reads the
 * choices from the public properties once DialogResult is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DeskPals.App.Memories;
using System.Linq;

namespace DeskPals.App.Ui;

/// <summary>Start a slideshow: pick categories, drag the order, pick seconds per photo and the entrance.</summary>
internal sealed class SlideshowSetup : PixelWindow
{
    /// <summary>
    /// Hex colour strings shared by most text, borders and the highlighted tile, each turned into a
    /// brush through Hex.
    /// </summary>
    const string Ink = "#3B2A55", Soft = "#9B8FC0", Red = "#E63946", Gold = "#FFD34D";
    readonly MemoryStore _store;
    /// <summary>
    /// Names of the folders whose photos go into the show, compared without regard to case so
    /// differently cased folder names still match.
    /// </summary>
    readonly HashSet<string> _picked = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The playing order the user sees and drags, and the one Chosen hands back to the caller as a
    /// new list.
    /// </summary>
    readonly List<Memory> _order = new();
    readonly StackPanel _folderRow = new() { Orientation = Orientation.Horizontal };
    readonly WrapPanel _orderRow = new();
    readonly Border _orderBox = new() { MinHeight = 96 };
    /// <summary>
    /// Status texts: the bottom summary, the name of the chosen song, and the hint under the photo
    /// strip.
    /// </summary>
    readonly TextBlock _summary = new(), _musicLine = new(), _orderNote = new();
    readonly List<RadioButton> _seconds = new(), _styles = new();
    readonly Button _start = new(), _prevFolders = new(), _nextFolders = new();
    /// <summary>
    /// Both switches are built by Switch, so their Tag holds the setter used to flip them from
    /// code.
    /// </summary>
    readonly Border _shuffleSwitch, _musicSwitch;
    bool _shuffleOn, _musicOn;
    readonly Player.MusicPlayer _music;
    int _first;                  // the first folder shown in the row
    /// <summary>
    /// How many folder tiles the row shows at once; every clamp of _first uses folder count minus
    /// this.
    /// </summary>
    const int Visible = 4;
    /// <summary>
    /// Index in _order of the polaroid last pressed; -1 means no drag is under way.
    /// </summary>
    int _dragFrom = -1;
    int _track = -1;             // chosen soundtrack; -1 = the list's own start
    public List<Memory> Chosen => _order.ToList();
    /// <summary>
    /// Reads the Tag of the checked seconds radio; falls back to 5 if none is checked or the Tag is
    /// not an int.
    /// </summary>
    public int Seconds => _seconds.FirstOrDefault(r => r.IsChecked == true)?.Tag is int s ? s : 5;
    public bool Shuffle => _shuffleOn;
    /// <summary>
    /// Music counts as on only while there is at least one track, so a stale switch state can't
    /// report music with an empty list.
    /// </summary>
    public bool WithMusic => _musicOn && _music.Tracks.Count > 0;
    /// <summary>
    /// Gives -1 whenever music is off, so the caller only sees a chosen track when one will
    /// actually play.
    /// </summary>
    public int Track => WithMusic ? _track : -1;
    /// <summary>
    /// Tag of the checked entrance radio, or "wheel" when none is checked.
    /// </summary>
    public string Entrance => _styles.FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? "wheel";

    static SolidColorBrush Hex(string h) => MemoriesWindow.Hex(h);
    static System.Windows.Media.FontFamily Pixel => MemoriesWindow.Font("PixelFont");
    static System.Windows.Media.FontFamily Body => MemoriesWindow.Font("BodyFont");

    /// <summary>
    /// Section heading such as "1  WHICH MEMORIES": the number, two spaces, then the upper-cased
    /// text.
    /// </summary>
    TextBlock Head(string number, string text) => new()
    {
        Text = $"{number}  {text.ToUpperInvariant()}",
        FontFamily = Pixel, FontSize = 12, Foreground = Hex(Red)
    };

    // A pixel on/off switch; its Tag holds an Action<bool> that sets it from code.
    Border Switch(bool on, Action<bool> changed)
    {
        // The knob is docked left for off and right for on inside the track.
        var knob = new Border
        {
            Width = 18, Height = 18, Background = Brushes.White, BorderBrush = Hex(Ink), BorderThickness = new Thickness(2),
            HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(3, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center
        };
        // The track border is both the visible switch and the element returned, so its Tag and
        // click handler live here.
        var track = new Border
        {
            Width = 54, Height = 28, BorderBrush = Hex(Ink), BorderThickness = new Thickness(3),
            Background = Hex(on ? "#6A4FD0" : "#D8D2EE"), Child = knob, Cursor = Cursors.Hand
        };
        // Repaints knob side and track colour from the captured on variable, which both closures
        // below share.
        void Paint()
        {
            knob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            track.Background = Hex(on ? "#6A4FD0" : "#D8D2EE");
        }
        // Setting from code repaints but does not call changed, so SetMusic can force the switch
        // without re-entering its callback.
        track.Tag = new Action<bool>(v => { on = v; Paint(); });
        // A click flips the shared state, repaints, then reports the new value.
        track.MouseLeftButtonUp += (_, _) => { on = !on; Paint(); changed(on); };
        return track;
    }

    /// <summary>
    /// Builds the whole window in order: choose the starting picks, build the three sections and
    /// the buttons, then run Refresh once so the folder row, photo strip and summary appear.
    /// </summary>
    public SlideshowSetup(MemoryStore store, Player.MusicPlayer music, string? preselect)
    {
        _store = store;
        _music = music;
        Title = "Slideshow setup";
        Width = 900; SizeToContent = SizeToContent.Height; ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Window icon loaded from the application's own resources through a pack URI.
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/DeskPals.ico"));

        // which memories to show: everything that has photos
        var withPhotos = store.Folders.Where(f => store.Count(f) > 0).ToList();
        // A preselected folder with photos becomes the only pick; otherwise, or if it is empty or
        // unknown, every folder with photos is picked.
        if (preselect != null && store.Count(preselect) > 0) _picked.Add(preselect);
        else foreach (var f in withPhotos) _picked.Add(f);
        // Scrolls so the preselected tile shows second from the left. With 10 folders and the
        // folder at index 6, _first is 5; at index 0 or not found, the clamp gives 0.
        if (preselect != null)
            _first = Math.Clamp(store.Folders.FindIndex(f => string.Equals(f, preselect, StringComparison.OrdinalIgnoreCase)) - 1, 0,
                Math.Max(0, store.Folders.Count - Visible));

        // Everything from the title down to the buttons stacks in this panel.
        var root = new StackPanel { Margin = new Thickness(28, 20, 28, 22) };
        root.Children.Add(new TextBlock { Text = "START A SLIDESHOW", FontFamily = MemoriesWindow.Hand, FontWeight = FontWeights.Bold,
            FontSize = 34, Foreground = Hex(Ink) });
        root.Children.Add(new TextBlock { Text = "Pick what plays, how fast, and the music.", FontFamily = Body, FontSize = 14,
            Foreground = Hex("#7A5BCB"), Margin = new Thickness(0, 2, 0, 14) });

        // ---- 1 --- memories with SELECT ALL ---------------------------------------
        var filterRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        // SELECT ALL works as a toggle against the folders that had photos when the window opened.
        var pickAll = new TextBlock { Text = "SELECT ALL", FontFamily = Pixel, FontSize = 11, Foreground = Hex("#6A4FD0"),
            Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
        pickAll.MouseLeftButtonUp += (_, _) =>
        {
            // If every such folder is already picked the click clears all picks; otherwise it
            // clears and picks them all.
            bool all = withPhotos.All(_picked.Contains);
            _picked.Clear();
            if (!all) foreach (var f in withPhotos) _picked.Add(f);
            // Refresh updates the order, tiles and summary for the new picks.
            Refresh();
        };
        DockPanel.SetDock(pickAll, Dock.Right);
        filterRow.Children.Add(pickAll);
        filterRow.Children.Add(Head("1", "Which memories"));
        root.Children.Add(filterRow);

        // A sliding window of the memories, with ◀ ▶ arrows at the ends. One
        // memory is dropped from each end on every click, so the row moves
        // steadily instead of jumping a whole page at a time.
        ArrowButton(_prevFolders, LineArt.Left, "Earlier folders", () => { _first = Math.Max(0, _first - 1); BuildFolders(); });
        // The upper bound Math.Max(0, count - Visible) keeps the last page full, and stays 0 when
        // there are fewer folders than Visible.
        ArrowButton(_nextFolders, LineArt.Right, "More folders", () => { _first = Math.Min(Math.Max(0, store.Folders.Count - Visible), _first + 1); BuildFolders(); });
        var folderRow = new DockPanel();
        DockPanel.SetDock(_prevFolders, Dock.Left);
        DockPanel.SetDock(_nextFolders, Dock.Right);
        folderRow.Children.Add(_prevFolders);
        folderRow.Children.Add(_nextFolders);
        folderRow.Children.Add(_folderRow);
        // The mouse wheel scrolls the folder row one tile per notch: down moves right, up moves
        // left.
        folderRow.MouseWheel += (_, e) =>
        {
            _first = Math.Clamp(_first + (e.Delta < 0 ? 1 : -1), 0, Math.Max(0, store.Folders.Count - Visible));
            BuildFolders();
            // Marked handled so the wheel scrolls only the tiles and nothing around them.
            e.Handled = true;
        };
        root.Children.Add(folderRow);
        root.Children.Add(new TextBlock { Text = "PLAYING ORDER", FontFamily = Pixel, FontSize = 11, Foreground = Hex(Ink),
            Margin = new Thickness(0, 16, 0, 6) });
        // The order box normally holds the photo strip; BuildOrder swaps in a placeholder when
        // nothing is picked.
        _orderBox.Child = _orderRow;
        root.Children.Add(_orderBox);
        _orderNote.FontFamily = Body; _orderNote.FontSize = 12.5; _orderNote.Foreground = Hex(Soft);
        _orderNote.Margin = new Thickness(0, 6, 0, 0);
        root.Children.Add(_orderNote);
        root.Children.Add(new Border { Height = 1, Background = Hex("#E0D9F5"), Margin = new Thickness(0, 14, 0, 12) });

        // ---- 2 --- seconds + entrance ---------------------------------------------
        root.Children.Add(Head("2", "How it plays"));
        // The auto-width seconds column sits left, and the entrance choices fill the rest.
        var howRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        howRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
        howRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var secs = new StackPanel { Margin = new Thickness(0, 0, 40, 0) };
        secs.Children.Add(new TextBlock { Text = "SECONDS PER PHOTO", FontFamily = Pixel, FontSize = 10, Foreground = Hex(Soft), Margin = new Thickness(0, 0, 0, 6) });
        var secRow = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var s in new[] { 3, 5, 8, 12 })
        {
            // Each radio's Tag holds its seconds as an int for the Seconds property; 5 starts
            // checked.
            var rb = new RadioButton { Content = $"{s} SEC", Tag = s, GroupName = "secs", Style = (Style)FindResource("PixelChoice"), FontSize = 13, IsChecked = s == 5 };
            // Only the summary changes with the speed, since it shows the total running time.
            rb.Checked += (_, _) => Summary();
            _seconds.Add(rb);
            secRow.Children.Add(rb);
        }
        secs.Children.Add(secRow);
        var style = new StackPanel();
        style.Children.Add(new TextBlock { Text = "ENTRANCE", FontFamily = Pixel, FontSize = 10, Foreground = Hex(Soft), Margin = new Thickness(0, 0, 0, 6) });
        var styleRow = new WrapPanel();
        foreach (var (id, label, help) in new[]
        {
            ("wheel", "WHEEL", "Pip pulls a lever and the photo wheel turns"),
            ("fly", "FLY", "Every photo flies in from a random side and out the other"),
            ("paste", "PASTE", "The photo drops onto the page"),
            ("slide", "SLIDE", "A plain push to the left"),
            ("fade", "FADE", "A soft cross-fade")
        })
        {
            // Entrance ids go into Tag for Entrance to read. No handler is needed because nothing
            // on screen depends on them.
            var rb = new RadioButton { Content = label, Tag = id, GroupName = "style", Style = (Style)FindResource("PixelChoice"), FontSize = 13, IsChecked = id == "wheel", ToolTip = help, Margin = new Thickness(0, 0, 6, 6) };
            _styles.Add(rb);
            styleRow.Children.Add(rb);
        }
        style.Children.Add(styleRow);
        Grid.SetColumn(style, 1);
        howRow.Children.Add(secs);
        howRow.Children.Add(style);
        root.Children.Add(howRow);
        root.Children.Add(new Border { Height = 1, Background = Hex("#E0D9F5"), Margin = new Thickness(0, 10, 0, 12) });

        // ---- 3 --- music + shuffle side by side -----------------------------------
        root.Children.Add(Head("3", "Soundtrack"));
        var optRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        optRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.6, GridUnitType.Star) });
        optRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Music: a switch and Dot who blasts the track he's playing (with a
        // headphone icon by his right ear); beside him a dropdown of the tracks.
        _musicOn = music.Tracks.Count > 0;
        // Turning the switch on with no tracks goes through SetMusic(false), which pushes the
        // switch back off.
        _musicSwitch = Switch(_musicOn, v => { _musicOn = v && music.Tracks.Count > 0; if (v && music.Tracks.Count == 0) SetMusic(false); Summary(); });
        // With an empty list the switch starts disabled and the music starts off.
        _musicSwitch.IsEnabled = music.Tracks.Count > 0;
        var dot = new Image { Source = PlayerArt.Dot(Pals.Pose.Dj1), Stretch = Stretch.None,
            LayoutTransform = new System.Windows.Media.ScaleTransform(2.6, 2.6), SnapsToDevicePixels = true,
            Margin = new Thickness(14, 0, 8, 0) };
        // Nearest-neighbour scaling keeps the 2.6× enlarged sprite pixel-sharp instead of blurred.
        RenderOptions.SetBitmapScalingMode(dot, BitmapScalingMode.NearestNeighbor);
        // a single low-res dot is small on a bright window, so he has his own
        // high-contrast card to stand on
        var dotCard = new Border { Child = dot, Width = 52, Height = 52, Background = Hex(Red), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        // The dot's own margin is reset so it centres on its card.
        dot.Margin = new Thickness(0);
        dot.HorizontalAlignment = HorizontalAlignment.Center; dot.VerticalAlignment = VerticalAlignment.Center;
        _musicLine.FontFamily = Body; _musicLine.FontSize = 13; _musicLine.Foreground = Hex(Soft);
        var musicText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        musicText.Children.Add(new TextBlock { Text = "PLAY DOT'S LIST", FontFamily = MemoriesWindow.Hand, FontWeight = FontWeights.Bold, FontSize = 18, Foreground = Hex(Ink) });
        // TrackDropDown restyles _musicLine, so the styling set just above is replaced.
        musicText.Children.Add(TrackDropDown());
        var headphones = LineArt.Icon(LineArt.Note, Hex("#9B7BFF"), 26, 2);
        headphones.Margin = new Thickness(0, 0, 10, 0);
        var musicBox = new DockPanel();
        _musicSwitch.Margin = new Thickness(14, 0, 0, 0);
        DockPanel.SetDock(_musicSwitch, Dock.Left);
        DockPanel.SetDock(dotCard, Dock.Left);
        DockPanel.SetDock(headphones, Dock.Right);
        musicBox.Children.Add(_musicSwitch);
        musicBox.Children.Add(dotCard);
        musicBox.Children.Add(headphones);
        musicBox.Children.Add(musicText);
        // White framed box for the music column, with room on its right before the shuffle box.
        var musicWrap = new Border { Child = musicBox, BorderBrush = Hex(Ink), BorderThickness = new Thickness(3), Background = Brushes.White, Padding = new Thickness(0, 10, 0, 10), Margin = new Thickness(0, 0, 14, 0) };
        Grid.SetColumn(musicWrap, 0);
        optRow.Children.Add(musicWrap);

        // Shuffle: switch, an icon of photos crossing over, then the label.
        _shuffleSwitch = Switch(false, v => _shuffleOn = v);
        _shuffleSwitch.Margin = new Thickness(14, 0, 12, 0);
        // The icon is drawn from inline path data rather than a named LineArt shape.
        var shuffleIcon = LineArt.Icon("M3,7 H7 C12,7 12,17 17,17 H21 M18,14 L21,17 L18,20 M3,17 H7 C9,17 10,15.5 11,14 M13,10 C14,8.5 15,7 17,7 H21 M18,4 L21,7 L18,10", Hex("#6A4FD0"), 26, 2);
        shuffleIcon.Margin = new Thickness(0, 0, 8, 0);
        var shuffleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        shuffleRow.Children.Add(_shuffleSwitch);
        shuffleRow.Children.Add(shuffleIcon);
        shuffleRow.Children.Add(new TextBlock { Text = "SHUFFLE PHOTOS", FontFamily = Pixel, FontSize = 11, Foreground = Hex(Ink), VerticalAlignment = VerticalAlignment.Center });
        var shuffleWrap = new Border { Child = shuffleRow, BorderBrush = Hex(Ink), BorderThickness = new Thickness(3), Background = Brushes.White, Padding = new Thickness(0, 10, 0, 10), VerticalAlignment = VerticalAlignment.Stretch };
        Grid.SetColumn(shuffleWrap, 1);
        optRow.Children.Add(shuffleWrap);

        root.Children.Add(optRow);

        // ---- buttons --------------------------------------------------------------
        var actions = new DockPanel { Margin = new Thickness(0, 18, 0, 0) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        var cancel = new Button { Content = "CANCEL", Style = (Style)FindResource("PixelButton"), IsCancel = true, Margin = new Thickness(0, 0, 10, 0), Padding = new Thickness(22, 6, 22, 7) };
        // Start is the default button, so Enter starts the slideshow when it is enabled.
        _start.Content = "▶  START"; _start.Style = (Style)FindResource("PixelButtonGold"); _start.IsDefault = true;
        _start.Padding = new Thickness(30, 6, 30, 7);
        // DialogResult is set only with photos in the order; setting it closes the dialog and lets
        // the caller read the choices.
        _start.Click += (_, _) => { if (_order.Count > 0) DialogResult = true; };
        buttons.Children.Add(cancel);
        buttons.Children.Add(_start);
        DockPanel.SetDock(buttons, Dock.Right);
        _summary.FontFamily = Pixel; _summary.FontSize = 10; _summary.Foreground = Hex(Ink);
        _summary.VerticalAlignment = VerticalAlignment.Center; _summary.LineHeight = 18;
        actions.Children.Add(buttons);
        actions.Children.Add(_summary);
        root.Children.Add(actions);

        // The outer border wraps the whole layout, with its colour taken from the InkBrush
        // resource.
        Content = new Border
        {
            Background = Hex("#FBF8FF"), BorderBrush = (Brush)FindResource("InkBrush"), BorderThickness = new Thickness(3),
            Margin = new Thickness(16), Child = root
        };
        // First Refresh fills the order from the initial picks and draws everything that depends
        // on it.
        Refresh();
    }

    // ---- 3rd "Soundtrack" column -------------------------------------------------

    // The track list as a dropdown: the name of the song that will play, and a
    // little arrow that opens it so each one can be played or chosen.
    FrameworkElement TrackDropDown()
    {
        // This styling replaces what the constructor set before calling here, so Ink is the colour
        // the song name ends up with.
        _musicLine.FontFamily = Body; _musicLine.FontSize = 13; _musicLine.Foreground = Hex(Ink);
        _musicLine.TextTrimming = TextTrimming.CharacterEllipsis;
        _musicLine.VerticalAlignment = VerticalAlignment.Center;
        var arrow = new TextBlock { Text = "▾", FontSize = 14, Foreground = Hex("#6A4FD0"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(arrow, Dock.Right);
        var box = new Border
        {
            Child = new DockPanel { Children = { arrow, _musicLine } },
            BorderBrush = Hex(Ink), BorderThickness = new Thickness(2), Background = Brushes.White,
            Padding = new Thickness(10, 4, 10, 5), Margin = new Thickness(0, 6, 0, 0), Cursor = Cursors.Hand,
            MaxWidth = 320, HorizontalAlignment = HorizontalAlignment.Left,
            ToolTip = "Choose the song for the slideshow"
        };
        // Clicking anywhere on the box opens the song menu under it.
        box.MouseLeftButtonUp += (_, _) => OpenTrackMenu(box);
        // The song name is filled in once here; SetMusic updates it afterwards.
        UpdateTrackLine();
        return box;
    }

    // The chosen track is shown in the dropdown (and is what plays when music is on).
    void UpdateTrackLine()
    {
        var list = _music.Tracks;
        // An explicitly chosen, in-range track wins; otherwise the player's own current index,
        // with -1 raised to 0. With 3 tracks, _track -1 and Index -1, track 0 is shown.
        int shown = list.Count == 0 ? -1 : _track >= 0 && _track < list.Count ? _track : Math.Max(0, _music.Index);
        // With no tracks the box shows a prompt to add a song.
        _musicLine.Text = shown >= 0 ? Player.MusicPlayer.TitleOf(list[shown]) : "Add a song from your PC";
    }

    // Turns the soundtrack on/off, keeping the switch and Dot in step.
    void SetMusic(bool on)
    {
        // Any change to the music state goes through here, so the flag, switch and text stay in
        // step.
        bool has = _music.Tracks.Count > 0;
        _musicOn = on && has;
        _musicSwitch.IsEnabled = has;
        _musicSwitch.Opacity = has ? 1 : 0.5;
        // Pushes the state through the switch's Tag setter, which repaints without calling the
        // change callback again.
        if (_musicSwitch.Tag is Action<bool> sync) sync(_musicOn);
        UpdateTrackLine();
        Summary();
    }

    // The song list opens as a dropdown menu under the list, so each one can be
    // played or chosen without leaving for the Music window.
    void OpenTrackMenu(FrameworkElement anchor)
    {
        var list = _music.Tracks;
        var menu = new ContextMenu
        {
            PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            MinWidth = Math.Max(240, anchor.ActualWidth), MaxHeight = 340
        };
        // The tick goes on the explicitly chosen track, otherwise on the player's current one.
        int current = list.Count == 0 ? -1 : _track >= 0 ? _track : Math.Max(0, _music.Index);
        for (int i = 0; i < list.Count; i++)
        {
            // Copied per iteration so each item's click captures its own index and not the loop
            // variable.
            int index = i;
            // Only the name: the track's own length comes from the file itself.
            var item = new MenuItem { Header = Player.MusicPlayer.TitleOf(list[i]), IsCheckable = true, IsChecked = i == current };
            // Picking a song both sets it and turns music on.
            item.Click += (_, _) => { _track = index; SetMusic(true); };
            menu.Items.Add(item);
        }
        // The separator appears only when songs are listed above the add entry.
        if (list.Count > 0) menu.Items.Add(new Separator());
        var addSong = new MenuItem { Header = "Add a song from my PC…" };
        addSong.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Pick a song",
                Filter = "Songs (*.mp3;*.m4a;*.wav;*.wma;*.aac)|*.mp3;*.m4a;*.wav;*.wma;*.aac|All files (*.*)|*.*",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)
            };
            // Nothing happens if the file dialog is cancelled.
            if (dialog.ShowDialog(this) != true) return;
            _music.Add(new[] { dialog.FileName });
            // Finds the added file in the player's list, ignoring case; if it isn't found the
            // previous choice is kept.
            int at = _music.Tracks.ToList().FindIndex(t => string.Equals(t, dialog.FileName, StringComparison.OrdinalIgnoreCase));
            _track = at >= 0 ? at : _track;
            SetMusic(true);
        };
        menu.Items.Add(addSong);
        // Opened from code, since the menu hangs off a left click rather than a right click.
        menu.IsOpen = true;
    }

    // ◀ ▶ — little pixel arrows at either end of the memories row.
    void ArrowButton(Button b, string icon, string tip, Action click)
    {
        // Fills in a button made by the window; the click action is what moves _first.
        b.Content = LineArt.Icon(icon, Hex(Ink), 22, 2.5);
        b.ToolTip = tip;
        b.Width = 40;
        b.Margin = new Thickness(0);
        b.Padding = new Thickness(0);
        b.Style = (Style)FindResource("PixelButton");
        b.Click += (_, _) => click();
    }

    // ---- the memories row: a window that slides along the list of memories ------
    void BuildFolders()
    {
        _folderRow.Children.Clear();
        var folders = _store.Folders;
        // Clamps again in case the folder count dropped below what _first assumed.
        _first = Math.Clamp(_first, 0, Math.Max(0, folders.Count - Visible));
        _prevFolders.IsEnabled = _first > 0;
        // Next is enabled only while folders lie past the visible window. With 6 folders and
        // _first 2, indexes 2 to 5 show and Next is disabled.
        _nextFolders.IsEnabled = _first + Visible < folders.Count;
        _prevFolders.Opacity = _prevFolders.IsEnabled ? 1 : 0.35;
        _nextFolders.Opacity = _nextFolders.IsEnabled ? 1 : 0.35;
        // Draws at most Visible tiles, fewer near the end of a short list.
        for (int i = _first; i < Math.Min(folders.Count, _first + Visible); i++)
        {
            string folder = folders[i];
            int count = _store.Count(folder);
            bool picked = _picked.Contains(folder);
            bool empty = count == 0;
            // The memory's own little picture is the whole tile; the tick sits on it.
            var icon = LineArt.Icon(LineArt.For(folder), Hex(empty ? "#B9B1D6" : Ink), 26, 2);
            // Round white badge holding the folder's line icon, greyed when the folder has no
            // photos.
            var iconBadge = new Border { Width = 40, Height = 40, CornerRadius = new CornerRadius(20), BorderBrush = Hex(empty ? "#C9C2E4" : Ink), BorderThickness = new Thickness(2), Background = Brushes.White, Child = icon, HorizontalAlignment = HorizontalAlignment.Left };
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            icon.VerticalAlignment = VerticalAlignment.Center;
            // little tick corner when picked
            var tick = new Border { Width = 22, Height = 22, BorderBrush = Hex(empty ? "#C9C2E4" : Ink), BorderThickness = new Thickness(2), Background = Brushes.White, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
            // The tick box is always drawn; the check mark only appears when the folder is picked.
            if (picked) tick.Child = LineArt.Icon(LineArt.Check, Hex(Ink), 16, 3);
            var grid = new Grid();
            grid.Children.Add(iconBadge);
            grid.Children.Add(tick);
            var name = new TextBlock { Text = folder.ToUpperInvariant(), FontFamily = Pixel, FontSize = 10, Foreground = Hex(empty ? "#B9B1D6" : Ink), Margin = new Thickness(0, 8, 0, 2), TextTrimming = TextTrimming.CharacterEllipsis };
            var meta = new TextBlock { Text = empty ? "NO PHOTOS YET" : $"{count} {(count == 1 ? "PHOTO" : "PHOTOS")}", FontFamily = Pixel, FontSize = 8, Foreground = Hex(empty ? "#B9B1D6" : Soft) };
            // Only the leftmost tile gets a left margin, so the row keeps a gap after the ◀
            // button.
            var chip = new Border
            {
                Width = 172, Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(i == _first ? 8 : 0, 0, 8, 6), BorderBrush = Hex(empty ? "#C9C2E4" : Ink), BorderThickness = new Thickness(3),
                Background = Hex(picked ? Gold : empty ? "#F1EEFA" : "#FFFFFF"),
                Child = new StackPanel { Children = { grid, name, meta } },
                Cursor = empty ? Cursors.Arrow : Cursors.Hand,
                Effect = empty ? null : new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(59, 42, 85), Opacity = 0.35, BlurRadius = 0, ShadowDepth = 3, Direction = 270 }
            };
            // Empty folders get no handler and can't be picked. A click removes the folder if
            // picked, otherwise adds it.
            if (!empty) chip.MouseLeftButtonUp += (_, _) => { if (!_picked.Remove(folder)) _picked.Add(folder); Refresh(); };
            _folderRow.Children.Add(chip);
        }
    }

    // ---- the playing order -------------------------------------------------------
    void Refresh()
    {
        // keep the chosen order, drop folders that are out, append new ones in date order
        _order.RemoveAll(m => !_picked.Contains(m.Category));
        // New photos are appended in date order after the ones the user already arranged; photos
        // still picked keep their place.
        foreach (var m in _store.Items.Where(m => _picked.Contains(m.Category)).OrderBy(m => m.Date))
            if (!_order.Contains(m)) _order.Add(m);
        // Redraws all views, because both the tile ticks and the photo strip depend on the picks.
        BuildFolders();
        BuildOrder();
        Summary();
    }

    /// <summary>
    /// Rebuilds the whole photo strip from _order, so every polaroid's captured index matches its
    /// current position.
    /// </summary>
    void BuildOrder()
    {
        _orderRow.Children.Clear();
        if (_order.Count == 0)
        {
            // With nothing in the order the strip is swapped out for a framed hint.
            _orderBox.Child = new Border { Child = new TextBlock
            {
                Text = "Pick at least one category with photos to begin.",
                FontFamily = Body, FontSize = 13, Foreground = Hex(Soft),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            }, BorderBrush = Hex("#B9ABF0"), BorderThickness = new Thickness(2), Background = Hex("#F4F0FF"), MinHeight = 96 };
            if (_orderBox.Child is Border wrap) wrap.BorderThickness = new Thickness(2);
            _orderNote.Text = "";
            return;
        }
        // Puts the strip back in the box in case the hint had replaced it.
        _orderBox.Child = _orderRow;
        for (int i = 0; i < _order.Count; i++)
        {
            int index = i;
            var m = _order[i];
            FrameworkElement thumb;
            // Loads a thumbnail at size 160; a null result gets a dark tile with a play mark
            // instead.
            var img = _store.Load(m, 160);
            if (img != null)
                thumb = new System.Windows.Controls.Image { Source = img, Stretch = Stretch.UniformToFill, Width = 64, Height = 68 };
            else
                thumb = new Grid { Width = 64, Height = 68, Background = Hex("#1B1245"), Children =
                    { new TextBlock { Text = "▶", Foreground = Hex(Gold), FontSize = 20, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } } };
            // Polaroids tilt alternately −3° and +3° and accept drops so they can be reordered.
            var polaroid = new Border
            {
                Child = thumb, Background = Hex("#FFFDF6"), Padding = new Thickness(4, 4, 4, 14),
                Margin = new Thickness(0, 4, 12, 8), Cursor = Cursors.SizeAll,
                ToolTip = m.Heading.Length > 0 ? m.Heading : "Untitled",
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new System.Windows.Media.RotateTransform(i % 2 == 0 ? -3 : 3),
                AllowDrop = true,
                Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = Color.FromRgb(59, 42, 85), Opacity = 0.3, BlurRadius = 4, ShadowDepth = 2 }
            };
            // drag & drop — grab a photo and move it to where it should play
            polaroid.MouseLeftButtonDown += (_, _) => _dragFrom = index;
            // Starts a move drag only while the button is held over the same polaroid that was
            // pressed.
            polaroid.MouseMove += (s, e) => { if (e.LeftButton == MouseButtonState.Pressed && _dragFrom == index) DragDrop.DoDragDrop(polaroid, "photo", DragDropEffects.Move); };
            // Every polaroid accepts the drag as a move.
            polaroid.DragOver += (_, e) => { e.Effects = DragDropEffects.Move; e.Handled = true; };
            polaroid.Drop += (_, e) =>
            {
                // Ignores drops with no drag under way, onto the dragged photo itself, or with a
                // stale index.
                if (_dragFrom < 0 || _dragFrom == index || _dragFrom >= _order.Count) return;
                // Remove, then insert at the target index. In [A,B,C,D], dragging A onto C gives
                // [B,C,A,D]; dragging D onto B gives [A,D,B,C].
                var moved = _order[_dragFrom];
                _order.RemoveAt(_dragFrom);
                _order.Insert(index, moved);
                _dragFrom = -1;
                // Rebuilt at once so the indexes captured by the handlers match the new order.
                BuildOrder();
                Summary();
                e.Handled = true;
            };
            _orderRow.Children.Add(polaroid);
        }
        _orderNote.Text = $"Drag the photos to change the order. Shuffle is below.";
    }

    /// <summary>
    /// Keeps the Start button and the bottom summary in step with the order, speed and music.
    /// </summary>
    void Summary()
    {
        int n = _order.Count;
        int secs = Seconds;
        // Start is usable only with at least one photo, just like its click handler.
        _start.IsEnabled = n > 0;
        _start.Opacity = n > 0 ? 1 : 0.45;
        // The total is photos × seconds: 7 photos at 8 SEC show 56 SEC TOTAL.
        _summary.Text = n <= 0
            ? $"NOTHING PICKED\nMUSIC {(WithMusic ? "ON" : "OFF")}"
            : $"{n} {(n == 1 ? "PHOTO" : "PHOTOS")} · {secs} SEC EACH · {n * secs} SEC TOTAL\nMUSIC {(WithMusic ? "ON" : "OFF")}";
    }
}
