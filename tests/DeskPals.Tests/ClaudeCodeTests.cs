/*
 * Tests the connector that adds DeskPals hook entries to a settings file and takes them out again,
 * and the hook command those entries run. The tests work on files in a temporary data folder and
 * read the settings back as JSON through Commands. Run executes a built hook command under bash
 * with a hook payload on stdin. The Store-copy test sets Package.Pretend and resets it to null in
 * a finally block, so that later tests see the normal build.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using DeskPals.App.Sessions;
using DeskPals.App.Util;

namespace DeskPals.Tests;

[Collection("data folder")]
public class ClaudeCodeTests
{
    /// <summary>
    /// Settings from other tools, plus one DeskPals powershell hook in SessionStart. That hook
    /// makes the file read as Legacy before Connect.
    /// </summary>
    private const string Foreign = """
        {"model":"opus","hooks":{
          "Stop":[{"matcher":"","hooks":[{"type":"command","command":"notify-send done"}]}],
          "PreToolUse":[{"matcher":"Bash","hooks":[{"type":"command","command":"check.sh"}]}],
          "SessionStart":[{"matcher":"","hooks":[{"type":"command","command":"powershell -File C:\\DeskPals\\hook.ps1 start"}]}]}}
        """;

    /// <summary>
    /// Gathers the command of every entry in every group under one hook event, and gives an empty
    /// array when the event or the hooks object is missing.
    /// </summary>
    private static string[] Commands(string file, string hook) =>
        (JsonNode.Parse(File.ReadAllText(file))!["hooks"]?[hook]?.AsArray() ?? [])
            .SelectMany(g => g!["hooks"]!.AsArray()).Select(h => (string)h!["command"]!).ToArray();

    [Fact]
    public void Connect_adds_six_entries_beside_the_others_and_Disconnect_takes_out_only_them()
    {
        using var data = new TempData();
        var file = data.PathOf("settings.json");
        File.WriteAllText(file, Foreign);
        var cc = new ClaudeCodeConnector(file);
        Assert.Equal(ConnectionStatus.Legacy, cc.GetStatus());

        Assert.True(cc.Connect().Ok);
        Assert.Equal(ConnectionStatus.Connected, cc.GetStatus());
        // Connect copies the file's exact original text to a backup next to it before writing.
        Assert.Equal(Foreign, File.ReadAllText(file + ".deskpals-backup"));
        // The prototype's hook is replaced; the others stay.
        Assert.Equal([HookCommand.Build("start", false)], Commands(file, "SessionStart"));
        Assert.Equal(["notify-send done", HookCommand.Build("done", false)], Commands(file, "Stop"));
        Assert.Equal(["check.sh"], Commands(file, "PreToolUse"));
        Assert.Equal("opus", (string)JsonNode.Parse(File.ReadAllText(file))!["model"]!);

        // One entry gone is a partial connection.
        var root = JsonNode.Parse(File.ReadAllText(file))!;
        // Removing one event's entries by hand is enough to drop the status from Connected to
        // Partial.
        root["hooks"]!.AsObject().Remove("SessionEnd");
        File.WriteAllText(file, root.ToJsonString());
        Assert.Equal(ConnectionStatus.Partial, cc.GetStatus());

        Assert.True(cc.Disconnect().Ok);
        Assert.Equal(ConnectionStatus.NotConnected, cc.GetStatus());
        Assert.Equal(["notify-send done"], Commands(file, "Stop"));
        Assert.Equal(["check.sh"], Commands(file, "PreToolUse"));
        // Disconnect takes out the events it alone filled, rather than leaving an empty array
        // under them.
        Assert.Empty(Commands(file, "UserPromptSubmit"));
        Assert.Null(JsonNode.Parse(File.ReadAllText(file))!["hooks"]!["UserPromptSubmit"]);
    }

    [Fact]
    public void A_broken_file_is_left_alone_and_a_missing_one_is_made()
    {
        using var data = new TempData();
        var broken = data.PathOf("broken.json");
        File.WriteAllText(broken, "{\"hooks\": [");
        var cc = new ClaudeCodeConnector(broken);
        Assert.Equal(ConnectionStatus.Unreadable, cc.GetStatus());
        // Unreadable JSON makes both Connect and Disconnect fail, and the checks below show the
        // file untouched with no backup written.
        Assert.False(cc.Connect().Ok);
        Assert.False(cc.Disconnect().Ok);
        Assert.Equal("{\"hooks\": [", File.ReadAllText(broken));
        Assert.False(File.Exists(broken + ".deskpals-backup"));

        // Neither the .claude folder nor the file exists yet, and Connect creates both.
        var missing = new ClaudeCodeConnector(Path.Combine(data.Dir, ".claude", "settings.json"));
        Assert.Equal(ConnectionStatus.NotInstalled, missing.GetStatus());
        Assert.True(missing.Connect().Ok);
        Assert.Equal(ConnectionStatus.Connected, missing.GetStatus());
    }

    [Fact]
    public void The_Store_copy_s_hooks_are_known_as_its_own()
    {
        using var data = new TempData();
        var cc = new ClaudeCodeConnector(data.PathOf("settings.json"));
        try
        {
            // Pretend makes the app act as the packaged build, so Connect writes commands that
            // carry the package family name.
            Package.Pretend = true;
            cc.Connect();
            Assert.Contains(Package.FamilyName, HookCommand.Build("prompt", true));
            Package.Pretend = false;
            // The classic build sees them as not its own connection, and leaves them to the Store copy.
            Assert.Equal(ConnectionStatus.NotConnected, cc.GetStatus());
            // The classic build sees these as the Store copy's hooks rather than its own;
            // connecting again replaces them with its own.
            Assert.True(cc.BelongsToTheStoreCopy());
            cc.Connect();
            Assert.False(cc.BelongsToTheStoreCopy());
            Assert.Equal(ConnectionStatus.Connected, cc.GetStatus());
        }
        finally { Package.Pretend = null; }
    }

    /// <summary>Runs the hook command as Claude Code would, with the hook's JSON on stdin.</summary>
    private static (int Code, string Output) Run(string command, string stdin)
    {
        var start = new ProcessStartInfo("bash") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add(command);
        using var p = Process.Start(start)!;
        // Closing stdin after the write gives the command end of input, as it would get from a
        // real hook call.
        p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        // Both streams are joined, so any stderr text also makes the expected empty output fail.
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    [Fact]
    public void The_hook_command_drops_an_event_the_hub_reads_without_the_prompt()
    {
        using var data = new TempData();
        // The prompt text holds a decoy cwd and a marker word. The event written must keep
        // neither, and must carry the real cwd from the payload.
        const string prompt = """{"session_id":"s-1","prompt":"keep \"cwd\":\"x\" SECRET","cwd":"C:\\src\\app","hook_event_name":"UserPromptSubmit"}""";
        var inbox = data.PathOf("inbox");
        // No inbox yet: the app has never run, so nothing is written.
        Assert.Equal((0, ""), Run(HookCommand.Build("prompt", false), prompt));
        Assert.False(Directory.Exists(inbox));

        Directory.CreateDirectory(inbox);
        Assert.Equal((0, ""), Run(HookCommand.Build("prompt", false), prompt));
        Assert.Equal((0, ""), Run(HookCommand.Build("notify", false),
            """{"session_id":"s-1","cwd":"C:\\src\\app","message":"Claude needs your permission","notification_type":"permission_prompt"}"""));

        // Sorted by name as the hub sorts them, the older event comes first.
        var files = Directory.GetFiles(inbox).OrderBy(Path.GetFileName, StringComparer.Ordinal).ToArray();
        Assert.Equal(2, files.Length);
        var first = File.ReadAllText(files[0]);
        Assert.DoesNotContain("SECRET", first);
        // A prompt event has an empty notification type, while the notify event below carries the
        // payload's notification_type.
        Assert.Equal(new HookEvent("prompt", "s-1", @"C:\src\app", ""), SessionRules.Parse(Path.GetFileName(files[0]), first));
        Assert.Equal(new HookEvent("notify", "s-1", @"C:\src\app", "permission_prompt"),
            SessionRules.Parse(Path.GetFileName(files[1]), File.ReadAllText(files[1])));
    }
}
