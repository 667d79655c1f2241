/*
 * Checks SessionRules, which parses hook event files and maps an event name, the current state and
 * an optional notification type to the next session state. Apply returns null when an event should
 * leave the session as it is, so callers change state only on a non-null SessionUpdate, and Parse
 * returns null for anything not well formed.
 */
using DeskPals.App.Sessions;

namespace DeskPals.Tests;

public class SessionRulesTests
{
    [Fact]
    public void A_session_runs_from_start_to_done()
    {
        var state = SessionState.Idle;
        // start keeps the session Idle, prompt moves it to Working and done to Done; each returned
        // state feeds the next Apply.
        foreach (var (name, expected) in new[] { ("start", SessionState.Idle), ("prompt", SessionState.Working), ("done", SessionState.Done) })
        {
            var next = SessionRules.Apply(name, state, null);
            Assert.NotNull(next);
            Assert.Equal(expected, next.Value.State);
            state = next.Value.State;
        }
        // A plain reply request does not reopen a finished turn, and "end" is for the hub.
        Assert.Null(SessionRules.Apply("notify", SessionState.Done, "idle_prompt"));
        Assert.Null(SessionRules.Apply("end", SessionState.Done, null));
    }

    [Fact]
    public void A_permission_notification_waits_and_a_tool_use_resumes()
    {
        // The file name holds a numeric prefix and the event name; Project is the last segment of
        // cwd.
        var hook = SessionRules.Parse("0001-notify.json",
            """{"session_id":"abc-1","cwd":"/src/app","notification_type":"permission_prompt"}""");
        Assert.NotNull(hook);
        Assert.Equal(("notify", "abc-1", "app"), (hook.Name, hook.SessionId, hook.Project));

        // A permission notification while working moves to Waiting with the Permission kind, and
        // resume returns to Working with the kind cleared.
        var waiting = SessionRules.Apply(hook.Name, SessionState.Working, hook.NotificationType);
        Assert.Equal(new SessionUpdate(SessionState.Waiting, WaitKind.Permission), waiting);
        Assert.Equal(new SessionUpdate(SessionState.Working, WaitKind.None), SessionRules.Apply("resume", SessionState.Waiting, null));
        // A resume on a session that never waited changes nothing.
        Assert.Null(SessionRules.Apply("resume", SessionState.Idle, null));
    }

    [Theory]
    [InlineData("a-b-done.json", """{"session_id":"x"}""")]
    [InlineData("0001-other.json", """{"session_id":"x"}""")]
    [InlineData("0001-done.json", """[]""")]
    [InlineData("0001-done.json", """{"session_id":"bad id!"}""")]
    public void Parse_refuses_what_is_not_a_well_formed_event(string file, string json) =>
        Assert.Null(SessionRules.Parse(file, json));
}
