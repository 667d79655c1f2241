using System;
using System.Windows;

namespace DeskPals.App.Ui;

/// <summary>
/// A small alert that appears when a saved reminder is due, with a done button and a few
/// quick snooze choices.
/// </summary>
public partial class ReminderAlertWindow : PixelWindow
{
    public ReminderAlertWindow(string heading, string text, string when)
    {
        InitializeComponent();
        Message.Text = text;
        Heading.Text = heading;
        When.Text = when;

        // Done closes without raising Snoozed.
        DoneButton.Click += (_, _) => Close();
        foreach ((System.Windows.Controls.Button button, int minutes) in new[] { (Five, 5), (Fifteen, 15), (Hour, 60) })
        {
            // Snoozed is raised before Close, so handlers run while the window is still open. With
            // no subscriber the button just closes.
            button.Click += (_, _) => { Snoozed?.Invoke(minutes); Close(); };
        }
    }

    /// <summary>Raised with the chosen snooze length in minutes.</summary>
    public event Action<int>? Snoozed;

    /// <summary>This window's bounds on screen.</summary>
    public Rect Bounds => new(Left, Top, ActualWidth, ActualHeight);
}
