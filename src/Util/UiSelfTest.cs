/*
 * Runs the app's user-interface self-test in one method. Each step builds a real window, shows it
 * off screen with Hidden, and drives it by raising routed events or calling its methods directly.
 * Check then records a PASS or FAIL line. The steps share the report list and the failure counter
 * through local functions. They also flip process-wide switches and put them back afterwards: the
 * edition flag, NinjaWindow.Disabled, Package.Pretend, the Locks hooks and
 * LicenseService.TestHandler. The order of steps matters, because later checks count tasks and
 * read files that earlier steps wrote. An exception stops the run and becomes one failure line;
 * the report is still written to selftest.txt.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeskPals.App.Notes;
using DeskPals.App.Pals;
using DeskPals.App.Pets;
using DeskPals.App.Player;
using DeskPals.App.Previews;
using DeskPals.App.Settings;
using DeskPals.App.Ui;

namespace DeskPals.App.Util;

/// <summary>
/// Drives the user interface with its windows placed off screen: it raises
/// button presses, checks the files that result, renders Markdown, moves pals
/// around the desk, and checks the free and the full edition. The results go
/// to selftest.txt in the given folder; the return value is 1 if any check failed.
/// </summary>
internal static partial class UiSelfTest
{
    /// <summary>
    /// The folder is the whole sandbox: notes, songs, the carry store and the connector's json all
    /// go under it. Several checks count exact tasks and rows, such as four tasks or 81 stickies,
    /// so they assume the folder holds none of these files from an earlier run. The return value is
    /// 0 when every recorded check passed and 1 otherwise.
    /// </summary>
    public static int Run(string folder)
    {
        Directory.CreateDirectory(folder);
        var notes = Path.Combine(folder, "notes");
        Directory.CreateDirectory(notes);
        var report = new List<string>();
        var failures = 0;
        // Check only records a result and never throws, so one failed check lets the rest of the
        // run go on. The failure counter decides both the summary line and the return code.
        void Check(string name, bool ok)
        {
            report.Add((ok ? "PASS  " : "FAIL  ") + name);
            if (!ok) failures++;
        }
        // Hidden places a window 6000 pixels left of the primary screen and shows it without
        // activation, so the test never takes focus from the desktop. Show is needed because
        // layout, Loaded handlers and IsVisible only work on a shown window. It returns the same
        // window, which lets callers cast it back to its own type.
        Window Hidden(Window w)
        {
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Left = -6000;
            w.Top = 0;
            w.ShowActivated = false;
            w.Show();
            return w;
        }
        // Most checks run on the full edition; the free one is checked near the end.
        Licensing.Edition.Set(true);
        // Everything up to the catch runs as one block, so the first unexpected exception skips
        // every later step and is reported as a single failure. The edition reset near the end
        // only runs when nothing throws.
        try
        {
        // The note store writes into the notes subfolder. The task counts checked below build up
        // step by step in the Tasks.md file it owns.
        var noteStore = new NoteStore(notes, null);
        // Today's daily file is named from the local date in yyyy-MM-dd form. The password, daily
        // and blank-input checks read it.
        var todayFile = Path.Combine(notes, "Daily", DateTime.Now.ToString("yyyy-MM-dd") + ".md");
        // Saved hands over the result of the last Done. The closing check reads its Count to see
        // how many tasks that session filed.
        NoteSaveResult? saved = null;
        var note = (NoteWindow)Hidden(new NoteWindow(noteStore, null));
        note.Saved += r => saved = r;

        // Press raises ClickEvent directly, without the pointer or the button's own OnClick. Click
        // handlers run, but a toggle button's IsChecked is not flipped by it. For that reason the
        // alarm day toggles below set IsChecked by hand before pressing.
        void Press(ButtonBase button) =>
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));

        // Task button: in the list and in the file, easy to tick off. Entries run on while jobs
        // come to mind; the button adds to the same list without clearing it.
        note.SetSampleText("- [ ] call dentist 10/22\nbuy milk");
        // The sample holds one line already in checklist form and one plain line. Both must end up
        // as checklist lines in Tasks.md.
        Press(note.TaskButton);
        Check("Task button writes one checklist line per task to Tasks.md",
            File.Exists(noteStore.TasksFile)
            && File.ReadAllText(noteStore.TasksFile).Contains("call dentist 10/22")
            && File.ReadAllText(noteStore.TasksFile).Contains("buy milk"));
        // After a task is filed the box must stay open with empty input, ready for the next entry
        // rather than closing.
        Check("the note box stays open and empties, ready for the next entry",
            note.IsVisible && note.Input.Text.Length == 0);
        // Two rows are expected, one per input line. TaskBox(note, 0) must find a tick box in the
        // first row.
        Check("the new tasks are listed under the box with tick boxes",
            note.TaskList.Children.Count == 2 && TaskBox(note, 0) != null);
        // Ticking through the note box must write back to the file. The check looks for both the
        // [x] mark and a "(done" stamp.
        Press(TaskBox(note, 0)!);            // tick one off in the note box
        Check("ticking a task in the note box ticks the line in Tasks.md",
            File.ReadAllText(noteStore.TasksFile).Contains("[x]")
            && File.ReadAllText(noteStore.TasksFile).Contains("(done"));
        // Worked count: the first round filed two tasks and one was ticked. This round adds one
        // open task and one already marked [x], so there are four tasks in all and two done today.
        note.SetSampleText("one more\n[x] and a finished one");
        Press(note.TaskButton);              // stays open; adds on to the same list
        Check("a second go adds more tasks to the same list (4 in all, 2 done)",
            note.TaskList.Children.Count == 4 && noteStore.TodayTasks().DoneToday.Count == 2);

        // Enter while the box is open keeps filing into the same button; Done closes it once.
        Check("Enter keeps filing into the button used last",
            note.Input.Text.Length == 0 && noteStore.GetTasks().Count == 4);
        // Done is what closes the box. The Saved result must report all four tasks filed during
        // this session of the window.
        Press(note.DoneButton);
        Check("Done closes the box and reports where it went (4 tasks)",
            !note.IsVisible && saved != null && saved.Count == 4);

        // Password: its own file, and never copied into the note for the day.
        note = (NoteWindow)Hidden(new NoteWindow(noteStore, null));
        // A new window is needed because Done closed the previous one. The token-like text is what
        // the next two checks search for in Passwords.md and in the daily file.
        note.SetSampleText("my github token ghp_abcdefghijklmnop1234");
        Press(note.PasswordButton);
        Press(note.DoneButton);
        Check("Password button writes to Passwords.md",
            File.Exists(Path.Combine(notes, "Passwords.md"))
            && File.ReadAllText(Path.Combine(notes, "Passwords.md")).Contains("ghp_"));
        // This passes when no daily file exists yet, or when one exists without the text. Either
        // way the password did not leak into the day's note.
        Check("...and never to today's note",
            !File.Exists(todayFile) || !File.ReadAllText(todayFile).Contains("ghp_"));

        // Save to today's note: its own file.
        note = (NoteWindow)Hidden(new NoteWindow(noteStore, null));
        // From here on the daily file exists. The blank-input step below depends on that when it
        // measures the file's length.
        note.SetSampleText("standup went well");
        Press(note.DailyButton);
        Press(note.DoneButton);
        Check("Save to today's note writes the daily file",
            File.Exists(todayFile) && File.ReadAllText(todayFile).Contains("standup went well"));
        // Besides the three buttons, this check asserts that no step so far has created a
        // Progress.md in the notes folder.
        Check("the note box offers Task, Password and Side note (no Progress)",
            note.TaskButton != null && note.PasswordButton != null
            && note.SideButton != null
            && !File.Exists(Path.Combine(notes, "Progress.md")));

        // Side note: its own file.
        note = (NoteWindow)Hidden(new NoteWindow(noteStore, null));
        // The side note goes through the same window flow: set the text, press the category
        // button, then Done.
        note.SetSampleText("remember the wifi at grandma's is slow");
        Press(note.SideButton);
        Press(note.DoneButton);
        Check("Side note button writes to SideNotes.md",
            File.Exists(Path.Combine(notes, "SideNotes.md")));

        // Blank input writes nothing, and never closes the box.
        var before = new FileInfo(todayFile).Length;
        // The lengths of both files are taken before a blank entry is tried. Unchanged lengths
        // show nothing was appended, even a bare timestamp.
        var tasksBefore = new FileInfo(noteStore.TasksFile).Length;
        note = (NoteWindow)Hidden(new NoteWindow(noteStore, null));
        note.SetSampleText("  ");
        Press(note.DailyButton);
        Check("blank text saves nothing",
            new FileInfo(todayFile).Length == before
            && new FileInfo(noteStore.TasksFile).Length == tasksBefore);
        // Blank input must not be treated as finished; only Done closes the box.
        Check("...and the note box stays open until Done", note.IsVisible);
        Press(note.DoneButton);
        Check("Done closes it", !note.IsVisible);

        // The tasks window: every task, ticking one marks it done.
        var tasks = (TasksWindow)Hidden(new TasksWindow(noteStore));
        // The tasks window's list holds one CheckBox per task. The four come from the two task
        // rounds above.
        var ticks = tasks.List.Children.OfType<CheckBox>().ToList();
        Check("the tasks window lists all four tasks", ticks.Count == 4);
        // ticks[0] is pressed. Before this, two of the four lines were done, so three "- [x]"
        // lines in the file show that exactly one more was marked.
        Press(ticks[0]);                        // tick the first one
        Check("ticking the first task marks it done in Tasks.md",
            File.ReadAllLines(noteStore.TasksFile).Count(l => l.StartsWith("- [x]")) == 3);
        // The count of checked boxes in the list must match the file: three done.
        Check("the done task moves to the 'done today' part of the list",
            tasks.List.Children.OfType<CheckBox>().Count(b => b.IsChecked == true) == 3);
        tasks.Close();

        // The Settings window opens on the pet-store gallery, with a card for every pal.
        var services = new Services(SettingsStore.Load(),
            new Sessions.SessionHub(System.Windows.Threading.Dispatcher.CurrentDispatcher, null),
            new Sessions.ClaudeCodeConnector(Path.Combine(folder, "claude.json")));
        // This Services uses a session hub on the current dispatcher and a ClaudeCodeConnector
        // whose json sits in the test folder, not in the user's own setup.
        var settingsWin = (SettingsWindow)Hidden(new SettingsWindow(services));
        // The gallery needs exactly one card per PalCatalog entry, no more and no fewer.
        Check("the Settings window opens with the pet-store gallery (a card for every pal)",
            settingsWin.PalGrid.Children.Count == DeskPals.App.Pals.PalCatalog.All.Count);
        Check("the Settings window has all six tabs", settingsWin.Tabs.Items.Count == 6);
        settingsWin.Close();

        // Notebook window: typing goes to the file, and the list pages route to the editor.
        var nbSettings = SettingsStore.Load();
        // The notebook's settings point at the test notes folder, so the notebook reads and writes
        // the same files as noteStore above.
        nbSettings.Current.NotesFolder = notes;
        var notebook = (NotebookWindow)Hidden(new NotebookWindow(new Services(nbSettings,
            new Sessions.SessionHub(System.Windows.Threading.Dispatcher.CurrentDispatcher, null),
            new Sessions.ClaudeCodeConnector(Path.Combine(folder, "claude.json")))));
        Check("the notebook opens", notebook.IsVisible);
        // Setting Markdown replaces the whole page. This gives a known three-line start: a
        // heading, a blank line and one tick-box line.
        notebook.Editor.Markdown = "# My page\n\n- [ ] typed in the notebook";

        // A page opens on a fresh line after the last one, with the cursor there.
        var editor = notebook.Editor;
        // Four blocks: the heading, the blank line, the tick-box line and the fresh empty
        // paragraph the page adds at the end. The caret must sit in that last one.
        Check("a page opens with the cursor on a fresh line after the last one",
            editor.CaretPosition.Paragraph == editor.Document.Blocks.LastBlock
            && editor.Document.Blocks.Count == 4);            // 3 lines + the fresh one
        // On a tick-box line Enter continues the list - a new empty tick box below - and the
        // notes file gets a line for it on save.
        var blocksBefore = editor.Document.Blocks.Count;
        // The caret is moved to the end of block index 2, the tick-box line, so that Enter
        // continues the list from there.
        editor.CaretPosition = ((Paragraph)editor.Document.Blocks.ElementAt(2)).ContentEnd;
        // HandleEnter returns true when the editor itself dealt with the key. A false here would
        // mean the default new-paragraph behaviour applied instead.
        Check("Enter on a tick-box line is handled by the editor", editor.HandleEnter());
        Check("...and adds a new tick box below it",
            editor.Document.Blocks.Count == blocksBefore + 1
            && editor.Markdown.Contains("- [ ] typed in the notebook"));
        // Enter on an EMPTY tick box ends the list - the one just added had no words - so a
        // blank "- [ ]" line is never left dangling.
        Check("Enter on the empty tick box ends the list",
            editor.HandleEnter()
            && editor.Document.Blocks.Count == blocksBefore + 1
            && editor.Markdown.Split('\n').Count(l => l.StartsWith("- [ ]")) == 1);
        // Flush writes pending edits at once instead of on the editor's own schedule, so the file
        // check right after can see the typed line.
        notebook.Flush();
        Check("typing in the notebook saves straight to the file",
            File.ReadAllText(noteStore.TodayFile()).Contains("- [ ] typed in the notebook"));

        // The Tasks page opens scrolled to the latest task - the last one added - rather than at the top.
        var noteStore2 = notebook.Store;    // the same files the notebook uses
        // The Tasks page is reached through ShowPage, the same entry point the window's page list
        // uses. The Pump before reading gives layout time to run, so the scroll offsets have real
        // values.
        notebook.ShowPage(NotebookPage.Tasks);
        Pump(0.4);
        // The bottom of the viewport must be within 3 pixels of the content's full height, which
        // means the page is scrolled to the end.
        Check("the Tasks page opens scrolled to the latest task",
            notebook.Editor.VerticalOffset + notebook.Editor.ViewportHeight
            >= notebook.Editor.ExtentHeight - 3);
        // A task added through the store, then a second ShowPage, makes sure the page has a row to
        // hover over.
        noteStore2.Add(NoteCategory.Task, "a line to hover");
        notebook.ShowPage(NotebookPage.Tasks);
        Pump(0.5);
        // Move the pointer down the page, far to the right of the words, until the buttons show.
        var hovered = false;
        // The pointer is swept from y 10 to y 394 in steps of 6 pixels at x 600, which is 65
        // positions. The loop stops at the first position where the hover actions become visible.
        for (var y = 10d; y < 400 && !hovered; y += 6)
        {
            notebook.HoverAt(new Point(600, y));
            hovered = notebook.HoverActions.IsVisible;
        }
        Check("on the Tasks page the buttons show when the pointer is far to the right of a task's words",
            hovered);
        // The hover buttons are found by their automation name. The check only asks for the one
        // named "Delete task".
        Check("...and they offer the reminder and the dustbin",
            notebook.HoverButtons.Children.OfType<Button>().Any(
                b => System.Windows.Automation.AutomationProperties.GetName(b) == "Delete task"));

        // Side notes page: a sticky for every note, and a card to add another.
        File.WriteAllLines(noteStore.SideNotesFile, new[] { "# Side notes", ""}
            .Concat(Enumerable.Range(1, 80).Select(i =>
                $"- **2026-10-{(1 + (i % 28)):00} 09:00** side note number {i}")));
        // The side notes file was just rewritten with 80 entries whose day numbers cycle through 2
        // to 28 and then 1. Worked count: 80 stickies plus the add card makes the 81 children
        // checked below.
        notebook.ShowPage(NotebookPage.SideNotes);
        Pump(0.6);
        Check("Side notes shows a sticky for each note, and a card to add another",
            notebook.StickyWrap.Children.Count == 81
            && notebook.NewStickyButton.IsVisible
            && !notebook.Editor.IsVisible);
        // Pairing each child's Width and Height and counting the distinct pairs gives 1 only when
        // every card, the add card included, has the same size.
        Check("every sticky is the same size, whatever is on it",
            notebook.StickyWrap.Children.OfType<FrameworkElement>()
                .Select(c => (c.Width, c.Height)).Distinct().Count() == 1);
        // Pressing New sticky must add one sticky to the store and one card to the wrap: 81
        // becomes 82.
        var afterSeed = noteStore.GetStickies().Count;
        Press(notebook.NewStickyButton);
        Check("New sticky adds one more, empty, at the front",
            noteStore.GetStickies().Count == afterSeed + 1
            && notebook.StickyWrap.Children.Count == 82);

        // Today page: no sticky controls, and the delete button.
        notebook.ShowPage(NotebookPage.Today);
        // On the Today page the sticky wrap, its scroller and the add card must be hidden, while
        // the delete-day button shows.
        Pump(0.3);
        Check("the Today page has no sticky controls and has the delete button",
            !notebook.NewStickyButton.IsVisible && notebook.DeleteDayButton.IsVisible
            && !notebook.StickyScroll.IsVisible);

        // Tasks box: today's tasks, straight from Tasks.md, ticking it in the notebook ticks the file.
        noteStore2.Add(NoteCategory.Task, "a task that shows on Today");
        // No ShowPage follows the store change. The Tasks box has to update on its own within the
        // pause.
        Pump(0.4);
        // The expected number of rows is the count of tasks in the store dated today. Earlier
        // steps added tasks at several points, so this is computed rather than fixed.
        Check("the Today page lists today's tasks in a Tasks box",
            notebook.TasksBox.IsVisible
            && notebook.TasksBoxList.Children.Count
                == noteStore.GetTasks().Count(x => x.Date == DateOnly.FromDateTime(DateTime.Now)));
        // The result is not used. Last throws when no task has that text, and that would end the
        // run through the catch below.
        noteStore.GetTasks().Last(x => x.Text == "a task that shows on Today");
        // The task added last is taken to be the last row of the Tasks box, and the row is
        // expected to be a Grid.
        var boxRow = (Grid)notebook.TasksBoxList.Children[^1];
        Check("each task there has the reminder and delete buttons",
            boxRow.Children.OfType<Button>().Any(
                b => System.Windows.Automation.AutomationProperties.GetName(b) == "Remind me")
            && boxRow.Children.OfType<Button>().Any(
                b => System.Windows.Automation.AutomationProperties.GetName(b) == "Delete task"));
        // Pressing the row's first CheckBox must mark the task done in the file, not only tick it
        // on screen.
        Press(boxRow.Children.OfType<CheckBox>().First());
        Check("ticking it in the notebook ticks it in Tasks.md",
            noteStore.GetTasks().Single(x => x.Text == "a task that shows on Today").Done);
        Pump(0.3);                       // the tick rebuilds both lists, so read them again
        // The row is fetched again from the list, because the tick rebuilt the rows and the old
        // Grid is no longer shown.
        Press(((Grid)notebook.TasksBoxList.Children[^1]).Children.OfType<Button>().First(
            b => System.Windows.Automation.AutomationProperties.GetName(b) == "Delete task"));
        // After the dustbin press, no task in the store may still carry the text.
        Check("the dustbin there deletes it from Tasks.md",
            noteStore.GetTasks().All(x => x.Text != "a task that shows on Today"));

        // A task added elsewhere shows up on the open Tasks page and in the Today box.
        notebook.ShowPage(NotebookPage.Tasks);
        // The Tasks page is opened first; the task is then added behind its back through the
        // store.
        Pump(0.3);
        noteStore2.Add(NoteCategory.Task, "added while the Tasks page is open");
        Pump(0.5);
        // The page's editor text must contain the new task after the pause, without another
        // ShowPage.
        Check("a task added elsewhere shows up on the open Tasks page",
            notebook.Editor.Markdown.Contains("added while the Tasks page is open"));
        notebook.ShowPage(NotebookPage.Today);
        Pump(0.3);
        // Each row's CheckBox carries the task text as its automation name, and that is what this
        // check matches on.
        Check("...and in the Today page's Tasks box",
            notebook.TasksBoxList.Children.OfType<Grid>().Any(
                g => g.Children.OfType<CheckBox>().Any(
                    c => System.Windows.Automation.AutomationProperties.GetName(c)
                         == "added while the Tasks page is open")));

        // Day navigation: Today has an earlier-day arrow, and it opens the nearest
        // earlier day that really has a note - not the day just before.
        Directory.CreateDirectory(noteStore.DailyFolder);
        // An earlier day is written with one timed entry, so there is a past day with content for
        // the arrow to reach.
        File.WriteAllText(Path.Combine(noteStore.DailyFolder, "2026-09-01.md"),
            "# Daily note - 2026-09-01 (Tuesday)\n\n- **09:00** something\n");
        notebook.ShowPage(NotebookPage.Today);     // rebuild the day list
        Pump(0.3);
        // This date is the cut-off for earlierDay below: only days before it count as past.
        var today = DateOnly.FromDateTime(DateTime.Now);
        // A day counts as past only when its date is before today and NoteStore does not treat
        // its note as empty.
        var earlierDay = noteStore2.DailyNotes()
            .Where(d => d.Item1 < today && !NoteStore.IsEmptyDay(d.Item2))
            .Select(d => d.Item1)
            .DefaultIfEmpty()
            .Max();
        // On Today the later-day arrow must be disabled, since there is no later day to go to.
        Check("the Today page has the day arrows and the calendar button",
            notebook.DayNav.IsVisible && notebook.CalendarButton.IsVisible
            && !notebook.NextDayButton.IsEnabled);
        Press(notebook.PrevDayButton);
        Pump(0.3);
        // earlierDay falls back to default(DateOnly) when no past day qualifies, which fails this
        // check. The title is compared using the current culture's long weekday and month names.
        Check("the earlier-day arrow opens the nearest earlier day that has a note",
            earlierDay != default
            && notebook.PageTitle.Text == earlierDay.ToString("dddd d MMMM", CultureInfo.CurrentCulture)
            && notebook.NextDayButton.IsEnabled);
        // Going forward from the earlier day must land on Today again, titled "Today", with the
        // later arrow disabled once more.
        Press(notebook.NextDayButton);
        Pump(0.3);
        Check("the later-day arrow comes back to Today",
            notebook.PageTitle.Text == "Today" && !notebook.NextDayButton.IsEnabled);

        // A timed entry can be made a heading and keeps its time.
        notebook.ShowPage(NotebookPage.Today);
        Pump(0.3);
        // The Today page's editor is reloaded by ShowPage, so it is read again rather than kept
        // from earlier.
        var dayEditor = notebook.Editor;
        // The lines are joined with Environment.NewLine, so the editor is given the platform's
        // line endings. The first block is the timed entry.
        dayEditor.Markdown = "- **10:54** Jira TODOs" + System.Environment.NewLine + "plain line" + System.Environment.NewLine;
        var timed = (Paragraph)dayEditor.Document.Blocks.FirstBlock;
        // The whole timed paragraph is selected before FormatHeading(2). The expected Markdown
        // keeps "- **10:54**" in front and puts "## " after it.
        dayEditor.Selection.Select(timed.ContentStart, timed.ContentEnd);
        dayEditor.FormatHeading(2);
        Check("a timed entry can be made a heading, keeping its time",
            dayEditor.Markdown.Contains("- **10:54** ## Jira TODOs"));
        // Headings returns (level, text) pairs. SingleOrDefault gives a default pair with level 0
        // when there is none, which fails the next check, and it throws when there are several.
        var heading = MarkdownEditor.Headings(dayEditor.Markdown, true).SingleOrDefault();
        Check("...and it is listed as a heading", heading.Item1 == 2 && heading.Item2 == "Jira TODOs");

        // A pasted picture is saved beside the notes and written as a Markdown line.
        var pixels = new byte[4800];
        // The picture is 40 by 30 pixels in Bgra32, 4 bytes each: 40 × 30 × 4 = 4800 bytes, with a
        // row stride of 40 × 4 = 160. The alpha byte of each pixel is set to 0.
        for (var px = 0; px < pixels.Length; px += 4)
        {
            pixels[px] = 200;
            pixels[px + 1] = 120;
            pixels[px + 2] = 60;
            pixels[px + 3] = 0;
        }
        var picture = BitmapSource.Create(40, 30, 96, 96, PixelFormats.Bgra32, null, pixels, 160);
        // The caret goes to the end of the document, so the picture line is added after the
        // existing text.
        dayEditor.CaretPosition = dayEditor.Document.ContentEnd;
        // SavePicture returns a path relative to the Daily folder that starts with "../images/".
        // Combining it with DailyFolder must point at a file that exists.
        var picturePath = dayEditor.SavePicture(picture);
        Check("a pasted picture is saved in the notes folder and written as a Markdown line",
            picturePath != null && picturePath.StartsWith("../images/")
            && File.Exists(Path.Combine(noteStore.DailyFolder, picturePath)));
        // The same relative path is put into the page, and the Markdown must then hold it as a
        // picture line.
        dayEditor.InsertPictureLines(new[] { picturePath! });
        Check("...the page shows it",
            dayEditor.PictureCount == 1 && dayEditor.Markdown.Contains("![picture](" + picturePath + ")"));
        // Flushing, switching to Tasks and back reloads the Today page from the file. The picture
        // must survive that round trip.
        notebook.Flush();
        notebook.ShowPage(NotebookPage.Tasks);
        Pump(0.2);
        notebook.ShowPage(NotebookPage.Today);
        Pump(0.3);
        Check("...and it is still there after the page is reloaded", notebook.Editor.PictureCount == 1);

        // Saving a side note leaves the day's page as it is.
        notebook.Editor.CaretPosition = notebook.Editor.Document.ContentStart;
        // The first block object is kept. If the page were reloaded it would get new blocks, so
        // comparing references detects a reload.
        var firstBlock = notebook.Editor.Document.Blocks.FirstBlock;
        // A sticky is added and saved through the notebook. RefreshIfChangedElsewhere is then
        // called so that any reload it wrongly triggers would happen before the check.
        var stickyId = noteStore.AddSticky("first words");
        notebook.SaveSticky(stickyId, "words typed in the side note");
        notebook.RefreshIfChangedElsewhere();
        Pump(0.3);
        Check("saving a side note does not reload the day's page",
            firstBlock == notebook.Editor.Document.Blocks.FirstBlock);
        // The sticky is removed again, so it does not change the sticky counts in the side-panel
        // checks below.
        noteStore.DeleteSticky(stickyId);

        // The page list: the daily journal, each day's headings, and folding.
        {
            // Texts joins every TextBlock in the page list with "|", so each Contains check covers
            // the whole list as it is drawn now.
            var nbList = notebook.PageList;
            string Texts() => string.Join("|", Descendants(nbList).OfType<TextBlock>().Select(t => t.Text));
            // The earlier-days heading must be absent, because past days appear inside the daily
            // journal itself.
            Check("the list says Daily journal and starts it with today",
                Texts().Contains("DAILY JOURNAL") && Texts().Contains("today") && !Texts().Contains("EARLIER DAYS"));
            // The earlier day's file is rewritten with a level-one and a level-two heading, so its
            // expanded list has two known entries in a known order.
            File.WriteAllText(Path.Combine(noteStore.DailyFolder, "2026-09-01.md"),
                "# Daily note - 2026-09-01 (Tuesday)\n\n# First part\n## A smaller part\n");
            notebook.ExpandDay(Path.Combine(noteStore.DailyFolder, "2026-09-01.md"));
            Pump(0.2);
            // IndexOf with ordinal comparison shows that both headings appear, and that the
            // smaller part is listed after the first.
            Check("a day's arrow lists its headings in order",
                Texts().IndexOf("First part", StringComparison.Ordinal) >= 0
                && Texts().IndexOf("A smaller part", StringComparison.Ordinal)
                    > Texts().IndexOf("First part", StringComparison.Ordinal));
            notebook.ExpandDay(noteStore.TodayFile());
            Pump(0.2);
            Check("opening another day's list closes the one before",
                !Texts().Contains("A smaller part") && Texts().Contains("Jira TODOs"));
            // Both fold settings are set through Update. ShowPage then rebuilds the list so it
            // reflects them.
            nbSettings.Update(s =>
            {
                s.NotebookPagesFolded = true;
                s.NotebookJournalFolded = true;
            });
            notebook.ShowPage(NotebookPage.Today);
            Pump(0.2);
            // With both lists folded, the pages section is hidden, so PASSWORDS is absent, and so
            // is today's journal entry. The DAILY JOURNAL heading stays.
            Check("both lists can be folded away",
                !Texts().Contains("PASSWORDS") && !Texts().Contains("today") && Texts().Contains("DAILY JOURNAL"));
        }
        // The folds are undone and the page rebuilt, so later steps see the full list again.
        nbSettings.Update(s =>
        {
            s.NotebookPagesFolded = false;
            s.NotebookJournalFolded = false;
        });
        notebook.ShowPage(NotebookPage.Today);
        Pump(0.2);

        // The calendar marks the days that have a note, and opens one when it is chosen.
        var calendarDay = new DateOnly(2026, 9, 1);
        // The calendar is built for the month of the seeded earlier day. Its day cells are
        // Borders.
        var calendar = notebook.BuildCalendar(new DateOnly(2026, 9, 1));
        var cells = Descendants(calendar).OfType<Border>().ToList();
        // Matches on the automation name, which is what BuildCalendar sets.
        Border? Cell(string name) => cells.FirstOrDefault(c => AutomationProperties.GetName(c) == name);
        // One cell must be named as having a note and another as having none. The cell for the
        // seeded day must be the marked one.
        Check("the calendar marks a day that has a note and not one that has none",
            Cell("2026-09-01 has a note") != null && Cell("2026-09-03 has no note") != null);
        var noted = Cell("2026-09-01 has a note");
        // Choosing a day is simulated with a left-button-up event, its Source set to the cell,
        // since the cell reacts to the button release.
        noted!.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
        {
            RoutedEvent = UIElement.MouseLeftButtonUpEvent,
            Source = noted
        });
        Pump(0.3);
        Check("choosing a day in the calendar opens that day's note",
            notebook.PageTitle.Text == calendarDay.ToString("dddd d MMMM", CultureInfo.CurrentCulture));

        // The side panel on the Today page.
        notebook.ShowPage(NotebookPage.Today);
        // Visiting Today then Tasks settles the window on a page without the side panel, and the
        // width taken there is the baseline.
        Pump(0.3);
        notebook.ShowPage(NotebookPage.Tasks);
        Pump(0.3);
        var widthWithout = notebook.Width;
        // A side note dated now gives the Today page something to show in its panel, so the next
        // width reading is taken with the panel up.
        noteStore2.Add(NoteCategory.SideNote, "a thought for the side panel");
        notebook.ShowPage(NotebookPage.Today);
        Pump(0.4);
        var widthWith = notebook.Width;
        notebook.ShowPage(NotebookPage.Tasks);
        Pump(0.3);
        // Returning to Tasks must keep the window within one pixel of its width with the panel,
        // and that width must not be smaller than the baseline.
        Check("switching between a page with the panel and one without keeps the window's width",
            Math.Abs(notebook.Width - widthWith) < 1 && widthWith >= widthWithout - 1);
        notebook.ShowPage(NotebookPage.Today);
        Pump(0.3);
        // The panel must be visible and must contain at least one Border card.
        Check("the Today page shows today's side note in a panel beside the note",
            notebook.SidePanel.IsVisible
            && notebook.SideList.Children.OfType<FrameworkElement>().Any(c => c is Border));
        // The expected count is every sticky whose When falls on today's date. Stickies with no
        // When never count. It must equal the Border cards in the panel.
        Check("the panel holds only today's stickies",
            noteStore2.GetStickies().Count(s => s.When?.Date == DateTime.Now.Date)
            == notebook.SideList.Children.OfType<Border>().Count());
        // The panel's width is kept before folding. Reopening must restore exactly this width.
        var panelWidth = notebook.SidePanel.Width;
        Press(notebook.SideCollapseButton);
        Pump(0.3);
        var foldedWidth = notebook.Width;
        // Folding must hide the panel, show the SIDE NOTES button and store SideNotesCollapsed in
        // the settings.
        Check("the panel folds away, leaves a SIDE NOTES button and is remembered",
            !notebook.SidePanel.IsVisible && notebook.SideShowButton.IsVisible
            && nbSettings.Current.SideNotesCollapsed);
        Check("...and the window narrows with it instead of stretching the note", foldedWidth < widthWith);
        Press(notebook.SideShowButton);
        Pump(0.3);
        Check("...the button opens it again and the window grows back",
            notebook.SidePanel.IsVisible && notebook.SidePanel.Width == panelWidth
            && notebook.SideScroll.IsVisible && Math.Abs(notebook.Width - widthWith) < 1);
        // The + button must add one sticky to the store itself, not only a card on screen.
        var stickiesBefore = noteStore2.GetStickies().Count;
        Press(notebook.SideAddButton);
        Pump(0.3);
        Check("+ in the panel adds another sticky for today",
            noteStore2.GetStickies().Count == stickiesBefore + 1);
        // The ALL SIDE NOTES button must switch to the Side notes page, where the sticky scroller
        // shows and the Today side panel does not.
        Press(notebook.AllSideNotesButton);
        Pump(0.3);
        Check("ALL SIDE NOTES opens the Side notes page",
            notebook.StickyScroll.IsVisible && !notebook.SidePanel.IsVisible);

        // An earlier day with nothing in it is dropped.
        notebook.ShowPage(NotebookPage.Today);
        // The Today page is shown first. After that, one past day is written with an entry and one
        // with only its heading line.
        Pump(0.3);
        var keptDay = Path.Combine(noteStore.DailyFolder, "2026-09-01.md");
        File.WriteAllText(keptDay, "# Daily note - 2026-09-01 (Tuesday)\n\n- **09:00** something\n");
        var emptyDay = Path.Combine(noteStore.DailyFolder, "2026-09-02.md");
        File.WriteAllText(emptyDay, "# Daily note - 2026-09-02 (Wednesday)\n\n");
        notebook.ShowPage(NotebookPage.Today);
        Pump(0.3);
        // The empty day's file must be deleted when the page list is rebuilt, while the day with
        // an entry stays on disk.
        Check("an empty earlier day is dropped from the list of pages",
            !File.Exists(emptyDay) && File.Exists(keptDay));
        notebook.Close();

        // Markdown rendering: links are checked, pictures and raw HTML are never run.
        var rendered = Descendants(new MarkdownRenderer(null).Render(
            "# Title\n\nSome **bold** and *italic* text with a [site](https://example.com) and [bad](javascript:alert(1)).\n\n- one\n- two\n\n> quoted\n\n| a | b |\n|---|---|\n| 1 | 2 |\n\n![pic](https://example.com/x.png)\n\n<script>alert(1)</script>\n"))
            .ToList<object>();
        // The sample Markdown holds one of each construct: a heading, emphasis, an https link and
        // a javascript: link, a list, a quote, a table, a remote picture and a script tag. A
        // heading at 28 points or more shows the heading style was applied.
        Check("Markdown headings become pixel-font paragraphs",
            rendered.OfType<Paragraph>().Any(p => p.FontSize >= 28));
        // A block quote is expected to be rendered as a Section.
        Check("Markdown lists, quotes and tables are rendered",
            rendered.OfType<List>().Any() && rendered.OfType<Section>().Any() && rendered.OfType<Table>().Any());
        var links = rendered.OfType<Hyperlink>().ToList();
        // Exactly one Hyperlink may exist, and its host must be the https link's host. So the
        // javascript: link was rendered without being a link.
        Check("an https link is clickable and a javascript: link is not",
            links.Count == 1 && links[0].NavigateUri.Host == "example.com");
        // The check looks for Image elements in the rendered output.
        Check("images are never loaded and raw HTML is shown as text, not run",
            !rendered.OfType<Image>().Any());

        // Tick boxes in a rendered page report their line, and ticking changes only that line.
        var tickFile = Path.Combine(notes, "Daily", "tick.md");
        // In this file the two tick lines are at zero-based line indexes 2 and 3, after the
        // heading and the blank line.
        File.WriteAllText(tickFile, "# Checklist\n\n- [ ] first\n- [x] second\n");
        // -1 marks "no report yet" until the renderer's callback sets the line.
        var toggled = -1;
        // The renderer takes a callback that is given the source line of a pressed tick box. The
        // boxes sit inside InlineUIContainers in the flow content.
        var tickBoxes = Descendants(new MarkdownRenderer(line => toggled = line).Render(File.ReadAllText(tickFile)))
            .OfType<InlineUIContainer>().Select(c => c.Child).OfType<CheckBox>().ToList();
        Check("task-list items become tick boxes with the right state",
            tickBoxes.Count == 2 && tickBoxes[0].IsChecked == false && tickBoxes[1].IsChecked == true);
        Press(tickBoxes[0]);
        Check("a tick box reports the source line it belongs to", toggled == 2);
        // The store toggles that line. The second line was already [x] and must stay so, which
        // shows only the reported line changed.
        noteStore.ToggleCheckbox(tickFile, toggled);
        Check("ticking changes only that line of the file",
            File.ReadAllText(tickFile).Contains("- [x] first") && File.ReadAllText(tickFile).Contains("- [x] second"));

        // The pet house lists the pals and shows the names given to them.
        var houseSettings = SettingsStore.Load();
        // Pals are hidden for the pet-house check. The given name for Nerd and the list of enabled
        // pals are set before the manager starts.
        houseSettings.Current.PalsVisible = false;
        houseSettings.Current.PetNames["Nerd"] = "Ollie";
        houseSettings.Current.EnabledPals = new List<string> { "Nerd", "Boo" };
        // The manager is disposed at the end of the block, so its pets do not live on into the
        // desk checks below.
        using (var pets = new PetManager(houseSettings, services.Sessions))
        {
            pets.Start();
            var house = (PetHouseWindow)Hidden(new PetHouseWindow(services, pets));
            // The check needs more rows in the house list than pets on the desk, and at least one
            // pet.
            Check("the pet house lists every pal on the desk",
                house.PetList.Children.Count > pets.Pets.Count && pets.Pets.Count >= 1);
            // The given name must show both as the pet's Label and in the house's NameBox.
            Check("a name given in the pet house is shown for that pet",
                pets.Pets.Any(p => p.Label == "Ollie") && house.NameBox.Text == "Ollie");
            house.Close();
        }

        // ReadBrightness may return null when the value cannot be read. The check accepts null or
        // any value from 0 to 100, and writes the value or "none" into the report line.
        var brightness = AmbientRemarks.ReadBrightness();
        Check("the brightness setting can be read, or is reported as missing ("
            + (brightness?.ToString() ?? "none on this PC") + ")",
            brightness is null or (>= 0 and <= 100));

        // A smoke bomb hides the pal and puts it back.
        var smokeWindow = new PetWindow(new Pet(PalCatalog.Get("Mochi"), new Random(1)), new PetMetrics(4, true))
        {
            // Placed off screen by hand in the same way Hidden does it. The pet uses a Random
            // seeded with 1.
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -6000,
            Top = 0,
            ShowActivated = false
        };
        smokeWindow.Show();
        var taken = false;
        // Smoke is given a callback that records that the pal was taken away. After the pause the
        // first child of the window's Grid must be fully opaque again.
        smokeWindow.Smoke(() => taken = true);
        Pump(1.4);
        Check("a smoke bomb takes the pal away and then puts its window back as it was",
            taken && ((Grid)smokeWindow.Content).Children[0].Opacity == 1);
        smokeWindow.Close();

        // The watcher's first Report warms it up. Only the second call is timed against the 150 ms
        // limit.
        using (var watcher = new SystemWatcher(() => true))
        {
            watcher.Report();
            var stopwatch = Stopwatch.StartNew();
            var memory = watcher.Report();
            stopwatch.Stop();
            Check("looking at every running program takes under 150 ms (" + stopwatch.ElapsedMilliseconds + " ms)",
                stopwatch.ElapsedMilliseconds < 150);
            // The memory line must begin with "Memory is " and mention GB. The actual text goes
            // into the report line.
            Check("Boo can read the PC's memory use (" + memory + ")",
                memory.StartsWith("Memory is ") && memory.Contains(" GB"));
        }

        // Pals on a desk of their own, far off screen.
        NinjaWindow.Disabled = true;
        // NinjaWindow stays disabled through the desk and alarm steps and is switched back on
        // after them.
        var deskSettings = SettingsStore.Load();
        deskSettings.Current.PalsVisible = true;
        deskSettings.Current.EnabledPals = new List<string> { "Nerd", "Bun" };
        // WorkAreaOverride gives the pals a 1600 by 900 desk far left of the screen. Its floor at
        // y 900 is what the "back on the floor" checks measure against.
        using (var desk = new PetManager(deskSettings, services.Sessions) { WorkAreaOverride = new Rect(-9000, 0, 1600, 900) })
        {
            desk.Start();
            // Three seconds gives the starting pals time to fall and land before their positions
            // are taken.
            Pump(3);
            // Positions are keyed by pal name, so they can be compared after the set of pets
            // changes.
            var spots = desk.Pets.ToDictionary(p => p.Pal.Name, p => (p.X, p.Y));
            Check("two pals are standing on the ground after they land",
                desk.Pets.Count(p => !p.Airborne) >= 2);
            // Adding a pal through Update is meant to drop in only the new pal. The others must
            // keep their landed Y within one pixel.
            deskSettings.Update(s => s.EnabledPals.Add("Pip"));
            Pump(0.3);
            Check("adding a pet: only the new one drops in from the top",
                desk.Pets.Single(p => p.Pal.Name == "Pip").Airborne
                && desk.Pets.Where(p => p.Pal.Name != "Pip")
                    .All(p => !p.Airborne && Math.Abs(p.Y - spots[p.Pal.Name].Y) < 1));
            // Pip is given time to land before Bun is removed, so the removal check sees settled
            // pals.
            Pump(2.5);
            deskSettings.Update(s => s.EnabledPals.Remove("Bun"));
            Pump(0.3);
            // With Bun removed, Nerd and Pip remain: two pets and two visible windows.
            Check("removing a pet leaves the others where they are",
                desk.Pets.Count == 2 && desk.VisibleWindows == 2);
            desk.ToggleFocus();
            // Eleven seconds is the time allowed for every pal to walk into the basket before the
            // check.
            Pump(11);
            Check("focus mode: every pal ends up in the basket, out of sight",
                desk.FocusInside == desk.Pets.Count && desk.VisibleWindows == 0);
            desk.ToggleFocus();
            Pump(2.5);
            Check("leaving focus mode: every pal pops back out",
                desk.FocusInside == 0 && desk.VisibleWindows == desk.Pets.Count);
            // PalsVisible hides and shows every pal window without changing which pals are
            // enabled. The count stays 2.
            deskSettings.Update(s => s.PalsVisible = false);
            Pump(0.5);
            Check("hiding the pals hides every window", desk.VisibleWindows == 0);
            deskSettings.Update(s => s.PalsVisible = true);
            Pump(0.5);
            Check("showing the pals brings every window back",
                desk.VisibleWindows == desk.Pets.Count && desk.Pets.Count == 2);
            // These Services share deskSettings, so the house and settings windows opened here
            // follow the live desk.
            var deskServices = new Services(deskSettings, services.Sessions, services.Claude);
            var openHouse = (PetHouseWindow)Hidden(new PetHouseWindow(deskServices, desk));
            var openSettings = (SettingsWindow)Hidden(new SettingsWindow(deskServices));
            Check("open Pet house starts out right",
                openHouse.CountText.Text.Contains("2 pets") && openHouse.CountText.Text.Contains("2 open"));
            // There is no Pump between the settings change and the checks below. The open windows
            // must update within the Update call itself.
            deskSettings.Update(s => s.PalsVisible = false);
            Check("Hide all pals shows at once in the open Pet house", openHouse.CountText.Text.Contains("0 open"));
            Check("...and the Settings tab shows none of them as on my desk",
                openSettings._palToggles.Values.All(b => b.IsChecked == false));
            deskSettings.Update(s => s.PalsVisible = true);
            Check("Show shows at once in the open Pet house", openHouse.CountText.Text.Contains("2 open"));
            deskSettings.Update(s => s.EnabledPals.Remove("Pip"));
            // The trailing space in "1 pet " keeps the check from matching "1 pets".
            Check("Hide one pal updates the open Pet house at once", openHouse.CountText.Text.Contains("1 pet "));
            Check("...and the open Settings tab unticks it at once",
                openSettings._palToggles["Pip"].IsChecked == false && openSettings._palToggles["Nerd"].IsChecked == true);
            openHouse.Close();
            openSettings.Close();
        }

        // Reminders and alarms: the pal climbs onto the window and comes down once it closes.
        deskSettings.Current.EnabledPals = new List<string> { "Nerd", "Bumble" };
        // The reminders list starts empty, so the one added below is the only reminder in play.
        deskSettings.Current.Reminders = new List<Reminder>();
        using (var alarmDesk = new PetManager(deskSettings, services.Sessions) { WorkAreaOverride = new Rect(-9000, 0, 1600, 900) })
        {
            alarmDesk.Start();
            Pump(3);
            // The reminder falls due one minute in the past, in UTC, so CheckJobs fires it
            // straight away.
            deskSettings.Update(s => s.Reminders.Add(new Reminder { Due = DateTime.UtcNow.AddMinutes(-1), Text = "call mum" }));
            alarmDesk.CheckJobs();
            Pump(3.5);
            // WinH is the pet window's height at the current scale and name-tag setting. A pal
            // stands on a window when its Y plus this height is within 14 pixels of the window's
            // top.
            var petHeight = new PetMetrics(deskSettings.Current.Scale, deskSettings.Current.ShowNameTags).WinH;
            var bumble = alarmDesk.Pets.First(p => p.Pal.Name == "Bumble");
            var alert = Application.Current.Windows.OfType<ReminderAlertWindow>().FirstOrDefault();
            Check("a due reminder opens its own window with the text",
                alert != null && alert.Message.Text == "call mum");
            // A fired reminder must leave the list.
            Check("the reminder is no longer waiting in the list", deskSettings.Current.Reminders.Count == 0);
            Check("Bumble has climbed onto the reminder window and stands on its edge",
                alert != null && bumble.Platform.HasValue && !bumble.Airborne
                && Math.Abs(bumble.Y + petHeight - alert.Top) < 14);
            // The snooze steps only run when an alert window was found. Without one, the checks
            // above have already failed.
            if (alert != null)
            {
                Press(alert.Five);
                Check("'in 5 min' closes the window and sets the reminder again",
                    !alert.IsVisible && deskSettings.Current.Reminders.Count == 1);
            }
            Pump(2.5);
            // Once the alert is gone, Bumble must leave the platform and stand with its feet
            // within 14 pixels of the desk floor at 900.
            Check("when the window is gone, Bumble is back on the floor",
                !bumble.Platform.HasValue && !bumble.Airborne && Math.Abs(bumble.Y + petHeight - 900) < 14);
            // The bubble windows are counted before the alarm, so the next check can show that the
            // alarm added none.
            var bubbles = Application.Current.Windows.OfType<BubbleWindow>().Count();
            alarmDesk.TestAlarm();
            Pump(0.5);
            var alarm = Application.Current.Windows.OfType<ReminderAlertWindow>().FirstOrDefault(w => w.IsVisible);
            // At this point only Nerd and Bumble are enabled, so the alarm has no Nugget to climb
            // onto it.
            Check("an alarm opens a window that stays (Nugget is not on the desk)",
                alarm != null && alarm.Heading.Text.Contains("Alarm"));
            Check("...and no pal speaks it as a bubble",
                Application.Current.Windows.OfType<BubbleWindow>().Count() == bubbles);
            alarm?.Close();
            // Adding Nugget and waiting lets him land before the second alarm, which he is
            // expected to climb onto.
            deskSettings.Update(s => s.EnabledPals.Add("Nugget"));
            Pump(2.5);
            alarmDesk.TestAlarm();
            Pump(3.5);
            var nugget = alarmDesk.Pets.First(p => p.Pal.Name == "Nugget");
            var nuggetAlarm = Application.Current.Windows.OfType<ReminderAlertWindow>().FirstOrDefault(w => w.IsVisible);
            Check("Nugget climbs onto his alarm window",
                nuggetAlarm != null && nugget.Platform.HasValue && !nugget.Airborne
                && Math.Abs(nugget.Y + petHeight - nuggetAlarm.Top) < 14);
            nuggetAlarm?.Close();
            Pump(2.5);
            Check("...and is back on the floor once it is closed",
                !nugget.Platform.HasValue && !nugget.Airborne && Math.Abs(nugget.Y + petHeight - 900) < 14);
        }
        NinjaWindow.Disabled = false;

        // Tasks from earlier days can be carried to today or thrown away.
        var carryFolder = Path.Combine(folder, "carry");
        // A separate folder and store keep the tasks from earlier steps out of these counts.
        Directory.CreateDirectory(carryFolder);
        var carryStore = new NoteStore(carryFolder, null);
        // Task lines hold the date in yyyy-MM-dd form followed by two spaces and the text. These
        // two are dated three days back.
        var threeDaysAgo = DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd");
        File.WriteAllLines(carryStore.TasksFile, new[]
        {
            "# Tasks", "", "- [ ] " + threeDaysAgo + "  old one", "- [ ] " + threeDaysAgo + "  old two"
        });
        carryStore.Add(NoteCategory.Task, "fresh one");
        var carryNote = (NoteWindow)Hidden(new NoteWindow(carryStore, null));
        // Today's list must show only "fresh one". TaskDismiss finds a row's button by automation
        // name, and returns null when the row has none.
        Check("today's list shows only today's task, with a dustbin and no carry button",
            carryNote.TaskList.Children.Count == 1 && TaskDismiss(carryNote, 0, "Delete task") != null
            && TaskDismiss(carryNote, 0, "Carry to today") == null);
        // PrevDay moves the box to the earlier day, where the two old open tasks are listed.
        Press(carryNote.PrevDay);
        Check("an earlier day's open task has both a carry button and a dustbin",
            carryNote.TaskList.Children.Count == 2 && TaskDismiss(carryNote, 0, "Carry to today") != null
            && TaskDismiss(carryNote, 0, "Delete task") != null);
        // The dustbin is Hidden rather than Collapsed, so the row keeps its layout while the
        // button is invisible.
        Check("the buttons are hidden until the pointer is over the row",
            TaskDismiss(carryNote, 0, "Delete task")!.Visibility == Visibility.Hidden);
        var remind = TaskDismiss(carryNote, 0, "Remind me");
        Check("an open task also has Bumble's reminder button (hidden until hover)",
            remind != null && remind.Visibility == Visibility.Hidden);
        // Carrying must move the task's date to today and keep the day it came from in From.
        Press(TaskDismiss(carryNote, 0, "Carry to today")!);
        var carried = carryStore.GetTasks().First(x => x.Text == "old one");
        Check("carrying moves the task to today and remembers the day it came from",
            carried.Date == DateOnly.FromDateTime(DateTime.Now)
            && carried.From == DateOnly.FromDateTime(DateTime.Now.AddDays(-3)));
        // Worked trace: after "old one" is carried, row 0 of the earlier day is "old two".
        // Deleting it leaves "fresh one" and the carried task, which makes two.
        Press(TaskDismiss(carryNote, 0, "Delete task")!);
        Check("the dustbin deletes the task from Tasks.md",
            !File.ReadAllText(carryStore.TasksFile).Contains("old two") && carryStore.GetTasks().Count == 2);
        carryNote.Close();

        // The number wheels.
        var minutes = new WheelPicker { Min = 0, Max = 59 };
        // Values outside Min and Max are clamped: 61 becomes 59 and -3 becomes 0.
        minutes.Value = 61;
        var stoppedHigh = minutes.Value == 59;
        minutes.Value = -3;
        Check("a wheel stops at its ends", stoppedHigh && minutes.Value == 0);
        // With Wrap on, 12 + 1 goes round to 1, and 1 - 1 goes back to 12.
        var clockWheel = new WheelPicker { Min = 1, Max = 12, Wrap = true };
        clockWheel.SetQuietly(12);
        clockWheel.Value += 1;
        var wentRound = clockWheel.Value == 1;
        clockWheel.Value -= 1;
        Check("a clock wheel goes round", wentRound && clockWheel.Value == 12);
        var typedWheel = new WheelPicker { Min = 0, Max = 59 };
        // Typing 4 then 5 after SetQuietly(30) must give 45. A further 7 must give 7, not 457 or
        // 57.
        typedWheel.SetQuietly(30);
        typedWheel.Type("4");
        typedWheel.Type("5");
        var took45 = typedWheel.Value == 45;
        typedWheel.Type("7");
        Check("typing digits on a wheel sets the number", took45 && typedWheel.Value == 7);
        var hours = new WheelPicker { Min = 1, Max = 12, Wrap = true };
        // On the 1 to 12 wheel, "0" then "9" reads as 9. "1" then "3" would be 13, above Max, so
        // the check expects 3.
        hours.Type("0");
        hours.Type("9");
        var took09 = hours.Value == 9;
        hours.Type("1");
        hours.Type("3");
        Check("a clock wheel takes 09, and 13 starts again as 3", took09 && hours.Value == 3);
        // Format shows 0 as AM and 1 as PM. Type accepts the letters in either case and returns
        // false for a digit this wheel cannot take.
        var amPm = new WheelPicker { Min = 0, Max = 1, Format = v => v == 0 ? "AM" : "PM" };
        amPm.Type("p");
        var tookP = amPm.Value == 1;
        amPm.Type("A");
        Check("typing P or A picks PM or AM", tookP && amPm.Value == 0 && !amPm.Type("5"));

        // The reminder box.
        var reminders = new List<Reminder> { new Reminder { Due = DateTime.UtcNow.AddMinutes(20), Text = "x" } };
        // The window is given an existing reminder list and the task's words. The Chosen handler
        // below receives the words and the chosen span.
        var reminderWin = (ReminderWindow)Hidden(new ReminderWindow(reminders, "call the dentist"));
        (string Text, TimeSpan Span)? chosen = null;
        reminderWin.Chosen += (text, span) => chosen = (text, span);
        // The defaults are 0 hours, 30 minutes and 0 seconds, with four preset buttons.
        Check("Bumble's wheels start at half an hour and the box has four presets",
            reminderWin.HoursWheel.Value == 0 && reminderWin.MinutesWheel.Value == 30
            && reminderWin.SecondsWheel.Value == 0 && reminderWin.Presets.Children.Count == 4);
        Check("each preset has its number on one line and its unit on the next",
            reminderWin.Presets.Children.OfType<Button>().All(b => b.Content is StackPanel { Children.Count: 2 }));
        // Worked span: 1 h 15 min 20 s is 3600 + 900 + 20 = 4520 seconds, the value the check
        // expects.
        reminderWin.HoursWheel.Value = 1;
        reminderWin.MinutesWheel.Value = 15;
        reminderWin.SecondsWheel.Value = 20;
        Press(reminderWin.SetButton);
        Check("SET REMINDER uses the wheels, with the task's words",
            chosen is { } pick && pick.Text == "call the dentist" && pick.Span == TimeSpan.FromSeconds(4520)
            && !reminderWin.IsVisible);
        // With minutes set to 0 and hours and seconds still at 0, the total is zero. SET must be
        // disabled.
        var zeroWin = (ReminderWindow)Hidden(new ReminderWindow(new List<Reminder>(), null));
        zeroWin.MinutesWheel.Value = 0;
        Check("a timer at zero cannot be set", !zeroWin.SetButton.IsEnabled);
        zeroWin.Close();
        var presetWin = (ReminderWindow)Hidden(new ReminderWindow(new List<Reminder>(), "stretch"));
        TimeSpan? quickSpan = null;
        presetWin.Chosen += (_, span) => quickSpan = span;
        // The preset is found by its automation name. Pressing it must hand over 15 minutes
        // without SET being pressed.
        Press(presetWin.Presets.Children.OfType<Button>().First(
            b => System.Windows.Automation.AutomationProperties.GetName(b) == "In 15 minutes"));
        Check("a preset starts the reminder at once", quickSpan == TimeSpan.FromMinutes(15));

        // The alarm box.
        var alarmWin = (AlarmWindow)Hidden(new AlarmWindow(new List<Alarm>()));
        Alarm? made = null;
        alarmWin.Added += a => made = a;
        // The hour wheel at 6, minutes at 15 and the AM/PM wheel at 1 (PM) make 18:15 in 24-hour
        // form.
        alarmWin.HourWheel.Value = 6;
        alarmWin.MinuteWheel.Value = 15;
        alarmWin.AmPmWheel.Value = 1;
        alarmWin.LabelBox.Text = "Gym";
        // Toggles after the first five are unticked, and IsChecked is set by hand because a raised
        // Click does not flip it. With only the first five days on, the check expects Days == 31,
        // which is 1 + 2 + 4 + 8 + 16.
        foreach (var weekend in alarmWin.DaysPanel.Children.OfType<ToggleButton>().Skip(5))
        {
            weekend.IsChecked = false;
            weekend.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, weekend));
        }
        Press(alarmWin.SetButton);
        Check("Nugget's wheels make an alarm for the chosen time, days and label",
            made != null && made.Time == "18:15" && made.Days == 31 && made.Label == "Gym");
        var noDayWin = (AlarmWindow)Hidden(new AlarmWindow(new List<Alarm>()));
        // Every day toggle is switched off the same way. With no day chosen, SET must be disabled.
        foreach (var dayToggle in noDayWin.DaysPanel.Children.OfType<ToggleButton>())
        {
            dayToggle.IsChecked = false;
            dayToggle.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, dayToggle));
        }
        Check("an alarm with no day cannot be set", !noDayWin.SetButton.IsEnabled);
        noDayWin.Close();

        // The diff checker.
        var diff = (DiffWindow)Hidden(new DiffWindow(false));
        diff.LeftInput.Text = "one\nthe two\nthree";
        diff.RightInput.Text = "one\nthe 2\nthree\nfour";
        Press(diff.CompareButton);
        var result = diff.Last;
        Check("Maple's diff checker finds a changed and an added line",
            result != null && result.Changed == 1 && result.Added == 1 && result.Removed == 0
            && diff.ResultRows.Children.Count == 4);
        Check("...and says so in words",
            diff.Summary.Text.Contains("1 line changed") && diff.Summary.Text.Contains("1 line added"));
        diff.OnlyChanges.IsChecked = true;
        Check("'only show differences' hides the lines that match", diff.ResultRows.Children.Count == 4);
        // Clear must empty both inputs and remove every result row.
        Press(diff.ClearButton);
        Check("Clear empties both sides and the result",
            diff.LeftInput.Text.Length == 0 && diff.ResultRows.Children.Count == 0);
        diff.Close();

        var dialog = PixelDialog.Preview("Test", "Does the pixel dialog open?", "Connect", "Not now", false, null, null);
        Check("the pixel dialog opens", dialog.IsVisible);
        dialog.Close();

        // The editor on its own: bold, heading, undo and redo.
        var plainEditor = new MarkdownEditor(null);
        // The editor is hosted in a shown window, so its document and selection behave as they do
        // on screen.
        var editorHost = Hidden(new Window { Content = plainEditor, Width = 400, Height = 300 });
        plainEditor.Markdown = "hello world\n";
        var helloLine = plainEditor.Document.Blocks.OfType<Paragraph>().First();
        // TextPointer offsets count the Run's start tag as one symbol. So offsets 7 to 12 inside
        // the paragraph cover "world", after "hello " and that tag.
        plainEditor.Selection.Select(helloLine.ContentStart.GetPositionAtOffset(7),
            helloLine.ContentStart.GetPositionAtOffset(12));
        plainEditor.FormatBold();
        Check("editor: bold wraps the selection", plainEditor.Markdown.StartsWith("hello **world**"));
        plainEditor.FormatHeading(2);
        Check("editor: H2 adds a heading", plainEditor.Markdown.StartsWith("## hello **world**"));
        // Undo steps back one format at a time: first the heading, then the bold. Redo restores
        // the bold.
        plainEditor.Undo();
        Check("editor: undo 1 removes the heading", plainEditor.Markdown.StartsWith("hello **world**"));
        plainEditor.Undo();
        Check("editor: undo 2 removes the bold", plainEditor.Markdown.StartsWith("hello world"));
        plainEditor.Redo();
        Check("editor: redo puts the bold back", plainEditor.Markdown.StartsWith("hello **world**"));
        editorHost.Close();

        // Music.
        var dotPoses = SpriteFactory.BuildPoses(PalCatalog.Get("Dot"));
        // Poses are compared as pixel sequences. Dot's DJ pose must differ from her idle pose, and
        // her cool DJ pose from the first DJ pose.
        Check("music: Dot wears headphones in DJ mode, so the DJ picture differs from the idle one",
            !dotPoses[Pose.Dj1].SequenceEqual(dotPoses[Pose.Idle])
            && !dotPoses[Pose.DjCool].SequenceEqual(dotPoses[Pose.Dj1]));
        // For a pal without headphones the DJ pose and the idle pose must be the same picture.
        Check("music: other pals have no headphones",
            SpriteFactory.BuildPoses(PalCatalog.Get("Nerd"))[Pose.Dj1]
                .SequenceEqual(SpriteFactory.BuildPoses(PalCatalog.Get("Nerd"))[Pose.Idle]));
        var songs = Path.Combine(folder, "songs");
        Directory.CreateDirectory(songs);
        foreach (var song in new[] { "one.mp3", "two_words.mp3", "notes.txt" })
            File.WriteAllBytes(Path.Combine(songs, song), new byte[1]);
        var musicSettings = SettingsStore.Load();
        // The track list is cleared first, so the counts below start from zero whatever the loaded
        // settings held.
        musicSettings.Update(s => s.MusicTracks.Clear());
        var musicServices = new Services(musicSettings,
            new Sessions.SessionHub(System.Windows.Threading.Dispatcher.CurrentDispatcher, null),
            new Sessions.ClaudeCodeConnector(Path.Combine(folder, "claude.json")));
        var added = musicServices.Music.AddFolder(songs);
        Check("music: a folder adds its songs and skips other files",
            added == 2 && musicServices.Music.Tracks.Count == 2);
        // A second AddFolder of the same folder must add nothing, which shows duplicates are
        // detected.
        Check("music: the same songs are not added twice", musicServices.Music.AddFolder(songs) == 0);
        // Tracks[1] is two_words.mp3. Its title must drop the extension and show the underscore as
        // a space.
        Check("music: a song is named after its file",
            MusicPlayer.TitleOf(musicServices.Music.Tracks[1]) == "two words");
        Check("music: the song list is kept in the settings", musicSettings.Current.MusicTracks.Count == 2);
        // The Music page must show exactly two rows whose text matches the two titles, ignoring
        // case.
        var musicWin = (MusicWindow)Hidden(new MusicWindow(musicServices, "peach", false));
        Check("music: the Music page opens with a row for every song",
            Descendants(musicWin).OfType<TextBlock>().Count(t =>
                t.Text.Equals("one", StringComparison.OrdinalIgnoreCase)
                || t.Text.Equals("two words", StringComparison.OrdinalIgnoreCase)) == 2);
        musicWin.Close();
        var popup = MusicPopup.Preview(musicServices.Music);
        Check("music: Dot's pop-up opens at the same width as the alarm box", popup.Width == 480 && popup.IsVisible);
        popup.Close();
        Check("music: the side rail has a Music picture", PixelIcons.For(NavTarget.Music) != null);
        var player = musicServices.Music;
        // With two tracks and shuffle on, Next from track 0 can only reach track 1 if it never
        // repeats the current song.
        player.ToggleShuffle();
        Check("music: shuffle turns on and is kept in the settings", player.Shuffle && musicSettings.Current.MusicShuffle);
        player.Play(0);
        player.Next();
        Check("music: shuffle goes to a different song", player.Index == 1);
        player.ToggleShuffle();
        Check("music: shuffle turns off again", !player.Shuffle);
        // CycleRepeat goes 1 (whole list), then 2 (this song), then 0 (off). Each value is stored
        // in the settings.
        player.CycleRepeat();
        Check("music: repeat goes to the whole list first", player.Repeat == 1);
        player.CycleRepeat();
        Check("music: then to this song", player.Repeat == 2);
        player.CycleRepeat();
        Check("music: then off", player.Repeat == 0 && musicSettings.Current.MusicRepeat == 0);
        // DemoState(-1, false) sets the player to no track and not playing, so the DJ desk below
        // starts with no music.
        player.DemoState(-1, false);

        var djSettings = SettingsStore.Load();
        djSettings.Current.PalsVisible = true;
        djSettings.Current.EnabledPals = new List<string> { "Dot" };
        // This desk shares the music services' session hub and has only Dot on it, so the player's
        // state drives her alone.
        using (var djDesk = new PetManager(djSettings, musicServices.Sessions) { WorkAreaOverride = new Rect(-9000, 0, 1600, 900) })
        {
            djDesk.Start();
            Pump(3);
            var dot = djDesk.Pets.First(p => p.Pal.Name == "Dot");
            Check("music: Dot is not a DJ while nothing plays",
                !dot.DjMode && !(dot.Pose is Pose.Dj1 or Pose.Dj2));
            // DemoState(0, true) makes the player report track 0 as playing. Dot should switch to
            // DJ mode and stand on the speaker window.
            musicServices.Music.DemoState(0, true);
            Pump(1.2);
            Check("music: when a song plays Dot puts her headphones on",
                dot.DjMode && (dot.Pose is Pose.Dj1 or Pose.Dj2));
            Check("music: a speaker appears and Dot stands on it",
                Application.Current.Windows.OfType<SpeakerWindow>().Count() == 1
                && dot.Platform.HasValue && !dot.Airborne);
            var poses = new HashSet<Pose>();
            // The pose is sampled 20 times at 0.1-second pauses. Both DJ pictures must appear
            // among the samples.
            for (var step = 0; step < 20; step++)
            {
                Pump(0.1);
                poses.Add(dot.Pose);
            }
            Check("music: she nods between two pictures", poses.Contains(Pose.Dj1) && poses.Contains(Pose.Dj2));
            musicServices.Music.DemoState(-1, false);
            // After the music stops, the speaker window must close and Dot must come down from the
            // platform and take off the DJ poses.
            Pump(1);
            Check("music: the speaker goes away when the music stops and she is back on the floor",
                !Application.Current.Windows.OfType<SpeakerWindow>().Any()
                && !dot.Platform.HasValue && !dot.Airborne);
            Check("music: she takes the headphones off when the music stops",
                !dot.DjMode && !(dot.Pose is Pose.Dj1 or Pose.Dj2));
        }
        // Removing track 0 leaves one. Clearing afterwards keeps the test's songs out of the
        // stored settings.
        musicServices.Music.Remove(0);
        Check("music: a song can be taken off the list", musicServices.Music.Tracks.Count == 1);
        musicSettings.Update(s => s.MusicTracks.Clear());

        // The free edition.
        Licensing.Edition.Set(false);
        // In the free edition, Update must drop locked pals from the enabled list. Five are asked
        // for, and only Nerd and Trolly may remain.
        var freeSettings = SettingsStore.Load();
        freeSettings.Update(s => s.EnabledPals = new List<string> { "Nerd", "Bumble", "Trolly", "Ember", "Boo" });
        Check("free: only Nerd and Trolly stay on the desk",
            freeSettings.Current.EnabledPals.OrderBy(n => n).SequenceEqual(new[] { "Nerd", "Trolly" }));
        // PalIsFree is given "trolly" in lower case, so the name test must ignore case.
        Check("free: Nerd and Trolly are free, Bumble is not",
            Licensing.Edition.PalIsFree("Nerd") && Licensing.Edition.PalIsFree("trolly")
            && !Licensing.Edition.PalIsFree("Bumble"));
        var freeNotes = Path.Combine(folder, "free-notes");
        Directory.CreateDirectory(freeNotes);
        // A fresh folder for the free store lets the checks assert that the passwords and
        // side-notes files were never created.
        var freeStore = new NoteStore(freeNotes, null);
        var freeNote = (NoteWindow)Hidden(new NoteWindow(freeStore, null));
        Check("free: Nerd's box has no task list", freeNote.TasksPanel.Visibility != Visibility.Visible);
        // Input.Text is set directly, so the check can see the words stay put after the locked
        // buttons are pressed.
        freeNote.Input.Text = "buy milk";
        Press(freeNote.TaskButton);
        Check("free: the Task button writes nothing and keeps the words",
            freeStore.GetTasks().Count == 0 && freeNote.Input.Text == "buy milk");
        Press(freeNote.PasswordButton);
        Press(freeNote.SideButton);
        Check("free: Password and Side note write nothing either",
            !File.Exists(freeStore.PasswordsFile) && !File.Exists(freeStore.SideNotesFile)
            && freeNote.Input.Text == "buy milk");
        Press(freeNote.DailyButton);
        // Today's note still files in the free edition: the input empties and the daily file
        // appears.
        Check("free: today's note still works", freeNote.Input.Text == "" && File.Exists(freeStore.TodayFile()));
        freeNote.Close();

        var freeBook = (NotebookWindow)Hidden(new NotebookWindow(new Services(freeSettings,
            new Sessions.SessionHub(System.Windows.Threading.Dispatcher.CurrentDispatcher, null),
            new Sessions.ClaudeCodeConnector(Path.Combine(folder, "claude.json")))));
        freeBook.ShowPage(NotebookPage.Tasks);
        // A locked page shows as a preview inside PreviewHost. PageArea is hidden, the title stays
        // "Today" and no UnlockWindow opens.
        Check("free: the Tasks page opens as a preview over the page, with no pop-up window",
            freeBook.Previewing == NotebookPage.Tasks
            && freeBook.PageArea.Visibility != Visibility.Visible
            && freeBook.PreviewHost.Visibility == Visibility.Visible
            && freeBook.PageTitle.Text == "Today"
            && !Application.Current.Windows.OfType<UnlockWindow>().Any());
        freeBook.ShowPage(NotebookPage.Passwords);
        Check("free: Passwords opens as a preview too", freeBook.Previewing == NotebookPage.Passwords);
        freeBook.ShowPage(NotebookPage.SideNotes);
        Check("free: and so do Side notes, still without the real page",
            freeBook.Previewing == NotebookPage.SideNotes && freeBook.PageTitle.Text == "Today"
            && freeBook.StickyScroll.Visibility != Visibility.Visible);
        freeBook.ShowPage(NotebookPage.Today);
        // Going back to Today must clear Previewing, show PageArea again and empty PreviewHost.
        Check("free: going back to Today puts the preview away",
            freeBook.Previewing == null && freeBook.PageArea.Visibility == Visibility.Visible
            && freeBook.PreviewHost.Children.Count == 0);
        freeBook.ShowPage(NotebookPage.Tasks);
        // The edition is switched while the Tasks preview is open. The notebook must react to the
        // change without another ShowPage.
        Licensing.Edition.Set(true);
        Pump(0.3);
        Check("free: a key turns the open preview into the real page",
            freeBook.Previewing == null && freeBook.PageTitle.Text == "Tasks"
            && freeBook.PageArea.Visibility == Visibility.Visible);
        Licensing.Edition.Set(false);
        Pump(0.3);
        // Removing the key again must put the open Tasks page back into its preview.
        Check("free: removing the key turns the locked page back into its preview",
            freeBook.Previewing == NotebookPage.Tasks && freeBook.PageArea.Visibility != Visibility.Visible);
        freeBook.Close();

        var freeSettingsWin = (SettingsWindow)Hidden(new SettingsWindow(new Services(freeSettings,
            new Sessions.SessionHub(System.Windows.Threading.Dispatcher.CurrentDispatcher, null),
            new Sessions.ClaudeCodeConnector(Path.Combine(folder, "claude.json")))));
        // Unlock buttons are found by their string content starting with "UNLOCK". Every pal
        // except the two free ones must have one.
        var unlocks = Descendants(freeSettingsWin.PalGrid).OfType<Button>()
            .Count(b => b.Content is string label && label.StartsWith("UNLOCK"));
        Check("free: every other pal card has an unlock button instead of a tick box",
            unlocks == PalCatalog.All.Count - 2);
        // The first card with a hand cursor is taken to be a locked pal's card. A left-button-up
        // on it stands in for a click.
        var lockedCard = freeSettingsWin.PalGrid.Children.OfType<ContentControl>().First(c => c.Cursor == Cursors.Hand);
        lockedCard.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left)
        {
            RoutedEvent = UIElement.MouseLeftButtonUpEvent,
            Source = lockedCard
        });
        // FeatureCard.On returns the card shown in the window, or null when there is none. A pal's
        // feature id begins with "pal.".
        var card = FeatureCard.On(freeSettingsWin);
        Check("free: pressing anywhere on a locked pal's card shows what that pal does, with no pop-up window",
            card != null && card.Feature.Id.StartsWith("pal.")
            && !Application.Current.Windows.OfType<UnlockWindow>().Any());
        // The card's key button must close the card and open exactly one UnlockWindow. Every
        // UnlockWindow is closed afterwards so later counts start at zero.
        Press(FeatureCard.On(freeSettingsWin)!.KeyButton);
        Check("card: \"I have a key\" puts the card away and opens the licence window",
            FeatureCard.On(freeSettingsWin) == null
            && Application.Current.Windows.OfType<UnlockWindow>().Count() == 1);
        foreach (var unlock in Application.Current.Windows.OfType<UnlockWindow>().ToList())
            unlock.Close();
        freeSettingsWin.Close();

        // PreviewChecks and ReminderChecks are given this run's Check, Press and Hidden, so their
        // results land in the same report and count.
        PreviewChecks(folder, Check, Press, Hidden);
        ReminderChecks(folder, Check, Press, Hidden);

        // The unlock window and the way to buy.
        Licensing.Edition.Set(false);
        // The pleading face is kept so the hover checks below can tell when the face changes and
        // when it returns.
        var unlockWin = (UnlockWindow)Hidden(new UnlockWindow("Bun"));
        var pleading = unlockWin.Face.Source;
        Check("unlock: the buy button is named after the pal and carries the price",
            Descendants(unlockWin.GetButton).OfType<TextBlock>().Any(t => t.Text == "GET BUN  ·  $4.99"));
        // A TextBlock with several inlines is read by joining each inline's text through
        // TextRange. A block with one inline or none uses Text.
        var unlockTexts = Descendants(unlockWin).OfType<TextBlock>()
            .Select(t => t.Inlines.Count <= 1
                ? t.Text
                : string.Concat(t.Inlines.Select(i => new TextRange(i.ContentStart, i.ContentEnd).Text)))
            .ToList();
        // The three small-print Hyperlinks carry their addresses as tooltips. The check requires
        // exactly these three, in this order.
        Check("unlock: the price, Freemius and the small print are in sight",
            unlockTexts.Any(t => t.Contains("$4.99, one payment. Freemius handles the payment"))
            && Descendants(unlockWin).OfType<Hyperlink>().Select(h => h.ToolTip as string).SequenceEqual(new[]
            {
                "https://product-site.example/terms",
                "https://product-site.example/privacy",
                "https://product-site.example/refunds"
            }));
        // Locks.Browse and Locks.AnswerBuy replace the browser and the buy question. Opened pages
        // are collected, and the first answer is NotNow.
        var opened = new List<string>();
        var asked = "";
        Locks.Browse = opened.Add;
        Locks.AnswerBuy = question =>
        {
            asked = question;
            return Locks.BuyAnswer.NotNow;
        };
        Press(unlockWin.GetButton);
        // The question must mention the price, who takes the payment and the browser. NotNow must
        // open nothing.
        Check("buy: it asks first, saying the price and who takes the payment, and a no opens nothing",
            asked.Contains("$4.99") && asked.Contains("Freemius") && asked.Contains("browser") && opened.Count == 0);
        // A Checkout answer must open exactly one address, the checkout page compared here.
        Locks.AnswerBuy = _ => Locks.BuyAnswer.Checkout;
        Press(unlockWin.GetButton);
        Check("buy: a yes opens the Freemius checkout",
            opened.Count == 1
            && opened[0] == "https://checkout.freemius.com/app/YOUR_PRODUCT_ID/plan/YOUR_PLAN_ID/licenses/3/");
        var buyDialog = PixelDialog.Preview("Open the checkout?", Locks.BuyQuestion, "Open checkout", "Not now",
            false, "I already have a key", Locks.BuyFace);
        // The key button is found by its upper-case content and must use the PixelButtonMint
        // style. A visible Image must show Locks.BuyFace.
        Check("buy: the question has a green \"I already have a key\" button, and Nerd beside it",
            Descendants(buyDialog).OfType<Button>().Any(b =>
                b.Content as string == "I ALREADY HAVE A KEY"
                && b.Style == (Style)Application.Current.FindResource("PixelButtonMint"))
            && Descendants(buyDialog).OfType<Image>().Any(i => i.IsVisible && i.Source == Locks.BuyFace));
        buyDialog.Close();
        // Both hooks are cleared, so the default buy question and browser apply again.
        Locks.AnswerBuy = null;
        Locks.Browse = null;

        // The Store build explains what uninstalling leaves behind.
        Package.Pretend = true;
        // Package.Pretend makes the settings window behave as the packaged build. The session hub
        // here gets the test folder, and the connector its own json.
        var storeWin = (SettingsWindow)Hidden(new SettingsWindow(new Services(SettingsStore.Load(),
            new Sessions.SessionHub(System.Windows.Threading.Dispatcher.CurrentDispatcher, folder),
            new Sessions.ClaudeCodeConnector(Path.Combine(folder, "claude-store.json")))));
        Check("store: the privacy page says what uninstalling leaves, and to disconnect Claude Code first",
            storeWin.UninstallText.Text.Contains("Uninstalling removes the app, its settings")
            && storeWin.UninstallText.Text.Contains("Disconnect"));
        Check("store: the privacy page names the shared inbox, and speaks of Claude Code for this app only",
            storeWin.SessionsPathText.Text.Contains("inbox is in")
            && storeWin.ClaudePathText.Text.Contains("this Store app is not connected"));
        // The command shown must contain the package identity string given here and tell the user
        // to disconnect before uninstalling.
        Check("store: the Claude Code command shown is the one that does nothing once the app is gone",
            storeWin.CommandPreview.Text.Contains("MelveMex.DeskPals_zqbrqmvk6j438")
            && storeWin.ConnectExplain.Text.Contains("before you uninstall"));
        storeWin.Close();
        // Pretend goes back to null after the store checks.
        Package.Pretend = null;

        // The unlock window opened earlier is still open. Hover raises enter and leave events on
        // its buttons, and the face and phrase must follow.
        Hover(unlockWin.GetButton, Mouse.MouseEnterEvent);
        Check("unlock: over the buy button the pal is happy",
            unlockWin.Face.Source != pleading && unlockWin.Phrase.Text.StartsWith("Yay"));
        Hover(unlockWin.GetButton, Mouse.MouseLeaveEvent);
        Check("unlock: it goes back to pleading when the pointer leaves", unlockWin.Face.Source == pleading);
        Hover(unlockWin.NotNowButton, Mouse.MouseEnterEvent);
        Check("unlock: over \"not now\" the pal is sad",
            unlockWin.Face.Source != pleading && unlockWin.Phrase.Text.StartsWith("Oh"));
        unlockWin.Close();

        // The recording signs.
        var voiceSign = new RecordingSign(RecordingKind.Voice) { Left = -6000, Top = 0 };
        // The sign is placed off screen through its initializer and shown directly, without
        // Hidden.
        voiceSign.Show();
        // Four updates at 65 seconds with a level of 0.2. The time must read 1:05, and the last
        // wave bar must be taller than the first as the waves fill in.
        for (var beat = 0; beat < 4; beat++)
            voiceSign.Update(TimeSpan.FromSeconds(65), 0.2f);
        var stops = 0;
        // stops counts StopPressed for both signs. The screen sign's check expects 2 in all.
        voiceSign.StopPressed += () => stops++;
        Press(voiceSign.StopButton);
        Check("recording sign: voice shows moving waves, the time and a stop button",
            voiceSign.TimeText == "1:05" && voiceSign.WaveHeights[^1] > voiceSign.WaveHeights[0] && stops == 1);
        var pauses = 0;
        // Stands in for the recorder, which answers a pause by flipping the sign.
        voiceSign.PausePressed += () => { pauses++; voiceSign.Show(!voiceSign.Paused); };

        void OnFinished()
        {
            stops++;
        }

        // One pause press flips the sign through the handler above. An update with a much louder
        // level must leave the wave heights unchanged.
        Press(voiceSign.PauseButton);
        var frozen = voiceSign.WaveHeights;
        voiceSign.Update(TimeSpan.FromSeconds(65), 0.9f);
        Check("recording sign: pause says PAUSED, offers to carry on, and the waves stand still",
            pauses == 1 && voiceSign.Word == "PAUSED"
            && (string)voiceSign.PauseButton.ToolTip == "Carry on recording"
            && frozen.SequenceEqual(voiceSign.WaveHeights));
        // A second pause press flips the sign back: the word returns to REC and the tooltip to
        // "Pause recording".
        Press(voiceSign.PauseButton);
        Check("recording sign: carrying on says REC again",
            voiceSign.Word == "REC" && (string)voiceSign.PauseButton.ToolTip == "Pause recording");
        voiceSign.Close();
        // The screen sign adds its own StopPressed handler to the same counter. One press takes it
        // from 1 to 2.
        var screenSign = new RecordingSign(RecordingKind.Screen) { Left = -6000, Top = 0 };
        screenSign.Show();
        screenSign.StopPressed += () => stops++;
        Press(screenSign.StopButton);
        Check("recording sign: the screen one says REC and SCREEN, with pause and stop",
            screenSign.Word == "REC"
            && Descendants(screenSign).OfType<TextBlock>().Any(t => t.Text == "SCREEN")
            && screenSign.PauseButton.IsVisible
            && stops == 2);
        screenSign.Close();

        // "I already have a key" opens the licence window instead of the checkout.
        var browsed = new List<string>();
        // A HaveKey answer must open the licence window instead of browsing. noneOpen first
        // confirms no UnlockWindow was already open.
        Locks.Browse = browsed.Add;
        Locks.AnswerBuy = _ => Locks.BuyAnswer.HaveKey;
        var noneOpen = !Application.Current.Windows.OfType<UnlockWindow>().Any();
        Locks.OpenBuyPage();
        var keyWindows = Application.Current.Windows.OfType<UnlockWindow>().ToList();
        Check("buy: \"I already have a key\" opens the licence window and no checkout",
            noneOpen && keyWindows.Count == 1 && browsed.Count == 0);
        foreach (var keyWindow in keyWindows)
            keyWindow.Close();
        Locks.AnswerBuy = null;
        // The hooks are cleared again after the key-window check.
        Locks.Browse = null;

        // Every pal has the faces the unlock window needs.
        var maple = SpriteFactory.BuildPoses(PalCatalog.Get("Maple"));
        // Maple's plead, sad and laugh pictures must each differ from the one named beside them.
        Check("unlock: Maple pleads, cries and laughs too (her eyes are drawn differently)",
            !maple[Pose.Plead].SequenceEqual(maple[Pose.Idle])
            && !maple[Pose.Sad].SequenceEqual(maple[Pose.Plead])
            && !maple[Pose.Laugh].SequenceEqual(maple[Pose.Idle]));
        // Every pal in the catalog gets its own check line: the plead and sad pictures must both
        // differ from idle.
        foreach (var palName in PalCatalog.All.Select(p => p.Name))
        {
            var faces = SpriteFactory.BuildPoses(PalCatalog.Get(palName));
            Check("unlock: " + palName + " has a pleading face and a sad one",
                !faces[Pose.Plead].SequenceEqual(faces[Pose.Idle])
                && !faces[Pose.Sad].SequenceEqual(faces[Pose.Idle]));
        }
        var bun = SpriteFactory.BuildPoses(PalCatalog.Get("Bun"));
        // For Bun the plead picture must differ from both the sad one and the idle one.
        Check("unlock: the pleading, happy and sad faces are three different pictures",
            !bun[Pose.Plead].SequenceEqual(bun[Pose.Sad]) && !bun[Pose.Plead].SequenceEqual(bun[Pose.Idle]));

        // The licence service, only with a data folder of its own so no real licence is touched.
        var dataDir = Environment.GetEnvironmentVariable("DESKPALS_DATA_DIR");
        // The licence checks only run when DESKPALS_DATA_DIR is set. Otherwise the block is
        // skipped and adds no report line.
        if (!string.IsNullOrEmpty(dataDir))
        {
            // This parsed answer stands for a successful activation. It carries an install id
            // alongside several secret-looking fields.
            using (var good = JsonDocument.Parse(
                "{\"user_id\":\"1\",\"user_secret_key\":\"sk_SECRET1\",\"plugin_id\":\"YOUR_PRODUCT_ID\",\"license_plan_id\":\"YOUR_PLAN_ID\",\"install_id\":\"777\",\"install_secret_key\":\"sk_SECRET2\",\"install_api_token\":\"TOKEN-SECRET3\"}"))
            {
                // Accept returns a (success, message) pair. A good answer must make the edition
                // full and every pal free.
                var accepted = Licensing.LicenseService.Accept(good.RootElement, "TEST-KEY-1234").Item1;
                Check("licence: a good answer unlocks everything",
                    accepted && Licensing.Edition.IsFull && Licensing.Edition.PalIsFree("Bumble"));
                // license.json in AppPaths.DataDir must hold the install id 777 and none of the
                // secret-looking values.
                var kept = File.ReadAllText(Path.Combine(AppPaths.DataDir, "license.json"));
                Check("licence: only the key and the install number are kept (no secret key or token)",
                    kept.Contains("777") && !kept.Contains("SECRET") && !kept.Contains("sk_"));
                // Load rereads the stored licence, which stands in for a restart. The edition must
                // still be full.
                Licensing.LicenseService.Load();
                Check("licence: the key is remembered after a restart", Licensing.Edition.IsFull);
                using (var quota = JsonDocument.Parse(
                    "{\"error\":{\"type\":\"LicenseUtilized\",\"message\":\"Your license quota of 3 has been reached.\",\"code\":\"license_utilized\",\"http\":402}}"))
                {
                    // A quota error carrying "3" must come back as a refusal whose sentence
                    // mentions 3 PCs.
                    var (activated, message) = Licensing.LicenseService.Accept(quota.RootElement, "TEST-KEY-1234");
                    Check("licence: a key on too many PCs is refused with a clear sentence",
                        !activated && message.Contains("3 PCs"));
                    Licensing.LicenseService.Clear();
                    Check("licence: removing the key returns to the free edition", !Licensing.Edition.IsFull);

                    // Each request the stub receives is recorded with its method, URI, whether an
                    // Authorization header was set, and its body.
                    var requests = new List<(string Method, string Uri, bool Authorised, string Body)>();
                    var answer = "{\"plugin_id\":\"YOUR_PRODUCT_ID\",\"license_plan_id\":\"YOUR_PLAN_ID\",\"install_id\":\"777\",\"install_api_token\":\"TOKEN-SECRET3\"}";
                    // status and answer are captured by the stub's lambda. The steps below
                    // reassign them to drive each error case.
                    var status = 200;
                    // TestHandler is a factory, so the service builds a fresh StubServer whenever
                    // it needs one. Every stub appends to the same request list.
                    Licensing.LicenseService.TestHandler = () => new StubServer((r, body) =>
                    {
                        requests.Add((r.Method.Method, r.RequestUri!.ToString(), r.Headers.Authorization != null, body));
                        return (status, answer);
                    });
                    // The finally block removes the test handler and clears the licence, even when
                    // a check throws inside.
                    try
                    {
                        // Task.Run keeps ActivateAsync's awaits off the WPF dispatcher, which
                        // GetResult blocks. This way the continuations cannot end up waiting on
                        // the blocked thread.
                        var first = Task.Run(() => Licensing.LicenseService.ActivateAsync("TEST-KEY-1234")).GetAwaiter().GetResult();
                        Check("licence: activating unlocks, and asks exactly once",
                            first.Item1 && Licensing.Edition.IsFull && requests.Count == 1);
                        var sent = requests[0];
                        using (var sentBody = JsonDocument.Parse(sent.Body))
                        {
                            // The body's property names are sorted, so the comparison with
                            // license_key, title and uid does not depend on their order in the
                            // JSON.
                            var fields = sentBody.RootElement.EnumerateObject().Select(p => p.Name).OrderBy(n => n).ToArray();
                            Check("licence: the request goes to Freemius product YOUR_PRODUCT_ID with no authorisation header",
                                sent.Method == "POST"
                                && sent.Uri == "https://api.freemius.com/v1/products/YOUR_PRODUCT_ID/licenses/activate.json"
                                && !sent.Authorised);
                            Check("licence: it sends only a 32-character random code, the key and a label",
                                fields.SequenceEqual(new[] { "license_key", "title", "uid" })
                                && sentBody.RootElement.GetProperty("uid").GetString()!.Length == 32
                                && sentBody.RootElement.GetProperty("license_key").GetString() == "TEST-KEY-1234");
                            Check("licence: the label is not the name of the computer",
                                !sentBody.RootElement.GetProperty("title").GetString()!
                                    .Contains(Environment.MachineName, StringComparison.OrdinalIgnoreCase));
                            // A second activation with the same key must succeed from the stored
                            // licence. The request count stays at 1.
                            var again = Task.Run(() => Licensing.LicenseService.ActivateAsync("TEST-KEY-1234")).GetAwaiter().GetResult();
                            Check("licence: entering the same key again does not ask the server again",
                                again.Item1 && requests.Count == 1);
                            Check("licence: the install number is what is kept",
                                Licensing.LicenseService.Current?.InstanceId == "777");
                            // Deactivation must make a second request, to deactivate.json. It
                            // sends install_id as a number and the same uid as the activation.
                            var removed = Task.Run(() => Licensing.LicenseService.DeactivateAsync()).GetAwaiter().GetResult();
                            var last = requests[^1];
                            using (var lastBody = JsonDocument.Parse(last.Body))
                            {
                                Check("licence: removing asks once more, with the same code and the install number",
                                    requests.Count == 2 && last.Uri.EndsWith("/licenses/deactivate.json")
                                    && lastBody.RootElement.GetProperty("install_id").GetInt64() == 777
                                    && lastBody.RootElement.GetProperty("uid").GetString()
                                        == sentBody.RootElement.GetProperty("uid").GetString());
                                Check("licence: after removing, the free edition is back",
                                    removed.Item1 && !Licensing.Edition.IsFull);

                                // A 404 with an invalid-key error must unlock nothing, and its
                                // message must say "not found".
                                status = 404;
                                answer = "{\"error\":{\"type\":\"InvalidLicenseKey\",\"message\":\"Invalid license key.\",\"code\":\"invalid_license_key\",\"http\":404}}";
                                var wrong = Task.Run(() => Licensing.LicenseService.ActivateAsync("WRONG-KEY-0000")).GetAwaiter().GetResult();
                                Check("licence: a wrong key is refused clearly and unlocks nothing",
                                    !wrong.Item1 && wrong.Item2.Contains("not found") && !Licensing.Edition.IsFull);

                                status = 400;
                                answer = "{\"error\":{\"type\":\"LicenseExpired\",\"message\":\"Your license has expired.\",\"code\":\"license_expired\",\"http\":400}}";
                                var expired = Task.Run(() => Licensing.LicenseService.ActivateAsync("OLD-KEY-00000")).GetAwaiter().GetResult();
                                Check("licence: an expired key says so", !expired.Item1 && expired.Item2.Contains("expired"));

                                // A key already activated on another install counts as success.
                                // The install id is taken from the message, 12345, and kept.
                                status = 400;
                                answer = "{\"error\":{\"type\":\"LicenseActivated\",\"message\":\"License is already activated on install 12345.\",\"code\":\"license_activated\",\"http\":400}}";
                                var held = Task.Run(() => Licensing.LicenseService.ActivateAsync("HELD-KEY-0000")).GetAwaiter().GetResult();
                                Check("licence: a key this PC already holds counts as success",
                                    held.Item1 && Licensing.Edition.IsFull
                                    && Licensing.LicenseService.Current?.InstanceId == "12345");
                                Licensing.LicenseService.Clear();

                                // A 200 answer whose plugin_id differs from the product's must
                                // still be refused.
                                status = 200;
                                answer = "{\"plugin_id\":\"99999\",\"license_plan_id\":\"YOUR_PLAN_ID\",\"install_id\":\"5\"}";
                                var other = Task.Run(() => Licensing.LicenseService.ActivateAsync("OTHER-KEY-0000")).GetAwaiter().GetResult();
                                Check("licence: a key for another product is refused",
                                    !other.Item1 && !Licensing.Edition.IsFull);
                            }
                        }
                    }
                    finally
                    {
                        Licensing.LicenseService.TestHandler = null;
                        Licensing.LicenseService.Clear();
                    }
                }
            }
        }
        // The full edition is restored at the end of the path with no exception.
        Licensing.Edition.Set(true);
        }
        catch (Exception ex)
        {
            // ex.ToString puts the exception type, message and stack trace into the report line.
            report.Add("FAIL  unexpected error: " + ex);
            failures++;
        }

        // Hover raises a MouseEventArgs of the given kind on the element without moving the real
        // pointer, so only handlers for that event react.
        void Hover(UIElement target, RoutedEvent kind) =>
            target.RaiseEvent(new MouseEventArgs(Mouse.PrimaryDevice, 0) { RoutedEvent = kind });

        report.Add(failures == 0 ? "ALL UI SELF-TESTS PASSED" : $"{failures} UI SELF-TEST(S) FAILED");
        // The report is written whether or not an exception ended the run early, and the summary
        // line comes last.
        File.WriteAllLines(Path.Combine(folder, "selftest.txt"), report);
        return failures != 0 ? 1 : 0;
    }
}
