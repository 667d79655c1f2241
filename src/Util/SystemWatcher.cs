using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DeskPals.App.Util;

/// <summary>
/// Boo's eye on the PC: every 20 seconds it reads the program names and the memory and
/// processor numbers Task Manager shows, only to comment on them. Nothing is stored or sent.
/// </summary>
internal sealed class SystemWatcher : IDisposable
{
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(20), Quiet = TimeSpan.FromMinutes(15);
    private const double GB = 1024d * 1024 * 1024;

    private readonly Func<bool> _enabled;
    private readonly object _gate = new();
    /// <summary>When each kind of remark was last made, so Boo does not nag.</summary>
    private readonly Dictionary<string, DateTime> _said = [];
    private Timer? _timer;
    /// <summary>Processor time used by each program at the last look, and when that was.</summary>
    private Dictionary<string, TimeSpan> _cpu = [];
    private DateTime _cpuAt;

    public SystemWatcher(Func<bool> enabled) => _enabled = enabled;

    /// <summary>What Boo says about it. Raised on a pool thread.</summary>
    public event Action<string>? Remark;

    public void Start() => _timer ??= new Timer(_ => Look(), null, Every, Every);

    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
    }

    /// <summary>How the PC is doing right now, in a sentence or two.</summary>
    public string Report()
    {
        var memory = Memory();
        var (name, bytes) = Hungriest();
        return Describe(memory.MemoryLoad, memory.TotalPhys, memory.AvailPhys, name, bytes);
    }

    /// <summary>The report from the figures: memory first, then the program that holds the most.</summary>
    internal static string Describe(uint load, ulong total, ulong available, string? hungriest, long hungriestBytes) =>
        $"Memory is {load}% full ({(total - available) / GB:0.0} of {total / GB:0.0} GB in use)."
        + (hungriest is null ? "" : $" {hungriest} holds the most: {hungriestBytes / GB:0.0} GB.");

    /// <summary>
    /// Boo's remark on the figures, or null when all is well: memory nearly full, one program
    /// holding a great deal, or one program keeping the processor busy.
    /// </summary>
    internal static (string Cause, string Text)? RemarkFor(uint load, string? hungriest, long hungriestBytes,
        string? busiest, double busiestPercent)
    {
        if (load >= 90)
            return ("memory", $"Memory is {load}% full!" + (hungriest is null ? "" : $" {hungriest} is eating {hungriestBytes / GB:0.0} GB!"));
        if (hungriest is not null && hungriestBytes >= 4 * GB)
            return ("hungry:" + hungriest, $"{hungriest} is eating {hungriestBytes / GB:0.0} GB!");
        if (busiest is not null && busiestPercent >= 80)
            return ("busy:" + busiest, $"{busiest} keeps the processor {busiestPercent:0}% busy!");
        return null;
    }

    private void Look()
    {
        if (!_enabled()) return;
        var memory = Memory();
        var (name, bytes) = Hungriest();
        var (busiest, percent) = Busiest();
        if (RemarkFor(memory.MemoryLoad, name, bytes, busiest, percent) is not { } remark) return;
        var now = DateTime.UtcNow;
        if (_said.TryGetValue(remark.Cause, out var last) && now - last < Quiet) return;
        _said[remark.Cause] = now;
        Remark?.Invoke(remark.Text);
    }

    /// <summary>The program (all its processes together) that holds the most memory.</summary>
    private static (string? Name, long Bytes) Hungriest()
    {
        var held = new Dictionary<string, long>();
        foreach (var p in Process.GetProcesses())
        {
            using (p) held[p.ProcessName] = held.GetValueOrDefault(p.ProcessName) + p.WorkingSet64;
        }
        var top = held.MaxBy(h => h.Value);
        return (top.Key, top.Value);
    }

    /// <summary>The program that used the most processor time since the last look, as a share of all cores.</summary>
    private (string? Name, double Percent) Busiest()
    {
        var used = new Dictionary<string, TimeSpan>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try { used[p.ProcessName] = used.GetValueOrDefault(p.ProcessName) + p.TotalProcessorTime; }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
                {
                    // A protected or finished process is left out.
                }
            }
        }
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            var span = (now - _cpuAt).TotalMilliseconds * Environment.ProcessorCount;
            var before = _cpu;
            _cpu = used;
            _cpuAt = now;
            // The first look has nothing to compare with.
            if (before.Count == 0 || span <= 0) return (null, 0);
            var top = used.Select(u => (u.Key, Ms: (u.Value - before.GetValueOrDefault(u.Key, u.Value)).TotalMilliseconds))
                .MaxBy(u => u.Ms);
            return (top.Key, 100 * top.Ms / span);
        }
    }

    private static MEMORYSTATUSEX Memory()
    {
        var status = new MEMORYSTATUSEX { Length = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        GlobalMemoryStatusEx(ref status);
        return status;
    }

    private struct MEMORYSTATUSEX
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);
}
