/*
 * Builds a borderless, topmost popup that lays a caller's actions out as circular buttons in an
 * upward arc above an anchor point, kept within that point's monitor work area. Each button shows
 * a pixel icon rendered from the string grids and palette below, and clicking one closes the menu
 * before running its action. A 100 ms timer, started on Loaded and stopped on Closed, closes the
 * menu ten seconds after construction, or when the left button is found held outside the window
 * after a 300 ms grace period.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DeskPals.App.Pals;
using DeskPals.App.Util;

namespace DeskPals.App.Pets;

// A small in-house radial menu for actions attached to the pet. It is not a
// modal dialog: no caption, no foreign window chrome, no option to resize or
// move it. Click an action to run it, or click anywhere away from it to take it
// away and continue working.
internal sealed class RadialMenuWindow : Window
{
    /// <summary>
    /// Radius is how far each button's centre sits from the arc's centre, and Button is each
    /// button's diameter; together they fix the window at (96 + 58) * 2 = 308 wide and 96 + 58 + 14
    /// = 168 tall.
    /// </summary>
    private const double Radius = 96;
    private const double Button = 58;

    // Pixel icons among the pets themselves, so the menu speaks the same voice
    // as the rest of Desk Pals.
    private static readonly Dictionary<char, string> Palette = new()
    {
        ['k'] = "#3b2a55", ['b'] = "#ffffff", ['r'] = "#ff5d73", ['l'] = "#b9d4ff"
    };

    /// <summary>
    /// Each icon is 16 rows of 16 characters, and its letters are keys into Palette.
    /// </summary>
    private static readonly string[] CameraIcon =
    [
        "................",
        "................",
        "......kkkk......",
        "..kkkkkkkkkkkk..",
        "..kbbbbbbbbbbk..",
        "..kbbbkkkkbbbk..",
        "..kbbkbbbbkbbk..",
        "..kbbkbbbbkbbk..",
        "..kbbbkkkkbbbk..",
        "..kbbbbbbbbbbk..",
        "..kkkkkkkkkkkk..",
        "................",
        "................",
        "................",
        "................",
        "................"
    ];

    private static readonly string[] RecordIcon =
    [
        "................",
        ".kkkkkkkkkkkkkk.",
        ".kbbbbbbbbbbbbk.",
        ".kbbbbrrrrbbbbk.",
        ".kbbbrrrrrrbbbk.",
        ".kbbbrrrrrrbbbk.",
        ".kbbbrrrrrrbbbk.",
        ".kbbbrrrrrrbbbk.",
        ".kbbbbrrrrbbbbk.",
        ".kbbbbbbbbbbbbk.",
        ".kkkkkkkkkkkkkk.",
        "......kkkk......",
        "......kkkk......",
        "....kkkkkkkk....",
        "................",
        "................"
    ];

    private static readonly string[] MicIcon =
    [
        "................",
        "................",
        "......kkkk......",
        ".....kbbbbk.....",
        ".....kbbbbk.....",
        ".....kbbbbk.....",
        ".....kbbbbk.....",
        "..k..kbbbbk..k..",
        "..k..kkkkkk..k..",
        "..kk........kk..",
        "...kkkkkkkkkk...",
        ".......kk.......",
        ".......kk.......",
        "....kkkkkkkk....",
        "................",
        "................"
    ];

    private static readonly string[] StopIcon =
    [
        "................",
        "................",
        "................",
        "...kkkkkkkkkk...",
        "...krrrrrrrrk...",
        "...krrrrrrrrk...",
        "...krrrrrrrrk...",
        "...krrrrrrrrk...",
        "...krrrrrrrrk...",
        "...krrrrrrrrk...",
        "...krrrrrrrrk...",
        "...krrrrrrrrk...",
        "...kkkkkkkkkk...",
        "................",
        "................",
        "................"
    ];

    private static readonly string[] MoreIcon =
    [
        "................",
        "................",
        "................",
        "................",
        "................",
        "................",
        "...kk..kk..kk...",
        "..kbbk.kbbk.kbbk",
        "..kbbk.kbbk.kbbk",
        "...kk..kk..kk...",
        "................",
        "................",
        "................",
        "................",
        "................",
        "................"
    ];

    /// <summary>
    /// These getters call SpriteFactory.Render on every read, so no bitmap is held by this class.
    /// </summary>
    public static BitmapSource Camera => SpriteFactory.Render(CameraIcon, Palette);
    public static BitmapSource Record => SpriteFactory.Render(RecordIcon, Palette);
    public static BitmapSource Mic => SpriteFactory.Render(MicIcon, Palette);
    public static BitmapSource Stop => SpriteFactory.Render(StopIcon, Palette);
    public static BitmapSource More => SpriteFactory.Render(MoreIcon, Palette);

    private readonly DispatcherTimer _watch = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Both timeouts in the tick handler are measured from construction, not from when the window
    /// is shown.
    /// </summary>
    private readonly DateTime _opened = DateTime.Now;

    public RadialMenuWindow(Point anchor,
        IReadOnlyList<(BitmapSource Icon, string Tip, string Face, Action Click)> items)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = null;
        Topmost = true;
        ShowInTaskbar = false;
        // Not activating keeps keyboard focus in whatever window the user was in.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;

        const double width = (Radius + Button) * 2, height = Radius + Button + 14;
        Width = width;
        Height = height;
        Rect work = Monitors.WorkAreaAt(anchor);
        // Centres the window on the anchor horizontally. The Math.Max keeps the clamp's upper
        // bound no lower than its lower bound when the work area is narrower than 308, because
        // Math.Clamp throws if min exceeds max.
        Left = Math.Clamp(anchor.X - width / 2, work.Left, Math.Max(work.Left, work.Right - width));
        // The bottom edge lands 10 DIPs below the anchor; only the top of the work area is
        // enforced.
        Top = Math.Max(work.Top, anchor.Y - height + 10);

        var content = new Canvas { Width = width, Height = height };
        // The arc's centre sits near the bottom: centre = 154 and cy = 168 - 29 - 4 = 135.
        double centre = width / 2, cy = height - Button / 2 - 4;
        for (int i = 0; i < items.Count; i++)
        {
            // Clockwise from the left with the middle entry directly overhead.
            double angle = Math.PI * (1 - (i + 0.5) / items.Count);
            double x = centre + Math.Cos(angle) * Radius - Button / 2;
            // The 0.9 flattens the arc vertically, and subtracting Button / 2 turns a centre into
            // a top-left corner. For the middle of three items, x = 154 - 29 = 125 and y = 135 -
            // 86.4 - 29 = 19.6.
            double y = cy - Math.Sin(angle) * Radius * 0.9 - Button / 2;
            var item = items[i];
            var circle = Circle(item.Icon, item.Face, item.Tip);
            circle.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                // Closing first means the menu is already on its way out when the action runs.
                Close();
                item.Click();
            };
            Canvas.SetLeft(circle, x);
            Canvas.SetTop(circle, y);
            content.Children.Add(circle);
        }
        Content = content;

        // SourceInitialized is the first point at which the window has a native handle.
        SourceInitialized += (_, _) => Native.MakeOverlay(this);

        // Clicking elsewhere or simply ignoring the menu closes it.
        // Delayed briefly so the click that opened it is not read as going away.
        _watch.Tick += (_, _) =>
        {
            if ((DateTime.Now - _opened).TotalSeconds > 10) { Close(); return; }
            // Without the 300 ms grace, the press that opened the menu could be read as a click
            // outside it.
            if ((DateTime.Now - _opened).TotalMilliseconds < 300 || !Native.LeftButtonDown()) return;
            var cursor = Native.CursorInDips(this);
            // The cursor is compared in DIPs against the window's own bounds. A press inside the
            // window is left to the buttons' handlers.
            if (cursor.X < Left || cursor.X > Left + Width || cursor.Y < Top || cursor.Y > Top + Height)
                Close();
        };
        Loaded += (_, _) => _watch.Start();
        Closed += (_, _) => _watch.Stop();
    }

    // One circular button with its icon inside.
    private Border Circle(BitmapSource icon, string face, string tip)
    {
        var image = new Image { Source = icon, Width = 34, Height = 34, Stretch = Stretch.Uniform };
        // Nearest-neighbour scaling keeps the 16-pixel icon's hard edges when it is stretched to
        // 34.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        // The face string is a resource key. FindResource throws if the key is missing, and the
        // brush it returns is kept so MouseLeave can restore it.
        var fill = (Brush)Application.Current.FindResource(face);
        var circle = new Border
        {
            Width = Button,
            Height = Button,
            CornerRadius = new CornerRadius(Button / 2),
            Background = fill,
            BorderBrush = (Brush)Application.Current.FindResource("InkBrush"),
            BorderThickness = new Thickness(4),
            Child = image,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            // A flat offset drop, not a blur, so it stays a hard pixel edge.
            Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(0x3b, 0x2a, 0x55),
                BlurRadius = 0, ShadowDepth = 4, Direction = 270, Opacity = 1
            }
        };
        // Hover swaps in GoldBrush, looked up each time the pointer enters.
        circle.MouseEnter += (_, _) => circle.Background = (Brush)Application.Current.FindResource("GoldBrush");
        circle.MouseLeave += (_, _) => circle.Background = fill;
        return circle;
    }
}
