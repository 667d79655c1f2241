/*
 * Checks SettingsStore: Load reads settings.json from the temporary data folder or falls back to
 * defaults, and Update applies a change, saves it and raises Changed once. The free edition's
 * rules are applied on load and on save, so the enabled pals list is filtered whatever the file
 * holds. ReminderDesk and the JobLogic alarm check are tested against the same stored settings.
 */
using DeskPals.App.Licensing;
using DeskPals.App.Pets;
using DeskPals.App.Reminders;
using DeskPals.App.Settings;

namespace DeskPals.Tests;

[Collection("data folder")]
public class SettingsTests
{
    [Fact]
    public void An_update_is_saved_at_once_and_told_once()
    {
        using var data = new TempData();
        var store = SettingsStore.Load();
        int told = 0;
        store.Changed += () => told++;

        // Two changes inside one Update raise Changed only once.
        store.Update(s => { s.HoopSide = "left"; s.Alarms.Add(new Alarm { Time = "07:30", Days = JobLogic.EveryDay }); });

        Assert.Equal(1, told);
        // Loading again reads the file, proving the change was saved at once; the new alarm's Id
        // survives the round trip and On defaults to true.
        var again = SettingsStore.Load();
        Assert.Equal("left", again.Current.HoopSide);
        var alarm = Assert.Single(again.Current.Alarms);
        Assert.Equal((store.Current.Alarms[0].Id, true), (alarm.Id, alarm.On));
    }

    [Fact]
    public void A_missing_or_broken_file_gives_the_defaults()
    {
        using var data = new TempData();
        Assert.Equal("09:00", SettingsStore.Load().Current.RemindAt);
        // Broken JSON still loads, giving defaults rather than throwing.
        File.WriteAllText(data.PathOf("settings.json"), "{ not json");
        Assert.True(SettingsStore.Load().Current.SmartReminders);
    }

    [Fact]
    public void The_free_edition_keeps_only_its_free_pals_whatever_the_file_says_under_their_catalog_names()
    {
        using var data = new TempData();
        File.WriteAllText(data.PathOf("settings.json"), """{ "EnabledPals": ["nerd", "Bumble", "Knoccs"] }""");
        var store = SettingsStore.Load();
        // Names match whatever their case and come back in catalog spelling; pals outside the free
        // set are dropped, and the result is the free set.
        Assert.Equal(["Nerd", "Trolly"], store.Current.EnabledPals);

        // A paid pal added through Update is stripped before saving.
        store.Update(s => s.EnabledPals.Add("Boo"));
        Assert.Equal(["Nerd", "Trolly"], SettingsStore.Load().Current.EnabledPals);
    }

    [Fact]
    public void The_reminder_desk_finds_and_removes_a_reminder_by_its_line_but_sets_none_in_the_free_edition()
    {
        using var data = new TempData();
        var store = SettingsStore.Load();
        var now = new DateTime(2026, 12, 15, 10, 0, 0);
        var desk = new ReminderDesk(store, () => now);
        const string line = "call mum tomorrow at 5";

        // Without unlocking, Set refuses and stores nothing, and TakeTeaser is true only the first
        // time.
        Assert.False(desk.Set("Call mum", now.AddDays(1), line));
        Assert.Empty(store.Current.Reminders);
        Assert.True(desk.TakeTeaser());
        Assert.False(desk.TakeTeaser());

        store.Update(s => s.Reminders.Add(new Reminder { Due = now.AddHours(7).ToUniversalTime(), Text = "Call mum", Source = ReminderDesk.Key(line) }));
        // For finds the reminder by its line despite case and a trailing full stop; Suggest then
        // stays quiet and Remove deletes it by the same line.
        Assert.Equal("Call mum", desk.For("Call mum tomorrow at 5.")?.Text);
        Assert.Null(desk.Suggest(line));
        desk.Remove(line);
        Assert.Empty(SettingsStore.Load().Current.Reminders);
    }

    [Fact]
    public void An_alarm_rings_for_five_minutes_then_counts_as_missed()
    {
        var monday = new DateTime(2026, 12, 14, 7, 30, 0);
        var alarm = new Alarm { Time = "07:30", Days = JobLogic.DayBit(DayOfWeek.Monday) };

        // The alarm rings from its minute until just before five minutes have passed; at five
        // minutes it is missed, on a day not in Days nothing happens, and LastRang set to today
        // silences it.
        Assert.Equal(AlarmCheck.Nothing, JobLogic.Check(alarm, monday.AddMinutes(-1)));
        Assert.Equal(AlarmCheck.Ring, JobLogic.Check(alarm, monday.AddSeconds(4 * 60 + 59)));
        Assert.Equal(AlarmCheck.Missed, JobLogic.Check(alarm, monday.AddMinutes(5)));
        Assert.Equal(AlarmCheck.Nothing, JobLogic.Check(alarm, monday.AddDays(1)));
        alarm.LastRang = "2026-12-14";
        Assert.Equal(AlarmCheck.Nothing, JobLogic.Check(alarm, monday));
    }
}
