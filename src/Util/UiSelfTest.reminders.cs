using System.IO;
using System.Media;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;
using DeskPals.App.Licensing;
using DeskPals.App.Notes;
using DeskPals.App.Pets;
using DeskPals.App.Reminders;
using DeskPals.App.Settings;
using DeskPals.App.Sessions;
using DeskPals.App.Ui;
using DeskPals.App.Util;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;

namespace DeskPals.App.Util;

internal static partial class UiSelfTest
{
    /// <summary>
    /// Remind me (0.3.0): a line that reads as an ask is given its suggestion as soon as it
    /// is finished, and says so; a line about the past gets nothing; pressing the button
    /// does exactly what was said, and the note keeps the words as they were written;
    /// Enter files a task without reminding; the cross puts a suggestion away for that
    /// line; the switch in Settings and the free tier are the whole product, not a message;
    /// and invalid words neither change a reminder nor close the picker.
    /// </summary>
    private static void ReminderChecks(string folder, Action<string, bool> check, Action<ButtonBase> press, Func<Window, Window> hidden)
    {
        Edition.Set(true);
        var remindStore = SettingsStore.Load();
        // The usual time of 09:00 is what the picker check expects for a line with no time of its
        // own, tomorrow.AddHours(9). Clearing the teaser day lets the once-a-day free notice
        // appear later in this run.
        remindStore.Update(s => { s.Reminders.Clear(); s.AnsweredReminders.Clear(); s.SmartReminders = true; s.RemindAt = "09:00"; s.ReminderTeaserDay = ""; });
        List<ReminderCard> Cards(NoteWindow w) => w.ReminderHost.Children.OfType<ReminderCard>().ToList();
        // KeyEventArgs does not carry a routed event by itself, so PreviewKeyDown is set here. A
        // presentation source is needed, which is why it is taken from the window.
        void Enter(NoteWindow w) => w.Input.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(w), 0, Key.Enter) { RoutedEvent = Keyboard.PreviewKeyDownEvent });
        var tomorrow = DateTime.Today.AddDays(1);
        var rdFolder = Path.Combine(folder, "remind-notes");
        Directory.CreateDirectory(rdFolder);
        var rdStore = new NoteStore(rdFolder, clock: null);
        var services = new Services(remindStore, new SessionHub(Dispatcher.CurrentDispatcher), new ClaudeCodeConnector(Path.Combine(folder, "claude.json")));
        var desk = services.NoteReminders;

        NoteWindow NewFiledWindow(NoteStore store, string root)
        {
            // The cast assumes hidden hands back the same window it was given.
            return (NoteWindow)hidden(new NoteWindow(store, desk));
        }

        string ReadTasks(NoteStore store)
        {
            // A missing tasks file reads the same as an empty one.
            if (!File.Exists(store.TasksFile))
            {
                return "";
            }

            return File.ReadAllText(store.TasksFile);
        }

        bool IsPlantReminder(Reminder r)
        {
            // Exact match in local time. With tomorrow at midnight, the due time must be 17:30
            // that day to the second.
            return r.Text == "Water the big plant" && r.Due.ToLocalTime() == tomorrow.AddHours(17).AddMinutes(30);
        }

        void SeedBeforeSaving(AppSettings s)
        {
            // Empties both reminder lists and moves notes into the remind-book subfolder, so
            // nothing carries over from earlier runs.
            s.Reminders.Clear();
            s.AnsweredReminders.Clear();
            s.NotesFolder = Path.Combine(folder, "remind-book");
        }

        void SwitchTo(NotebookWindow book, string markdown, int line)
        {
            book.Editor.Markdown = markdown;
            book.UpdateLayout();
            Pump(0.2);
            // The block list is only read after the layout pass and pump. line is zero-based, and
            // a line past the last paragraph throws.
            book.Editor.CaretPosition = book.Editor.Document.Blocks.OfType<Paragraph>().ElementAt(line).ContentEnd;
            book.UpdateLayout();
        }

        var win = NewFiledWindow(rdStore, folder);
        press(win.DailyButton);
        win.Input.Text = "went for a walk";
        win.ShowReminders();
        check("remind: an ordinary line gets no suggestion and goes to today's note", Cards(win).Count == 0 && !win.Hint.Text.Contains("task"));

        win.Input.Text = "Call Ahmed tomorrow at 4 PM";
        win.ShowReminders();
        check("remind: a line with a day and time gets Bumble's suggestion", Cards(win).Count == 1 && Cards(win)[0].Title == "Call Ahmed" && Cards(win)[0].Said.StartsWith("Tomorrow"));
        check("remind: and nothing is set or saved until a button is pressed", remindStore.Current.Reminders.Count == 0 && remindStore.Current.AnsweredReminders.Count == 0);
        check("remind: Nerd files it as a task, whatever button was used last", win.Hint.Text.StartsWith("Nerd will add this as a task"));

        press(Cards(win)[0].ChoiceButtons[0]);
        check("remind: one press adds the line to the tasks", rdStore.GetTasks().Count(t => t.Text == "Call Ahmed tomorrow at 4 PM") == 1 && win.Input.Text == "");
        // The reminder's due time is compared after ToLocalTime. For example, 4 PM tomorrow is
        // tomorrow.AddHours(16).
        check("remind: and sets exactly one reminder, at that time", remindStore.Current.Reminders.Count == 1 && remindStore.Current.Reminders[0].Due.ToLocalTime() == tomorrow.AddHours(16) && remindStore.Current.Reminders[0].Text == "Call Ahmed");
        check("remind: no words of the note are copied beside the reminder", remindStore.Current.Reminders[0].Source.Length == 20 && !remindStore.Current.AnsweredReminders.Any(a => a.Contains("Ahmed", StringComparison.OrdinalIgnoreCase)));
        check("remind: the card goes once it is answered", Cards(win).Count == 0);

        win.Input.Text = "Call Sam tommorow at 4pm";
        win.ShowReminders();
        check("remind: a slip of the fingers still gets its suggestion, and says what it took the word for", Cards(win).Count == 1 && Cards(win)[0].Said.Contains("Read “tommorow” as “tomorrow”"));

        // The note box now checks spelling while it is typed (Windows' own checker, through
        // SpellCheck). The cursor must be on that word for an error to be
        // shown, which it is at the end of what is being written.
        win.Input.Focus();
        // The box is focused and the dispatcher pumped so the spell checker can mark the word
        // before GetSpellingError is asked about it.
        Pump(0.5);
        var spellingError = win.Input.GetSpellingError(win.Input.Text.IndexOf("tommorow", StringComparison.Ordinal));
        check("remind: Nerd's box underlines a misspelt word as it is typed (Windows' own spell checker)", SpellCheck.GetIsEnabled(win.Input) && spellingError != null && spellingError.Suggestions.Contains("tomorrow"));
        // The Sam line is cleared and its card refreshed away, so Enter below acts on a box with
        // no leftover card.
        win.Input.Text = "";
        win.ShowReminders();

        // Enter is the keyboard shape of the plain button
        win.Input.Text = "Submit the report tomorrow";
        Enter(win);
        // One reminder is still the Ahmed one, so Enter added a task and no reminder.
        check("remind: Enter adds it as a task without a reminder", rdStore.GetTasks().Any(t => t.Text == "Submit the report tomorrow") && remindStore.Current.Reminders.Count == 1);

        // A cross is Not now: the suggestion is gone, the words stay, and the same line is not offered again
        win.Input.Text = "Pay the rent tomorrow";
        win.ShowReminders();
        press(Cards(win)[0].CloseButton);
        check("remind: the cross puts the suggestion away and leaves the words", Cards(win).Count == 0 && win.Input.Text == "Pay the rent tomorrow");
        // The trailing space makes the text differ from the dismissed one, so this shows the
        // dismissal follows the line rather than its exact characters.
        win.Input.Text = "Pay the rent tomorrow ";
        win.ShowReminders();
        check("remind: and it is not offered for that line again", Cards(win).Count == 0 && remindStore.Current.Reminders.Count == 1);

        // A line that asks more than once gets one card per line that asks
        win.Input.Text = "Send the invoice tomorrow\nbought milk\nBook the room tomorrow at 2pm";
        win.ShowReminders();
        check("remind: two lines that ask get a card each", Cards(win).Count == 2);
        // Index 1 is the card for the third line; "bought milk" gets none. After this, only the
        // invoice card remains.
        press(Cards(win)[1].ChoiceButtons[0]);
        check("remind: answering one takes only its line", rdStore.GetTasks().Any(t => t.Text == "Book the room tomorrow at 2pm") && win.Input.Text.Contains("bought milk") && !win.Input.Text.Contains("Book the room") && Cards(win).Count == 1);

        // Change me: the picker opens on what the words said, chips list the choices, and
        // set does exactly what it shows
        win.Input.Text = "Remind me to water the plant";
        win.ShowReminders();
        var card = Cards(win)[0];
        press(card.ChangeButton);
        check("remind: the picker opens on a day and time already chosen, and shows the moment",
            card.Picked == tomorrow.AddHours(9) && card.Preview.StartsWith("Tomorrow") && card.DayChips.Count() >= 7 && !(card.TimeChips.Count() < 4));
        card.WhenBox.Text = "blah";
        check("remind: words it cannot read change nothing, and it says so", card.Picked == tomorrow.AddHours(9) && card.Understood.Contains("could not read"));
        press(card.TimeChips.First(c => (string)c.Content == "6:00 PM"));
        check("remind: a time chip picks the time", card.Picked == tomorrow.AddHours(18) && card.Preview.Contains("6:00 PM"));
        press(card.DayChips.First(c => ((string)c.Content).StartsWith("Today")));
        // If it is already 6 PM or later, the 6:00 PM chosen above has passed today, so picking
        // Today must clear the moment (Picked null); before then it keeps today's date. Either way
        // every time chip left must still lie ahead of now.
        check("remind: a day chip picks the day, and today keeps only times still to come",
            (DateTime.Now < DateTime.Today.AddHours(18) ? card.Picked?.Date == DateTime.Today : card.Picked == null)
            && card.TimeChips.All(c => DateTime.Today.Add(DateTime.Parse((string)c.Content).TimeOfDay) > DateTime.Now));
        card.WhenBox.Text = "tomorrow 17:30";
        check("remind: a moment typed in words picks both", card.Picked == tomorrow.AddHours(17).AddMinutes(30) && card.Understood.StartsWith("Read as"));
        card.TitleBox.Text = "Water the big plant";
        press(card.SetButton);
        check("remind: and sets it, with the words as changed", remindStore.Current.Reminders.Any(IsPlantReminder));
        win.CloseWithoutSaving();

        // The Settings switch is the whole feature
        remindStore.Update(s => s.SmartReminders = false);
        var win2 = NewFiledWindow(rdStore, folder);
        win2.Input.Text = "Call mum tomorrow";
        win2.ShowReminders();
        check("remind: the switch in Settings turns suggestions off", Cards(win2).Count == 0);
        win2.CloseWithoutSaving();
        remindStore.Update(s => s.SmartReminders = true);

        // The free tier says once what Bumble WOULD have done, sets nothing, and points to the licence
        Edition.Set(false);
        var beforeFree = remindStore.Current.Reminders.Count;
        var win3 = NewFiledWindow(rdStore, folder);
        win3.Input.Text = "Call mum tomorrow";
        win3.ShowReminders();
        // The host holds exactly one child that is not a ReminderCard: the free notice. The
        // reminder count and the box text are compared with their values from before, so nothing
        // was set or taken.
        check("remind free: it says once what Bumble would do, and sets nothing",
            win3.ReminderHost.Children.Count == 1 && Cards(win3).Count == 0 && remindStore.Current.Reminders.Count == beforeFree && win3.Input.Text == "Call mum tomorrow");
        press(Buttons(win3.ReminderHost).First(b => Equals(b.Content, "See how")));
        win3.CloseWithoutSaving();
        var unlocks = Application.Current.Windows.OfType<UnlockWindow>().ToList();
        // Owner must be null, or closing the note box would take the licence window with it. The
        // button is pressed before the box is closed for that reason.
        check("remind free: See how opens the licence window, and it stays when the box closes", unlocks.Count == 1 && unlocks[0].IsVisible && unlocks[0].Owner == null);
        // The licence windows are closed so later searches of the open windows start without them.
        unlocks.ForEach(w => w.Close());

        // It is said once a day, and nothing can be set by hand on the free tier
        var win4 = NewFiledWindow(rdStore, folder);
        win4.Input.Text = "Call dad tomorrow";
        win4.ShowReminders();
        // On the free tier a direct Set returns false, so nothing can be set by hand either.
        check("remind free: not a second time that day", win4.ReminderHost.Children.Count == 0
            && !desk.Set("x", DateTime.Now.AddHours(1), "x"));
        win4.CloseWithoutSaving();

        Edition.Set(true);
        remindStore.Update(SeedBeforeSaving);

        // The window shows it under the line, and the words are left exactly as written
        var book = (NotebookWindow)hidden(new NotebookWindow(services));
        book.ShowPage(NotebookPage.Today);
        SwitchTo(book, "standup went well\nSend the invoice tomorrow at 11 AM\n", 1);
        book.NoticeReminders();
        book.UpdateLayout();
        Pump(0.2);
        var rideCard = book.RemindCard as ReminderCard;
        check("remind book: a suggestion appears for the line being written", rideCard != null && rideCard.Title == "Send the invoice");
        var rideLine = book.Editor.Line(1);
        // The card may sit below the line or above it, but must never overlap it. The +1 allows
        // for rounding of the measured widths.
        check("remind book: under its line (or clear of it), inside the page", rideCard != null && (Canvas.GetTop(rideCard) >= rideLine.Bottom || Canvas.GetTop(rideCard) + rideCard.ActualHeight <= rideLine.Top)
            && Canvas.GetLeft(rideCard) >= 0 && Canvas.GetLeft(rideCard) + rideCard.ActualWidth <= book.ReminderLayer.ActualWidth + 1);
        // ...and Esc closes the card first
        var rideMarkdown = book.Editor.Markdown;
        // Handled is asserted so the key is shown to stop at the card. The window staying visible
        // and the markdown staying unchanged prove Esc did not go on to close or edit anything.
        var rideEsc = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(book), 0, Key.Escape) { RoutedEvent = Keyboard.PreviewKeyDownEvent };
        book.Editor.RaiseEvent(rideEsc);
        check("remind book: Esc closes the suggestion, keeps the window and the note", book.RemindCard == null && rideEsc.Handled && book.IsVisible && book.Editor.Markdown == rideMarkdown);
        book.NoticeReminders();
        check("remind book: a closed suggestion stays closed", book.RemindCard == null);

        // One press sets the reminder; the note keeps every word as written and no mark is
        // put in it; the line is labelled afterwards, where it can be changed and removed
        SwitchTo(book, "standup went well\nCall the bank tomorrow at 3 PM\n", 1);
        book.NoticeReminders();
        book.UpdateLayout();
        var rideB = book.RemindCard as ReminderCard;
        var rideWrote = book.Editor.Markdown;
        // Each press is guarded so a missing card fails the check that follows instead of throwing
        // and ending the run.
        if (rideB != null) press(rideB.ChoiceButtons[0]);
        Pump(0.4);
        book.UpdateLayout();
        check("remind book: one press sets the reminder and leaves the note as written", remindStore.Current.Reminders.Count == 1 && book.Editor.Markdown == rideWrote && book.RemindCard == null);
        check("remind book: the line carries a label saying when", book.ReminderMarks.Count == 1);
        book.NoticeReminders();
        check("remind book: a line with a reminder is not offered another", book.RemindCard == null);

        // Moving the reminder is the same reminder, not a second one
        SwitchTo(book, "standup went well\nCall the bank tomorrow at 5 PM\n", 1);
        book.NoticeReminders();
        book.UpdateLayout();
        var rideC = book.RemindCard as ReminderCard;
        if (rideC != null) press(rideC.ChoiceButtons[0]);
        Pump(0.4);
        check("remind book: rewording the line moves its reminder instead of adding one", remindStore.Current.Reminders.Count == 1 && remindStore.Current.Reminders[0].Due.ToLocalTime() == tomorrow.AddHours(17));
        book.UpdateLayout();

        // The label: pressing it offers change and remove, both through the real controls
        press(book.ReminderMarks[0]);
        var labelCard = book.RemindCard as ReminderCard;
        check("remind book: pressing the label offers change or remove", labelCard?.RemoveButton != null && labelCard.ChangeButton != null);
        var rideRemove = labelCard?.RemoveButton;
        if (rideRemove != null) press(rideRemove);
        Pump(0.4);
        check("remind book: remove takes the reminder away and the line stays", remindStore.Current.Reminders.Count == 0 && book.ReminderMarks.Count == 0 && book.Editor.Markdown.Contains("Call the bank"));

        // A line with nothing wrong with it can still be put on a reminder: the pointer's bee
        SwitchTo(book, "ideas for the demo\n", 0);
        book.HoverAt(new Point(30, book.Editor.Line(0).Top + 8));
        var rideBee = book.HoverButtons.Children.OfType<Button>().SingleOrDefault();
        check("remind book: a day's line has a bee under the pointer", rideBee != null && AutomationProperties.GetName(rideBee) == "Remind me about this line" && book.HoverActions.Visibility == Visibility.Visible);
        if (rideBee != null) press(rideBee);
        book.UpdateLayout();
        Pump(0.3);
        var rideManual = book.RemindCard as ReminderCard;
        check("remind book: it asks when, for that line", rideManual != null && rideManual.Title == "Ideas for the demo" && rideManual.WhenBox != null);
        var rideWhen = rideManual?.WhenBox;
        if (rideWhen != null)
        {
            rideWhen.Text = "tomorrow 10:00";
            press(rideManual!.SetButton);
        }
        Pump(0.4);
        book.UpdateLayout();
        check("remind book: and the line gets its reminder and label", remindStore.Current.Reminders.Count == 1 && book.ReminderMarks.Count == 1);

        // Typing after the suggestion must not lose it
        SwitchTo(book, "standup\n", 0);
        // This builds "standup then review the plan tomorrow", moves the caret back to the end of
        // the first paragraph, adds a space and then breaks the paragraph. That mirrors typing and
        // pressing Enter, which must not drop the suggestion.
        book.Editor.CaretPosition.InsertTextInRun(" then review the plan tomorrow");
        book.Editor.CaretPosition = book.Editor.Document.Blocks.OfType<Paragraph>().First().ContentEnd;
        book.Editor.CaretPosition.InsertTextInRun(" "); // caret back in the line, as after Enter
        EditingCommands.EnterParagraphBreak.Execute(null, book.Editor);
        book.UpdateLayout();
        book.NoticeReminders();
        check("remind book: pressing Enter right after a line does not lose its suggestion", book.RemindCard is ReminderCard r && r.Title.Contains("review the plan", StringComparison.OrdinalIgnoreCase));

        // Passwords have their own page; nothing on it is read or labelled
        book.ShowPage(NotebookPage.Passwords);
        book.NoticeReminders();
        check("remind book: nothing is read or labelled on the passwords page", book.RemindCard == null && book.ReminderMarks.Count == 0);
        book.Close();

        // And it rings whether or not the pals are out
        remindStore.Update(s =>
        {
            // Due is five seconds in the past, so the reminder is already overdue at the first
            // check. The pals are hidden to prove ringing does not depend on them.
            s.Reminders.Clear(); s.PalsVisible = false;
            s.Reminders.Add(new Reminder { Due = DateTime.UtcNow.AddSeconds(-5), Text = "hidden pals reminder" });
        });
        using (var pets = new PetManager(remindStore, services.Sessions))
        {
            pets.WorkAreaOverride = new Rect(-9000, 0, 1600, 900);
            pets.Start();
            pets.CheckJobs();
            // Ringing must both open one alert and take the reminder out of the store.
            check("remind: it rings even while the pals are hidden", Application.Current.Windows.OfType<ReminderAlertWindow>().Count() == 1 && remindStore.Current.Reminders.Count == 0);
            // Alerts are closed so later window counts do not see them.
            foreach (var w in Application.Current.Windows.OfType<ReminderAlertWindow>().ToList()) w.Close();
        }
        remindStore.Update(s => { s.PalsVisible = true; s.Notices.Clear(); s.NotesFolder = ""; });

        // Settings: the usual time is checked when it is typed, and the switch is saved
        var win5 = (SettingsWindow)hidden(new SettingsWindow(services));
        win5.RemindAtBox.Text = "8:30";
        // Each typed value is committed separately. "8:30" is stored padded as "08:30", and "soon"
        // must leave that value and fill the note.
        win5.CommitRemindAt();
        var accepted = remindStore.Current.RemindAt == "08:30";
        win5.RemindAtBox.Text = "soon";
        win5.CommitRemindAt();
        check("remind: the usual time is set in Settings, and nonsense changes nothing", accepted && remindStore.Current.RemindAt == "08:30" && win5.RemindAtNote.Text.Length > 0);
        win5.SmartBox.IsChecked = false;
        press(win5.SmartBox);
        check("remind: the Settings switch is saved", !remindStore.Current.SmartReminders);
        win5.Close();

        // Leave the notes as the harness found them, and leave the switch at its real default
        remindStore.Update(s => { s.SmartReminders = true; s.RemindAt = "09:00"; s.Reminders.Clear(); s.AnsweredReminders.Clear(); });
    }

    /// <summary>
    /// Returns null when the row is not a Grid or has no check box. A row outside TaskList throws.
    /// </summary>
    internal static System.Windows.Controls.CheckBox? TaskBox(NoteWindow w, int row)
        => (w.TaskList.Children[row] as Grid)?.Children.OfType<CheckBox>().FirstOrDefault();

    /// <summary>
    /// The button is matched by its automation name, not its content.
    /// </summary>
    internal static Button? TaskDismiss(NoteWindow w, int row, string name)
        => (w.TaskList.Children[row] as Grid)?.Children.OfType<Button>().FirstOrDefault(b => AutomationProperties.GetName(b) == name);

    private static FrameworkElement? NamePill(string name, PetHouseWindow house)
        => Drawn(house.PetList).OfType<Border>().FirstOrDefault(b => ReferenceEquals(b.Cursor, Cursors.Hand)
            && Drawn(b).OfType<TextBlock>().Any(t => t.Text == name));

    /// <summary>
    /// This walks the logical tree depth-first, yielding each button before its descendants,
    /// buttons inside buttons included. Parts that exist only in templates are not reached.
    /// </summary>
    internal static IEnumerable<ButtonBase> Buttons(DependencyObject at)
        => LogicalTreeHelper.GetChildren(at).OfType<DependencyObject>().SelectMany(c => (c is ButtonBase b ? new[] { b } : Enumerable.Empty<ButtonBase>()).Concat(Buttons(c)));
}
