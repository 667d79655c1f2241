using System.Runtime.InteropServices;
using System.Windows;

namespace DeskPals.App.Util;

/// <summary>The work areas of the screens, in device-independent units, primary first.</summary>
public static class Monitors
{
    private const int MONITOR_DEFAULTTONEAREST = 2, MONITORINFOF_PRIMARY = 1, MDT_EFFECTIVE_DPI = 0;

    /// <summary>The work area of the screen at, or nearest to, a point.</summary>
    public static Rect WorkAreaAt(Point p)
    {
        // The point is in DIPs; the system scale finds the right pixel on any screen near enough.
        var scale = SystemScale();
        var monitor = MonitorFromPoint(new POINT { X = (int)(p.X * scale), Y = (int)(p.Y * scale) }, MONITOR_DEFAULTTONEAREST);
        return Work(monitor, out _) ?? SystemParameters.WorkArea;
    }

    public static IReadOnlyList<Rect> WorkAreas()
    {
        var areas = new List<(Rect Area, bool Primary)>();
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (monitor, _, _, _) =>
        {
            if (Work(monitor, out bool primary) is { } r) areas.Add((r, primary));
            return true;
        }, IntPtr.Zero);
        if (areas.Count == 0) return [SystemParameters.WorkArea];
        return areas.OrderByDescending(a => a.Primary).Select(a => a.Area).ToList();
    }

    /// <summary>How far the point is from the rectangle; 0 inside it.</summary>
    public static double Distance(Rect r, Point p)
    {
        double dx = Math.Max(0, Math.Max(r.Left - p.X, p.X - r.Right));
        double dy = Math.Max(0, Math.Max(r.Top - p.Y, p.Y - r.Bottom));
        return Math.Sqrt(dx * dx + dy * dy);
    }

    private static Rect? Work(IntPtr monitor, out bool primary)
    {
        var info = new MONITORINFO { Size = Marshal.SizeOf<MONITORINFO>() };
        primary = false;
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return null;
        primary = (info.Flags & MONITORINFOF_PRIMARY) != 0;
        // Each screen has its own scale; the rectangle is divided by it.
        double scale = ScaleOf(monitor);
        var w = info.Work;
        return new Rect(w.Left / scale, w.Top / scale, (w.Right - w.Left) / scale, (w.Bottom - w.Top) / scale);
    }

    /// <summary>A screen's own scale, pixels to device-independent units.</summary>
    internal static double ScaleOf(IntPtr monitor) =>
        GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out uint dpi, out _) == 0 ? dpi / 96.0 : SystemScale();

    private static double SystemScale() => SystemParameters.PrimaryScreenWidth > 0
        ? GetSystemMetrics(0) / SystemParameters.PrimaryScreenWidth
        : 1;

    private delegate bool MonitorEnum(IntPtr monitor, IntPtr dc, IntPtr rect, IntPtr data);

    private struct POINT { public int X, Y; }
    private struct RECT { public int Left, Top, Right, Bottom; }
    private struct MONITORINFO { public int Size; public RECT Monitor, Work; public int Flags; }

    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT pt, int flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnum callback, IntPtr data);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);
}
