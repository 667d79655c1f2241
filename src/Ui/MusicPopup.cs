/*
 * Shows an always-on-top player window for the shared MusicPlayer, placed on the monitor under a
 * pal and kept to one visible instance through a static field. The constructor builds the layout
 * once, then hooks Refresh to the player's Changed event and UpdateProgress to its Progress event.
 * Refresh rewrites the header and rebuilds up to three track rows, and UpdateProgress moves the
 * seek meter and the time text. The window closes itself when it loses focus, except just after
 * creation, and it unhooks both events on close. Transport and SongRow are static so other pages
 * can build the same controls.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeskPals.App.Pals;
using DeskPals.App.Player;
using DeskPals.App.Util;

namespace DeskPals.App.Ui;

/// <summary>The one player surface. Tapping Dot opens a track list with live progress.</summary>
internal sealed class MusicPopup : PixelWindow
{
    /// <summary>
    /// The popup opened by ShowNear, if any. The Closed handler clears it, so a later call builds a
    /// fresh window.
    /// </summary>
    private static MusicPopup? _open;
    private readonly MusicPlayer _player;
    private readonly Action _openPage;
    private readonly Image _icon = Pic(null, 4);
    private readonly TextBlock _title = new()
    {
        FontFamily = Font("PixelFont"), FontSize = 22, Foreground = Brushes.White,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    private readonly TextBlock _sub = new()
    {
        FontFamily = Font("BodyFont"), FontSize = 14, Foreground = new SolidColorBrush(Color.FromRgb(255, 227, 229)),
        Margin = new Thickness(0, 3, 0, 0),
    };
    private readonly StackPanel _rows = new();
    private readonly Image _play = Pic(null, 3);
    private readonly Image _shuffle = Pic(null, 3);
    private readonly Image _repeat = Pic(null, 3);
    private readonly Meter _seek = new("#D9CCFF", "#FFCC4D", 14);
    private readonly TextBlock _time = new()
    {
        FontFamily = Font("BodyFont"), FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 3, 0, 0),
    };
    /// <summary>
    /// Set when the instance is constructed, not when it is shown. The Deactivated handler uses it
    /// to ignore focus loss in the first 600 ms.
    /// </summary>
    private DateTime _opened = DateTime.Now;
    /// <summary>
    /// The work area the window recentres in. It stays empty for Preview windows, so those are
    /// never moved.
    /// </summary>
    private Rect _centreIn;

    public static void ShowNear(Rect pal, Action openPage)
    {
        // Nothing opens without a running application and a current player.
        if (Application.Current is null || MusicPlayer.Current is not { } player) return;
        // A popup that is already visible is brought forward instead of opening a second one.
        if (_open is { IsVisible: true })
        {
            _open.Activate();
            return;
        }

        _open = new MusicPopup(player, openPage)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        // The work area of the monitor that holds the centre of the pal's rectangle.
        Rect screen = Monitors.WorkAreaAt(new Point(pal.Left + pal.Width / 2, pal.Top + pal.Height / 2));
        _open._centreIn = screen;
        // Centre it on the screen and let the height happen, so the art fits above
        // the track list instead of running off the bottom.
        _open.Left = screen.Left + (screen.Width - _open.Width) / 2;
        // The real height is unknown until SizeToContent measures the window, so 560 is used as
        // the expected height for the first placement. The SizeChanged handler then recentres
        // using ActualHeight.
        _open.Top = screen.Top + Math.Max(0, (screen.Height - 560) / 2);
        _open.Show();
        Native.Raise(_open);
    }

    /// <summary>Builds the window off-screen, for sizing or screenshots.</summary>
    internal static MusicPopup Preview(MusicPlayer player)
    {
        // The preview is not stored in the static field, so it never blocks or replaces the popup
        // that ShowNear tracks.
        MusicPopup p = new(player, () => { })
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -6000,
            Top = 0,
            ShowActivated = false,
        };
        p.Show();
        return p;
    }

    private MusicPopup(MusicPlayer player, Action openPage)
    {
        _player = player;
        _openPage = openPage;
        Title = "Dot - Music";
        Width = 480;
        // The width is fixed at 480 while the height follows the content, which grows with the
        // number of track rows.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Topmost = true;
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/DeskPals.ico"));
        Content = Build();
        // Changed rebuilds everything and Progress only updates the seek bar and the clock. Both
        // are removed on Closed so the player no longer calls into, or holds a reference to, a
        // closed window.
        _player.Changed += Refresh;
        _player.Progress += UpdateProgress;
        Closed += (_, _) =>
        {
            _player.Changed -= Refresh;
            _player.Progress -= UpdateProgress;
            // The reference check keeps a closing window from clearing the field when another
            // instance now owns it.
            if (ReferenceEquals(_open, this)) _open = null;
        };
        Deactivated += (_, _) =>
        {
            // Focus loss within 600 ms of construction is ignored, so the activation that happens
            // while the window is shown does not close it at once.
            if ((DateTime.Now - _opened).TotalMilliseconds > 600)
            {
                // The check is queued and IsActive is read again when it runs, so a window that
                // regained focus in the meantime stays open.
                Dispatcher.BeginInvoke(() =>
                {
                    if (!IsActive) Close();
                });
            }
        };
        // As the list grows the height grows too. Re-centre so it never runs off
        // the top, which is where the player buttons live.
        SizeChanged += (_, _) =>
        {
            // This skips the moment before ShowNear has set a work area, and any measure with no
            // height yet.
            if (_centreIn.Width <= 0 || ActualHeight <= 0) return;
            // With a work area at top 0 and height 1040, a 700-high window gets Top = 170. A
            // window taller than the work area is pinned to its top.
            Top = _centreIn.Top + Math.Max(0, (_centreIn.Height - ActualHeight) / 2);
        };
        // The first Refresh fills the labels and rows before the window is shown.
        Refresh();
    }

    internal static FontFamily Font(string key) => (FontFamily)Application.Current.FindResource(key);

    internal static Image Pic(BitmapSource? source, double scale)
    {
        Image img = new()
        {
            Source = source,
            Stretch = System.Windows.Media.Stretch.None,
            SnapsToDevicePixels = true,
        };
        RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        // Stretch None plus nearest-neighbour scaling keeps pixel art sharp under the layout
        // transform. A scale of 1 skips the transform.
        if (scale != 1) img.LayoutTransform = new ScaleTransform(scale, scale);
        return img;
    }

    private UIElement Build()
    {
        // One panel holds the now-playing tile, the track rows and the controls.
        Border art = new()
        {
            Child = _icon,
            Width = 76, Height = 76,
            Background = Meter.Hex("#B9D4FF"),
            BorderBrush = (Brush)FindResource("InkBrush"), BorderThickness = new Thickness(3),
            Margin = new Thickness(0, 0, 16, 0),
        };
        StackPanel labels = new() { VerticalAlignment = VerticalAlignment.Center };
        labels.Children.Add(_title);
        labels.Children.Add(_sub);
        DockPanel now = new() { Margin = new Thickness(18, 14, 18, 14) };
        DockPanel.SetDock(art, Dock.Left);
        now.Children.Add(art);
        now.Children.Add(labels);
        Border nowTile = new()
        {
            Child = now,
            Background = Meter.Hex("#E63946"),
            BorderBrush = (Brush)FindResource("InkBrush"), BorderThickness = new Thickness(0, 0, 0, 4),
        };

        StackPanel transport = Transport(_player, _shuffle, _play, _repeat, true);
        transport.HorizontalAlignment = HorizontalAlignment.Center;
        transport.Margin = new Thickness(0, 14, 0, 12);

        // Every drag step seeks the player and redraws the clock right away, without waiting for
        // the next Progress event.
        _seek.Moved += v =>
        {
            _player.Seek(v);
            UpdateProgress();
        };

        TextBlock hint = new()
        {
            Text = "Click a song to play it.", Style = (Style)FindResource("Soft"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Button open = new() { Content = "OPEN PLAYER", Style = (Style)FindResource("PixelButtonPrimary"), Padding = new Thickness(14, 4, 14, 5), FontSize = 15 };
        // The callback runs before the popup closes.
        open.Click += (_, _) =>
        {
            _openPage();
            Close();
        };
        DockPanel foot = new() { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(open, Dock.Right);
        foot.Children.Add(open);
        foot.Children.Add(hint);

        StackPanel body = new() { Margin = new Thickness(18, 14, 18, 16) };
        body.Children.Add(_rows);
        body.Children.Add(transport);
        body.Children.Add(_seek);
        body.Children.Add(_time);
        body.Children.Add(foot);

        Border rest = new() { Child = body, Background = Meter.Hex("#FFF1E6") };

        System.Windows.Controls.ContentControl card = new()
        {
            Style = (Style)FindResource("PixelCard"),
            Padding = new Thickness(0),
            Content = new StackPanel { Children = { nowTile, rest } },
        };
        return new Grid
        {
            Margin = new Thickness(24, 20, 24, 26),
            Children = { card },
        };
    }

    private void Refresh()
    {
        bool playing = _player.IsPlaying;
        // A track can be selected (Index >= 0) while paused. Both the art and the text treat that
        // differently from having no track selected.
        bool has = _player.Index >= 0;
        bool any = _player.Tracks.Count > 0;
        // Dot shows the music pose while playing or while any track is selected, and the idle pose
        // otherwise.
        _icon.Source = PlayerArt.Dot(playing || has ? Pose.Music : Pose.Idle);
        _play.Source = PlayerArt.PlayButton(playing);
        _shuffle.Source = PlayerArt.Shuffle(_player.Shuffle, true);
        _repeat.Source = PlayerArt.Repeat(_player.Repeat, true);
        _title.Text = (_player.CurrentTitle ?? (any ? "Press play" : "No songs yet")).ToUpperInvariant();
        // The subtitle checks playing first, then a selected but paused track, then whether any
        // tracks exist.
        _sub.Text = playing ? "Dot is on the decks" : has ? "Paused" : any ? "Dot is ready when you are" : "Add songs on the Music page";

        // Rows are rebuilt from scratch on every Changed event, so each row's current and playing
        // state is fixed when it is drawn.
        _rows.Children.Clear();
        // Show the playing run first, then the next tracks, so the current song
        // is always in view.
        int start = Math.Max(0, _player.Index);
        // The list wraps with the modulo. With five tracks and Index 3, the rows are tracks 3, 4
        // and 0. With no selection (Index -1), it starts at 0. With zero tracks the loop does not
        // run, so the modulo never divides by zero.
        for (int k = 0; k < Math.Min(3, _player.Tracks.Count); k++)
        {
            // i is declared inside the loop, so each row's click lambda captures its own track
            // index.
            int i = (start + k) % _player.Tracks.Count;
            // Clicking the current row pauses or resumes, and any other row starts that track.
            _rows.Children.Add(SongRow(MusicPlayer.TitleOf(_player.Tracks[i]), i, i == _player.Index, _player.IsPlaying, _player.Length,
                () => { if (i == _player.Index) _player.Toggle(); else _player.Play(i); }));
        }
        if (_player.Tracks.Count == 0)
        {
            _rows.Children.Add(new TextBlock
            {
                Text = "Open the player and press Add songs.", Style = (Style)FindResource("Soft"),
                Margin = new Thickness(0, 0, 0, 8),
            });
        }

        UpdateProgress();
    }

    /// <summary>
    /// Shuffle, previous, play, next and repeat in a row, wired to the player; the Music page has
    /// the same row. Without a player (a preview) the glyphs do nothing.
    /// </summary>
    internal static StackPanel Transport(MusicPlayer? p, Image shuffle, Image play, Image repeat, bool ink)
    {
        Image prev = Pic(PlayerArt.Previous(ink), 3);
        Image next = Pic(PlayerArt.Next(ink), 3);
        // Shuffle, play and repeat are passed in because their pictures change with player state
        // and the caller swaps their Source. Previous and next never change, so they are built
        // here.
        play.Cursor = shuffle.Cursor = repeat.Cursor = next.Cursor = prev.Cursor = Cursors.Hand;
        prev.Margin = new Thickness(18, 0, 22, 0);
        next.Margin = new Thickness(22, 0, 18, 0);
        // Each control acts on button release.
        shuffle.MouseLeftButtonUp += (_, _) => p?.ToggleShuffle();
        repeat.MouseLeftButtonUp += (_, _) => p?.CycleRepeat();
        prev.MouseLeftButtonUp += (_, _) => p?.Previous();
        next.MouseLeftButtonUp += (_, _) => p?.Next();
        play.MouseLeftButtonUp += (_, _) => p?.Toggle();
        System.Windows.Automation.AutomationProperties.SetName(play, "Play or pause");
        StackPanel transport = new() { Orientation = Orientation.Horizontal };
        foreach (Image glyph in new[] { shuffle, prev, play, next, repeat }) transport.Children.Add(glyph);
        return transport;
    }

    /// <summary>One numbered song; the Music page lists its songs with these rows too.</summary>
    internal static Border SongRow(string title, int index, bool current, bool playing, TimeSpan length, Action click)
    {
        Brush ink = Meter.Hex("#3B2A55");
        // The current row shows the note picture. Other rows show a 1-based number, so index 0
        // shows "1".
        UIElement sign = current
            ? Pic(PlayerArt.Note(), 3)
            : new TextBlock { Text = (index + 1).ToString(), FontFamily = Font("PixelFont"), FontSize = 16, Foreground = ink };
        // The casts hold because sign is a TextBlock exactly when the row is not current.
        if (!current)
        {
            ((TextBlock)sign).HorizontalAlignment = HorizontalAlignment.Center;
            ((TextBlock)sign).VerticalAlignment = VerticalAlignment.Center;
        }
        Border mark = new()
        {
            Child = sign, Width = 46, Height = 46,
            BorderBrush = ink, BorderThickness = new Thickness(3),
            Background = current ? Meter.Hex("#E63946") : Brushes.White,
            Margin = new Thickness(0, 0, 14, 0),
        };
        TextBlock name = new()
        {
            Text = title.ToUpperInvariant(), FontFamily = Font("PixelFont"),
            FontSize = 15, Foreground = ink, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        // Only the current row says playing or paused; every other row says "song".
        TextBlock state = new()
        {
            Text = current ? (playing ? "playing" : "paused") : "song", FontFamily = Font("BodyFont"),
            FontSize = 12.5, Foreground = Meter.Hex("#7A5BCB"), Margin = new Thickness(0, 2, 0, 0),
        };
        // Only the current row shows a duration, and only when the length is known to be above
        // zero.
        TextBlock time = new()
        {
            Text = current && length > TimeSpan.Zero ? MusicPlayer.Clock(length) : "",
            FontFamily = Font("PixelFont"), FontSize = 18, Foreground = Meter.Hex("#E63946"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 4, 0),
        };
        DockPanel layout = new();
        DockPanel.SetDock(mark, Dock.Left);
        DockPanel.SetDock(time, Dock.Right);
        layout.Children.Add(mark);
        layout.Children.Add(time);
        layout.Children.Add(new StackPanel
        {
            Children = { name, state }, VerticalAlignment = VerticalAlignment.Center,
        });

        Border row = new()
        {
            Child = layout, Padding = new Thickness(8, 6, 8, 6),
            Margin = new Thickness(0, 0, 0, 6), Cursor = Cursors.Hand,
            Background = current ? Meter.Hex("#FFD9DF") : Brushes.Transparent,
        };
        // Hover changes only non-current rows, so the current row keeps its pink highlight.
        row.MouseEnter += (_, _) =>
        {
            if (!current) row.Background = Meter.Hex("#FFE6D2");
        };
        row.MouseLeave += (_, _) =>
        {
            if (!current) row.Background = Brushes.Transparent;
        };
        row.MouseLeftButtonUp += (_, _) => click();
        return row;
    }

    private void UpdateProgress()
    {
        // At 30 s into a 120 s track the meter gets 0.25. A zero length gives 0.
        _seek.SetValue(_player.Length > TimeSpan.Zero ? _player.Position.TotalSeconds / _player.Length.TotalSeconds : 0);
        // The clock is blank when no track is selected.
        _time.Text = _player.Index < 0 ? "" : MusicPlayer.Clock(_player.Position) + " / " + MusicPlayer.Clock(_player.Length);
        _time.Foreground = (Brush)FindResource("InkSoftBrush");
    }
}
