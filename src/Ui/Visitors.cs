using System.Windows;
using DeskPals.App.Licensing;

namespace DeskPals.App.Previews;

/// <summary>
/// Pals that an open panel asks for while the full edition is locked.
///
/// Each panel holds at most one invitation. The newest invitation whose panel is not
/// minimized decides which pals are wanted; an invitation ends when its panel closes,
/// when the panel withdraws it, or when the app is unlocked.
/// </summary>
internal static class Visitors
{
    private sealed record Invitation(Window Host, string[] Pals);

    /// <summary>
    /// Order is meaningful: the end of the list is the newest invitation.
    /// </summary>
    private static readonly List<Invitation> _open = [];

    static Visitors()
    {
        // This subscription is made once, when Visitors is first used.
        Edition.Changed += () =>
        {
            // Clear touches the windows, so a change raised on another thread waits for the UI one.
            if (Application.Current?.Dispatcher is { } ui && !ui.CheckAccess())
                ui.BeginInvoke(() => { if (Edition.IsFull) Clear(); });
            else if (Edition.IsFull) Clear();
        };
    }

    public static event Action? Changed;

    /// <summary>The most recent invitation whose panel is not minimized.</summary>
    private static Invitation? Newest => _open.LastOrDefault(i => i.Host.WindowState != WindowState.Minimized);

    public static IReadOnlyList<string> Wanted => Newest?.Pals ?? [];

    public static Window? Host => Newest?.Host;

    /// <summary>Asks for one or more pals while a panel is open. Replaces whatever <paramref name="host"/> asked for before.</summary>
    public static void Invite(Window host, params string[] pals)
    {
        if (Edition.IsFull || pals.Length == 0)
        {
            Leave(host);
            return;
        }

        int at = _open.FindIndex(i => i.Host == host);
        if (at >= 0)
        {
            // An identical request in the same order changes nothing. It does not become newest
            // and raises no Changed.
            if (_open[at].Pals.SequenceEqual(pals)) return;
            _open.RemoveAt(at);
        }
        else
        {
            // Handlers are attached only on a host's first invitation and removed in Leave, so
            // each host has at most one of each.
            host.Closed += HostClosed;
            host.StateChanged += HostStateChanged;
        }
        _open.Add(new(host, pals));
        Changed?.Invoke();
    }

    /// <summary>No longer asking. Safe to call for a host that never asked.</summary>
    public static void Leave(Window host)
    {
        if (_open.RemoveAll(i => i.Host == host) == 0) return;
        host.Closed -= HostClosed;
        host.StateChanged -= HostStateChanged;
        Changed?.Invoke();
    }

    /// <summary>Called when the app unlocks: a visitor never outlives the need for one.</summary>
    private static void Clear()
    {
        // The hosts are copied first because Leave removes entries from _open.
        foreach (var host in _open.Select(i => i.Host).ToList()) Leave(host);
    }

    private static void HostClosed(object? sender, EventArgs e) => Leave((Window)sender!);

    // A minimized panel is not on screen, so its invitation is set aside; restoring it brings
    // the same pals back through Wanted.
    private static void HostStateChanged(object? sender, EventArgs e) => Changed?.Invoke();
}
