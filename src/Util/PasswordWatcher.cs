using System.Windows.Automation;

namespace DeskPals.App.Util;

/// <summary>
/// Tells when the keyboard focus goes into a password box and when it leaves, so the pals can
/// shut their eyes. It asks Windows one question about the focused box and nothing else.
/// </summary>
internal sealed class PasswordWatcher : IDisposable
{
    private readonly Func<bool> _enabled;
    private AutomationFocusChangedEventHandler? _handler;
    private volatile bool _inPassword;

    public PasswordWatcher(Func<bool> enabled) => _enabled = enabled;

    /// <summary>True when the eyes should shut. Raised on a UI Automation thread.</summary>
    public event Action<bool>? Changed;

    public bool InPassword => _inPassword;

    public void Start()
    {
        if (_handler is not null) return;
        _handler = (sender, _) =>
        {
            // With the gate shut, the focused box is not looked at, and shut eyes open again.
            var shut = _enabled() && IsPassword(() => sender as AutomationElement);
            if (shut == _inPassword) return;
            _inPassword = shut;
            Changed?.Invoke(shut);
        };
        Automation.AddAutomationFocusChangedEventHandler(_handler);
    }

    public void Dispose()
    {
        if (_handler is null) return;
        Automation.RemoveAutomationFocusChangedEventHandler(_handler);
        _handler = null;
    }

    /// <summary>Whether the box that has the keyboard focus right now is a password field.</summary>
    public static bool FocusIsPassword() => IsPassword(() => AutomationElement.FocusedElement);

    private static bool IsPassword(Func<AutomationElement?> element)
    {
        try
        {
            return element()?.Current.IsPassword == true;
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or InvalidOperationException
                                       or System.Runtime.InteropServices.COMException)
        {
            // The box went away, or its program does not answer: not a password box.
            return false;
        }
    }
}
