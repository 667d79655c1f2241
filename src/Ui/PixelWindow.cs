using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DeskPals.App.Ui;

public class PixelWindow : Window
{
    /// <summary>
    /// Static, so every main window shares one remembered state, and opening another room follows
    /// the last one.
    /// </summary>
    private static bool _fullScreen;
    /// <summary>
    /// The main window is opening right now and will pick its size itself, later.
    /// </summary>
    internal static bool DeferMaximize;
    private Border? _frame;
    private Button? _maximize;

    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    private const int WM_GETMINMAXINFO = 0x0024;
    private const double MainWidth = 1140;
    private const double MainHeight = 800;

    public PixelWindow()
    {
        Style = (Style)global::System.Windows.Application.Current.FindResource("PixelWindow");
        Closed += (_, _) => global::DeskPals.App.Util.MemoryTrim.Schedule(3);
        // Windows handles dragging and the resize edges; the template draws the caption and its buttons.
        global::System.Windows.Shell.WindowChrome.SetWindowChrome(this, new global::System.Windows.Shell.WindowChrome
        {
            // The design caption height. ScaleToRoom scales from the same 46, so both must change
            // together.
            CaptionHeight = 46,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });
    }

    public static event Action<NavTarget>? Navigate;

    protected virtual NavTarget? NavCurrent => null;

    /// <summary>
    /// Any target not listed, Settings included, is named Settings.
    /// </summary>
    private static string PlaceName(NavTarget t) => t switch
    {
        NavTarget.PetHouse => "Pals",
        NavTarget.Notebook => "Notebook",
        NavTarget.Music => "Music",
        NavTarget.Memories => "Memories",
        NavTarget.Reminders => "Reminders",
        NavTarget.Diff => "Diff checker",
        _ => "Settings",
    };

    // The rail's labels are short; only the Diff checker needs a shorter name there.
    private static string RailName(NavTarget t) => t == NavTarget.Diff ? "Diff" : PlaceName(t);

    private void BuildRail(Border host, StackPanel rail)
    {
        // Cleared first so that applying the template again does not repeat the entries.
        rail.Children.Clear();
        // Windows without a current room, such as dialogs, get no rail and keep their own title.
        if (NavCurrent is not { } current) { host.Visibility = Visibility.Collapsed; return; }
        host.Visibility = Visibility.Visible;
        Title = "Desk Pals - " + PlaceName(current);
        foreach (var target in new[] { NavTarget.PetHouse, NavTarget.Notebook, NavTarget.Music,
            NavTarget.Memories, NavTarget.Reminders, NavTarget.Diff, NavTarget.Settings })
        {
            var here = target == current;
            var image = new Image
            {
                Source = PixelIcons.For(target),
                Width = 32,
                Height = 32,
                Stretch = global::System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            var label = new TextBlock
            {
                Text = RailName(target), HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0), FontSize = 14,
                FontFamily = (FontFamily)global::System.Windows.Application.Current.FindResource("BodyFont"),
                FontWeight = FontWeights.Bold, Foreground = (global::System.Windows.Media.Brush)global::System.Windows.Application.Current.FindResource("InkBrush"),
            };
            FrameworkElement content = image;
            // The rooms of the full edition carry a lock until it is on; the Pals, the Notebook
            // and Settings do not.
            Image? lockMark = null;
            if (target is NavTarget.Music or NavTarget.Memories or NavTarget.Reminders or NavTarget.Diff)
            {
                lockMark = Locks.LockImage(15);
                lockMark.HorizontalAlignment = HorizontalAlignment.Right;
                lockMark.VerticalAlignment = VerticalAlignment.Bottom;
                lockMark.Visibility = global::DeskPals.App.Licensing.Edition.IsFull ? Visibility.Collapsed : Visibility.Visible;
                var pair = new Grid { Width = 32, Height = 32, HorizontalAlignment = HorizontalAlignment.Center };
                pair.Children.Add(image);
                pair.Children.Add(lockMark);
                content = pair;
                var lockRef = lockMark;
                // BeginInvoke runs the update on this window's dispatcher, whichever thread raises
                // Changed.
                Action onEdition = () => Dispatcher.BeginInvoke(() => lockRef.Visibility =
                    global::DeskPals.App.Licensing.Edition.IsFull ? Visibility.Collapsed : Visibility.Visible);
                global::DeskPals.App.Licensing.Edition.Changed += onEdition;
                // Changed is static and would otherwise hold this window and its images alive
                // after closing.
                Closed += (_, _) => global::DeskPals.App.Licensing.Edition.Changed -= onEdition;
            }
            var stack = new StackPanel();
            stack.Children.Add(content);
            stack.Children.Add(label);
            var face = new Border
            {
                Child = stack, Padding = new Thickness(4, 10, 4, 8), BorderThickness = new Thickness(3),
                BorderBrush = (global::System.Windows.Media.Brush)global::System.Windows.Application.Current.FindResource(here ? "InkBrush" : "PanelBrush"),
                Background = (global::System.Windows.Media.Brush)global::System.Windows.Application.Current.FindResource(here ? "CardBrush" : "PanelBrush"),
                Cursor = here ? Cursors.Arrow : Cursors.Hand, Margin = new Thickness(0, 0, 0, 10),
                ToolTip = PlaceName(target),
            };
            AutomationProperties.SetName(face, PlaceName(target));
            if (!here)
            {
                var go = target;
                face.MouseEnter += (_, _) => face.Background = (global::System.Windows.Media.Brush)global::System.Windows.Application.Current.FindResource("BlueBrush");
                face.MouseLeave += (_, _) => face.Background = (global::System.Windows.Media.Brush)global::System.Windows.Application.Current.FindResource("PanelBrush");
                // Only other rooms get handlers. Clicking the current room does nothing.
                face.MouseLeftButtonUp += (_, _) => Navigate?.Invoke(go);
            }
            rail.Children.Add(face);
        }
    }

