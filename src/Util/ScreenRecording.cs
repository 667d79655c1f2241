namespace DeskPals.App.Util;

/// <summary>Which of Windows' own screen recorders Pip's record button uses, and its shortcut.</summary>
internal static class ScreenRecording
{
    /// <summary>Snipping Tool records the screen on Windows 11 (build 22000 on); before that Xbox Game Bar does.</summary>
    public static bool UsesSnippingTool(Version os) => os.Major > 10 || (os.Major == 10 && os.Build >= 22000);

    /// <summary>The record button's tip.</summary>
    public static string Tip(bool snipping) => snipping
        ? "Screen recording: drag to choose an area (Snipping Tool)"
        : "Screen recording: records the app in front (Xbox Game Bar)";

    /// <summary>Win+Shift+R starts a Snipping Tool recording; Win+Alt+R starts or stops Game Bar's.</summary>
    public static ushort[] Keys(bool snipping) => snipping ? [0x5B, 0x10, 0x52] : [0x5B, 0x12, 0x52];
}
