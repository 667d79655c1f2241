using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DeskPals.App.Pals;
using DeskPals.App.Util;

namespace DeskPals.App.Pets;

/// <summary>
/// The sleep basket, drawn in the same pixel art as the pals rather than out of shapes,
/// because it sits next to them. A basket is the picture to use here: everyone understands a
/// basket, it costs nothing, and a pal asleep inside it is the joke. The lid rests closed and
/// now and then lifts so one of the pals inside can peep out, which is what draws the eye.
/// </summary>
internal sealed class BasketWindow : Window
{
    // screen pixels per grid cell of the art
    private const double Scale = 5;
    // how high the lid lifts once a pal peeps, pixels. Set to clear the basket, because a
    // lower peek was hidden by the rim and the pal looked absent rather than small.
    private const double MaxLift = 30;
    private double _lift;
    /// <summary>
    /// The first peek comes 2.5 s after start. Later ones come after a random 3 to 7 s.
    /// </summary>
    private double _phaseT, _next = 2.5;   // seconds until the next peek
    // 0 resting, 1 rising, 2 waiting, 3 easing back. A real state machine so a peek never
    // starts before the previous one has finished.
    private int _phase;
    private double _squashLeft;
    private readonly double _bodyH, _lidH;

    /// <summary>
    /// About sixty ticks a second. Step advances a fixed 0.016 s per tick rather than measuring
    /// time, so late ticks slow the animation instead of skipping frames.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(16) };
    private readonly Image _lid = new();
    private readonly Image _body = new();
    private readonly Image _peek = new();
    private readonly ScaleTransform _squash = new(1, 1);
    private readonly Random _rng = new();
    private readonly List<BitmapSource> _inside = new();   // the pals the basket is holding

    public BasketWindow(Rect work)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = null;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;

        _lidH = LidRows.Length * Scale;
        _bodyH = BodyRows.Length * Scale;
        // The art is 20 cells × 5 = 100 px, placed 4 px in, which leaves 4 px on each side.
        Width = 108;
        // Room for the lid raised to its full height: 7×5 + 30 + 9×5 + 4 = 114 px.
        Height = _lidH + MaxLift + _bodyH + 4;
        // tight to the right edge of the working area, so a pal walking in along the
        // floor passes it rather than turning away from it
        Left = work.Right - Width - 6;
        // The basket stands on the bottom of the working area.
        Top = work.Bottom - Height;

        _lid.Source = SpriteFactory.RenderAny(LidRows, Palette);
        _lid.Width = 20 * Scale; _lid.Height = _lidH;
        _body.Source = SpriteFactory.RenderAny(BodyRows, Palette);
        _body.Width = 20 * Scale; _body.Height = _bodyH;
        _peek.Width = _peek.Height = 64;
        _peek.Visibility = Visibility.Collapsed;