    /// <summary>Whether the main windows were last left full screen.</summary>
    internal static bool IsFullScreen => _fullScreen;
    /// <summary>A test slips a screen size in here, since there is no screen to ask.</summary>
    internal static Size? TestScreen;

    /// <summary>The template's card layer, where pets may walk.</summary>
    internal Canvas? CardLayer { get; private set; }

    /// <summary>True when this window was opened just to watch one pal settle, not to be used.</summary>
    internal bool IsPreview { get; set; }

    /// <summary>
    /// Walks these pals in once this window is on screen. Used only by a pal's own preview, so
    /// the one place they can be explained is the one place you can see.
    /// </summary>
    protected void BringAlong(params string[] pals)
    {
        Loaded += (_, _) => global::DeskPals.App.Previews.Visitors.Invite(this, pals);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Keeps a maximized window off the taskbar, then fits the window to the screen it opens on.
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // FromHwnd can return null, and then no hook is added and maximizing uses the whole
        // monitor.
        System.Windows.Interop.HwndSource.FromHwnd(hwnd)
            ?.AddHook(WorkAreaHook);
        FitToScreen();
        // A main window that was last full screen opens full screen again.
        if (NavCurrent is not null && _fullScreen && !DeferMaximize && ResizeMode != ResizeMode.NoResize)
            WindowState = WindowState.Maximized;
    }

