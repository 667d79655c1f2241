/*
 * Exercises the note store against a temporary data folder and a fixed clock, checking the exact
 * Markdown each category writes and what the readers parse back from it. NoteStore takes a folder
 * and a clock function, so a test can move the day by changing a captured variable. Add routes
 * text by category to a per-day daily file, a shared tasks file, a passwords file or the side
 * notes, and GetTasks, GetStickies and DailyNotes read those files again. Tasks are addressed by
 * their line index in the file, so ticking, carrying and deleting act on lines rather than ids.
 */
using DeskPals.App.Notes;

namespace DeskPals.Tests;

[Collection("data folder")]
public class NotesTests
{
    /// <summary>
    /// A fixed Monday morning used as the clock, so headings, weekday names and time stamps in the
    /// expected text never vary.
    /// </summary>
    private static readonly DateTime Now = new(2026, 6, 15, 9, 30, 0);
    /// <summary>
    /// The store writes Environment.NewLine, so expected file text is built with it, while input
    /// text is fed in with plain "\n".
    /// </summary>
    private static readonly string NL = Environment.NewLine;

    [Fact]
    public void Each_category_lands_in_its_own_file_and_reads_back()
    {
        using var data = new TempData();
        var store = new NoteStore(data.Dir, () => Now);

        // The first line of a multi-line daily entry gets the bold time stamp and later lines are
        // indented by two spaces; Count reports both lines.
        var daily = store.Add(NoteCategory.Daily, "standup went well\nsecond line");
        Assert.Equal(("today's note", 2), (daily.Label, daily.Count));
        Assert.Equal($"# Daily note - 2026-06-15 (Monday){NL}{NL}- **09:30** standup went well{NL}  second line{NL}",
            File.ReadAllText(Path.Combine(data.Dir, "Daily", "2026-06-15.md")));

        // Both "- [ ]" and a bare "[x]" prefix are accepted, a ticked task gains a done stamp, and
        // the trailing empty box has no text, so only two tasks count.
        Assert.Equal(2, store.Add(NoteCategory.Task, "- [ ] buy milk\n[x] call mum\n- [ ]").Count);
        Assert.Equal($"# Tasks{NL}{NL}## Monday 15 June{NL}- [ ] 2026-06-15  buy milk{NL}- [x] 2026-06-15  call mum (done 2026-06-15){NL}",
            File.ReadAllText(store.TasksFile));
        Assert.Equal([("buy milk", false), ("call mum", true)], store.GetTasks().Select(t => (t.Text, t.Done)));

        store.Add(NoteCategory.Password, "wifi: hunter2");
        Assert.Equal($"# Passwords{NL}{NL}- **2026-06-15 09:30** wifi: hunter2{NL}", File.ReadAllText(store.PasswordsFile));

        // Two side notes added in a row read back as a single sticky whose text joins them with a
        // newline and whose When is the clock time.
        store.Add(NoteCategory.SideNote, "an idea");
        var side = store.Add(NoteCategory.SideNote, "another");
        Assert.Equal("your side notes", side.Label);
        var sticky = Assert.Single(store.GetStickies());
        Assert.Equal((Now, $"an idea{NL}another"), (sticky.When, sticky.Text));

        // Whitespace-only daily text writes nothing and returns an empty File, and a task line
        // holding only an empty box adds zero tasks.
        Assert.Equal(("", 0), (store.Add(NoteCategory.Daily, "  \n ").File, store.Add(NoteCategory.Task, "[ ]").Count));
    }

    [Fact]
    public void A_task_is_ticked_unticked_and_carried_by_its_line()
    {
        using var data = new TempData();
        // The clock lambda captures this local, so reassigning it later moves "today" for the same
        // store.
        var day = Now;
        var store = new NoteStore(data.Dir, () => day);
        store.Add(NoteCategory.Task, "pay rent\nwater plants");
        var rent = store.GetTasks()[0];

        // Ticking appends the done stamp and ticking again removes it, leaving the line as it was
        // first written.
        store.ToggleTask(rent.LineIndex);
        Assert.Equal("- [x] 2026-06-15  pay rent (done 2026-06-15)", File.ReadAllLines(store.TasksFile)[rent.LineIndex]);
        Assert.Equal(["pay rent"], store.TodayTasks().DoneToday.Select(t => t.Text));
        store.ToggleTask(rent.LineIndex);
        Assert.Equal("- [ ] 2026-06-15  pay rent", File.ReadAllLines(store.TasksFile)[rent.LineIndex]);

        Assert.False(store.CarryToToday(rent.LineIndex)); // already today's
        // Two days on, carrying moves the task under the new day: Date becomes the new day and
        // From keeps the day it came from.
        day = Now.AddDays(2);
        Assert.True(store.CarryToToday(rent.LineIndex));
        var carried = store.GetTasks().Single(t => t.Text == "pay rent");
        Assert.Equal((new DateOnly(2026, 6, 17), new DateOnly(2026, 6, 15)), (carried.Date, carried.From));
        // The carried task now sits under the later day's heading, so it reads after the task that
        // stayed behind.
        Assert.Equal(["water plants", "pay rent"], store.GetTasks().Select(t => t.Text));

        store.DeleteTask(store.GetTasks()[0].LineIndex);
        // Deleting the last task under the original day also removes that day's heading.
        Assert.DoesNotContain("Monday 15 June", File.ReadAllText(store.TasksFile)); // its emptied day heading goes too
    }

