using System;
using System.Globalization;
using System.Linq;
using DeskPals.App.Settings;

namespace DeskPals.App.Pets;

/// <summary>
/// What a pet remembers doing for you, as plain decisions over DateTime so it can be
/// tested without WPF: when an alarm rings, and how alarms, timers and times read.
/// </summary>
public static class JobLogic
{
    /// <summary>All seven days.</summary>
    public const int EveryDay = 127;

    /// <summary>
    /// <see cref="DayOfWeek"/>'s bit: Monday is 1 through Sunday 64, counting
    /// leftwards, so the checkboxes run Mon, Tue, Wed, Thu, Fri, Sat, Sun.
    /// </summary>
    public static int DayBit(DayOfWeek day) => 1 << (((int)day + 6) % 7);

    /// <summary>
    /// How to handle an alarm at this moment. It rings from its time until five
    /// minutes after; later than that it counts as missed. LastRang gates it to
    /// once a day.
    /// </summary>
    public static AlarmCheck Check(Alarm alarm, DateTime now)
    {
        // Only an exact 24-hour "HH:mm" Time can ring; anything else stays silent.
        if (!alarm.On || !TimeOnly.TryParseExact(alarm.Time, "HH:mm", out var due)) return AlarmCheck.Nothing;
        // Sunday is 0 in DayOfWeek, so it maps to (0 + 6) % 7 = 6, which is bit 64.
        if ((alarm.Days & DayBit(now.DayOfWeek)) == 0) return AlarmCheck.Nothing;
        // This only reads LastRang. Until the caller stores today's date there, every check in the
        // five minutes answers Ring again.
        if (alarm.LastRang == now.ToString("yyyy-MM-dd")) return AlarmCheck.Nothing;
        // Times of day only: an alarm at 23:58 checked at 00:01 gives a negative lateness and
        // doesn't ring.
        var late = TimeOnly.FromDateTime(now).ToTimeSpan() - due.ToTimeSpan();
        if (late < TimeSpan.Zero) return AlarmCheck.Nothing;
        // Due at 07:30, it rings up to 07:34:59; from 07:35 on it counts as Missed.
        return late < TimeSpan.FromMinutes(5) ? AlarmCheck.Ring : AlarmCheck.Missed;
    }