    // Windows sizes a maximized window to the whole monitor, which runs it under the taskbar;
    // this points it at the monitor's work area instead.
    private IntPtr WorkAreaHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_GETMINMAXINFO) return IntPtr.Zero;
        var monitor = MonitorFromWindow(hwnd, 2); // MONITOR_DEFAULTTONEAREST
        // GetMonitorInfo reads Size to know which structure it was given, so it is set before the
        // call.
        var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return IntPtr.Zero;
        var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        // MaxPosition is measured from the monitor's own top-left corner, not the virtual screen.
        // With a 48-pixel taskbar on the left, Work.Left 48 minus Monitor.Left 0 gives 48.
        mmi.MaxPosition.X = info.Work.Left - info.Monitor.Left;
        mmi.MaxPosition.Y = info.Work.Top - info.Monitor.Top;
        mmi.MaxSize.X = info.Work.Right - info.Work.Left;
        mmi.MaxSize.Y = info.Work.Bottom - info.Work.Top;
        Marshal.StructureToPtr(mmi, lParam, true);
        // Left false so the message still goes on to default handling, which then reads the values
        // written back above.
        handled = false;
        return IntPtr.Zero;
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Minimizing leaves the remembered state as it was. Only main windows record it.
        if (WindowState != WindowState.Minimized && NavCurrent is not null)
            _fullScreen = WindowState == WindowState.Maximized;
        ShowMaximizedLook();
    }

    /// <summary>
    /// Keeps the frame flush with the window edge and draws the maximize button as the job
    /// it will do next.
    /// </summary>
    private void ShowMaximizedLook()
    {
        var maximized = WindowState == WindowState.Maximized;
        if (_frame is not null) _frame.Margin = new Thickness(0);
        if (_maximize is null) return;
        var ink = (global::System.Windows.Media.Brush)global::System.Windows.Application.Current.FindResource("InkBrush");
        _maximize.Content = new global::System.Windows.Shapes.Path
        {
            // Two overlapping squares show that the next click restores, and one square shows that
            // it maximizes.
            Data = global::System.Windows.Media.Geometry.Parse(maximized ? "M3,0 H11 V8 H9 M0,3 H8 V11 H0 Z" : "M0,0 H11 V11 H0 Z"),
            Stroke = ink, StrokeThickness = 2, StrokeLineJoin = global::System.Windows.Media.PenLineJoin.Miter,
            SnapsToDevicePixels = true, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        _maximize.ToolTip = maximized ? "Back to the smaller window" : "Make the window fill the screen";
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _frame = GetTemplateChild("PART_Frame") as Border;
        CardLayer = GetTemplateChild("PART_Cards") as Canvas;
        if (GetTemplateChild("PART_Maximize") is Button max)
        {
            _maximize = max;
            max.Click += (_, _) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            // Without this, WindowChrome treats the button as caption, and clicks drag the window
            // instead of pressing it.
            global::System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(max, true);
            // The one title bar button that changes between two jobs, so its name covers both.
            AutomationProperties.SetName(max, "Maximize or restore");
            // Maximize is hidden whenever the window cannot be resized, while minimize is hidden
            // only for NoResize.
            if (ResizeMode is ResizeMode.NoResize or ResizeMode.CanMinimize) max.Visibility = Visibility.Collapsed;
            ShowMaximizedLook();
        }
        // The rail fills the left edge under the title bar.
        if (GetTemplateChild("PART_RailHost") is Border railHost
            && GetTemplateChild("PART_Rail") is StackPanel rail)
            BuildRail(railHost, rail);
        if (GetTemplateChild("PART_Close") is Button close)
        {
            close.Click += (_, _) => Close();
            global::System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(close, true);
        }
        if (GetTemplateChild("PART_Minimize") is Button mini)
        {
            mini.Click += (_, _) => WindowState = WindowState.Minimized;
            global::System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(mini, true);
            if (ResizeMode == ResizeMode.NoResize) mini.Visibility = Visibility.Collapsed;
        }
    }

    // Escape closes the window, unless a window says otherwise.
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // A child that already handled Escape keeps the window open.
        if (e.Key == Key.Escape && !e.Handled && CloseOnEscape) Close();
    }
    protected virtual bool CloseOnEscape => true;

    /// <summary>The work area of the screen this window is already on, before it moves.</summary>
    private Rect RoomHere()
    {
        // A test screen is treated as a work area at the origin.
        if (TestScreen is { } s) return new Rect(0, 0, s.Width, s.Height);
        // The screen under the owner's middle when it is loaded, else under this window's own
        // middle, else the primary work area.
        var owner = Owner;
        // The owner's ActualWidth is used because it is laid out. This window may still have NaN
        // sizes, and each NaN counts as zero.
        var centre = owner is { IsLoaded: true }
            ? new Point(owner.Left + owner.ActualWidth / 2, owner.Top + owner.ActualHeight / 2)
            : !double.IsNaN(Left) && !double.IsNaN(Top)
                ? new Point(Left + (double.IsNaN(Width) ? 0 : Width / 2),
                    Top + (double.IsNaN(Height) ? 0 : Height / 2))
                : new Point(SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2,
                    SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2);
        return global::DeskPals.App.Util.Monitors.WorkAreaAt(centre);
    }

    /// <summary>
    /// Checks the window's design size against the work area of its screen and, when it does
    /// not fit, scales the frame down as a unit, to half size at most, along with the minimum
    /// size and the caption height. Returns that work area.
    /// </summary>
    private Rect ScaleToRoom(double designWidth, double designHeight)
    {
        var room = RoomHere();
        var scale = Math.Min(1.0,
            Math.Min(room.Width / designWidth, room.Height / designHeight));
        // A window that is within half a percent of fitting is left unscaled. For example, 1140 by
        // 800 on a 1366 by 728 work area gives min(1.2, 0.91) = 0.91 and is scaled, while a 1920
        // by 1040 work area caps at 1 and returns here.
        if (scale > 0.995 || _frame is null) return room;
        // Below half size the window stays larger than the room, and FitToScreen then clips its
        // Width and Height to the room.
        scale = Math.Max(0.5, scale);
        _frame.LayoutTransform = new ScaleTransform(scale, scale);
        MinWidth *= scale;
        MinHeight *= scale;
        // The caption shrinks with the frame. A new copy, not a change to the attached
        // property's own frozen one.
        if (global::System.Windows.Shell.WindowChrome.GetWindowChrome(this) is { } chrome)
        {
            var zoomed = (global::System.Windows.Shell.WindowChrome)chrome.Clone();
            zoomed.CaptionHeight = 46.0 * scale;
            global::System.Windows.Shell.WindowChrome.SetWindowChrome(this, zoomed);
        }
        return room;
    }

    /// <summary>
    /// Scales the window to fit the screen it opens on and keeps it inside that screen's work area.
    /// </summary>
    private void FitToScreen()
    {
        // Forces the template now, so _frame and the maximize button exist before anything is
        // measured or scaled.
        ApplyTemplate();
        if (SizeToContent == SizeToContent.Manual)
        {
            if (double.IsNaN(Width) || double.IsNaN(Height)) return;
            // Main windows always scale from the fixed 1140 by 800 design size, whatever their own
            // Width and Height are.
            var room = ScaleToRoom(
                NavCurrent is null ? Width : MainWidth,
                NavCurrent is null ? Height : MainHeight);
            // Minimums are lowered before the sizes, so a capped Width or Height is not pushed
            // back up by a larger minimum.
            if (MinWidth > room.Width) MinWidth = room.Width;
            if (MinHeight > room.Height) MinHeight = room.Height;
            if (Width > room.Width) Width = room.Width;
            if (Height > room.Height) Height = room.Height;
            // A test screen has no real position, so placement is skipped.
            if (TestScreen is not null) return;
            KeepInside(room, Width, Height);
            return;
        }
        if (_frame is null) return;
        // The height is left unbounded so the frame reports its natural height for the given
        // width.
        _frame.Measure(new Size(double.IsNaN(Width) ? double.PositiveInfinity : Width, double.PositiveInfinity));
        var width = double.IsNaN(Width) ? _frame.DesiredSize.Width : Width;
        var height = _frame.DesiredSize.Height;
        if (width <= 0 || height <= 0) return;
        var room2 = ScaleToRoom(width, height);
        // A fixed Width is in design units, so it is shrunk by the same factor as the frame. With
        // no Width set, SizeToContent sizes the window from the already transformed frame.
        if (_frame.LayoutTransform is ScaleTransform zoom && !double.IsNaN(Width))
            Width = width * zoom.ScaleX;
        if (TestScreen is null) KeepInside(room2, width, Math.Min(height, room2.Height));
    }

    /// <summary>Keeps a window inside its screen's work area.</summary>
    private void KeepInside(Rect room, double width, double height)
    {
        // Only a normal window with an explicit position is moved.
        if (WindowState != WindowState.Normal || double.IsNaN(Left) || double.IsNaN(Top)) return;
        if (Left < -10000) return; // a window parked far off screen stays there
        // Math.Max keeps the left edge on screen when the window is wider than the room. A width
        // of 1400 in 0..1366 gives max(0, -34) = 0.
        if (Left + width > room.Right) Left = Math.Max(room.Left, room.Right - width);
        if (Top + height > room.Bottom) Top = Math.Max(room.Top, room.Bottom - height);
    }

    /// <summary>
    /// These structs are copied to and from native memory byte for byte, so their field order and
    /// int widths must follow the Win32 layouts.
    /// </summary>
    private struct POINT { public int X, Y; }
    private struct MONITORINFO { public int Size; public RECT Monitor, Work; public int Flags; }
    private struct RECT { public int Left, Top, Right, Bottom; }
    private struct MINMAXINFO
    {
        public POINT Reserved, MaxSize, MaxPosition, MinTrackSize, MaxTrackSize;
    }
}