    [Fact]
    public void A_file_saved_without_a_final_newline_or_with_an_impossible_date_still_reads()
    {
        using var data = new TempData();
        var store = new NoteStore(data.Dir, () => Now);
        File.WriteAllText(store.TasksFile, $"# Tasks{NL}{NL}## Monday 15 June{NL}- [ ] 2026-06-15  first");
        // The saved file lacks a final newline, yet the added task still lands on its own line
        // rather than being merged into "first".
        store.Add(NoteCategory.Task, "second");
        Assert.Equal(["first", "second"], store.GetTasks().Select(t => t.Text));

        // A task line with an impossible date is skipped by GetTasks, so the count stays at two.
        File.AppendAllText(store.TasksFile, $"- [ ] 2026-02-30  hand edited{NL}");
        // A side note with an impossible month still reads as a sticky, only with a null When.
        File.WriteAllText(store.SideNotesFile, $"# Side notes{NL}{NL}- **2026-13-01 10:00** odd{NL}");
        Assert.Equal(2, store.GetTasks().Count);
        Assert.Null(Assert.Single(store.GetStickies()).When);
    }

    [Fact]
    public void A_sticky_is_added_changed_and_removed()
    {
        using var data = new TempData();
        var store = new NoteStore(data.Dir, () => Now);
        // Sticky text keeps its blank line and leading spaces; AddSticky with no text makes an
        // empty sticky whose returned handle is then used to update it.
        var first = store.AddSticky("groceries\n\n  eggs");
        var second = store.AddSticky();
        store.UpdateSticky(second, "call the plumber");

        Assert.Equal([$"groceries{NL}{NL}  eggs", "call the plumber"], store.GetStickies().Select(s => s.Text));
        store.DeleteSticky(first);
        var left = Assert.Single(store.GetStickies());
        // Deleting the first sticky renumbers the rest, so the survivor's Index drops to 0.
        Assert.Equal((0, "call the plumber"), (left.Index, left.Text));
    }

    [Fact]
    public void The_journal_lists_past_days_newest_first_and_clears_out_empty_ones()
    {
        using var data = new TempData();
        var store = new NoteStore(data.Dir, () => Now);
        var daily = Directory.CreateDirectory(store.DailyFolder).FullName;
        File.WriteAllText(Path.Combine(daily, "2026-06-01.md"), $"# Daily note - 2026-06-01 (Monday){NL}{NL}- **08:00** kept{NL}");
        File.WriteAllText(Path.Combine(daily, "2026-06-10.md"), $"# Daily note - 2026-06-10 (Wednesday){NL}{NL}");
        // A file not named as a date is ignored by DailyNotes.
        File.WriteAllText(Path.Combine(daily, "notes.md"), "not a day");
        // TodayFile creates today's file, which is why today appears in the list below.
        store.TodayFile();

        Assert.Equal([new DateOnly(2026, 6, 15), new DateOnly(2026, 6, 10), new DateOnly(2026, 6, 1)], store.DailyNotes().Select(d => d.Date));
        // Only the past day whose file holds just its heading is pruned; today's freshly created
        // file is kept.
        Assert.Equal(1, store.PruneEmptyDays());
        Assert.Equal([new DateOnly(2026, 6, 15), new DateOnly(2026, 6, 1)], store.DailyNotes().Select(d => d.Date));
        // DeleteDay refuses a path that is not a daily note.
        Assert.False(store.DeleteDay(store.TasksFile));
    }

    /// <summary>
    /// Task wording or a checkbox suggests Task, a mention of a password suggests Password, and an
    /// ordinary line gets no suggestion.
    /// </summary>
    [Theory]
    [InlineData("buy milk on the way home", NoteCategory.Task)]
    [InlineData("- [ ] water the plants", NoteCategory.Task)]
    [InlineData("the wifi password is hunter2", NoteCategory.Password)]
    [InlineData("lovely walk in the park", null)]
    public void Nerd_suggests_a_category_for_a_line(string line, NoteCategory? expected) =>
        Assert.Equal(expected, NoteSuggester.Suggest(line));
}
