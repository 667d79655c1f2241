using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace DeskPals.App.Util;

/// <summary>
/// Tells whether text or a picture was just copied, and nothing more: the content itself is
/// read only when someone asks to see it.
/// </summary>
internal sealed class ClipboardWatcher : IDisposable
{
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private const uint CF_BITMAP = 2, CF_UNICODETEXT = 13;

    /// <summary>Set by password managers and the like on what no clipboard watcher should note.</summary>
    private static readonly uint Private = RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");

    private readonly Func<bool> _enabled;
    private HwndSource? _window;

    public ClipboardWatcher(Func<bool> enabled) => _enabled = enabled;

    /// <summary>Raised on the UI thread, which owns the listening window.</summary>
    public event Action<ClipKind>? Copied;

    public void Start()
    {
        if (_window is not null) return;
        // A message-only window (parent HWND_MESSAGE) hears the clipboard without being seen.
        _window = new HwndSource(new HwndSourceParameters("DeskPalsClipboard") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
        _window.AddHook(OnMessage);
        AddClipboardFormatListener(_window.Handle);
    }

    public void Dispose()
    {
        if (_window is null) return;
        RemoveClipboardFormatListener(_window.Handle);
        _window.Dispose();
        _window = null;
    }

    private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_CLIPBOARDUPDATE || !_enabled() || IsClipboardFormatAvailable(Private)) return IntPtr.Zero;
        // Only which formats are offered is asked, so the clipboard is never opened here.
        if (IsClipboardFormatAvailable(CF_BITMAP)) Copied?.Invoke(ClipKind.Image);
        else if (IsClipboardFormatAvailable(CF_UNICODETEXT)) Copied?.Invoke(ClipKind.Text);
        return IntPtr.Zero;
    }

    [DllImport("user32.dll")] private static extern bool AddClipboardFormatListener(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
    [DllImport("user32.dll")] private static extern bool IsClipboardFormatAvailable(uint format);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
}
