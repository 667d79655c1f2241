using Microsoft.Win32;

namespace DeskPals.App.Util;

/// <summary>Reads Windows' own note of whether Snipping Tool is capturing the screen.</summary>
internal static class ScreenCapturing
{
    private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";
    private const string SnippingTool = "Microsoft.ScreenSketch_8wekyb3d8bbwe";

    /// <summary>
    /// True while Snipping Tool uses a capture it began after the given time: Windows stamps the
    /// start of each use, and the stop stays 0 until it ends.
    /// </summary>
    public static bool SnippingToolSince(DateTime sinceUtc)
    {
        using var store = Registry.CurrentUser.OpenSubKey(ConsentStore);
        if (store is null) return false;
        foreach (var capability in store.GetSubKeyNames())
        {
            using var use = store.OpenSubKey(capability + "\\" + SnippingTool);
            if (use?.GetValue("LastUsedTimeStart") is long start && use.GetValue("LastUsedTimeStop") is long stop
                && stop == 0 && DateTime.FromFileTimeUtc(start) > sinceUtc)
                return true;
        }
        return false;
    }
}
