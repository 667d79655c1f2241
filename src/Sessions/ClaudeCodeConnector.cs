using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using DeskPals.App.Util;

namespace DeskPals.App.Sessions;

/// <summary>How far Claude Code's settings carry this build's hooks.</summary>
public enum ConnectionStatus { Connected, NotConnected, NotInstalled, Partial, Legacy, Unreadable }

public readonly record struct ConnectResult(bool Ok, string Message);

/// <summary>
/// Adds and removes the app's hook entries in Claude Code's settings file, leaving every other key and hook as it
/// was. A file that is not a JSON object with a "hooks" object is never touched.
/// </summary>
public sealed class ClaudeCodeConnector(string? settingsPath = null)
{
    /// <summary>Claude Code's hook events, each with the inbox name its command writes.</summary>
    private static readonly (string Hook, string Event)[] Events =
    [
        ("SessionStart", "start"), ("UserPromptSubmit", "prompt"), ("PostToolUse", "resume"),
        ("Notification", "notify"), ("Stop", "done"), ("SessionEnd", "end"),
    ];

    // Relaxed, so the quotes and ampersands of everyone's commands stay readable in the file.
    private static readonly JsonSerializerOptions Json =
        new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public string SettingsPath { get; } = settingsPath
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json");

    private string Backup => SettingsPath + ".deskpals-backup";

    /// <summary>Reads the file only.</summary>
    public ConnectionStatus GetStatus()
    {
        if (!File.Exists(SettingsPath)) return ConnectionStatus.NotInstalled;
        if (Read() is not { } root) return ConnectionStatus.Unreadable;
        var current = Events.Count(e => Commands(root, e.Hook).Contains(HookCommand.Build(e.Event, Package.IsStore)));
        if (current == Events.Length) return ConnectionStatus.Connected;
        if (current > 0) return ConnectionStatus.Partial;
        return Events.Any(e => Commands(root, e.Hook).Any(IsLegacy)) ? ConnectionStatus.Legacy : ConnectionStatus.NotConnected;
    }

    /// <summary>Whether the app's entries in the file are the Store copy's.</summary>
    public bool BelongsToTheStoreCopy() =>
        File.Exists(SettingsPath) && Read() is { } root
        && Events.Any(e => Commands(root, e.Hook).Any(c => IsOurs(c) && c.Contains(Package.FamilyName)));

    /// <summary>Puts this build's six entries in, in place of any the app made before.</summary>
    public ConnectResult Connect()
    {
        var exists = File.Exists(SettingsPath);
        var root = exists ? Read() : new JsonObject();
        if (root is null) return Unreadable();
        RemoveOurs(root);
        var hooks = root["hooks"] as JsonObject ?? (JsonObject)(root["hooks"] = new JsonObject());
        foreach (var (hook, evt) in Events)
        {
            var entries = hooks[hook] as JsonArray ?? (JsonArray)(hooks[hook] = new JsonArray());
            entries.Add(new JsonObject
            {
                ["matcher"] = "",
                ["hooks"] = new JsonArray(new JsonObject { ["type"] = "command", ["command"] = HookCommand.Build(evt, Package.IsStore) }),
            });
        }
        return Write(root, exists) ?? new ConnectResult(true,
            "Connected. Claude Code sessions started from now on show up as pals. Six entries were added to " + SettingsPath + ".");
    }

    /// <summary>Takes out every entry the app made, of this build, the other one or the prototype.</summary>
    public ConnectResult Disconnect()
    {
        if (!File.Exists(SettingsPath)) return new ConnectResult(true, "Nothing to remove: " + SettingsPath + " does not exist.");
        if (Read() is not { } root) return Unreadable();
        if (!RemoveOurs(root)) return new ConnectResult(true, "Nothing to remove: " + SettingsPath + " has no Desk Pals entries.");
        return Write(root, true) ?? new ConnectResult(true, "Disconnected. The Desk Pals entries were removed from " + SettingsPath + ".");
    }

    private ConnectResult Unreadable() =>
        new(false, SettingsPath + " could not be read as JSON, so nothing was changed. Fix or delete it, then try again.");

    /// <summary>The file's root, or null when it cannot be read or is not shaped as Claude Code's settings.</summary>
    private JsonObject? Read()
    {
        try
        {
            if (JsonNode.Parse(File.ReadAllText(SettingsPath)) is not JsonObject root) return null;
            if (root["hooks"] is { } hooks && (hooks is not JsonObject h || Events.Any(e => h[e.Hook] is { } v && v is not JsonArray))) return null;
            return root;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The first change keeps a backup of the file as it was; the new text goes through a side file.</summary>
    private ConnectResult? Write(JsonObject root, bool exists)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(SettingsPath))!);
            if (exists && !File.Exists(Backup)) File.Copy(SettingsPath, Backup);
            var tmp = SettingsPath + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(Json));
            File.Move(tmp, SettingsPath, overwrite: true);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Could not write Claude Code's settings", ex);
            return new ConnectResult(false, "Could not write " + SettingsPath + ": " + ex.Message);
        }
    }

    /// <summary>Removes the app's hooks and whatever group, event list or hooks object that leaves empty.</summary>
    private static bool RemoveOurs(JsonObject root)
    {
        if (root["hooks"] is not JsonObject hooks) return false;
        var removed = false;
        foreach (var (hook, _) in Events)
        {
            if (hooks[hook] is not JsonArray entries) continue;
            foreach (var group in entries.OfType<JsonObject>().ToList())
            {
                if (group["hooks"] is not JsonArray list) continue;
                var ours = list.Where(h => IsOurs(CommandOf(h)) || IsLegacy(CommandOf(h))).ToList();
                if (ours.Count == 0) continue;
                ours.ForEach(h => list.Remove(h));
                removed = true;
                if (list.Count == 0) entries.Remove(group);
                if (entries.Count == 0) hooks.Remove(hook);
            }
        }
        if (removed && hooks.Count == 0) root.Remove("hooks");
        return removed;
    }

    private static IEnumerable<string> Commands(JsonObject root, string hook) =>
        (root["hooks"]?[hook] as JsonArray ?? []).OfType<JsonObject>()
            .SelectMany(g => g["hooks"] as JsonArray ?? []).Select(CommandOf);

    private static string CommandOf(JsonNode? h) =>
        h is JsonObject o && o["command"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    private static bool IsOurs(string command) => command.StartsWith(HookCommand.Marker, StringComparison.Ordinal);

    /// <summary>The earlier prototype's hooks ran PowerShell scripts of the app's.</summary>
    private static bool IsLegacy(string command) =>
        command.Contains("powershell", StringComparison.OrdinalIgnoreCase)
        && command.Contains("DeskPals", StringComparison.OrdinalIgnoreCase);
}
