using DeskPals.App.Util;

namespace DeskPals.App.Sessions;

/// <summary>The command Claude Code runs, in Git Bash on Windows, for one hook event.</summary>
public static class HookCommand
{
    /// <summary>Every command starts with it, so the connector knows its own entries from anyone else's.</summary>
    public const string Marker = ": DeskPals hook;";

    /// <summary>
    /// Reads the hook's JSON from stdin and keeps only session_id, cwd and notification_type (never the prompt),
    /// written to a temp name in the inbox and then moved to "&lt;stamp&gt;-&lt;event&gt;.json", so the hub never
    /// reads half a file. The stamp is the time in microseconds, fixed width and without a dash, so the names sort
    /// oldest first. It prints nothing and always exits 0: Claude Code hands some hooks' output to the model and
    /// blocks the prompt on exit 2. An inbox that does not exist means the app has not run, so nothing is written.
    /// </summary>
    public static string Build(string eventName, bool isStore)
    {
        var inbox = Path.Combine(isStore ? AppPaths.SharedDir : AppPaths.DataDir, "inbox").Replace('\\', '/');
        // The shared inbox outlives the Store app, so the Store command first asks whether the package is still there.
        var guard = isStore ? $"[ -d \"$LOCALAPPDATA/Packages/{Package.FamilyName}\" ] && " : "";
        return $$"""{{Marker}} { IFS= read -r -d '' j; {{guard}}cd '{{inbox.Replace("'", @"'\''")}}' && { o=; for k in session_id cwd notification_type; do r='"'$k'"[[:space:]]*:[[:space:]]*"(([^"\\]|\\.)*)"'; [[ $j =~ $r ]] && o+=',"'$k'":"'${BASH_REMATCH[1]}'"'; done; s=${EPOCHREALTIME//[!0-9]/}_$$; printf '{%s}' "${o#,}" > ".$s.tmp" && mv ".$s.tmp" "$s-{{eventName}}.json"; }; } >/dev/null 2>&1; exit 0""";
    }
}
