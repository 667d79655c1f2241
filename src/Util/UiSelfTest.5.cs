using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using DeskPals.App.Notes;
using DeskPals.App.Pets;
using DeskPals.App.Previews;
using DeskPals.App.Reminders;
using DeskPals.App.Settings;
using DeskPals.App.Ui;
using static DeskPals.App.Ui.Locks;

namespace DeskPals.App.Util;

internal static partial class UiSelfTest
{
    private sealed partial class NoteKit
    {
        /// <summary>
        /// A day counts as past only when its date is before todayDate and NoteStore does not treat
        /// its note as empty.
        /// </summary>
        internal bool IsPastDay((DateOnly, string) d) => d.Item1 < todayDate && !NoteStore.IsEmptyDay(d.Item2);

        internal Border CellNamed(string name)
        {
            // Matches on the automation name. When no cell carries it, the result is null even
            // though the declared type is not nullable.
            return cells.FirstOrDefault(c => AutomationProperties.GetName(c) == name)!;
        }

        internal void Toggle(int line)
        {
            toggled = line;
        }

        internal BuyAnswer Ask(string question)
        {
            // Records the question and always answers NotNow.
            asked = question;
            return BuyAnswer.NotNow;
        }

        internal void OnStopped()
        {
            stops++;
        }

        internal void OnPaused()
        {
            pauses++;
            // Passes the opposite of the sign's current Paused, so each pause call flips it.
            voiceSign.Show(!voiceSign.Paused);
        }

        internal void OnFinished()
        {
            // A finish adds to the same counter as a stop, so stops cannot tell the two apart.
            stops++;
        }
    }

    private sealed class WindowCheck
    {
        public int marked;
        public List<string> unknown = null!;
        public Application app = null!;
        public bool petHouse;
        public bool asked;

        internal void Check(Window w)
        {
            // Forces a layout pass before walking the window.
            w.UpdateLayout();
            foreach (var node in Drawn(w))
            {
                var id = Preview.GetFeature(node);
                if (id != null)
                {
                    marked++;
                    // unknown starts as null and must be set before Check runs. Every id that
                    // Features does not know is added, repeats included.
                    if (!Features.Has(id))
                    {
                        unknown.Add(id);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a non-public instance method of App by name and runs it on app. A name that is
        /// not found fails at the Invoke call.
        /// </summary>
        internal void Call(string name, params object[] args) =>
            typeof(App).GetMethod(name, System.Reflection.BindingFlags.NonPublic |
                                        System.Reflection.BindingFlags.Instance)!
                .Invoke(app, args);

        internal List<MemoriesWindow> Memories()
        {
            return app.Windows.OfType<MemoriesWindow>().ToList();
        }

        internal void MarkPetHouse()
        {
            petHouse = true;
        }

        internal void MarkAsked()
        {
            asked = true;
        }
    }

    private sealed class ReminderKit
    {
        public Func<Window, Window> hidden = null!;
        public NoteStore store = null!;
        public ReminderDesk desk = null!;
        public DateTime tomorrow;
        public string folder = null!;
        public NotebookWindow book = null!;

        internal NoteWindow OpenNote()
        {
            // The cast assumes hidden hands back the same window it was given.
            return (NoteWindow)hidden(new NoteWindow(store, desk));
        }

        internal string ReadTasks()
        {
            // A missing tasks file reads the same as an empty one.
            if (!File.Exists(store.TasksFile))
            {
                return "";
            }

            return File.ReadAllText(store.TasksFile);
        }

        internal bool IsPlantReminder(Reminder r)
        {
            // Exact match in local time. With tomorrow at midnight, the due time must be 17:30
            // that day to the second.
            return r.Text == "Water the big plant" && r.Due.ToLocalTime() == tomorrow.AddHours(17).AddMinutes(30);
        }

        internal void UseOwnBook(AppSettings s)
        {
            // Empties both reminder lists and moves notes into the remind-book subfolder, so
            // nothing carries over from earlier runs.
            s.Reminders.Clear();
            s.AnsweredReminders.Clear();
            s.NotesFolder = Path.Combine(folder, "remind-book");
        }

        internal void TypeAt(string markdown, int line)
        {
            book.Editor.Markdown = markdown;
            book.UpdateLayout();
            Pump(0.2);
            // The block list is only read after the layout pass and pump. line is zero-based, and
            // a line past the last paragraph throws.
            book.Editor.CaretPosition = book.Editor.Document.Blocks.OfType<Paragraph>().ElementAt(line).ContentEnd;
            book.UpdateLayout();
        }
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct BrowserParts
    {
        public StackPanel? nbList;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct HouseParts
    {
        public PetHouseWindow? house;
    }
}
