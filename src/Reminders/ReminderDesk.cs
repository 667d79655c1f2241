using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DeskPals.App.Licensing;
using DeskPals.App.Settings;

namespace DeskPals.App.Reminders;

// The reminder desk in code: what the setting offers, what was already dealt with, and
// the setting of a quiet, actionable reminder outside the chat. Knows nothing about windows.
public sealed class ReminderDesk(SettingsStore settings, Func<DateTime>? now = null)
{
    // Answers kept before the oldest is thrown away for good, so the settings file stays small.
    private const int MostAnswers = 300;

    private readonly SettingsStore _settings = settings;
    private readonly Func<DateTime> _now = now ?? (() => DateTime.Now);

    // The moment everything below reads: the clock given at construction, DateTime.Now by default.
    public DateTime Now => _now();

    // Raised after a reminder is set, so an imminent one need not wait for the next look.
    public event Action<DateTime>? Added;

    // Whether the smart-reminders setting is on.
    public bool SwitchedOn => _settings.Current.SmartReminders;

    // Saving is Full only.
    public bool CanRemind => Edition.IsFull;

    // The usual morning time for something named without one. Bad settings text falls
    // back to the default rather than throwing on the UI thread.
    public TimeOnly UsualTime =>
        TimeOnly.TryParseExact(_settings.Current.RemindAt, "HH:mm", out var t) ? t : new TimeOnly(9, 0);

    // The same utterance, read the same way: case, spacing and sentence punctuation are
    // not part of it, so "Make it Friday" typed and said key one reminder.
    public static string Key(string line)
    {
        // Trailing punctuation is stripped after whitespace is collapsed, so a space left before
        // it ("call mum .") needs the final Trim.
        var k = Regex.Replace(WhenReader.Plain(line).ToLowerInvariant(), @"\s+", " ").Trim().TrimEnd('.', '!', ',', ';', ':').Trim();
        // The key is the first 10 bytes of SHA-256 as 20 hex characters; text that is empty after
        // cleaning keys to the empty string.
        return k.Length == 0 ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(k)), 0, 10);
    }

    // The kept reminder behind this line, if one was set from it. When two were, the
    // earlier wins.
    public Reminder? For(string line) =>
        Key(line) is { Length: > 0 } key
            ? _settings.Current.Reminders.Where(r => r.Source == key).OrderBy(r => r.Due).FirstOrDefault()
            : null;

    // Whether any reminder set from a line is kept.
    public bool HasAny => _settings.Current.Reminders.Any(r => r.Source.Length > 0);

    // The doorstep's second look: only when the setting is on and the line reads as a
    // when. Offered once per utterance; setting or dismissing it is the same as an
    // answer. Null: nothing to offer this time.
    public Detection? Suggest(string line)
    {
        if (!SwitchedOn || line == null || WhenReader.Read(line, _now()) is not { } read) return null;
        if (For(line) != null || Answered(line)) return null;
        return read;
    }

    // Marked with the date and the utterance; a mark from any day answers the utterance.
    private string Mark(string line) => _now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "|" + Key(line);
    /// <summary>
    /// A mark starts with the 10-character date and a bar, 11 characters in all, so only the key
    /// after them is compared.
    /// </summary>
    private bool Answered(string line) => _settings.Current.AnsweredReminders.Any(a => a.Length > 11 && a.AsSpan(11).SequenceEqual(Key(line)));

    // "No thanks": marks the line as answered.
    public void Dismiss(string line) => _settings.Update(s => Remember(s, Mark(line)));

    private static void Remember(AppSettings s, string mark)
    {
        // Removing before adding moves a repeated mark to the end, so the trim below drops the
        // oldest first.
        s.AnsweredReminders.Remove(mark);
        s.AnsweredReminders.Add(mark);
        if (s.AnsweredReminders.Count > MostAnswers) s.AnsweredReminders.RemoveRange(0, s.AnsweredReminders.Count - MostAnswers);
    }

    // Saves the reminder, replacing any set from the same line or with the same title,
    // and marks the line answered. True only if something was saved.
    public bool Set(string title, DateTime due, string line)
    {
        if (!CanRemind || due <= _now()) return false;
        var key = Key(line);
        title = title.Trim();
        if (title.Length > 140) title = title[..140];
        // The due time is read as local wall time whatever its Kind, and stored in UTC.
        var utc = DateTime.SpecifyKind(due, DateTimeKind.Local).ToUniversalTime();
        _settings.Update(s =>
        {
            // Only reminders set from a line are replaced; one with an empty Source stays even if
            // its title matches.
            s.Reminders.RemoveAll(r => r.Source.Length > 0 && (r.Source == key || r.Text.Equals(title, StringComparison.OrdinalIgnoreCase)));
            s.Reminders.Add(new Reminder { Due = utc, Text = title, Source = key });
            Remember(s, Mark(line));
        });
        // Raised after the save, with the local due time as given.
        Added?.Invoke(due);
        return true;
    }

    // Cancelled, before or after it fired: drops every reminder set from this line.
    public void Remove(string line)
    {
        var key = Key(line);
        _settings.Update(s => s.Reminders.RemoveAll(r => r.Source == key));
    }

    // When the setting is on but saving is Full only: could have been, that's that. Once
    // a day, so it reads as news and not as nagging. True when this answer carries it.
    public bool TakeTeaser()
    {
        var today = _now().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Nothing when the setting is off or the edition is Full; the stored day stops a second
        // teaser on the same date.
        if (!SwitchedOn || CanRemind || _settings.Current.ReminderTeaserDay == today) return false;
        _settings.Update(s => s.ReminderTeaserDay = today);
        return true;
    }
}
