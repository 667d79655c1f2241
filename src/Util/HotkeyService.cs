using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;

namespace DeskPals.App.Util;

/// <summary>
/// System-wide Ctrl+Alt+key shortcuts, registered with Windows on a message-only window.
/// </summary>
public sealed class HotkeyService : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    private const uint MOD_ALT = 0x1, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;

    private sealed record Hotkey(int Id, Key Key, Action Action, string Name);

    private readonly List<Hotkey> _keys = [];
    private HwndSource? _source;
    private bool _enabled;

    public HotkeyService()
    {
        // HWND_MESSAGE (-3) as the parent makes a window that only receives messages.
        _source = new HwndSource(new HwndSourceParameters("DeskPals hotkeys") { ParentWindow = new IntPtr(-3) });
        _source.AddHook(OnMessage);
    }

    public void Add(Key key, Action action, string name)
    {
        var hotkey = new Hotkey(_keys.Count + 1, key, action, name);
        _keys.Add(hotkey);
        if (_enabled) Register(hotkey);
    }

    /// <summary>Registers or releases every key. Called on each settings change, so an unchanged state does nothing.</summary>
    public void SetEnabled(bool on)
    {
        if (on == _enabled || _source is null) return;
        _enabled = on;
        foreach (var hotkey in _keys)
        {
            if (on) Register(hotkey);
            else UnregisterHotKey(_source.Handle, hotkey.Id);
        }
    }

    private void Register(Hotkey hotkey)
    {
        // Windows refuses a combination another program already holds; the rest still work.
        if (!RegisterHotKey(_source!.Handle, hotkey.Id, MOD_CONTROL | MOD_ALT | MOD_NOREPEAT,
                (uint)KeyInterop.VirtualKeyFromKey(hotkey.Key)))
            Log.Info($"Hotkey Ctrl+Alt+{hotkey.Key} ({hotkey.Name}) is taken by another program");
    }

    private IntPtr OnMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && _keys.FirstOrDefault(k => k.Id == (int)wParam) is { } hotkey)
        {
            handled = true;
            hotkey.Action();
        }
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        SetEnabled(false);
        _source?.Dispose();
        _source = null;
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hwnd, int id);
}
