using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DeskPals.App.Memories;
using DeskPals.App.Pals;
using DeskPals.App.Player;

namespace DeskPals.App.Ui;

/// <summary>The slideshow: the chosen moments full screen, one after another, each coming in
/// the way the setup picked and wearing a sticker, while Dot plays the chosen song. It ends
/// after the last one, or on Escape.</summary>
internal sealed class SlideshowWindow : Window
{
    private readonly MemoryStore _store;
    private readonly List<Memory> _order;
    private readonly string _entrance;
    private readonly bool _withMusic;
    private readonly Grid _stage = new() { ClipToBounds = true };
    private readonly TextBlock _count = new()
    {
        FontFamily = MemoriesWindow.Font("PixelFont"), FontSize = 14, Foreground = MemoriesWindow.Hex(MemoriesWindow.Lilac),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(30, 0, 0, 24),
    };
    private readonly RotateTransform _lever = new();
    private readonly DispatcherTimer _timer;
    private readonly Random _random = new();
    private readonly List<string> _stickers;
    private FrameworkElement? _shown;
    private int _at = -1;

    public SlideshowWindow(MemoryStore store, MusicPlayer music, List<Memory> chosen, int seconds, bool shuffle,
        bool withMusic, string entrance, int track)
    {
        _store = store;
        _entrance = entrance;
        _withMusic = withMusic;
        // Shuffle is the order of the photos; the music keeps its own.
        _order = shuffle ? chosen.OrderBy(_ => _random.Next()).ToList() : chosen;
        // The stickers already on the journal's pages go on the photos, or the pack's reactions
        // while there are none. Bubbles are left out: their words belong to their page.
        _stickers = store.Stickers.Select(s => s.Key).Where(k => !StickerLibrary.IsBubble(k)).Distinct().ToList();
        if (_stickers.Count == 0) _stickers = [.. StickerLibrary.Groups[1].Keys];
        Title = "Desk Pals - Slideshow";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
        Topmost = true;
        Background = MemoriesWindow.Hex("#1B1245");
        Icon = new BitmapImage(new Uri("pack://application:,,,/Assets/DeskPals.ico"));

        Grid root = new();
        root.Children.Add(_stage);
        root.Children.Add(_count);
        // On the wheel, Pip stands by the lever she pulls for every turn.
        if (entrance is not ("fly" or "paste" or "slide" or "fade"))
        {
            Grid lever = new() { Width = 28, Height = 110, RenderTransformOrigin = new Point(0.5, 1), RenderTransform = _lever };
            lever.Children.Add(new Border { Width = 10, Margin = new Thickness(0, 20, 0, 0), Background = MemoriesWindow.Hex("#C9C2E4"), BorderBrush = MemoriesWindow.Hex(MemoriesWindow.Ink), BorderThickness = new Thickness(2) });
            lever.Children.Add(new Border { Height = 28, CornerRadius = new CornerRadius(14), VerticalAlignment = VerticalAlignment.Top, Background = MemoriesWindow.Hex("#E63946"), BorderBrush = MemoriesWindow.Hex(MemoriesWindow.Ink), BorderThickness = new Thickness(2) });
            Image pip = MusicPopup.Pic(SpriteFactory.Get(PalCatalog.Get("Pip"))[Pose.Idle], 4);
            pip.VerticalAlignment = VerticalAlignment.Bottom;
            StackPanel pull = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(40, 0, 0, 60) };
            pull.Children.Add(pip);
            pull.Children.Add(lever);
            root.Children.Add(pull);
        }
        // While the music plays Dot bobs along in the corner, the way she does on the desk.
        if (withMusic)
        {
            Image dot = MusicPopup.Pic(PlayerArt.Dot(Pose.Dj1), 5);
            dot.HorizontalAlignment = HorizontalAlignment.Right;
            dot.VerticalAlignment = VerticalAlignment.Bottom;
            dot.Margin = new Thickness(0, 0, 40, 30);
            TranslateTransform bob = new();
            dot.RenderTransform = bob;
            bob.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, -10, TimeSpan.FromMilliseconds(300)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            root.Children.Add(dot);
        }
        Content = root;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        _timer.Tick += (_, _) => Advance();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        Loaded += (_, _) =>
        {
            if (withMusic) music.Play(track >= 0 ? track : Math.Max(0, music.Index));
            Advance();
            _timer.Start();
        };
        Closed += (_, _) =>
        {
            _timer.Stop();
            // The song was the slideshow's, so it pauses with it.
            if (withMusic && music.IsPlaying) music.Toggle();
        };
    }

    /// <summary>One moment on the stage: the instant photo with a sticker on its corner, or the
    /// video playing in its frame.</summary>
    private FrameworkElement Slide(Memory m)
    {
        double photo = Math.Max(200, (ActualHeight - 160) / 1.25);
        FrameworkElement polaroid = MemoriesWindow.Polaroid(_store, m, photo, _random.Next(-4, 5), m.Tape);
        if (m.Video && polaroid.Tag is Grid frame)
            frame.Children.Add(new MediaElement { Source = new Uri(_store.PathOf(m)), Stretch = Stretch.UniformToFill, IsMuted = _withMusic });
        FrameworkElement sticker = StickerLibrary.Thumb(_store, _stickers[_random.Next(_stickers.Count)], photo * 0.3);
        sticker.HorizontalAlignment = HorizontalAlignment.Right;
        sticker.VerticalAlignment = VerticalAlignment.Top;
        sticker.RenderTransformOrigin = new Point(0.5, 0.5);
        ScaleTransform pop = new(0, 0);
        sticker.RenderTransform = pop;
        // The sticker slaps on once the photo has landed.
        foreach (DependencyProperty axis in new[] { ScaleTransform.ScaleXProperty, ScaleTransform.ScaleYProperty })
            pop.BeginAnimation(axis, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(350))
            { BeginTime = TimeSpan.FromMilliseconds(900), EasingFunction = new BackEase { Amplitude = 0.6 } });
        Grid slide = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new TransformGroup { Children = { new RotateTransform(), new TranslateTransform() } },
        };
        slide.Children.Add(polaroid);
        slide.Children.Add(sticker);
        return slide;
    }

    private static void Run(Animatable target, DependencyProperty property, double from, double to, IEasingFunction ease) =>
        target.BeginAnimation(property, new DoubleAnimation(from, to, TimeSpan.FromMilliseconds(800)) { EasingFunction = ease });

    private void Advance()
    {
        // After the last photo has had its time, the show is over.
        if (++_at >= _order.Count)
        {
            Close();
            return;
        }
        _count.Text = $"{_at + 1} / {_order.Count}   ·   ESC ENDS THE SHOW";
        FrameworkElement? old = _shown;
        FrameworkElement next = _shown = Slide(_order[_at]);
        _stage.Children.Add(next);
        var (turn, move) = Parts(next);
        double w = ActualWidth, h = ActualHeight;
        IEasingFunction ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        TimeSpan fadeAt = TimeSpan.FromMilliseconds(500);
        switch (_entrance)
        {
            case "fly":
            {
                // In from a random side, with a spin, and the last one out the other side.
                Vector from = _random.Next(4) switch { 0 => new(-w, 0), 1 => new(w, 0), 2 => new(0, -h), _ => new(0, h) };
                Run(move, TranslateTransform.XProperty, from.X, 0, ease);
                Run(move, TranslateTransform.YProperty, from.Y, 0, ease);
                Run(turn, RotateTransform.AngleProperty, _random.Next(2) == 0 ? -30 : 30, 0, ease);
                if (old is not null)
                {
                    Run(Parts(old).Move, TranslateTransform.XProperty, 0, -from.X, ease);
                    Run(Parts(old).Move, TranslateTransform.YProperty, 0, -from.Y, ease);
                }
                break;
            }
            case "paste":
                // Dropped onto the page from above; the last one stays underneath until covered.
                Run(move, TranslateTransform.YProperty, -h, 0, new BounceEase { Bounces = 1, Bounciness = 4 });
                fadeAt = TimeSpan.FromMilliseconds(800);
                break;
            case "slide":
                Run(move, TranslateTransform.XProperty, w, 0, ease);
                if (old is not null) Run(Parts(old).Move, TranslateTransform.XProperty, 0, -w, ease);
                break;
            case "fade":
                next.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(800)));
                fadeAt = TimeSpan.Zero;
                break;
            default:
                // The wheel: every photo rides a big wheel turning about a hub far below the
                // screen, and Pip pulls the lever that turns it.
                next.RenderTransformOrigin = new Point(0.5, 3);
                Run(turn, RotateTransform.AngleProperty, 40, 0, ease);
                if (old is not null) Run(Parts(old).Turn, RotateTransform.AngleProperty, 0, -40, ease);
                _lever.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation(0, 50, TimeSpan.FromMilliseconds(250)) { AutoReverse = true });
                break;
        }
        if (old is null) return;
        // The last photo fades away once the new one is in, and then leaves the stage.
        DoubleAnimation gone = new(0, TimeSpan.FromMilliseconds(300)) { BeginTime = fadeAt };
        gone.Completed += (_, _) => _stage.Children.Remove(old);
        old.BeginAnimation(OpacityProperty, gone);
    }

    private static (RotateTransform Turn, TranslateTransform Move) Parts(FrameworkElement slide)
    {
        var parts = ((TransformGroup)slide.RenderTransform).Children;
        return ((RotateTransform)parts[0], (TranslateTransform)parts[1]);
    }
}
