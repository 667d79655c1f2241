/*
 * Shows the stored tasks as tick boxes: Reload reads every task, keeps the open ones plus those
 * ticked today, and rebuilds the summary and rows. Each tick toggles that task's line in the
 * store, then calls Reload, so the window always redraws from the file.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DeskPals.App.Pals;
using DeskPals.App.Ui;

namespace DeskPals.App.Notes;

/// <summary>
/// Your to-dos as a native window: one tick box per task, the open ones
/// first, today's ticked ones after.
/// </summary>
public partial class TasksWindow : PixelWindow
{
    private readonly NoteStore _store;

    public TasksWindow(NoteStore store)
    {
        InitializeComponent();
        _store = store;
        Owl.Source = SpriteFactory.Get(PalCatalog.Get("Nerd"))[Pose.Idle];
        OpenFile.Click += (_, _) => OpenNotepad(_store.TasksFile);
        CloseButton.Click += (_, _) => Close();
        Reload();
    }

    public void Reload()
    {
        var today = DateOnly.FromDateTime(DateTime.Now);
        var all = _store.GetTasks();
        var open = all.Where(t => !t.Done).ToList();
        // A task ticked on an earlier day is left out, so it drops off the list after its day.
        var done = all.Where(t => t.Done && t.DoneDate == today).ToList();   // today's ticks only

        Summary.Text = open.Count == 0
            ? "Nothing left to do. Nice!"
            : $"{open.Count} open  -  {done.Count} done today";
        OpenFile.IsEnabled = File.Exists(_store.TasksFile);

        List.Children.Clear();
        foreach (var task in open.Concat(done))
            List.Children.Add(Row(task));

        // The hint checks all tasks, not the shown rows, so when every task was ticked before
        // today the list stays empty with no hint.
        if (all.Count == 0)
            List.Children.Add(new TextBlock
            {
                Text = "No tasks yet. Click Nerd, type or paste a to-do (one per line) and choose Task.",
                Style = (Style)FindResource("Soft")
            });
    }

    private CheckBox Row(TaskItem task)
    {
        var text = new TextBlock
        {
            Text = $"{task.Date:MMM d}   {task.Text}",
            Style = (Style)FindResource(task.Done ? "Soft" : "Body"),
            TextDecorations = task.Done ? TextDecorations.Strikethrough : null,
            MaxWidth = 460
        };
        var box = new CheckBox { IsChecked = task.Done, Margin = new Thickness(0, 0, 0, 14), Content = text };
        // A failed write is ignored and the list is re-read anyway, so the box shows what the file
        // really holds.
        box.Click += (_, _) => { try { _store.ToggleTask(task.LineIndex); } catch (IOException) { } Reload(); };
        return box;
    }

    private static void OpenNotepad(string file) =>
        Process.Start(new ProcessStartInfo("notepad.exe", $"\"{file}\"") { UseShellExecute = true });
}
