using System.Windows.Automation;

namespace DeskPals.App.Util;

/// <summary>
/// Tells when the keyboard focus goes into a password box and when it leaves, so the pals can
/// shut their eyes. It asks Windows one question about the focused box and nothing else.
/// </summary>
internal sealed class PasswordWatcher : IDisposable
{
    private readonly Func<bool> _enabled;
    private Thread? _thread;
    private ManualResetEventSlim? _stop;
    private volatile bool _inPassword;

    public PasswordWatcher(Func<bool> enabled) => _enabled = enabled;

    /// <summary>True when the eyes should shut. Raised on a UI Automation thread.</summary>
    public event Action<bool>? Changed;

    public bool InPassword => _inPassword;

    public void Start()
    {
        if (_thread is not null) return;
        // The focus also moves through the app's own windows, so UI Automation wants the handler
        // added on a thread that is not a UI thread, and removed on that same thread.
        var stop = _stop = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            AutomationFocusChangedEventHandler handler = (sender, _) =>
            {
                // With the gate shut, the focused box is not looked at, and shut eyes open again.
                var shut = _enabled() && IsPassword(() => sender as AutomationElement);
                if (shut == _inPassword) return;
                _inPassword = shut;
                Changed?.Invoke(shut);
            };
            Automation.AddAutomationFocusChangedEventHandler(handler);
            stop.Wait();
            Automation.RemoveAutomationFocusChangedEventHandler(handler);
        }) { IsBackground = true, Name = "Password watcher" };
        _thread.Start();
    }

    public void Dispose()
    {
        if (_thread is null) return;
        _stop!.Set();
        _thread.Join();
        _stop.Dispose();
        _thread = null;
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
