using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DeskPals.App.Util;

namespace DeskPals.App.Pets;

// The control for a recording already in progress: what is being captured, for
// how long, and pause and stop.
//
// It floats just above the pet. An audio take shows a live waveform; a screen
// recording shows a label in its place.
//
// It is overlay-flagged, and for a screen recording it is also kept out of the
// captured frames.
internal sealed class RecordingSign : Window
{
    /// <summary>
    /// These are static and frozen, so every sign shares the same unmodifiable brushes.
    /// </summary>
    private static readonly Brush Ink = Frozen(0x3b, 0x2a, 0x55), Paper = Frozen(0xff, 0xfd, 0xf8);
    private static readonly Brush Wave = Frozen(0x8e, 0x7c, 0xe0), Faint = Frozen(0xdd, 0xd7, 0xf4);
    private static readonly Brush Red = Frozen(0xe0, 0x39, 0x4a), Halo = Frozen(0xff, 0xd3, 0xd8);
    private static readonly Brush Amber = Frozen(0xe5, 0x9f, 0x00), Yellow = Frozen(0xff, 0xd7, 0x6a);
    private static readonly Brush Green = Frozen(0xa6, 0xe5, 0xae), Coral = Frozen(0xff, 0x6b, 0x78);

    /// <summary>
    /// Past bars scroll with the level. Ahead bars keep fixed heights and never change.
    /// </summary>
    private const int Past = 18, Ahead = 11;   // what was heard, and the breath of silence in front
    /// <summary>
    /// Bar heights run from Short at rest to Tall at full level.
    /// </summary>
    private const double Tall = 24, Short = 3;

    private readonly List<Rectangle> _bars = new();
    private readonly TextBlock _time, _word;
    private readonly Grid _lamp;
    private readonly Ellipse _dot, _halo;
    private readonly StackPanel _mark;

