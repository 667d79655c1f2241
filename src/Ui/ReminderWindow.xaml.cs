using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using DeskPals.App.Pets;
using DeskPals.App.Pals;
using DeskPals.App.Settings;
using DeskPals.App.Util;

namespace DeskPals.App.Ui;

/// <summary>
/// The "say something, pick when" card.
/// </summary>
/// <remarks>Three doors out of here: pick a time (<see cref="Chosen"/>), ask Nugget
/// about an alarm, or see everything waiting.</remarks>
public partial class ReminderWindow : PixelWindow
{
    public event Action AlarmRequested;
    public event Action SeeAll;
    public event Action<string, TimeSpan> Chosen;

    /// <summary>
    /// A non-blank text opens the card in editing mode with that text prefilled. pending must not
    /// be null.
    /// </summary>
    public ReminderWindow(IReadOnlyList<Reminder> pending, string text = null)
    {
        InitializeComponent();
        Bee.Source = SpriteFactory.Get(PalCatalog.Get("Bumble"))[Pose.Idle];

        bool editing = !string.IsNullOrWhiteSpace(text);
        if (editing)
        {
            Input.Text = text.Trim();
            Heading.Text = "Remind me about this";
            Intro.Text = "Pick when and Bumble will buzz you about it. You can change the words first.";
        }
        Hint.Text = editing ? "" : "Leave it empty and Bumble just says \"Time's up!\".";
        Hint.Visibility = Hint.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Presets: one tap for the common lengths. Hovering or focusing one previews
        // "Bumble will buzz you at 3:14 PM" underneath so you see the actual time.
        foreach (var (number, unit, seconds, caption) in new[]
        {
            ("5",  "MIN", 5 * 60,    "5 minutes"),
            ("15", "MIN", 15 * 60,   "15 minutes"),
            ("30", "MIN", 30 * 60,   "30 minutes"),
            ("1",  "HOUR", 60 * 60,  "1 hour"),
        })
        {
            var preset = TimerParts.Preset(number, unit, "#FFF1B8", $"Remind me in {caption}", $"In {caption}");
            preset.MouseEnter += (_, _) => PreviewWhen(seconds);
            // Leaving a preset puts back the wheels' own preview.
            preset.MouseLeave += (_, _) => ShowWhen();
            preset.GotKeyboardFocus += (_, _) => PreviewWhen(seconds);
            preset.LostKeyboardFocus += (_, _) => ShowWhen();
            preset.Click += (_, _) => Choose(TimeSpan.FromSeconds(seconds));
            Presets.Children.Add(preset);
        }

        // The wheels start at half an hour.
        HoursWheel.SetQuietly(0);
        // The starting reading is 0:30:00, or 1800 seconds. The constructor's final ShowWhen call
        // previews it.
        MinutesWheel.SetQuietly(30);
        SecondsWheel.SetQuietly(0);
        foreach (var w in new[] { HoursWheel, MinutesWheel, SecondsWheel })
        {
            w.Format = v => v.ToString();
            w.ValueChanged += ShowWhen;
            w.Committed += SetFromWheels;
        }
        SetButton.Click += (_, _) => SetFromWheels();
        var alarm = TimerParts.WithFace("Nugget", "ALARM", "Set an alarm", "#FFE6D0");
        alarm.ToolTip = "Set an alarm with Nugget";
        alarm.Click += (_, _) => AlarmRequested?.Invoke();
        AlarmSlot.Child = alarm;
        string waiting = pending.Count == 0
            ? "None waiting yet"
            : $"{pending.Count} waiting, the next at {JobLogic.DueText(DateTime.Now, pending.Min(r => r.Due).ToLocalTime(), false)}";
        var seeAll = TimerParts.Wide(PixelIcons.For(NavTarget.Reminders), "SEE ALL REMINDERS", waiting,
            "See all reminders", out _);
        // SeeAll is raised before Close, so listeners run while the card is still open.
        seeAll.Click += (_, _) => { SeeAll?.Invoke(); Close(); };
        SeeAllSlot.Child = seeAll;

        CancelButton.Click += (_, _) => Close();
        Input.PreviewKeyDown += (_, e) =>
        {
            // Enter in the text box = "remind me in 15", so the keyboard path is
            // as quick as the mouse path.
            if (e.Key == Key.Return)
            {
                // Marked handled so the Return goes no further once the card has chosen and
                // closed.
                e.Handled = true;
                Choose(TimeSpan.FromMinutes(15));
            }
        };
        Loaded += (_, _) =>
        {
            Activate();
            Native.Raise(this);
            Input.Focus();
            // The caret goes to the end so typing continues a prefilled note.
            Input.CaretIndex = Input.Text.Length;
        };
        ShowWhen();
    }

    private void Choose(TimeSpan span)
    {
        // The text goes out trimmed and may be empty. The card always closes after raising Chosen.
        Chosen?.Invoke(Input.Text.Trim(), span);
        Close();
    }

    /// <summary>The wheels' reading in seconds, or null when they give none.</summary>
    private int? WheelSeconds => JobLogic.TimerSeconds(HoursWheel.Value, MinutesWheel.Value,
        SecondsWheel.Value);

    private void SetFromWheels()
    {
        // A null reading does nothing here. ShowWhen also disables Set for it, but a wheel's
        // Committed still lands here.
        if (WheelSeconds is { } seconds) Choose(TimeSpan.FromSeconds(seconds));
    }

    private void ShowWhen()
    {
        if (WhenText == null) return; // first render can land before the text exists
        if (WheelSeconds is { } seconds)
        {
            SetButton.IsEnabled = true;
            PreviewWhen(seconds);
        }
        else
        {
            SetButton.IsEnabled = false;
            WhenText.Text = "Turn a wheel to pick how long.";
        }
    }

    private void PreviewWhen(int seconds)
    {
        var now = DateTime.Now;
        // The flag is true only under 600 seconds: the 5-minute preset (300) passes true, the
        // 15-minute one (900) false.
        WhenText.Text = $"Bumble will buzz you at {JobLogic.DueText(now, now.AddSeconds(seconds), seconds < 600)}.";
    }
}
