/*
 * Builds the dialog for making a weekly alarm, with hour, minute and AM/PM wheels, seven day
 * chips, four preset hours and a label box. Wheel changes and day clicks call ShowWhen, which sets
 * SetButton.IsEnabled and the summary line. The set button, the Enter key and a wheel's Committed
 * event all call Make. Make reads that enabled state, raises Added with the alarm and closes. The
 * other buttons only raise TimerRequested or SeeAll.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using DeskPals.App.Pals;
using DeskPals.App.Pets;
using DeskPals.App.Settings;
using DeskPals.App.Util;

namespace DeskPals.App.Ui;

/// <summary>
/// The ask window behind Reminders: a time, the days, an optional label, and a
/// chicken who crows at it. It only reports what was asked.
/// </summary>
public partial class AlarmWindow
{
    /// <summary>
    /// The cap ShowWhen checks before anything else, so a full list disables SetButton whatever
    /// days are picked.
    /// </summary>
    private const int MostAlarms = 8;

    private readonly ToggleButton[] _days = new ToggleButton[7];

    /// <summary>Alarms already set, so a full house is named instead of refused.</summary>
    private readonly int _already;

    public AlarmWindow(IReadOnlyList<Alarm> existing)
    {
        InitializeComponent();
        // Only the count is kept, taken once here, so it does not follow alarms added or removed
        // while the window is open.
        _already = existing.Count;
        Chicken.Source = SpriteFactory.Get(PalCatalog.Get("Nugget"))[Pose.Idle];
        AmPmWheel.Format = value => value == 0 ? "AM" : "PM";
        MinuteWheel.Format = value => value.ToString("00");

        // The 7:00 AM default is set before the ValueChanged and Committed handlers are attached
        // below.
        HourWheel.SetQuietly(7);
        MinuteWheel.SetQuietly(0);
        AmPmWheel.SetQuietly(0);
        foreach (var wheel in new[] { HourWheel, MinuteWheel, AmPmWheel })
        {
            wheel.ValueChanged += ShowWhen;
            // Committing any wheel tries to add the alarm, which Make ignores while SetButton is
            // disabled.
            wheel.Committed += Make;
        }

        for (var i = 0; i < 7; i++)
        {
            // Every chip starts checked, so DayMask starts at 127, and only inner edges get the
            // 3-pixel margin.
            _days[i] = new ToggleButton { Content = JobLogic.DayNames[i], IsChecked = true, Style = (Style)FindResource("DayChip"), Margin = new Thickness(i == 0 ? 0 : 3, 0, i == 6 ? 0 : 3, 0) };
            AutomationProperties.SetName(_days[i], JobLogic.DayNames[i]);
            _days[i].Click += (_, _) => ShowWhen();
            DaysPanel.Children.Add(_days[i]);
        }

        // Usual times are faster than the wheels for "my alarm".
        var usual = new[] { (Hour: 6, Label: "6:00"), (Hour: 7, Label: "7:00"), (Hour: 8, Label: "8:00"), (Hour: 9, Label: "9:00") };
        foreach (var (hour, label) in usual)
        {
            var preset = TimerParts.Preset(label, "AM", "#FFE9CF", "Use " + label + " AM", label + " AM");
            preset.Click += (_, _) =>
            {
                // Each preset means that hour, on the hour, in the morning.
                HourWheel.Value = hour;
                MinuteWheel.Value = 0;
                AmPmWheel.Value = 0;
            };
            Presets.Children.Add(preset);
        }

        SetButton.Click += (_, _) => Make();
        LabelBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Marked handled so Enter adds the alarm from inside the label box.
                e.Handled = true;
                Make();
            }
        };

        // A door to the other kind of timer, a countdown.
        var goToTimer = TimerParts.WithFace("Bumble", "TIMER", "Set a timer", "#FFF3C6");
        goToTimer.ToolTip = "Set a timer or reminder with Bumble";
        goToTimer.Click += (_, _) => TimerRequested?.Invoke();
        TimerSlot.Child = goToTimer;

        var already = existing.Count == 0 ? "No alarms yet"
            : existing.Count == 1 ? "1 alarm set"
            : $"{existing.Count} alarms set";
        var seeAll = TimerParts.Wide(PixelIcons.For(NavTarget.Reminders), "SEE ALL ALARMS", already,
            "See all alarms", out _);
        seeAll.Click += (_, _) => { SeeAll?.Invoke(); Close(); };
        SeeAllSlot.Child = seeAll;

        CancelButton.Click += (_, _) => Close();
        Loaded += (_, _) =>
        {
            Activate();
            Native.Raise(this);
        };
        // Run once so the first summary and button state match the defaults and the cap.
        ShowWhen();
    }

    public event Action? TimerRequested;
    public event Action? SeeAll;

    public event Action<Alarm>? Added;

    /// <summary>
    /// Bit i stands for chip i, so checking chips 0 and 2 gives 1 + 4 = 5, and no chips gives 0.
    /// </summary>
    private int DayMask => Enumerable.Range(0, 7).Where(i => _days[i].IsChecked == true).Sum(i => 1 << i);

    private string Time => JobLogic.ClockFromWheel(HourWheel.Value, MinuteWheel.Value, AmPmWheel.Value == 1);

    private void ShowWhen()
    {
        if (WhenText is null)
        {
            return;
        }

        if (_already >= MostAlarms)
        {
            SetButton.IsEnabled = false;
            WhenText.Text = $"That is plenty of alarms ({MostAlarms}). Cancel one on the Reminders page first.";
            return;
        }

        if (DayMask == 0)
        {
            SetButton.IsEnabled = false;
            WhenText.Text = "Pick at least one day.";
            return;
        }

        SetButton.IsEnabled = true;
        WhenText.Text = $"Nugget will crow at {JobLogic.ClockText(Time)}, {JobLogic.DaysText(DayMask).ToLowerInvariant()}.";
    }

    private void Make()
    {
        // The button's enabled state is the single verdict from ShowWhen, which keeps Enter and
        // wheel commits from slipping past the cap or an empty day mask.
        if (!SetButton.IsEnabled)
        {
            return;
        }

        // A blank label box gives an empty label after trimming.
        Added?.Invoke(new Alarm { Time = Time, Days = DayMask, Label = LabelBox.Text.Trim() });
        Close();
    }
}
