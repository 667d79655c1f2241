using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace DeskPals.App.Reminders;

/// <summary>
/// Bumble's card above his head, two states in the same window. Flat: what he
/// heard beside one button per suggested time. <see cref="Edit"/> turns it
/// into the choosing panel: the words to remember, a chip for each day of the
/// coming week, chips for the time of day, and a field to type when in words.
/// Every choice is read back as words before Set reminder can be taken.
/// Enter takes what stands, whichever state.
/// </summary>
internal sealed class ReminderCard : Border {
    /// <summary>Raised with the words to remember and the moment chosen.</summary>
    public event Action<string, DateTime>? Chosen;

    /// <summary>That the person said no reminder.</summary>
    public event Action? Dismissed;

    /// <summary>The flat buttons, first to last, for the panel to know.</summary>
    internal List<Button> ChoiceButtons { get; } = new();

    /// <summary>The X in the corner.</summary>
    internal Button CloseButton { get; }

    /// <summary>The Change button, shared by the card and the confirmation.</summary>
    internal Button? ChangeButton { get; private set; }

    /// <summary>The Remove button the confirmation adds.</summary>
    internal Button? RemoveButton { get; private set; }

    Func<DateTime> _now;
    TimeOnly _usual;
    string _words;
    DateOnly? _initialDay;
    TimeOnly? _initialTime;
    DateOnly? _day;
    TimeOnly? _time;
    TextBlock _title;
    TextBlock _line;
    WrapPanel _buttons;
    StackPanel? _editor;
    WrapPanel? _dayChips, _timeChips;
    TextBlock? _moment;
    internal TextBox? WhenBox { get; private set; }
    internal TextBox? TitleBox { get; private set; }
    internal Button? SetButton { get; private set; }
    internal Button? BackButton { get; private set; }
    TextBlock? _understood;

    internal string Title => _words;

    /// <summary>
    /// The full text range includes the appended "Read as" line, not only the first sentence.
    /// </summary>
    internal string Said => new TextRange(_line.ContentStart, _line.ContentEnd).Text;

    internal DateTime? Picked {
        get {
            if (_day is { } chosen && _time is { } at) {
                var due = chosen.ToDateTime(at);
                // The moment must still lie ahead when this is read, not when it was picked. A
                // choice that passes while the editor stays open turns to null here, and the Set
                // button and Confirm stop taking it.
                return due > _now() ? due : null;
            }
            return null;
        }
    }

    /// <summary>What the typed words were read as, for the panel to show.</summary>
    internal string Understood => _understood?.Text ?? "";

    /// <summary>
    /// These are valid only once Edit has run. Before that, the chip panels are null.
    /// </summary>
    internal IEnumerable<Button> DayChips => _dayChips!.Children.OfType<Button>();

    internal IEnumerable<Button> TimeChips => _timeChips!.Children.OfType<Button>();

    internal string Preview => _moment?.Text ?? "";

    static T Res<T>(string key) => (T)Application.Current.FindResource(key);

    /// <summary>
    /// The constructor is private: cards come only from Suggest, Ask and Set, which fill in the
    /// line and buttons.
    /// </summary>
    ReminderCard(string title, Func<DateTime> now, TimeOnly usual) {
        _title = new TextBlock {
            FontWeight = System.Windows.FontWeights.Bold, FontSize = 14,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _line = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0) };
        _buttons = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        _words = title;
        _now = now;
        _usual = usual;
        Background = Res<System.Windows.Media.Brush>("WhiteBrush");
        BorderBrush = Res<System.Windows.Media.Brush>("InkBrush");
        BorderThickness = new Thickness(3, 3, 3, 5);
        Padding = new Thickness(10, 7, 8, 8);
        Cursor = System.Windows.Input.Cursors.Arrow;
        TextElement.SetFontFamily(this, Res<System.Windows.Media.FontFamily>("BodyFont"));
        TextElement.SetForeground(this, Res<System.Windows.Media.Brush>("InkBrush"));