        // Nearest neighbour keeps the ×5 pixel art hard-edged instead of blurred.
        foreach (var img in new[] { _lid, _body, _peek })
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
        // Peek is added first so body and lid draw over it, and the pal shows only above the rim.
        // The bottom-centre origin keeps the squash anchored to the floor.
        Content = new Canvas
        {
            Width = Width, Height = Height,
            RenderTransformOrigin = new Point(0.5, 1),
            RenderTransform = _squash,
            Background = Brushes.Transparent,
            Children =
            {
                _peek, _body, _lid
            }
        };
        Canvas.SetLeft(_body, 4);
        Canvas.SetTop(_body, Height - _bodyH - 2);
        Canvas.SetLeft(_peek, (Width - 64) / 2);
        Canvas.SetLeft(_lid, 4);
        Place();
        ToolTip = "Focus mode is on. Click to let the pals out.";
        Cursor = Cursors.Hand;
        MouseLeftButtonUp += (_, e) => { e.Handled = true; Clicked?.Invoke(); };
        // the cursor came to the basket, so a pal inside peeps out now rather than later
        MouseEnter += (_, _) => { if (_phase == 0 && _inside.Count > 0) _phaseT = _next; };
        SourceInitialized += (_, _) => Native.MakeOverlay(this, false);
        _timer.Tick += (_, _) => Step();
        Loaded += (_, _) => _timer.Start();
        Closed += (_, _) => _timer.Stop();
    }

    /// <summary>The basket is the face of focus mode, so it is what gets the click. Asking
    /// people to find a tiny icon in the tray for the one job the window does was wrong.</summary>
    public event Action? Clicked;

    public double CenterX => Left + Width / 2;
    /// <summary>
    /// Screen y of the body's top edge, where the lid sits when closed.
    /// </summary>
    public double RimY => Top + Height - _bodyH - 2;

    private void Place()
    {
        // The lid rests on the body's top edge and rises by _lift.
        Canvas.SetTop(_lid, Height - _bodyH - 2 - _lidH - _lift);
        // The 64 px sprite stands 38 px above the rim. Its lower 26 px stay behind the body.
        Canvas.SetTop(_peek, Height - _bodyH - 2 - 38 + (_peek.Visibility == Visibility.Visible ? 0 : 0));
    }

    public void PalEntered(BitmapSource sprite)
    {
        _inside.Add(sprite);
        // A landing squash lasting 0.18 s.
        _squashLeft = 0.18;
    }

    /// <summary>Called when every pal has left, so the basket stops peeking with pals that
    /// are no longer inside.</summary>
    public void Emptied()
    {
        // A peek already under way plays out with the sprite it has. Step only refuses to start
        // new ones.
        _inside.Clear();
    }

    /// <summary>Shows the peek at once so the screenshot tooling sees it; the live window
    /// stays on its timer. For the demos only.</summary>
    internal void ShowPeekNow()
    {
        // The timer is stopped so the raised frame holds instead of being eased back.
        _timer.Stop();
        if (_inside.Count > 0) _peek.Source = _inside[0];
        _peek.Visibility = Visibility.Visible;
        _lift = MaxLift;
        Place();
    }

    private void Step()
    {
        if (_squashLeft > 0)
        {
            _squashLeft -= 0.016;
            // k runs 0 to 1 and back to 0 over 0.18 s. At the middle the basket is 10% shorter and
            // 6% wider.
            double k = Math.Sin(Math.Clamp(_squashLeft / 0.18, 0, 1) * Math.PI);
            _squash.ScaleY = 1 - 0.10 * k;
            _squash.ScaleX = 1 + 0.06 * k;
        }
        else _squash.ScaleX = _squash.ScaleY = 1;
        _phaseT += 0.016;
        switch (_phase)
        {
        case 0:
            if (_inside.Count > 0 && _phaseT >= _next)
            {
                _peek.Source = _inside[_rng.Next(_inside.Count)];
                _peek.Visibility = Visibility.Visible;
                _phase = 1; _phaseT = 0;
            }
            break;
        case 1:
            // A linear rise over 0.25 s.
            _lift = MaxLift * Math.Min(1, _phaseT / 0.25);
            if (_phaseT >= 0.25) { _phase = 2; _phaseT = 0; }
            break;
        case 2:
            // Bobs 2 px up and down while held open.
            _lift = MaxLift + Math.Sin(_phaseT * 18) * 2;
            // a little sway, so the pal reads as peeping out rather than pasted on
            Canvas.SetLeft(_peek, (Width - 64) / 2 + Math.Sin(_phaseT * 7) * 5);
            // a bit longer than a glance. Held while the cursor is over it, because a lid
            // coming down while someone is looking at it is not a pleasant way for it to work.
            if (_phaseT >= 1.2 && !IsMouseOver) { _phase = 3; _phaseT = 0; }
            break;
        case 3:
            // Closes linearly over 0.2 s, then resets and draws the next 3 to 7 s wait.
            _lift = MaxLift * (1 - Math.Min(1, _phaseT / 0.20));
            if (_phaseT >= 0.20)
            {
                _lift = 0;
                _peek.Visibility = Visibility.Collapsed;
                _phase = 0; _phaseT = 0;
                _next = 3 + _rng.NextDouble() * 4;
            }
            break;
        }
        Place();
    }

    private static readonly Dictionary<char, string> Palette = new()
    {
        ['k'] = "#4a2f1b",
        ['b'] = "#b5793f",   // the weave, the basket's own colour
        ['d'] = "#8f5a2b",
        ['l'] = "#d9a066",   // the lid, lighter because it is the part the light hits
        ['c'] = "#ead0a0",
    };

    // the lid on its own, 20 cells wide by 7, sitting on the basket's rim
    private static readonly string[] LidRows =
    {
        "........kkkk........",
        ".......kcccck.......",
        "......kkkkkkkk......",
        "....kkllllllllkk....",
        "...kllllllllllllk...",
        "..kllllllllllllllk..",
        ".kkkkkkkkkkkkkkkkkk."
    };

    // 20 cells wide, the weave drawn as alternating rows of light and dark squares
    private static readonly string[] BodyRows =
    {
        ".kkkkkkkkkkkkkkkkkk.",
        ".kbbbbbbbbbbbbbbbbk.",
        ".kbdbdbdbdbdbdbdbdk.",
        ".kdbdbdbdbdbdbdbdbk.",
        ".kbdbdbdbdbdbdbdbdk.",
        ".kdbdbdbdbdbdbdbdbk.",
        ".kbdbdbdbdbdbdbdbdk.",
        "..kbbbbbbbbbbbbbbk..",
        "...kkkkkkkkkkkkkk..."
    };
}
