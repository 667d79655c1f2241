using System.Runtime.InteropServices;

namespace DeskPals.App.Util;

/// <summary>
/// Gives memory back to Windows a little after windows close. Calls that come close together
/// make one trim.
/// </summary>
public static class MemoryTrim
{
    private static readonly Timer Timer = new(_ => Trim());

    public static void Schedule(int delaySeconds = 10) =>
        Timer.Change(TimeSpan.FromSeconds(delaySeconds), Timeout.InfiniteTimeSpan);

    private static void Trim()
    {
        try
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);
        }
        catch (Exception ex) { Log.Error("Could not trim memory", ex); }
    }

    [DllImport("kernel32.dll")]
    private static extern bool SetProcessWorkingSetSize(IntPtr process, nint minimum, nint maximum);
}
