using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using DeskPals.App.Util;

namespace DeskPals.App.Sessions;

/// <summary>
/// The one place passengers are born, change, and leave.
/// Events arrive as files in the inbox; everything concerning a pal's life
/// goes through here so the UI layer never deals with filesystem races.
/// </summary>
public sealed class SessionHub : IDisposable
{
    private const int MaxSessions = 24; // well past capacity; a runaway hook loop must not grow the ride
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>One passenger as sessions.json keeps it.</summary>
    private sealed record StoredSession(string Id, string Project, string Cwd, SessionState State,
        WaitKind Kind, long Hwnd, long LastMs, string Pal);

    private readonly Dispatcher _ui;
    /// <summary>The active generation's hook-event folder.</summary>
    private readonly string _inbox;
    /// <summary>
    /// The shared inbox, drained as well when this build's own inbox is elsewhere,
    /// so an event written for the other build is not lost. Null for a test hub, a
    /// store build, or when both are the same folder.
    /// </summary>
    private readonly string? _otherInbox;
    /// <summary>Where the passengers are kept between runs.</summary>
    private readonly string _storeFile;
    private readonly DispatcherTimer _poll;
    private FileSystemWatcher? _watcher;
    private int _processScheduled;
    private readonly Dictionary<string, SessionInfo> _sessions = new();

    public SessionHub(Dispatcher ui, string? dataDir = null)
    {
        _ui = ui;
        // sessions.json follows the data folder. A test hub owns its own folder entirely.
        var dir = dataDir ?? AppPaths.DataDir;
        _inbox = Path.Combine(dataDir is null && Package.IsStore ? AppPaths.SharedDir : dir, "inbox");
        // only a classic build has a second inbox to drain: a store one already
        // reads the shared folder as its own inbox
        var other = Path.Combine(AppPaths.SharedDir, "inbox");
        // Compared case-insensitively so the same folder spelled in another case is not drained
        // twice.
        _otherInbox = dataDir is null && !Package.IsStore
                      && !string.Equals(other, _inbox, StringComparison.OrdinalIgnoreCase)
                      ? other : null;
        _storeFile = Path.Combine(dir, "sessions.json");

        // a periodic pass runs even while file notifications are flowing, and on its
        // own when the watcher is unavailable
        _poll = new DispatcherTimer(DispatcherPriority.Background, ui) { Interval = TimeSpan.FromSeconds(3) };
        // Sweep rides on the same tick, so expiry is checked at most every three seconds.
        _poll.Tick += (_, _) => { ProcessInbox(); Sweep(); };
    }

    /// <summary>A passenger boarded, moved, was restored, or left.</summary>
    public event Action<SessionInfo, SessionChange>? Changed;

    public string InboxFolder => _inbox;

    public IReadOnlyCollection<SessionInfo> Sessions => _sessions.Values;

    /// <summary>
    /// Handlers subscribed to Changed after Start miss the Restored notifications raised by Load.
    /// </summary>
    public void Start()
    {
        Directory.CreateDirectory(_inbox);
        // Runs before the first drain so events older than ten minutes are dropped instead of
        // replayed onto restored sessions.
        PurgeOldInboxFiles();
        Load(); // restored first so the pals they had exist before anything new is heard
        try
        {
            _watcher = new FileSystemWatcher(_inbox, "*.json") { EnableRaisingEvents = true };
            // posting keeps the UI thread authoritative even when this callback lands on another one
            _watcher.Created += (_, _) => ScheduleProcess();
            _watcher.Renamed += (_, _) => ScheduleProcess();
        }
        catch (Exception ex) { Log.Error("Inbox watcher unavailable; falling back to polling", ex); }
        _poll.Start();
        ProcessInbox(); // the queue may have been growing while nothing was running
    }

    public void Remove(string sessionId)
    {
        // Each call saves and raises Removed, so Sweep pays one write per expired session.
        if (!_sessions.Remove(sessionId, out var gone)) return;
        Save();
        Changed?.Invoke(gone, SessionChange.Removed);
    }