    public RecordingSign(RecordingKind kind)
    {
        Kind = kind;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = null;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        UseLayoutRounding = true;
        FontFamily = (FontFamily)Application.Current.FindResource("BodyFont");

        _dot = new Ellipse { Width = 13, Height = 13, Fill = Red, Stroke = Ink, StrokeThickness = 2 };
        _halo = new Ellipse { Width = 22, Height = 22, Fill = Halo };
        _word = new TextBlock { FontSize = 9.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 1, 0, 0) };
        // The state is spelled out in a word as well as a colour: "REC" while recording, "PAUSED" once it is still.
        _mark = new StackPanel { Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // The paused mark: two amber bars shown in place of the dot while the take is paused.
        _mark.Children.Add(Block(4, 16, Amber));
        _mark.Children.Add(Block(4, 16, Amber, gap: 4));
        // The lamp: a red dot on a pulsing halo while recording. It is hidden (keeping its place, so the sign
        // does not grow and shrink) while the take is paused.
        _lamp = new Grid { Width = Tall, Height = 22, HorizontalAlignment = HorizontalAlignment.Center };
        _lamp.Children.Add(_halo);
        _lamp.Children.Add(_dot);
        _lamp.Children.Add(_mark);

        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        // The fixed width keeps the rest of the strip from shifting when the word under the lamp
        // changes length.
        strip.Children.Add(new StackPanel { Width = 44, VerticalAlignment = VerticalAlignment.Center, Children = { _lamp, _word } });

        if (kind == RecordingKind.Voice)
        {
            // The wave is laid out whole here at its resting height: the past on the left, a line for now, and a
            // quiet stretch ahead.
            var wave = new StackPanel { Orientation = Orientation.Horizontal, Height = 30,
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            for (int i = 0; i < Past; i++)
            {
                var bar = Bar(Short, Faint);
                _bars.Add(bar);
                wave.Children.Add(bar);
            }
            wave.Children.Add(Block(2, 30, Ink, gap: 1));   // now
            // Heights repeat every five bars as 12, 3, 9, 15, 6, and never exceed 15.
            for (int i = 0; i < Ahead; i++) wave.Children.Add(Bar(Short + (i * 7 + 3) % 5 * 3, Faint));
            strip.Children.Add(wave);
        }
        else
        {
            strip.Children.Add(new TextBlock { Text = "SCREEN", Foreground = Ink, FontSize = 13,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
        }

        // MinWidth with right alignment keeps the sign's width steady until the time outgrows it.
        _time = new TextBlock
        {
            Text = "0:00", Foreground = Ink, FontFamily = (FontFamily)Application.Current.FindResource("PixelFont"),
            FontSize = 22, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 46, TextAlignment = TextAlignment.Right, Margin = new Thickness(8, 0, 0, 0)
        };
        strip.Children.Add(_time);

        // The pause key's content, colour and spoken name are set by Show(bool), not here.
        PauseButton = Key(Yellow);
        PauseButton.Click += (_, _) => PausePressed?.Invoke();
        strip.Children.Add(PauseButton);

        StopButton = Key(Coral);
        StopButton.Content = Block(10, 10, Brushes.White);
        // Named once, because only the pause key changes meaning between states.
        Name(StopButton, kind == RecordingKind.Voice ? "Stop recording and save" : "Stop the screen recording");
        StopButton.Click += (_, _) => StopPressed?.Invoke();
        strip.Children.Add(StopButton);

        // A three-pixel ink border with notched corners: two overlapping ink
        // blocks under the paper.
        var pixels = new Grid { SnapsToDevicePixels = true };
        pixels.Children.Add(new Border { Background = Ink, Margin = new Thickness(3, 0, 3, 0) });
        pixels.Children.Add(new Border { Background = Ink, Margin = new Thickness(0, 3, 0, 3) });
        pixels.Children.Add(new Border { Background = Paper, Margin = new Thickness(3), Padding = new Thickness(5, 6, 8, 6), Child = strip });

        // A stepped stem under the sign, pointing down at the pet.
        Content = new StackPanel { Children =
            {
                pixels,
                new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, -3, 0, 0),
                    Children =
                    {
                        new Border { Width = 12, Height = 3, Background = Ink },
                        new Border { Width = 9,  Height = 3, Background = Ink },
                        new Border { Width = 6,  Height = 3, Background = Ink }
                    }
                }
            } };

        // This is Show(bool) below, which sets the paused state, wording and title. It does not
        // display the window. It must come after the lamp, word and pause key are built, since it
        // touches all three.
        Show(false);
        SourceInitialized += (_, _) =>
        {
            // Both calls need the native window handle, which exists from SourceInitialized on.
            Native.MakeOverlay(this);
            // A screen recording must not capture its own controls.
            if (kind == RecordingKind.Screen) Native.KeepOutOfCaptures(this);
        };
    }

    public RecordingKind Kind { get; }
    public bool Paused { get; private set; }

    // The two keys the controller answers to.
    internal Button PauseButton { get; }
    internal Button StopButton { get; }

    internal string TimeText => _time.Text;
    internal string Word => _word.Text;
    /// <summary>
    /// A fresh copy on each read, and empty for a screen recording.
    /// </summary>
    internal IReadOnlyList<double> WaveHeights => [.. _bars.Select(b => b.Height)];

    public event Action? PausePressed;
    public event Action? StopPressed;

    public void Show(bool paused)
    {
        Paused = paused;
        _dot.Visibility = _halo.Visibility = paused ? Visibility.Hidden : Visibility.Visible;
        _mark.Visibility = paused ? Visibility.Visible : Visibility.Hidden;
        _word.Text = paused ? "PAUSED" : "REC";
        _word.Foreground = paused ? Amber : Red;
        PauseButton.Background = paused ? Green : Yellow;
        // Rebuilt on every call, so the key shows a triangle while paused and two bars while
        // recording.
        PauseButton.Content = paused
            ? new Polygon { Points = [new Point(0, 0), new Point(11, 7), new Point(0, 14)], Fill = Ink }
            : (object)new StackPanel { Orientation = Orientation.Horizontal,
                Children = { Block(4, 13, Ink), Block(4, 13, Ink, gap: 4) } };
        Name(PauseButton, paused ? "Carry on recording" : "Pause recording");

        // The title names what is being recorded and whether it is still running.
        Title = paused
            ? "Desk Pals recording is paused"
            : Kind == RecordingKind.Voice
                ? "Desk Pals is recording your voice"
                : "The screen is being recorded";
    }

    public void Update(TimeSpan elapsed, float level = 0)
    {
        // Minutes are not wrapped into hours: 75 s reads 1:15 and 3725 s reads 62:05.
        _time.Text = $"{(int)elapsed.TotalMinutes}:{elapsed.Seconds:00}";

        // The halo pulses once a second while the take runs, and holds still while it is paused.
        if (Paused) return;
        // The halo is bright for the first 600 ms of each second and dim for the rest, but only as
        // often as Update is called.
        _halo.Opacity = elapsed.Milliseconds < 600 ? 1 : 0.25;

        // A screen recording has no bars.
        if (_bars.Count == 0) return;
        // The new column is added at the right and the past scrolls away to the
        // left, so it reads as a voice going by rather than a meter.
        for (int i = 0; i < _bars.Count - 1; i++)
        {
            // Height and fill move together, so the faint resting bars scroll out to the left over
            // the first 18 updates.
            _bars[i].Height = _bars[i + 1].Height;
            _bars[i].Fill = _bars[i + 1].Fill;
        }
        // Square-rooted so a quiet voice still shows, and capped so a sudden clap
        // cannot explode the bar out of the window.
        double scaled = Math.Min(1, Math.Sqrt(Math.Max(0, level) * 3));
        // A level of 0.05 gives sqrt(0.15) ≈ 0.39 and a bar of 11. Any level of a third or more
        // reaches the full 24, and a negative level counts as zero.
        _bars[^1].Height = Math.Round(Short + scaled * (Tall - Short));
        _bars[^1].Fill = Wave;
    }

    public void Follow(Rect pet)
    {
        // Layout runs first so ActualWidth and ActualHeight match the current content before
        // placing.
        UpdateLayout();
        // The work area is taken from the monitor under the pet's centre.
        Rect work = Monitors.WorkAreaAt(new Point(pet.Left + pet.Width / 2, pet.Top + pet.Height / 2));
        // The upper bound is kept at or above work.Left because Math.Clamp throws when min exceeds
        // max.
        double left = Math.Round(Math.Clamp(pet.Left + pet.Width / 2 - ActualWidth / 2, work.Left,
            Math.Max(work.Left, work.Right - ActualWidth)));
        // Barely overlapping the pet's top edge.
        double top = Math.Round(Math.Max(work.Top, pet.Top - ActualHeight + 2));
        // Positions are rounded and set only on change, so a still pet does not move the window on
        // every call.
        if (left != Left) Left = left;
        if (top != Top) Top = top;
    }

    private static Button Key(Brush colour)
    {
        return new Button { Width = 34, Height = 34, Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(0), Cursor = Cursors.Hand, Focusable = false,
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Application.Current.FindResource("PixelButton"),
            Background = colour };
    }

    // A spoken name for a symbol, and a tip, so the keys are announced as a
    // pause and a stop rather than as colours.
    private static void Name(Button button, string words)
    {
        button.ToolTip = words;
        AutomationProperties.SetName(button, words);
    }

    private static Rectangle Block(double width, double height, Brush fill, double gap = 0) => new()
    {
        Width = width, Height = height, Fill = fill, Margin = new Thickness(gap, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true
    };

    private static Rectangle Bar(double height, Brush fill) => new()
    {
        Width = 2, Height = height, Fill = fill, Margin = new Thickness(1, 0, 1, 0),
        VerticalAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true
    };

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }
}