        // Bumble, small and crisp beside the title.
        var bumble = new Image {
            Source = Pals.SpriteFactory.Get(Pals.PalCatalog.Get("Bumble"))[Pals.Pose.Idle],
            Width = 24, Height = 24, Margin = new Thickness(0, 0, 8, 0),
            SnapsToDevicePixels = true,
        };
        // Nearest-neighbour scaling keeps the pixel sprite sharp at 24 pixels instead of blurred.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(bumble, System.Windows.Media.BitmapScalingMode.NearestNeighbor);

        // No reminder for this: the X says so in its tooltip and to screen readers.
        CloseButton = new Button { Content = "X", Width = 28, Height = 24,
            Padding = new Thickness(0), FontSize = 11, Style = Res<System.Windows.Style>("PixelButtonPink"),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(8, 0, 0, 0),
            ToolTip = "No reminder for this" };
        AutomationProperties.SetName(CloseButton, "No reminder for this");
        CloseButton.Click += (_, _) => Dismissed?.Invoke();

        var head = new DockPanel();
        DockPanel.SetDock(bumble, Dock.Left);
        DockPanel.SetDock(CloseButton, Dock.Right);
        head.Children.Add(bumble);
        head.Children.Add(CloseButton);
        _title.Text = title;
        _title.ToolTip = title;