    /// <summary>Who is in the car and what they are asking for, so quitting is not amnesia.</summary>
    public void Save()
    {
        try
        {
            var all = _sessions.Values.Select(s => new StoredSession(
                s.Id, s.Project, s.Cwd, s.State, s.Kind, s.Hwnd,
                s.LastEvent.ToUnixTimeMilliseconds(), s.Pal)).ToList();
            // Written to a side file and moved over the store, so a crash mid-write leaves the
            // previous sessions.json intact.
            var tmp = _storeFile + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(all, Json));
            File.Move(tmp, _storeFile, overwrite: true);
        }
        catch (Exception ex) { Log.Error("Could not save sessions", ex); }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_storeFile)) return;
            var all = JsonSerializer.Deserialize<List<StoredSession>>(File.ReadAllText(_storeFile)) ?? [];
            // The cut to MaxSessions happens before the expiry filter, so fewer than 24 may
            // survive. Expired entries are dropped here just as Sweep would drop them.
            foreach (var r in all.Take(MaxSessions))
            {
                var last = DateTimeOffset.FromUnixTimeMilliseconds(r.LastMs);
                if (DateTimeOffset.Now - last > SessionLifetime || r.Id is null) continue;
                var s = new SessionInfo
                {
                    Id = r.Id,
                    Project = r.Project ?? "session",
                    Cwd = r.Cwd ?? "",
                    State = r.State,
                    Kind = r.Kind,
                    Hwnd = r.Hwnd,
                    LastEvent = last,
                    Pal = r.Pal,
                };
                _sessions[s.Id] = s;
                Changed?.Invoke(s, SessionChange.Restored);
            }
        }
        catch (Exception ex)
        {
            // a corrupt file is not worth more than a log line: we drive empty
            Log.Error("Could not read saved sessions", ex);
        }
    }

    /// <summary>
    /// One drain request in flight at a time. Overflow bursts can publish a lot of
    /// renames in a row, and each one used to queue its own dispatcher pass.
    /// </summary>
    private void ScheduleProcess()
    {
        if (Interlocked.Exchange(ref _processScheduled, 1) == 1) return;
        _ui.BeginInvoke(() =>
        {
            // The flag is cleared before draining, so a file that arrives during this pass
            // schedules a new pass instead of waiting for the poll.
            Interlocked.Exchange(ref _processScheduled, 0);
            ProcessInbox();
        });
    }

    /// <summary>The inboxes to drain: this build's own first, then the shared one
    /// when it applies and exists.</summary>
    private IEnumerable<string> Inboxes()
    {
        yield return _inbox;
        if (_otherInbox is not null && Directory.Exists(_otherInbox)) yield return _otherInbox;
    }

    private void PurgeOldInboxFiles()
    {
        try
        {
            // events carry no value once delivered; only a wedged inbox accumulates
            foreach (var folder in Inboxes())
                foreach (var f in Directory.EnumerateFiles(folder))
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > TimeSpan.FromMinutes(10)) File.Delete(f);
        }
        catch (Exception ex) { Log.Error("Could not clean the inbox", ex); }
    }

    public void ProcessInbox()
    {
        string[] files;
        try
        {
            files = Inboxes().SelectMany(f => Directory.GetFiles(f, "*.json")).ToArray();
        }
        catch (IOException) { return; }

        // oldest first so the newest event wins;
        // one pass takes a bounded number, the next pass gets the rest
        Array.Sort(files, (a, b) => string.CompareOrdinal(Path.GetFileName(a), Path.GetFileName(b)));

        // At most 500 files per pass; the rest wait for the next watcher notification or poll
        // tick.
        foreach (var path in files.Take(500))
        {
            var name = Path.GetFileName(path);
            var json = ReadSmall(path);
            HookEvent? evt = json is null ? null : SessionRules.Parse(name, json);
            if (evt is null)
            {
                // nothing usable after five seconds: a half-written file would have
                // parsed by now, and an empty or broken one would otherwise stay in
                // the inbox forever.
                if (json is null || DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromSeconds(5))
                    TryDelete(path);
                continue;
            }
            // Deleted before Apply runs, so an exception inside Apply does not leave the file
            // behind to be applied again.
            TryDelete(path); // delete-or-retry: a file that cannot be consumed must never stay
            Apply(evt);
        }
    }

    private void Apply(HookEvent evt)
    {
        _sessions.TryGetValue(evt.SessionId, out var s);

        if (evt.Name is "end")
        {
            // the session is over: its passenger leaves
            if (s is not null)
            {
                Remove(s.Id);
            }
            return;
        }

        // An unknown id is judged as Idle: a resume on it yields null and creates nobody, while
        // start, prompt, done or a notify does create a passenger.
        var update = SessionRules.Apply(evt.Name, s?.State ?? SessionState.Idle, evt.NotificationType);
        if (update is null) return;

        var wasNew = false;
        if (s is null)
        {
            // The cap is checked only after the rules accept the event, so ignored events never
            // count against it. Past 24, new ids are dropped while existing ones keep updating.
            if (_sessions.Count >= MaxSessions) return;
            s = new SessionInfo { Id = evt.SessionId };
            _sessions[s.Id] = s;
            wasNew = true;
        }

        s.State = update.Value.State;
        s.Kind = update.Value.Kind;
        s.LastEvent = DateTimeOffset.Now;

        if (evt.Cwd.Length > 0) { s.Cwd = evt.Cwd; s.Project = evt.Project; }
        // The window is captured once, on the first prompt that finds none, and kept after that.
        if (evt.Name == "prompt" && s.Hwnd == 0) s.Hwnd = Native.ForegroundWindowOfAnotherApp();

        // Saved before handlers hear the change, so they can rely on it being on disk.
        Save();
        Changed?.Invoke(s, wasNew ? SessionChange.Created : SessionChange.Moved);
    }

    private void Sweep()
    {
        // ToList takes a snapshot because Remove modifies the dictionary during the loop.
        foreach (var s in _sessions.Values.Where(s => DateTimeOffset.Now - s.LastEvent > SessionLifetime).ToList())
            Remove(s.Id);
    }

    /// <summary>
    /// Reads an inbox file of at most 16 KB while letting a writer that still holds
    /// it keep writing or delete it: the file is opened with <see cref="FileShare"/>
    /// set to <c>ReadWrite | Delete</c>.
    /// </summary>
    private static string? ReadSmall(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            if (fs.Length > 16 * 1024) return null;
            using var sr = new StreamReader(fs);
            return sr.ReadToEnd();
        }
        // locked right now: stay in the queue and win on a later pass
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { /* still being written: the next pass will have it */ }
        catch (UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        _poll.Stop();
        _watcher?.Dispose();
    }
}
