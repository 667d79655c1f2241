/*
 * Tests the reminder side: WhenReader turns a typed line into a title, date and optional time
 * relative to a given now, ReminderChoices offers times when the line left some out, ReminderDesk
 * keeps reminders in settings keyed by the line they came from, and JobLogic reads timer and alarm
 * clock input. Everything is measured from a fixed Tuesday morning passed in as now, so weekday
 * and relative results are predictable.
 */
using DeskPals.App.Licensing;
using DeskPals.App.Pets;
using DeskPals.App.Reminders;
using DeskPals.App.Settings;

namespace DeskPals.Tests;

[Collection("data folder")]
public class RemindersTests
{
    // Tuesday 15 December 2026, mid-morning.
    private static readonly DateTime Now = new(2026, 12, 15, 10, 0, 0);

    [Fact]
    public void A_request_with_a_day_and_an_hour_reads_as_that_moment_without_the_ask()
    {
        // The asking words and the day and hour are stripped from the title, which is capitalised;
        // a bare "at 5" reads as 17:00 from this mid-morning now.
        var mum = WhenReader.Read("remind me to call mum tomorrow at 5", Now)!;
        Assert.Equal(("Call mum", new DateOnly(2026, 12, 16), new TimeOnly(17, 0)), (mum.Title, mum.Date, mum.Time));

        var dentist = WhenReader.Read("dentist on 12 Jan 2027 at 9:30am", Now)!;
        Assert.Equal(("Dentist", new DateOnly(2027, 1, 12), new TimeOnly(9, 30)), (dentist.Title, dentist.Date, dentist.Time));
    }

    [Fact]
    public void A_weekday_is_the_next_such_day_and_next_skips_today()
    {
        // A weekday alone gives that day of this week, three days on, and no time.
        var rent = WhenReader.Read("pay the rent on friday", Now)!;
        Assert.Equal((new DateOnly(2026, 12, 18), (TimeOnly?)null), (rent.Date, rent.Time));
        // A bare weekday that is today means today; "next" skips to a week later.
        Assert.Equal(new DateOnly(2026, 12, 15), WhenReader.Read("gym tuesday", Now)!.Date);
        Assert.Equal(new DateOnly(2026, 12, 22), WhenReader.Read("gym next tuesday", Now)!.Date);
        // A short day name typed in the card's field takes the hour after it.
        Assert.Equal(new DateTime(2026, 12, 15, 9, 0, 0), WhenReader.ReadMoment("tue 9", Now.AddDays(-1), new TimeOnly(10, 0)));
    }

    [Fact]
    public void A_relative_time_counts_from_now_up_to_thirty_days()
    {
        // "in 20 minutes" is added to now, keeping today's date.
        var stretch = WhenReader.Read("stretch in 20 minutes", Now)!;
        Assert.Equal(("Stretch", new DateOnly(2026, 12, 15), new TimeOnly(10, 20)), (stretch.Title, stretch.Date, stretch.Time));
        Assert.Equal(new TimeOnly(10, 30), WhenReader.Read("tea in half an hour", Now)!.Time);
        // 9999 hours is past the thirty-day limit, so the line offers nothing.
        Assert.Null(WhenReader.Read("tea in 9999 hours", Now));
    }

    [Fact]
    public void A_line_about_the_past_or_only_naming_reminders_offers_nothing()
    {
        // Past-tense wording, "last", a line that only names reminders and a plural weekday (a
        // habit) all give null.
        Assert.Null(WhenReader.Read("called mum yesterday at 5", Now));
        Assert.Null(WhenReader.Read("met Sam last friday", Now));
        Assert.Null(WhenReader.Read("I hate reminders", Now));
        Assert.Null(WhenReader.Read("on thursdays I swim", Now));
    }

    [Fact]
    public void A_carried_task_keeps_its_reminder_key_once_ticked()
    {
        // Key strips the box, date, "from" and done markers and ignores case, so a task keeps the
        // same key when carried or ticked.
        var open = ReminderDesk.Key("- [ ] 2026-12-15  Call mum (from 2026-12-10)");
        Assert.Equal(ReminderDesk.Key("call mum"), open);
        Assert.Equal(open, ReminderDesk.Key("- [x] 2026-12-15  Call mum (from 2026-12-10) (done 2026-12-15)"));
    }