    public static readonly string[] DayNames = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];

    /// <summary>The checkbox strip as a word, for the pet-bubble list: "Every day",
    /// "Weekdays", "Weekends", or the names run together. Bit 0 is Monday (see
    /// <see cref="DayBit"/>).</summary>
    public static string DaysText(int days)
    {
        // Bits above the seventh are dropped so they can't stop the named sets matching. No days
        // at all gives an empty string.
        days &= EveryDay;
        if (days == EveryDay) return "Every day";
        if (days == 0b0011111) return "Weekdays";
        if (days == 0b1100000) return "Weekends";
        return string.Join(", ", DayNames.Where((_, i) => (days & (1 << i)) != 0));
    }

    /// <summary>A countdown's digits, amounts rather than wall clock: up to a week,
    /// and never zero, so a timer always means something can be set for it.</summary>
    public static int? TimerSeconds(int hours, int minutes, int seconds)
    {
        // Summed in long so a huge hour count can't wrap before the check; 604800 is seven days in
        // seconds.
        long total = hours * 3600L + minutes * 60L + seconds;
        return total is < 1 or > 604800 ? null : (int)total;
    }

    /// <summary>A countdown, for the pet's bubble: "1 hour 5 minutes". Rounded to
    /// the nearest second and never under one; seconds are left out once there are
    /// hours.</summary>
    public static string TimerText(TimeSpan span)
    {
        // Math.Round takes halves to even, so 2.5 seconds shows as 2. Zero and negative spans show
        // as 1 second.
        int total = (int)Math.Max(1, Math.Round(span.TotalSeconds));
        int hours = total / 3600, minutes = total % 3600 / 60, seconds = total % 60;
        var parts = new System.Collections.Generic.List<string>();
        if (hours > 0) parts.Add(hours == 1 ? "1 hour" : $"{hours} hours");
        if (minutes > 0) parts.Add(minutes == 1 ? "1 minute" : $"{minutes} minutes");
        // Seconds only when under an hour, so a longer timer's bubble isn't noise.
        if (seconds > 0 && hours == 0) parts.Add(seconds == 1 ? "1 second" : $"{seconds} seconds");
        return string.Join(" ", parts);
    }

    /// <summary>The alarm's 12-hour wheel as the 24-hour "HH:mm" the Time string
    /// keeps.</summary>
    public static string ClockFromWheel(int hour12, int minute, bool pm)
        => $"{hour12 % 12 + (pm ? 12 : 0):00}:{minute:00}";

    public static (int Hour12, int Minute, bool Pm) WheelFromClock(string time)
    {
        if (!TimeOnly.TryParseExact(time, "HH:mm", out var t))
            return (7, 0, false);
        // Hours 0 and 12 both show as 12 on the wheel, and Pm tells them apart.
        int h = t.Hour % 12;
        return (h == 0 ? 12 : h, t.Minute, t.Hour >= 12);
    }

    /// <summary>When something <paramref name="minutes"/> from now lands: "5:15 PM
    /// today", "5:15 PM tomorrow", or "Fri 26 May, 5:15 PM".</summary>
    public static string DueText(DateTime now, int minutes) => DueText(now, now.AddMinutes(minutes));

    /// <summary>When a moment lands, as a label. <paramref name="seconds"/> adds the
    /// seconds to the time.</summary>
    public static string DueText(DateTime now, DateTime due, bool seconds = false)
    {
        string t = due.ToString(seconds ? "h:mm:ss tt" : "h:mm tt", CultureInfo.InvariantCulture);
        // Compares calendar dates, not elapsed time: 23:50 plus 20 minutes reads as tomorrow. Past
        // dates fall through to the full date.
        if (due.Date == now.Date) return $"{t} today";
        if (due.Date == now.Date.AddDays(1)) return $"{t} tomorrow";
        return due.ToString("ddd d MMM", CultureInfo.InvariantCulture) + ", " + t;
    }

    /// <summary>"07:30" as "7:30 AM", for the pet's bubble.</summary>
    public static string ClockText(string time)
        => TimeOnly.TryParseExact(time, "HH:mm", out var t)
            ? DateTime.Today.Add(t.ToTimeSpan()).ToString("h:mm tt", CultureInfo.InvariantCulture)
            : time;

    /// <summary>"7", "7:30am", "19:30" as 24-hour HH:mm, or null for nonsense. The
    /// chat is where people type the number instead of opening the setting, and it
    /// must never say it set one it didn't.</summary>
    public static string? ParseClock(string text)
    {
        // Dots are removed so "p.m." matches "pm"; "7.30" becomes "730" and is rejected.
        text = (text ?? "").Trim().ToLowerInvariant().Replace(".", "");
        if (text.Length == 0) return null;
        bool pm = text.EndsWith("pm"), am = text.EndsWith("am");
        if (pm || am) text = text[..^2].Trim();
        var parts = text.Split(':');
        if (parts.Length > 2 || !int.TryParse(parts[0], out int hour)) return null;
        int minute = 0;
        if (parts.Length == 2)
            if (parts[1].Length != 2 || !int.TryParse(parts[1], out minute)) return null;
        // With a suffix only 1 to 12 is accepted; 12 pm stays 12 and 12 am becomes 0.
        if ((pm || am) && hour is < 1 or > 12) return null;
        if (pm && hour < 12) hour += 12;
        if (am && hour == 12) hour = 0;
        return hour is < 0 or > 23 || minute is < 0 or > 59 ? null : $"{hour:00}:{minute:00}";
    }

    /// <summary>
    /// How long something has left, rounded up so "30 minutes" never answers the
    /// moment after it is set. Under an hour the minutes are all there is; past
    /// that it reads as hours and minutes, since "118 minutes" means nothing until
    /// you say it out.
    /// </summary>
    public static string Left(TimeSpan span)
    {
        int minutes = (int)Math.Ceiling(Math.Max(0, span.TotalMinutes));
        // Only zero or negative spans get here, since any positive fraction of a minute rounds up
        // to 1.
        if (minutes < 1) return "less than a minute";
        if (minutes < 60) return minutes == 1 ? "1 minute" : $"{minutes} minutes";
        int hours = minutes / 60, rest = minutes % 60;
        var result = hours == 1 ? "1 hour" : $"{hours} hours";
        return rest == 0 ? result : result + " " + (rest == 1 ? "1 minute" : $"{rest} minutes");
    }
}
