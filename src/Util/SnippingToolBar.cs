using System.Diagnostics;
using System.Windows.Automation;

namespace DeskPals.App.Util;

/// <summary>Snipping Tool's recording bar, reached through UI Automation: its pause words and its buttons.</summary>
internal static class SnippingToolBar
{
    private const string PauseButton = "PauseResumeButton";

    /// <summary>
    /// Whether the recording is paused, read from the words on the pause button ("Resume" while
    /// paused); null when the bar cannot be found or read.
    /// </summary>
    public static bool? IsPaused()
    {
        try
        {
            var name = Find(PauseButton)?.Current.Name;
            if (name is null) return null;
            if (name.Contains("Resume", StringComparison.OrdinalIgnoreCase)) return true;
            return name.Contains("Pause", StringComparison.OrdinalIgnoreCase) ? false : null;
        }
        catch (ElementNotAvailableException)
        {
            return null;
        }
    }

    /// <summary>Presses the bar's button with that automation id; false when it cannot be pressed.</summary>
    public static bool Press(string automationId)
    {
        try
        {
            if (Find(automationId)?.GetCurrentPattern(InvokePattern.Pattern) is not InvokePattern button) return false;
            button.Invoke();
            return true;
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The element with that automation id in any top-level window of Snipping Tool.</summary>
    private static AutomationElement? Find(string automationId)
    {
        foreach (var process in Process.GetProcessesByName("SnippingTool"))
        {
            using (process)
            {
                var windows = AutomationElement.RootElement.FindAll(TreeScope.Children,
                    new PropertyCondition(AutomationElement.ProcessIdProperty, process.Id));
                foreach (AutomationElement window in windows)
                {
                    if (window.FindFirst(TreeScope.Descendants,
                            new PropertyCondition(AutomationElement.AutomationIdProperty, automationId)) is { } found)
                        return found;
                }
            }
        }
        return null;
    }
}