    [Fact]
    public void A_line_with_no_time_offers_the_times_still_ahead()
    {
        var usual = new TimeOnly(9, 0);
        var plants = WhenReader.Read("remind me to water the plants", Now)!;
        // With no date or time the prompt asks when, and the offers are one hour from now and the
        // usual time tomorrow.
        Assert.Equal("When should Bumble remind you?", ReminderChoices.Line(plants, Now));
        Assert.Equal([new Choice("In 1 hour", Now.AddHours(1)), new Choice("Tomorrow 9:00 AM", new DateTime(2026, 12, 16, 9, 0, 0))],
            ReminderChoices.For(plants, Now, usual));

        var friday = WhenReader.Read("water the plants friday", Now)!;
        // A weekday with no time gives a short date line and only the usual time on that day; "In
        // 1 hour" is not offered for a later day.
        Assert.Equal("Fri 18 Dec. What time?", ReminderChoices.Line(friday, Now));
        Assert.Equal([new Choice("9:00 AM", new DateTime(2026, 12, 18, 9, 0, 0))], ReminderChoices.For(friday, Now, usual));

        // Today: 9:00 has gone, and six o'clock only while it is more than 75 minutes off.
        var today = WhenReader.Read("water the plants today", Now)!;
        Assert.Equal(["In 1 hour", "6:00 PM"], ReminderChoices.For(today, Now, usual).Select(c => c.Label));
        var late = Now.Date.AddHours(16).AddMinutes(50);
        // At 16:50, six o'clock is 70 minutes off, under the 75-minute margin, so only "In 1 hour"
        // is left.
        Assert.Equal(["In 1 hour"], ReminderChoices.For(today, late, usual).Select(c => c.Label));
    }

    [Fact]
    public void Setting_a_reminder_from_a_line_replaces_the_one_with_its_title_and_answers_the_line()
    {
        using var data = new TempData();
        // Unlocked, so the desk may store reminders; the free-edition test in SettingsTests sees
        // Set refused.
        data.Unlock();
        var store = SettingsStore.Load();
        store.Update(s => s.Reminders.Add(new Reminder { Due = Now.ToUniversalTime().AddDays(2), Text = "Call mum" }));
        var desk = new ReminderDesk(store, () => Now);
        DateTime? told = null;
        // Added reports the due time in local time, as passed to Set.
        desk.Added += due => told = due;
        const string line = "- [ ] 2026-12-15  call mum tomorrow at 5";

        Assert.NotNull(desk.Suggest(line));
        // A time already past is refused and nothing is stored.
        Assert.False(desk.Set("Call mum", Now.AddMinutes(-1), line));
        Assert.True(desk.Set("Call mum", Now.AddHours(7), line));
        Assert.True(desk.Set("call mum ", Now.AddHours(8), "call mum at 6"));

        var kept = SettingsStore.Load().Current.Reminders;
        // After both Set calls two reminders remain, and only one carries a source line: the
        // latest, with its text trimmed, its due time in UTC and the second line's key.
        Assert.Equal(2, kept.Count);
        var set = Assert.Single(kept, r => r.Source.Length > 0);
        Assert.Equal((Now.AddHours(8).ToUniversalTime(), "call mum", ReminderDesk.Key("call mum at 6")), (set.Due, set.Text, set.Source));
        Assert.Equal(Now.AddHours(8), told);
        // Once a reminder has been set from it, the line is no longer offered.
        Assert.Null(desk.Suggest(line));
    }

    [Fact]
    public void A_dismissed_line_is_not_offered_again()
    {
        using var data = new TempData();
        var desk = new ReminderDesk(SettingsStore.Load(), () => Now);
        Assert.NotNull(desk.Suggest("pay the rent on friday"));
        // Dismissing with different case and a full stop still matches, as lines are compared
        // through their normalised key.
        desk.Dismiss("Pay the rent on Friday.");
        Assert.Null(desk.Suggest("pay the rent on friday"));
    }

    [Fact]
    public void A_timer_runs_from_one_second_to_a_week()
    {
        // 1 h 15 min 20 s is 3600 + 900 + 20 = 4520 seconds.
        Assert.Equal(4520, JobLogic.TimerSeconds(1, 15, 20));
        // 168 hours, one week, is the upper limit; zero, one second over and an hour count that
        // would overflow all give null.
        Assert.Equal(604800, JobLogic.TimerSeconds(168, 0, 0));
        Assert.Null(JobLogic.TimerSeconds(0, 0, 0));
        Assert.Null(JobLogic.TimerSeconds(168, 0, 1));
        Assert.Null(JobLogic.TimerSeconds(int.MaxValue, 0, 0));
    }

    [Fact]
    public void The_alarm_wheels_turn_into_the_stored_clock()
    {
        // The wheel gives a 12-hour value and a pm flag: 6 pm becomes 18:15, 12 am 00:05 and 12 pm
        // 12:00.
        Assert.Equal(["18:15", "00:05", "12:00"],
            new[] { JobLogic.ClockFromWheel(6, 15, true), JobLogic.ClockFromWheel(12, 5, false), JobLogic.ClockFromWheel(12, 0, true) });
    }

    [Fact]
    public void A_typed_clock_reads_as_24_hours_or_not_at_all()
    {
        string?[] read = ["7", "7:30 p.m.", "12 am", "12pm", "19:30", "13pm", "7.30", "7:3", "24:00", ""];
        // Bare hours, dotted p.m. and 12 am are accepted; an hour past 12 with pm, a dot
        // separator, one-digit minutes, 24:00 and empty text give null.
        Assert.Equal(["07:00", "19:30", "00:00", "12:00", "19:30", null, null, null, null, null], read.Select(t => JobLogic.ParseClock(t!)));
    }
}