        // The title is added last so it takes the space left between the sprite and the X,
        // trimming with an ellipsis.
        head.Children.Add(_title);
        var stack = new StackPanel();
        stack.Children.Add(head);
        stack.Children.Add(_line);
        stack.Children.Add(_buttons);
        Child = stack;
        AutomationProperties.SetName(this, "Reminder suggestion");
    }

    /// <summary>
    /// Buttons are appended in call order, so Change and Remove always come after the suggested
    /// times.
    /// </summary>
    Button Make(string text, string style, Action click) {
        var button = new Button { Content = text, Style = Res<System.Windows.Style>(style), FontSize = 12.5,
            Padding = new Thickness(10, 3, 10, 4), Margin = new Thickness(0, 5, 7, 0) };
        button.Click += (_, _) => click();
        _buttons.Children.Add(button);
        return button;
    }

    public static ReminderCard Suggest(Detection found, Func<DateTime> now, TimeOnly usual) {
        var card = new ReminderCard(found.Title, now, usual) {
            _initialDay = found.Date, _initialTime = found.Time ?? found.Suggested,
        };
        card._line.Text = ReminderChoices.Line(found, now());
        if (found.Fixed is { } fixes) {
            card._line.Inlines.Add(new Run($"\nRead “{fixes.Item1}” as “{fixes.Item2}”.") {
                FontSize = 12, Foreground = Res<System.Windows.Media.Brush>("InkSoftBrush"),
            });
        }
        var choices = ReminderChoices.For(found, now(), usual);
        for (int i = 0; i < choices.Count; i++) {
            var choice = choices[i];
            var button = card.Make(choice.Label, i == 0 ? "PixelButtonGold" : "PixelButton",
                () => card.Chosen?.Invoke(card._words, choice.Due));
            button.ToolTip = "Remind me: " + ReminderChoices.Moment(choice.Due, now());
            card.ChoiceButtons.Add(button);
        }
        // The label says "Choose time" when no time was found, since the buttons then carry only
        // suggestions.
        card.ChangeButton = card.Make(found.Time is null ? "Choose time" : "Change", "PixelButtonLilac",
            card.Edit);
        return card;
    }

    /// <summary>
    /// The card for words in which no day or time was found: the person
    /// chooses one in the editor.
    /// </summary>
    public static ReminderCard Ask(string title, Func<DateTime> now, TimeOnly usual) {
        return Suggest(new Detection(title, "", null, null), now, usual);
    }

    /// <summary>
    /// The confirmation beside a reminder already set, the same card in a
    /// second state: what it says when, change or remove,
    /// the X in its corner closing it.
    /// </summary>
    public static ReminderCard Set(string title, DateTime due, Func<DateTime> now,
        TimeOnly usual, Action remove) {
        var card = new ReminderCard(title, now, usual) {
            _initialDay = DateOnly.FromDateTime(due), _initialTime = TimeOnly.FromDateTime(due),
        };
        card._line.Text = "Bumble will remind you: " + ReminderChoices.Moment(due, now());
        // Here the X closes the confirmation but still raises Dismissed.
        card.CloseButton.ToolTip = "Close";
        card.ChangeButton = card.Make("Change", "PixelButtonLilac", card.Edit);
        card.RemoveButton = card.Make("Remove", "PixelButton", remove);
        return card;
    }

    Button Chip(string text, bool selected, Action click) {
        var chip = new Button { Content = text, Style = Res<System.Windows.Style>("PixelButton"),
            FontSize = 12.5, Padding = new Thickness(9, 2, 9, 3), Margin = new Thickness(0, 4, 6, 0),
            MinWidth = 40 };
        if (selected) chip.Background = Res<System.Windows.Media.Brush>("GoldBrush");
        chip.Click += (_, _) => click();
        return chip;
    }

    static TextBlock Heading(string text) => new() { Text = text, FontSize = 11.5,
        FontWeight = System.Windows.FontWeights.Bold, Foreground = Res<System.Windows.Media.Brush>("InkSoftBrush"),
        Margin = new Thickness(0, 9, 0, 0) };

    /// <summary>Turns the card into the chooser.</summary>
    public void Edit() {
        // A second call keeps the open chooser and what was picked in it, and only moves focus to
        // the typed field.
        if (_editor != null) { WhenBox!.Focus(); return; }
        var now = _now();
        // A remembered day is kept only if it is today or later. A day already gone, or none,
        // becomes tomorrow, so the chooser never opens on the past.
        _day = _initialDay is { } d && d >= DateOnly.FromDateTime(now) ? d
            : DateOnly.FromDateTime(now).AddDays(1);
        // With no time found or set, the usual time stands in.
        _time = _initialTime ?? _usual;
        // A time that already passed today is not kept.
        if (_day == DateOnly.FromDateTime(now) && _time is { } t && _day!.Value.ToDateTime(t) <= now)
            _time = null;

        // A field for the words on his card.
        TitleBox = new TextBox { Text = _words, MaxLength = 140, FontSize = 13,
            Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 3, 0, 0) };
        SpellCheck.SetIsEnabled(TitleBox, true);
        AutomationProperties.SetName(TitleBox, "What to remember");
        // Words are kept trimmed, so a title of only spaces counts as empty and blocks Set.
        TitleBox.TextChanged += (_, _) => { _words = TitleBox.Text.Trim(); Refresh(); };

        _dayChips = new WrapPanel();
        _timeChips = new WrapPanel();
        _moment = new TextBlock { FontSize = 15, FontWeight = System.Windows.FontWeights.Bold,
            Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap };
        WhenBox = new TextBox { MaxLength = 40, FontSize = 13,
            Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 3, 0, 0) };
        // No spellcheck here: it is where the time of day and the odd phrasing get typed.
        SpellCheck.SetIsEnabled(WhenBox, false);
        AutomationProperties.SetName(WhenBox, "Or type when, in words");
        _understood = new TextBlock { FontSize = 12, Foreground = Res<System.Windows.Media.Brush>("InkSoftBrush"),
            Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap,
            Text = "For example: fri 5pm, 12 Dec 10:00, in 2 hours" };
        WhenBox.TextChanged += (_, _) => ReadTyped();

        // Enter takes what stands, same as outside the editor.
        foreach (var box in new[] { TitleBox, WhenBox })
            box.PreviewKeyDown += (_, e) => {
                // PreviewKeyDown catches Enter before the text box does, and marking it handled
                // keeps it from going further.
                if (e.Key == Key.Enter) { e.Handled = true; Confirm(); }
            };
        SetButton = new Button { Content = "Set reminder", Style = Res<System.Windows.Style>("PixelButtonGold"),
            FontSize = 13, Padding = new Thickness(14, 4, 14, 5), Margin = new Thickness(0, 10, 8, 0) };
        SetButton.Click += (_, _) => Choose();
        BackButton = new Button { Content = "Back", Style = Res<System.Windows.Style>("PixelButton"),
            FontSize = 13, Padding = new Thickness(12, 4, 12, 5), Margin = new Thickness(0, 10, 0, 0) };
        BackButton.Click += (_, _) => CloseEditor();

        var panel = _editor = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        panel.Children.Add(Heading("WHAT"));
        panel.Children.Add(TitleBox);
        panel.Children.Add(Heading("DAY"));
        panel.Children.Add(_dayChips);
        panel.Children.Add(Heading("TIME"));
        panel.Children.Add(_timeChips);
        panel.Children.Add(_moment);
        panel.Children.Add(Heading("OR TYPE IT"));
        panel.Children.Add(WhenBox);
        panel.Children.Add(_understood);
        panel.Children.Add(new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children = { SetButton, BackButton } });
        ((StackPanel)Child).Children.Add(_editor);
        // The flat buttons hide while the chooser is open, and CloseEditor shows them again.
        _buttons.Visibility = Visibility.Collapsed;
        Refresh();
        // Focus is deferred to Input priority so it happens after the new panel has been added and
        // laid out.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => SetButton.Focus());
    }

    /// <summary>Lets go of the chooser, back to the note as Bumble heard it.</summary>
    void CloseEditor() {
        if (_editor == null) return;
        ((StackPanel)Child).Children.Remove(_editor);
        // With the editor gone, Refresh does nothing, and the next Edit builds the chooser afresh
        // from the initial day and time. Changed wording stays in _words.
        _editor = null;
        _buttons.Visibility = Visibility.Visible;
    }

    void Refresh() {
        if (_editor == null) return;
        var now = _now();
        var today = DateOnly.FromDateTime(now);
        // Today, tomorrow, and the rest of the week, so every day close by
        // is a button rather than something he has to know he can type.
        // Times already gone today are not offered.
        _dayChips!.Children.Clear();
        _dayChips.Children.Add(Chip("Today", _day == today, () => PickDay(today)));
        _dayChips.Children.Add(Chip("Tomorrow", _day == today.AddDays(1), () => PickDay(today.AddDays(1))));
        for (int ahead = 2; ahead <= 6; ahead++) {
            var day = today.AddDays(ahead);
            // Invariant culture keeps the chips in one format, such as "Fri 12", on every machine.
            _dayChips.Children.Add(Chip(day.ToString("ddd d", System.Globalization.CultureInfo.InvariantCulture),
                _day == day, () => PickDay(day)));
        }
        // A day chosen by typing, outside the strip: still shown as chosen.
        if (_day is { } chosen && (chosen < today || chosen > today.AddDays(6)))
            _dayChips.Children.Add(Chip(chosen.ToString("ddd d MMM",
                System.Globalization.CultureInfo.InvariantCulture), true, () => { }));
        // The SortedSet orders the chips by time of day and drops duplicates. A usual time of 9:00
        // leaves four chips, not five.
        var clocks = new SortedSet<TimeOnly> { new(9, 0), new(12, 0), new(15, 0), new(18, 0), _usual };
        // A chosen time off the standard list, such as 7:30, gets its own chip so it still shows
        // as chosen.
        if (_time is { } chosenTime) clocks.Add(chosenTime);
        _timeChips!.Children.Clear();
        foreach (var time in clocks) {
            // Only today hides past times. A chosen time that has passed today is hidden too, and
            // the preview then reads "That time has passed".
            if (_day == today && today.ToDateTime(time) <= now) continue;
            // The date is only a carrier for formatting. The invariant pattern gives "3:00 PM"
            // whatever the system culture.
            _timeChips.Children.Add(Chip(DateTime.Today.Add(time.ToTimeSpan())
                .ToString("h:mm tt", System.Globalization.CultureInfo.InvariantCulture),
                _time == time, () => { _time = time; Refresh(); }));
        }
        var due = Picked;
        // The missing day is reported before the missing time, and "passed" only when both are
        // set.
        _moment!.Text = due is { } d ? ReminderChoices.Moment(d, now)
            : _day is null ? "Pick a day"
            : _time is null ? "Pick a time" : "That time has passed";
        _moment.Foreground = Res<System.Windows.Media.Brush>(due is { } ? "InkBrush" : "InkSoftBrush");
        if (SetButton is not null)
            SetButton.IsEnabled = due is not null && _words.Length > 0;
    }

    void PickDay(DateOnly day) {
        _day = day;
        // Moving to another day drops a time that would fall before now there. Picking today at
        // 14:00 with 12:00 chosen clears the time.
        if (_time is { } at && day.ToDateTime(at) <= _now()) _time = null;
        Refresh();
    }

    void ReadTyped() {
        var typed = WhenBox!.Text.Trim();
        if (typed.Length == 0) {
            _understood!.Text = "For example: fri 5pm, 12 Dec 10:00, in 2 hours";
            return;
        }
        var clock = Pets.JobLogic.ParseClock(typed);
        // A time typed alone keeps the chosen day unless that would land in the past. Then it
        // moves to tomorrow: at 16:00, a time read as 15:00 today becomes 15:00 tomorrow.
        if (clock != null && TimeOnly.TryParseExact(clock, "HH:mm", out var at)) {
            _time = at;
            if (_day is { } day && day.ToDateTime(at) <= _now())
                _day = DateOnly.FromDateTime(_now()).AddDays(1);
            _understood!.Text = "Read as a time.";
        }
        else if (WhenReader.ReadMoment(typed, _now(), _usual) is { } due) {
            _day = DateOnly.FromDateTime(due);
            _time = TimeOnly.FromDateTime(due);
            _understood!.Text = "Read as " + ReminderChoices.Moment(due, _now()) + ".";
        }
        else {
            _understood!.Text = "I could not read that as a day or time still to come."
                + " Pick above, or try: fri 5pm.";
        }
        Refresh();
    }

    void Choose() {
        // This checks again at click time, because the Set button's enabled state was computed at
        // the last Refresh and the moment may have passed since.
        if (Picked is { } due && _words.Length > 0) Chosen?.Invoke(_words, due);
    }

    /// <summary>Takes what stands, for Enter anywhere on the card.</summary>
    /// <returns>False when there was nothing to take.</returns>
    public bool Confirm() {
        if (_editor != null) {
            if (Picked == null || _words.Length == 0) return false;
            Choose();
            return true;
        }
        // The confirmation card has no choice buttons, so Enter there takes nothing and returns
        // false.
        if (ChoiceButtons.Count == 0) return false;
        // Raising the click goes through the button's own handler, so Enter gives the same result
        // as clicking the first, gold choice.
        ChoiceButtons[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        return true;
    }

    /// <summary>
    /// The card a trial person meets in place of the suggestion: what Bumble
    /// offers in the full version, a button to see how, and an X to close it.
    /// </summary>
    public static Border Teaser(System.Action seeHow, System.Action close) {
        var glyph = Ui.Locks.LockImage(16);
        glyph.Margin = new Thickness(0, 0, 8, 0);
        glyph.VerticalAlignment = VerticalAlignment.Center;
        var go = new Button { Content = "See how", Style = Res<System.Windows.Style>("PixelButtonLilac"),
            FontSize = 12.5, Padding = new Thickness(10, 3, 10, 4),
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        go.Click += (_, _) => seeHow();
        var dismiss = new Button { Content = "X", Width = 28, Height = 24, Padding = new Thickness(0),
            FontSize = 11, Style = Res<System.Windows.Style>("PixelButtonPink"),
            Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(dismiss, "Close");
        dismiss.Click += (_, _) => close();

        var head = new DockPanel();
        DockPanel.SetDock(glyph, Dock.Left);
        DockPanel.SetDock(dismiss, Dock.Right);
        // Docked after the X, the button sits just to its left, and the X stays outermost.
        DockPanel.SetDock(go, Dock.Right);
        head.Children.Add(glyph);
        head.Children.Add(dismiss);
        head.Children.Add(go);
        head.Children.Add(new TextBlock {
            Text = "Bumble spotted a day. Reminders from your notes come with the full version.",
            TextWrapping = TextWrapping.Wrap, FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Res<System.Windows.Media.Brush>("InkBrush"),
            FontFamily = Res<System.Windows.Media.FontFamily>("BodyFont"),
        }); // the remainder fills the rest of the row
        // The See how button rides in Tag, so a holder of this Border can reach it.
        return new Border {
            Background = Res<System.Windows.Media.Brush>("AmberBrush"),
            BorderBrush = Res<System.Windows.Media.Brush>("InkBrush"),
            BorderThickness = new Thickness(3, 3, 3, 5), Padding = new Thickness(10, 7, 8, 8),
            Child = head, Cursor = System.Windows.Input.Cursors.Arrow,
            Tag = go,
        };
    }
}
