/*
 * Classifies one chat message as a possible password or task so the caller can offer to save it.
 * Null comes back when the text is null or blank, or when neither pattern matches; nothing is
 * saved here.
 */
using System.Text.RegularExpressions;

namespace DeskPals.App.Notes;

/// <summary>
/// Spots a password or a task in plain chat text and offers to keep it — never acts on its own.
/// Calibrated conservatively: a false offer is cheap, but these get saved to disk on a "yes".
/// </summary>
public static partial class NoteSuggester
{
    public static NoteCategory? Suggest(string text)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return null;
        // Secrets are tested first, so a message matching both patterns is offered as a password,
        // not a task.
        if (Secret().IsMatch(t)) return NoteCategory.Password;
        if (Task().IsMatch(t)) return NoteCategory.Task;
        return null;
    }

    /// <summary>"the password is hunter2" / an isolated recognisable shape (an sk- key, a long single token).</summary>
    [GeneratedRegex(@"\b(password|passwd|pwd|passcode|api[ _-]?key|secret|token|bearer|credentials?)\b|\b(sk|pk|ghp|gho|xox[bap]|AKIA)[-_A-Za-z0-9]{10,}|^[A-Za-z0-9+/_=\-]{24,}$",
        RegexOptions.IgnoreCase)]
    private static partial Regex Secret();

    /// <summary>"buy milk" / "remind me tomorrow" / a "- [ ] " line / a mention of a deadline-ish date.</summary>
    [GeneratedRegex(@"^\s*([-*]\s*)?(\[ \]|(todo|to-do|task|remind|need to|buy|call|email|fix|send|finish)\b)|\b\d{1,2}[/-]\d{1,2}([/-]\d{2,4})?\b|\b(tomorrow|tonight|monday|tuesday|wednesday|thursday|friday|saturday|sunday|deadline|due)\b",
        RegexOptions.IgnoreCase)]
    private static partial Regex Task();
}
