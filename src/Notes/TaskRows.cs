using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using DeskPals.App.Pals;
using DeskPals.App.Ui;

namespace DeskPals.App.Notes;

/// <summary>
/// One task row shared by the Notes window's Tasks tab and the standalone
/// Tasks window: the tick box (with the "carried from ..." line when it has
/// been rolled over), then quiet buttons that appear beside it on hover.
/// </summary>
internal static class TaskRows
{
    private static T Res<T>(string key) where T : class => (T)Application.Current.FindResource(key);

    /// <summary>One row. Ticking or binning re-reads the file via refresh().</summary>
    public static UIElement Create(TaskItem task, NoteStore store, System.Action refresh,
        System.Action<string>? remind = null, System.Action<string>? status = null)
    {
        // Worked out once per row, so the "carried from" count and the carry button's date check
        // use the same day. The row keeps that day until refresh rebuilds it.
        var today = DateOnly.FromDateTime(DateTime.Now);

        var text = new TextBlock
        {
            Text = task.Text,
            Style = Res<Style>(task.Done ? "Soft" : "Body"),
            TextDecorations = task.Done ? TextDecorations.Strikethrough : null,
            TextWrapping = TextWrapping.Wrap
        };
        var content = new StackPanel();
        content.Children.Add(text);
        if (task.From is { } from)
        {
            // Whole days between the two dates. For example, from Monday to Wednesday gives 2,
            // which reads "2 days ago". A value of 1, 0 or less reads "yesterday".
            int days = today.DayNumber - from.DayNumber;
            content.Children.Add(new TextBlock
            {
                Text = "carried from " + from.ToString("ddd d MMM", System.Globalization.CultureInfo.CurrentCulture) + ", " +
                       (days <= 1 ? "yesterday" : days + " days ago"),
                Style = Res<Style>("Soft"), FontSize = 12
            });
        }

        var check = new CheckBox
        {
            IsChecked = task.Done, Content = content,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        AutomationProperties.SetName(check, task.Text);   // a checkbox beside bare text: say what it ticks
        // WPF has already flipped the box by the time Click fires. refresh runs even when the
        // write throws, so the row is redrawn from the file and not left showing a tick that was
        // never saved.
        check.Click += (_, _) => { try { store.ToggleTask(task.LineIndex); } catch (System.IO.IOException) { } refresh(); };

        // Transparent fill so the pointer is caught across the whole row,
        // not just over the box and the text.
        var grid = new Grid { Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 10) };
        // The star column holds the tick box and takes whatever width the buttons leave.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(check);

        // The bin, a "carry" arrow for old tasks, and Bumble's bee for pending
        // ones appear when the pointer enters the row and step back away
        // again when it leaves, so the quiet layout is unchanged.
        var buttons = Buttons(task, store, today, refresh, remind, status);
        foreach (var b in buttons)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Each button goes in the Auto column just added, so the order of the list is the
            // left-to-right order on screen.
            Grid.SetColumn(b, grid.ColumnDefinitions.Count - 1);
            grid.Children.Add(b);
            // Hidden, not Collapsed, so the Auto columns keep their width and the text wraps the
            // same with or without the pointer.
            b.Visibility = Visibility.Hidden;
        }
        grid.MouseEnter += (_, _) => { foreach (var b in buttons) b.Visibility = Visibility.Visible; };
        grid.MouseLeave += (_, _) => { foreach (var b in buttons) b.Visibility = Visibility.Hidden; };
        return grid;
    }

    /// <summary>
    /// The row's trailing buttons, left to right: Bumble's reminder bee where
    /// the task is still open, the carry arrow where it still dates from an
    /// earlier day, then the bin.
    /// </summary>
    public static System.Collections.Generic.List<Button> Buttons(TaskItem task, NoteStore store,
        DateOnly today, System.Action refresh,
        System.Action<string>? remind = null, System.Action<string>? status = null)
    {
        var buttons = new System.Collections.Generic.List<Button>();
        // Reminders are offered only for open tasks.
        if (!task.Done)
        {
            // Bumble's face, muted so it reads as a quiet icon at rest,
            // in full colour while the pointer is on him.
            var bee = SpriteFactory.Get(PalCatalog.Get("Bumble"))[Pose.Idle];
            var beeFace = new Image
            {
                Source = PixelIcons.Muted(bee), Width = 24, Height = 24, SnapsToDevicePixels = true
            };
            RenderOptions.SetBitmapScalingMode(beeFace, BitmapScalingMode.NearestNeighbor);
            var beeBtn = Ghost(beeFace, "Remind me\nBumble buzzes you about this task at the time you pick.",
                "Remind me");
            beeBtn.Margin = new Thickness(0, 0, 2, 0);
            beeBtn.MouseEnter += (_, _) => beeFace.Source = bee;
            beeBtn.MouseLeave += (_, _) => beeFace.Source = PixelIcons.Muted(bee);
            // Only the task's text is passed on. With no remind callback the bee does nothing.
            beeBtn.Click += (_, _) => remind?.Invoke(task.Text);
            buttons.Add(beeBtn);
        }
        // Only open tasks dated before today can be carried, so a task never shows an arrow on its
        // own day.
        if (!task.Done && task.Date < today)
        {
            var arrow = new Image { Source = PixelIcons.Carry(), Width = 22, Height = 22, SnapsToDevicePixels = true };
            RenderOptions.SetBitmapScalingMode(arrow, BitmapScalingMode.NearestNeighbor);
            var btn = Ghost(arrow, "Carry task to today\nMoves it to today's list and remembers the day it began (" +
                                   task.Date.ToString("ddd d MMM", System.Globalization.CultureInfo.CurrentCulture) + ").",
                "Carry to today");
            btn.Margin = new Thickness(0, 0, 2, 0);
            btn.Click += (_, _) =>
            {
                // ok stays false when the write throws or CarryToToday reports false, so the
                // status line appears only on success. The list is refreshed either way.
                bool ok = false;
                try { ok = store.CarryToToday(task.LineIndex); } catch (System.IO.IOException) { }
                refresh();
                if (ok) status?.Invoke("Carried to today");
            };
            buttons.Add(btn);
        }
        var bin = Ghost(new Image { Source = PixelIcons.Bin(), Width = 22, Height = 24, SnapsToDevicePixels = true },
            "Delete this task\nIt is removed from your task list for good.", "Delete task");
        bin.Click += (_, _) => { try { store.DeleteTask(task.LineIndex); } catch (System.IO.IOException) { } refresh(); status?.Invoke("Task deleted"); };
        buttons.Add(bin);
        return buttons;
    }

    /// <summary>
    /// Icon-only button. The tooltip's first line acts as a heading and the text after the newline
    /// explains it.
    /// </summary>
    private static Button Ghost(Image icon, string tip, string name)
    {
        RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.NearestNeighbor);
        var b = new Button
        {
            Content = icon, Width = 34, Height = 32, Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Style = Res<Style>("GhostButton"), ToolTip = tip
        };
        AutomationProperties.SetName(b, name);  // an icon-only button needs a name for Narrator
        return b;
    }
}
