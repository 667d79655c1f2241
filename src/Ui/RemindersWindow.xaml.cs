/*
 * Lets the user manage alarms, countdown reminders, a focus timer and a list of past notices,
 * building each list as WPF rows in code. In normal use the constructor wires the buttons to
 * Settings.Update and PetManager calls, subscribes to Settings.Changed and FocusChanged, and
 * unhooks both when the window closes. Any settings change calls Rebuild, which redraws all three
 * lists from scratch. Rebuild also records each reminder's counter and due time in _countdowns,
 * and a one-second DispatcherTimer refreshes those counters and the focus status through TickOnce.
 * In preview mode the window lists a sample settings set, wires no edit handlers and shows fixed
 * focus text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using DeskPals.App.Pals;
using DeskPals.App.Pets;
using DeskPals.App.Previews;
using DeskPals.App.Reminders;
using DeskPals.App.Settings;
using DeskPals.App.Util;

namespace DeskPals.App.Ui;

/// <summary>
/// Everything time related, gathered where it is easy to find: alarms and reminders, the focus timer
/// and the recent notices.
/// </summary>
public partial class RemindersWindow : PixelWindow
{
    private readonly Services _services;
    private readonly PetManager _pets;
    /// <summary>
    /// One checkbox per weekday, all starting checked; box index d becomes bit 1 &lt;&lt; d of an
    /// alarm's Days mask in AddAlarm.
    /// </summary>
    private readonly CheckBox[] _days = new CheckBox[7];

    /// <summary>
    /// Time left counters, one per reminder listed, ticked down by the window's own timer.
    /// </summary>
    private readonly List<(TextBlock Text, DateTime Due)> _countdowns = new();
    /// <summary>
    /// A DispatcherTimer raises Tick on the UI thread, so TickOnce can write to the text blocks
    /// directly.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

    protected override NavTarget? NavCurrent => NavTarget.Reminders;

    private SettingsStore Settings => _services.Settings;

    /// <summary>What the lists show: the preview sample set when one is being drawn, the real one otherwise.</summary>
    private AppSettings Listed => _sample ?? Settings.Current;

    /// <summary>Filled only when the window is opened as a preview, with the sample alarms, reminders and notices.</summary>
    private readonly AppSettings? _sample;

    /// <summary>
    /// With preview true the window becomes a read-only showcase: it shows sample data and returns
    /// before any handler or subscription that could change settings is attached.
    /// </summary>
    public RemindersWindow(Services services, PetManager pets, bool preview = false)
    {
        InitializeComponent();
        IsPreview = preview;
        _services = services;
        _pets = pets;

        NuggetPicture.Source = SpriteFactory.Get(PalCatalog.Get("Nugget"))[Pose.Idle];
        BumblePicture.Source = SpriteFactory.Get(PalCatalog.Get("Bumble"))[Pose.Idle];
        LilyPicture.Source = SpriteFactory.Get(PalCatalog.Get("Lily"))[Pose.Idle];

        // The box index follows JobLogic.DayNames order, and that same index is the bit position
        // stored in Days.
        for (var d = 0; d < 7; d++)
        {
            _days[d] = new CheckBox { Content = JobLogic.DayNames[d], IsChecked = true, Margin = new Thickness(0, 0, 18, 6) };
            AlarmDays.Children.Add(_days[d]);
        }

        if (preview)
        {
            BringAlong("Bumble", "Nugget", "Lily");
            // An alarm that is on, a reminder counting down and some notices already there, so the
            // page shows what it looks like in use rather than three empty lists.
            _sample = SampleData.Reminders();

            // Both boxes are ticked for show only; the real startup registration and StickyNotices
            // setting are neither read nor written here.
            StartBox.IsChecked = true;
            StickyBox.IsChecked = true;

            Preview.Means(StartCard, "reminders.start");
            Preview.Means(AlarmCard, "reminders.alarm");
            Preview.Means(ReminderCard, "reminders.reminder");
            Preview.Means(FocusCard, "reminders.focus");
            Preview.Means(NoticeCard, "reminders.notices");

            // The content is detached first because a WPF element can have only one logical
            // parent; setting Content to null frees inner so the Preview.Wrap wrapper can hold it.
            var inner = (UIElement)Content!;
            Content = null;
            Content = Preview.Wrap(inner, "reminders", "Alarms, reminders and focus, with sample entries.");

            // The page keeps ticking on the window's own clock just to show the countdowns moving.
            FocusStatus.Text = "Not running. Pick a length to begin.";
            _tick.Tick += (_, _) => TickOnce();
            _tick.Start();
            Closed += (_, _) => _tick.Stop();

            // Returning here skips all event wiring, so on close the preview only has its timer to
            // stop.
            Rebuild();
            return;
        }

        // Start with Windows reads the real setting rather than a stored preference.
        StartBox.IsChecked = StartupRegistration.IsEnabled();
        StartBox.Click += (_, _) =>
        {
            // A non-null result is shown as a message, and the box is re-read from IsEnabled so it
            // reflects the real state even when the change did not take.
            var problem = StartupRegistration.Set(StartBox.IsChecked == true);
            StartBox.IsChecked = StartupRegistration.IsEnabled();
            if (problem != null) PixelDialog.Info(this, "Start with Windows", problem);
        };

        StickyBox.IsChecked = Settings.Current.StickyNotices;
        StickyBox.Click += (_, _) => Settings.Update(s => s.StickyNotices = StickyBox.IsChecked == true);

        AddAlarmButton.Click += (_, _) => AddAlarm();
        // Enter adds the alarm; marking the key handled keeps it from going on to other handlers.
        AlarmTime.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; AddAlarm(); } };
        TestAlarmButton.Click += (_, _) => _pets.TestAlarm();

        AddReminderButton.Click += (_, _) => AddReminder();
        ReminderText.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; AddReminder(); } };

        Focus15.Click += (_, _) => StartFocus(15);
        Focus25.Click += (_, _) => StartFocus(25);
        Focus50.Click += (_, _) => StartFocus(50);
        FocusCustom.Click += (_, _) =>
        {
            // Only whole numbers from 1 to 240 start the timer, so "90" starts a 90-minute focus
            // while "0" or "abc" shows the hint. The hint begins with "Type", which RefreshFocus
            // checks so the next tick does not overwrite it.
            if (int.TryParse(FocusMinutes.Text.Trim(), out var m) && m is >= 1 and <= 240) StartFocus(m);
            else FocusStatus.Text = "Type a number of minutes from 1 to 240.";
        };
        FocusStop.Click += (_, _) => { _pets.StopFocusTimer(); RefreshFocus(); };

        ClearNotices.Click += (_, _) => Settings.Update(s => s.Notices.Clear());

        Settings.Changed += OnSettingsChanged;
        _pets.FocusChanged += RefreshFocus;

        _tick.Tick += (_, _) => TickOnce();
        _tick.Start();
        // Unhooking on close stops the settings store and pet manager from keeping the closed
        // window alive through their event lists and calling into it.
        Closed += (_, _) => { _tick.Stop(); Settings.Changed -= OnSettingsChanged; _pets.FocusChanged -= RefreshFocus; };

        Rebuild();
        RefreshFocus();
    }

    private void OnSettingsChanged() => Rebuild();

    private void StartFocus(int minutes)
    {
        _pets.StartFocusTimer(minutes);
        RefreshFocus();
    }

    private void AddAlarm()
    {
        // The limit of 8 is checked against the real settings, before the time is parsed.
        if (Settings.Current.Alarms.Count >= 8)
        {
            AlarmHint.Text = "That is plenty of alarms (8). Remove one first.";
            return;
        }
        var time = JobLogic.ParseClock(AlarmTime.Text);
        if (time == null)
        {
            AlarmHint.Text = "I could not read that time. Try 7:30 AM, 7 pm or 19:30.";
            AlarmTime.Focus();
            return;
        }
        var days = 0;
        // Each checked box sets its bit; for example, boxes 0 and 2 checked give days = 1 | 4 = 5.
        for (var d = 0; d < 7; d++) if (_days[d].IsChecked == true) days |= 1 << d;
        if (days == 0)
        {
            AlarmHint.Text = "Pick at least one day.";
            return;
        }
        var label = AlarmLabel.Text.Trim();
        // The list is not redrawn here; the window redraws only when Settings.Changed fires and
        // calls Rebuild.
        Settings.Update(s => s.Alarms.Add(new Alarm { Time = time, Days = days, Label = label }));
        AlarmHint.Text = $"Added: {JobLogic.ClockText(time)}, {JobLogic.DaysText(days).ToLowerInvariant()}.";
        AlarmTime.Clear();
        AlarmLabel.Clear();
    }

    private void AddReminder()
    {
        // Accepts 1 to 10080 minutes, a week, so 10081 is rejected. On rejection the box gets
        // focus with its text selected, ready for retyping.
        if (!int.TryParse(ReminderMinutes.Text.Trim(), out var minutes) || minutes < 1 || minutes > 10080)
        {
            ReminderHint.Text = "Type a number of minutes from 1 to 10080 (a week).";
            ReminderMinutes.Focus();
            ReminderMinutes.SelectAll();
            return;
        }
        // The text is passed as typed, even when empty; Rebuild shows "Time's up!" for a reminder
        // with no text.
        _pets.AddReminder(ReminderText.Text, minutes);
        ReminderHint.Text = "Added: in " + JobLogic.Left(TimeSpan.FromMinutes(minutes)) + ".";
        ReminderText.Clear();
    }

    /// <summary>
    /// Wraps one list row in the shared framed panel look. FindResource throws if the app has no
    /// resource under that key.
    /// </summary>
    private static Border Row(UIElement content) => new()
    {
        BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("InkBrush"),
        BorderThickness = new Thickness(2),
        Background = (System.Windows.Media.Brush)Application.Current.FindResource("PanelBrush"),
        Padding = new Thickness(12, 8, 8, 8),
        Margin = new Thickness(0, 0, 0, 8),
        Child = content,
    };

    /// <summary>
    /// A size of 0 and a null font keep whatever the named style sets.
    /// </summary>
    private static TextBlock Text(string text, string style = "Body", double size = 0, System.Windows.Media.FontFamily? font = null)
    {
        var t = new TextBlock
        {
            Text = text,
            Style = (Style)Application.Current.FindResource(style),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
        if (size > 0) t.FontSize = size;
        if (font != null) t.FontFamily = font;
        return t;
    }

    /// <summary>
    /// Builds a compact button that runs click when pressed; every list row uses it for REMOVE.
    /// </summary>
    private static Button Small(string content, System.Action click)
    {
        var b = new Button
        {
            Content = content,
            Padding = new Thickness(12, 3, 12, 4),
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
        };
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Clearing _countdowns first stops TickOnce from updating text blocks that belonged to the
    /// previous build.
    /// </summary>
    private void Rebuild()
    {
        _countdowns.Clear();
        var pixel = (System.Windows.Media.FontFamily)Application.Current.FindResource("PixelFont");

        AlarmList.Children.Clear();
        if (Listed.Alarms.Count == 0) AlarmList.Children.Add(Text("No alarms yet. Add one below.", "Soft"));
        foreach (var a in Listed.Alarms.OrderBy(a => a.Time))
        {
            // The id is copied so each handler finds its alarm inside the settings instance s
            // passed to Update, rather than holding on to the listed object a.
            var id = a.Id;
            var on = new CheckBox { IsChecked = a.On, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            AutomationProperties.SetName(on, "Alarm " + JobLogic.ClockText(a.Time) + " on");
            on.Click += (_, _) => Settings.Update(s =>
            {
                var found = s.Alarms.FirstOrDefault(e => e.Id == id);
                if (found != null) found.On = on.IsChecked == true;
            });
            // Builds text such as the days, then "  ·  " and the label if there is one, then "  ·
            // off" when the alarm is disabled.
            var detail = Text(JobLogic.DaysText(a.Days) + (a.Label.Length > 0 ? "  ·  " + a.Label : "") + (a.On ? "" : "  ·  off"), "Soft");

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var time = Text(JobLogic.ClockText(a.Time), "H3", 24, pixel);
            time.Margin = new Thickness(0, 0, 18, 0);
            Grid.SetColumn(on, 0);
            Grid.SetColumn(time, 1);
            Grid.SetColumn(detail, 2);
            // Removes every alarm carrying this id.
            var remove = Small("REMOVE", () => Settings.Update(s => s.Alarms.RemoveAll(e => e.Id == id)));
            Grid.SetColumn(remove, 3);
            row.Children.Add(on);
            row.Children.Add(time);
            row.Children.Add(detail);
            row.Children.Add(remove);
            AlarmList.Children.Add(Row(row));
        }

        ReminderList.Children.Clear();
        if (Listed.Reminders.Count == 0) ReminderList.Children.Add(Text("No reminders waiting. Add one below, or click Bumble.", "Soft"));
        // ToList takes a snapshot, so the loop reads a fixed copy of the ordered reminders.
        foreach (var r in Listed.Reminders.OrderBy(r => r.Due).ToList())
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var note = Text(r.Text.Length > 0 ? r.Text : "Time's up!");
            var count = Text("", "Soft");
            count.Margin = new Thickness(14, 0, 0, 0);
            _countdowns.Add((count, r.Due));
            Grid.SetColumn(count, 1);
            // A reminder matches by reference, or by the same due time and text, so two reminders
            // identical in both are removed together.
            var remove = Small("REMOVE", () => Settings.Update(s => s.Reminders.RemoveAll(x => ReferenceEquals(x, r) || (x.Due == r.Due && x.Text == r.Text))));
            Grid.SetColumn(remove, 2);
            row.Children.Add(note);
            row.Children.Add(count);
            row.Children.Add(remove);
            ReminderList.Children.Add(Row(row));
        }

        NoticeList.Children.Clear();
        if (Listed.Notices.Count == 0) NoticeList.Children.Add(Text("Nothing has gone off yet.", "Soft"));
        // Only the first 30 notices are drawn, in stored order, while the clear button below
        // appears whenever any notice exists.
        foreach (var n in Listed.Notices.Take(30))
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Invariant culture keeps the English day and month names and the AM/PM marker
            // whatever the system locale is.
            var when = Text(n.When.ToLocalTime().ToString("ddd d MMM, h:mm tt", System.Globalization.CultureInfo.InvariantCulture), "Soft", 14);
            var kind = Text(n.Kind.ToUpperInvariant(), "Label");
            var what = Text(n.Text, "Body", 15);
            Grid.SetColumn(kind, 1);
            Grid.SetColumn(what, 2);
            row.Children.Add(when);
            row.Children.Add(kind);
            row.Children.Add(what);
            NoticeList.Children.Add(Row(row));
        }
        ClearNotices.Visibility = Listed.Notices.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

        // Filling the counters at once keeps them from sitting blank for up to a second after each
        // rebuild.
        TickOnce();
    }

    private void TickOnce()
    {
        foreach (var (text, due) in _countdowns)
        {
            // Due is compared with UtcNow, so it is treated as a UTC time and converted to local
            // time only for display.
            var left = due - DateTime.UtcNow;
            // Past due shows "any moment", and more than 20 hours away shows
            // ReminderChoices.Moment. Anything else shows a countdown; for example, a reminder 90
            // minutes off shows "in " plus JobLogic.Left of 1:30, then its local clock time.
            text.Text = left <= TimeSpan.Zero ? "any moment"
                : left > TimeSpan.FromHours(20) ? ReminderChoices.Moment(due.ToLocalTime(), DateTime.Now)
                : $"in {JobLogic.Left(left)}  ·  {due.ToLocalTime():h:mm tt}";
        }
        RefreshFocus();
    }

    private void RefreshFocus()
    {
        // In preview the fixed text set in the constructor stays, since there is no real timer to
        // report.
        if (IsPreview) return;
        // FocusEnd is read as UTC, and an end time already passed counts as not running.
        if (_pets.FocusEnd is { } end && end > DateTime.UtcNow)
        {
            FocusStatus.Text = "Running: " + JobLogic.Left(end - DateTime.UtcNow) + " left. The pals are in the basket.";
        }
        else if (!FocusStatus.Text.StartsWith("Type", StringComparison.Ordinal))
        {
            // Any text other than the "Type…" hint is reset, so a finished or stopped timer falls
            // back to the idle message on the next tick.
            FocusStatus.Text = "Not running. Pick a length to begin.";
        }
    }
}
