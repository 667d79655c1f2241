using System.Runtime.InteropServices;
using System.Windows.Threading;
using NAudio.CoreAudioApi;

namespace DeskPals.App.Util;

/// <summary>
/// Reads one number, how loud the speakers (or the microphone) are right now, from Windows'
/// own peak meter. No sound is ever recorded or listened to.
/// </summary>
internal sealed class MusicDetector : IDisposable
{
    /// <summary>A peak above this counts as sound.</summary>
    private const float Loud = 0.01f;
    private static readonly TimeSpan StartsAfter = TimeSpan.FromSeconds(1.5), StopsAfter = TimeSpan.FromSeconds(3);
    /// <summary>The default device is asked for again this often, so a switch to headphones is followed.</summary>
    private static readonly TimeSpan DeviceAge = TimeSpan.FromSeconds(5);

    private readonly Func<bool> _enabled;
    private readonly bool _microphone;
    private MMDeviceEnumerator? _devices;
    private MMDevice? _device;
    private DateTime _deviceAt;
    private DispatcherTimer? _timer;
    /// <summary>Since when the meter has disagreed with Playing; null while it agrees.</summary>
    private DateTime? _differentSince;

    public MusicDetector(Func<bool> enabled, bool microphone)
    {
        _enabled = enabled;
        _microphone = microphone;
    }

    public bool Playing { get; private set; }

    /// <summary>Raised on the UI thread each time sound starts or stops.</summary>
    public event Action<bool>? Changed;

    /// <summary>Watches the speakers four times a second.</summary>
    public void Start()
    {
        if (_timer is not null) return;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    /// <summary>The peak level right now, 0 to 1; 0 when the gate is shut or there is no device.</summary>
    public float ReadOnce()
    {
        if (!_enabled()) { Release(); return 0; }
        try
        {
            if (_device is null || DateTime.UtcNow - _deviceAt > DeviceAge)
            {
                Release();
                _devices ??= new MMDeviceEnumerator();
                _devices.TryGetDefaultAudioEndpoint(_microphone ? DataFlow.Capture : DataFlow.Render, Role.Multimedia, out _device);
                _deviceAt = DateTime.UtcNow;
            }
            return _device?.AudioMeterInformation.MasterPeakValue ?? 0;
        }
        catch (COMException)
        {
            // The device was unplugged or disabled: asked for afresh next time.
            Release();
            return 0;
        }
    }

    public void Dispose()
    {
        _timer?.Stop();
        _timer = null;
        Release();
        _devices?.Dispose();
        _devices = null;
    }

    private void Poll()
    {
        // Sound has to last 1.5 s to count, and quiet 3 s, so a beep or a pause between songs
        // does not flip it. A shut gate stops it at once.
        var loud = ReadOnce() > Loud;
        var now = DateTime.UtcNow;
        if (loud == Playing) { _differentSince = null; return; }
        _differentSince ??= now;
        if (_enabled() && now - _differentSince < (loud ? StartsAfter : StopsAfter)) return;
        _differentSince = null;
        Playing = loud;
        Changed?.Invoke(loud);
    }

    private void Release()
    {
        _device?.Dispose();
        _device = null;
    }
}
