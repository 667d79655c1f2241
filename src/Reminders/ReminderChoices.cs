using System.Globalization;

namespace DeskPals.App.Reminders;

// One like-able labelled moment, ready for the doorstep: what it says, and when.
public sealed record Choice(string Label, DateTime Due);

// "Did you mean X?" before a reminder is set: choices built from precisely what was
// spoken, so someone on facts alone still picks the thing they said. At most three;
// nothing already past, and two at the same moment are one, not two.
// Pure over DateTime.
public static class ReminderChoices
{
    // Local wall clock a person reads: "3:00 PM", "8:00 AM".
    private static string Clock(DateTime t) => t.ToString("h:mm tt", CultureInfo.InvariantCulture);

    // A day, named the way someone says it, over a moment in time.
    public static string Day(DateOnly day, DateTime now)
    {
        var today = DateOnly.FromDateTime(now);
        // The year is written only when the day falls in a different year from now.
        var date = day.ToString(day.Year == now.Year ? "ddd d MMM" : "ddd d MMM yyyy", CultureInfo.InvariantCulture);
        return day == today ? $"Today, {date}" : day == today.AddDays(1) ? $"Tomorrow, {date}" : date;
    }

    public static string Moment(DateTime due, DateTime now) => $"{Day(DateOnly.FromDateTime(due), now)}, {Clock(due)}";

    // The doorstep's firm answer, in this machine's words. A date without a time gets
    // a question instead.
    public static string Line(Detection d, DateTime now)
    {
        var line = d.Date is { } date && d.Time is { } t
            ? Moment(date.ToDateTime(t), now) + (d.Before ? " (the limit)" : "")
            : d.Date is { } day ? Day(day, now) + ". What time?" : "When should Bumble remind you?";
        return d.Repeats ? line + " Repeats are not set yet: this reminds you once." : line;
    }

    public static IReadOnlyList<Choice> For(Detection d, DateTime now, TimeOnly usual)
    {
        var choices = new List<Choice>();
        void Add(string label, DateTime due)
        {
            // A moment already past is dropped, and a second choice at the same moment is ignored,
            // so the first label added for that moment wins.
            if (due > now && choices.All(c => c.Due != due)) choices.Add(new(label, due));
        }

        var today = DateOnly.FromDateTime(now);

        // Undated: an hour from now first, then tomorrow at the usual time.
        if (d.Date is not { } day)
        {
            Add("In 1 hour", now.AddHours(1));
            // Clock reads only the time, so today's date here just gives it something to format;
            // the due moment is tomorrow.
            Add($"Tomorrow {Clock(today.ToDateTime(usual))}", today.AddDays(1).ToDateTime(usual));
            return choices.Take(3).ToList();
        }

        // Dated and timed: the moment itself; a limit also offers half an hour before it.
        if (d.Time is { } t)
        {
            var at = day.ToDateTime(t);
            if (d.Before)
            {
                // For a limit at 8:00 AM this offers 7:30 AM first; once 7:30 has passed, only the
                // limit itself remains.
                Add("30 min before", at.AddMinutes(-30));
                Add($"At {Clock(at)}", at);
            }
            else Add("Remind me", at);
        }
        else if (day == today)
        {
            if (d.Suggested is { } s) Add(Clock(day.ToDateTime(s)), day.ToDateTime(s));
            Add("In 1 hour", now.AddHours(1));
            Add(Clock(day.ToDateTime(usual)), day.ToDateTime(usual));
            var evening = day.ToDateTime(new TimeOnly(18, 0));
            // Six o'clock is offered only when it is more than 75 minutes ahead: at 4:50 PM it is
            // 70 minutes off and skipped.
            if (evening > now.AddMinutes(75)) Add("6:00 PM", evening);
        }
        else
        {
            if (d.Suggested is { } s) Add(Clock(day.ToDateTime(s)), day.ToDateTime(s));
            Add(Clock(day.ToDateTime(usual)), day.ToDateTime(usual));
        }

        return choices.Take(3).ToList();
    }
}
