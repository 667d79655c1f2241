using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace DeskPals.App.Util;

/// <summary>
/// Notices when another program's window in front covers a whole screen (a game, a film, a
/// slideshow). Only the window's size is looked at.
/// </summary>
internal sealed class FullscreenWatcher : IDisposable
{
    private const int MONITOR_DEFAULTTONEAREST = 2, GWL_STYLE = -16, WS_CAPTION = 0x00C00000;

    private readonly Func<bool> _enabled;
    private DispatcherTimer? _timer;
    private bool _in;

    public FullscreenWatcher(Func<bool> enabled) => _enabled = enabled;

    /// <summary>Raised on the UI thread with the covered screen's bounds in device pixels.</summary>
    public event Action<Rect>? Entered;

    /// <summary>Raised on the UI thread once the screen is no longer covered, or the gate shuts.</summary>
    public event Action? Left;

    public void Start()
    {
        if (_timer is not null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Look();
        _timer.Start();
    }

    public void Dispose()
    {
        _timer?.Stop();
        _timer = null;
    }

    private void Look()
    {
        // With the gate shut nothing is looked at, and a suspension is lifted so it cannot get stuck.
        var screen = _enabled() ? CoveredScreen() : null;
        if (screen is { } covered && !_in)
        {
            _in = true;
            Entered?.Invoke(covered);
        }
        else if (screen is null && _in)
        {
            _in = false;
            Left?.Invoke();
        }
    }

    /// <summary>The screen the window in front covers, or null when it covers none.</summary>
    private static Rect? CoveredScreen()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return null;
        GetWindowThreadProcessId(hwnd, out uint pid);
        if (pid == Environment.ProcessId) return null;
        // The desktop itself covers the screen too, but is no program.
        var cls = new StringBuilder(64);
        GetClassName(hwnd, cls, cls.Capacity);
        if (hwnd == GetShellWindow() || cls.ToString() is "Progman" or "WorkerW") return null;
        // A maximised window with its title bar fills the screen only when the taskbar hides itself.
        if (IsZoomed(hwnd) && (GetWindowLong(hwnd, GWL_STYLE) & WS_CAPTION) == WS_CAPTION) return null;

        var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
        if (!GetWindowRect(hwnd, out var w) || !GetMonitorInfo(MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST), ref info))
            return null;
        var m = info.Monitor;
        return w.Left <= m.Left && w.Top <= m.Top && w.Right >= m.Right && w.Bottom >= m.Bottom
            ? new Rect(m.Left, m.Top, m.Right - m.Left, m.Bottom - m.Top)
            : null;
    }

    private struct RECT { public int Left, Top, Right, Bottom; }
    private struct MONITORINFO { public int Size; public RECT Monitor, Work; public int Flags; }

    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetShellWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hwnd, StringBuilder name, int max);
    [DllImport("user32.dll")] private static extern bool IsZoomed(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hwnd, int index);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, int flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
}
