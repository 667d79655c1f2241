using System.Text.Json;
using System.Text.RegularExpressions;

namespace DeskPals.App.Sessions;

public readonly record struct SessionUpdate(SessionState State, WaitKind Kind);

/// <summary>What a hook file says, normalized.</summary>
public sealed record HookEvent(string Name, string SessionId, string Cwd, string? NotificationType)
{
    /// <summary>
    /// Trailing separators are trimmed first so a cwd of "C:\src\app\" gives "app"; an empty cwd,
    /// or one that is only separators, falls back to "session".
    /// </summary>
    public string Project => Path.GetFileName(Cwd.TrimEnd('\\', '/')) is { Length: > 0 } name ? name : "session";
}

/// <summary>
/// The pure part of the pal system: which event does what to which session. Kept
/// free of I/O so it can be exercised against real fixtures without running a hub.
/// </summary>
public static class SessionRules
{
    /// <summary>
    /// Parse rejects any file whose name suffix is not in this list, so a new event has to be added
    /// here as well as to Apply.
    /// </summary>
    public static readonly IReadOnlyList<string> EventNames =
        new[] { "start", "prompt", "resume", "notify", "done", "end" };

    // only a short, safe set of characters is accepted as a session id
    private static readonly Regex SafeId = new(@"^[A-Za-z0-9_\-:.]{1,128}$", RegexOptions.Compiled);

    /// <summary>
    /// The next state for one event, or null when the event means nothing here.
    /// "notify" is the only one that uses the message, and only to say whether the
    /// agent wants an answer or is just done talking.
    /// </summary>
    public static SessionUpdate? Apply(string eventName, SessionState current, string? notificationType) =>
        eventName switch
        {
            // a fresh session begins in the lobby
            "start" => new SessionUpdate(SessionState.Idle, WaitKind.None),

            // the user just sent a prompt: the agent is working
            "prompt" => new SessionUpdate(SessionState.Working, WaitKind.None),

            // a turn ended without a passenger: the trip is arrived
            "done" => new SessionUpdate(SessionState.Done, WaitKind.None),

            // permission was granted and work continues. guarded so it can never
            // un-wait somebody (Done) or drag a brand-new passenger into "working"
            // (Idle) when a resume lands on a session that never waited.
            "resume" when current != SessionState.Waiting => null,
            "resume" => new SessionUpdate(SessionState.Working, WaitKind.None),

            // a finished turn is not reopened by a plain reply request
            "notify" => NotifyKind(notificationType) is var k && k != WaitKind.None
                        && !(k == WaitKind.Reply && current == SessionState.Done)
                      ? new SessionUpdate(SessionState.Waiting, k)
                      : null,

            _ => null, // "end" is handled by the hub
        };

    /// <summary>
    /// Parse turns a missing notification_type into "", which lands here as a reply request. An
    /// unrecognized type yields None, so Apply ignores that notify entirely.
    /// </summary>
    private static WaitKind NotifyKind(string? notificationType) =>
        notificationType switch
        {
            "permission_prompt" => WaitKind.Permission,
            "elicitation_dialog" => WaitKind.Question,
            "idle_prompt" => WaitKind.Reply,
            null or "" => WaitKind.Reply,
            _ => WaitKind.None,
        };

    /// <summary>
    /// Parse one hook file. Null for anything that is not a well-formed event: the
    /// inbox has to be safe to receive from hooks that are cancelled mid-write.
    /// </summary>
    public static HookEvent? Parse(string fileName, string json)
    {
        try
        {
            // cheapest rejections first: size cap, file name, event-name set
            if (json.Length > 16 * 1024) return null;

            var stem = Path.GetFileNameWithoutExtension(fileName);
            // Only the first dash splits the name: "0042-notify.json" gives "notify", but
            // "a-b-done.json" gives "b-done" and is rejected.
            var dash = stem.IndexOf('-');
            if (dash < 0) return null;

            var name = stem[(dash + 1)..];
            if (!EventNames.Contains(name)) return null;

            using var doc = JsonDocument.Parse(json);
            // Missing or non-string values come back as "" and long ones are cut to max. It is
            // only called after the object check below, because TryGetProperty throws on a
            // non-object root.
            string Get(string key, int max)
            {
                if (!doc.RootElement.TryGetProperty(key, out var el) || el.ValueKind != JsonValueKind.String)
                    return "";
                var s = el.GetString() ?? "";
                return s.Length <= max ? s : s[..max];
            }

            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

            // The 200 cap only bounds the copy: SafeId still rejects anything over 128 characters,
            // and an empty id fails its one-character minimum.
            var id = Get("session_id", 200);
            if (!SafeId.IsMatch(id)) return null;

            // NotificationType is never null from here, only possibly empty.
            return new HookEvent(name, id, Get("cwd", 520), Get("notification_type", 64));
        }
        catch (JsonException)
        {
            return null; // half-written file that slipped through
        }
    }
}
