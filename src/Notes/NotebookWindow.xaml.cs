using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using DeskPals.App.Licensing;
using DeskPals.App.Pals;
using DeskPals.App.Previews;
using DeskPals.App.Reminders;
using DeskPals.App.Settings;
using DeskPals.App.Ui;
using DeskPals.App.Util;
using Path = System.IO.Path;

namespace DeskPals.App.Notes;

/// <summary>
/// The notebook: today's note, the dated days, tasks, side notes and passwords.
/// </summary>
public partial class NotebookWindow : PixelWindow
{
    static readonly CultureInfo Here = CultureInfo.CurrentCulture;

    ReminderDesk Desk => _services.NoteReminders;

    /// <summary>The reminder card that is open, and the bells beside lines with a reminder.</summary>
    internal FrameworkElement RemindCard => _remindCard;
    internal IReadOnlyList<Button> ReminderMarks => _marks;

    // The widest the reminder card grows.
    const double CardWidth = 366;

    // Asks once the writing has stopped for this long.
    readonly DispatcherTimer _noticing = new() { Interval = TimeSpan.FromMilliseconds(900) };
    FrameworkElement _remindCard;
    string _cardKey = "";
    string _cardPhrase = "";
    bool _cardSuggested;
    Line _underline;
    readonly List<Button> _marks = [];

    // The lines typed in THIS note this visit. A suggestion plays back what the person
    // wrote, so it only ever offers something he has seen typed: the words already there
    // when the note opened have never earned a prompt.
    readonly HashSet<string> _typed = [];
    bool _redrawPending;

    /// <summary>
    /// Reminders work only on an open, visible note page: Today, Tasks or a dated day, never during
    /// a preview.
    /// </summary>
    bool RemindersHere => _preview == null && !Hidden &&
        _page is NotebookPage.Today or NotebookPage.Tasks or NotebookPage.Day;

    // Hooks the reminder suggestions to the editor; the settings handler is removed
    // when the window closes.
    void StartReminders()
    {
        _noticing.Tick += (_, _) => NoticeReminders();
        Editor.Edited += () =>
        {
            // Load sets Editor.Markdown, which raises Edited. Those edits are not typing and must
            // not enter _typed.
            if (_loading) return;
            // Remember what was written so a suggestion can play it back, then wait for
            // the writing to stop.
            var caret = Editor.CaretLine();
            // The line is stored by its key, the same form NoticeReminders compares against.
            if (caret != null) _typed.Add(ReminderDesk.Key(caret.Text));
            // Stop then Start restarts the 900 ms wait, so the check runs only after a pause in
            // typing.
            _noticing.Stop();
            _noticing.Start();
        };
        Editor.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => LaterRedrawReminders()));
        Editor.SizeChanged += (_, _) => LaterRedrawReminders();
        PreviewKeyDown += OnReminderKey;

        // A settings change redraws at Background priority, after the pending layout work has run.
        Action changed = () => Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)RedrawReminders);
        _services.Settings.Changed += changed;
        Closed += (_, _) =>
        {
            _services.Settings.Changed -= changed;
            _noticing.Stop();
        };
    }

    // Whoever listens to a change gets it on the dispatcher, often before the window has
    // measured itself. Everything that does this redraw lands as one pass, on the marks
    // already there until then, rather than three times in the same half second.
    void LaterRedrawReminders()
    {
        // Several triggers in one dispatcher turn share a single queued redraw.
        if (_redrawPending) return;
        _redrawPending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
        {
            // The flag is cleared before redrawing, so anything that changes during the redraw can
            // queue one more pass.
            _redrawPending = false;
            RedrawReminders();
        }));
    }

    void RemindersForNewPage()
    {
        _noticing.Stop();
        _typed.Clear();
        CloseReminderCard();
        // The marks belong to the lines on the page, which have just been replaced.
        ClearMarks();
        LaterRedrawReminders();
    }

    internal void NoticeReminders()
    {
        _noticing.Stop();
        // This also closes any card left open when reminders are switched off or the page stopped
        // allowing them.
        if (!RemindersHere || !Desk.SwitchedOn) { CloseReminderCard(); return; }
        RedrawReminders();

        var caret = Editor.CaretLine();
        if (caret == null) return;
        // A card he is filling in never moves, and never turns into a suggestion.
        if (_remindCard != null && !_cardSuggested) return;

        var found = Desk.Suggest(caret.Text);
        // Enter moves the caret down before the pause elapses, so a line he finished two
        // lines ago is no longer where the caret is. One line up picks it up, and only
        // when he really typed it here this visit.
        if (found == null && caret.Index > 0)
        {
            var above = Editor.Line(caret.Index - 1);
            if (above != null && _typed.Contains(ReminderDesk.Key(above.Text)))
            {
                caret = above;
                found = Desk.Suggest(caret.Text);
            }
        }
        if (found == null) return;

        // Without reminders, a found time shows the teaser instead, when the desk allows it.
        if (!Desk.CanRemind)
        {
            // TakeTeaser decides whether a teaser may show this time; the teaser never replaces a
            // card that is already open.
            if (_remindCard == null && Desk.TakeTeaser()) ShowTeaser(caret.Text);
            return;
        }

        var key = ReminderDesk.Key(caret.Text);
        // Already asking about this line.
        if (_remindCard != null && _cardKey == key) return;
        var card = ReminderCard.Suggest(found, () => Desk.Now, Desk.UsualTime);
        // The text is captured now. Chosen and Dismissed then act on the line as it was suggested,
        // even if the caret moves on.
        var written = caret.Text;
        card.Chosen += (title, due) => SetFromCard(written, title, due);
        card.Dismissed += () => { Desk.Dismiss(written); CloseReminderCard(); };
        OpenReminderCard(card, key, found.Phrase, suggested: true);
    }

    void SetFromCard(string line, string title, DateTime due)
    {
        // Set reports false when the time has already passed; the message below tells the two
        // cases apart.
        var set = Desk.Set(title, due, line);
        CloseReminderCard();
        SavedText.Text = set
            ? "Reminder set: " + ReminderChoices.Moment(due, Desk.Now)
            : "That time has passed: no reminder was set.";
        RedrawReminders();
    }

    void ShowTeaser(string line)
    {
        // card is declared first so the lambda can reach it once it is assigned. The card's Tag is
        // used as the anchor for the feature card.
        FrameworkElement card = null;
        card = ReminderCard.Teaser(
            () => FeatureCard.Show((FrameworkElement)card.Tag, "reminders.smart", null),
            CloseReminderCard);
        OpenReminderCard(card, ReminderDesk.Key(line), "", suggested: false);
    }

    void OpenReminderCard(FrameworkElement card, string key, string phrase, bool suggested)
    {
        // Only one card is open at a time; any card or underline already there is removed first.
        CloseReminderCard();
        card.Width = CardWidth;
        _remindCard = card;
        _cardKey = key;
        _cardPhrase = phrase;
        _cardSuggested = suggested;
        // The card's size is only known once it has been laid out; lay it into place
        // again when it is.
        card.SizeChanged += (_, _) => PlaceReminderCard();
        ReminderLayer.Children.Add(card);
        PlaceReminderCard();
    }

    void CloseReminderCard()
    {
        if (_remindCard != null) ReminderLayer.Children.Remove(_remindCard);
        if (_underline != null) ReminderLayer.Children.Remove(_underline);
        _remindCard = null;
        _underline = null;
        _cardKey = "";
        _cardPhrase = "";
    }

    // The reminder card sits at the right, below the line it is about, or above it
    // when there is no room below, so the text it means is always seen.
    int LineOf(string key) => Editor.TextLines()
        .Where(l => ReminderDesk.Key(l.Text) == key).Select(l => l.Index).DefaultIfEmpty(-1).First();

    void PlaceReminderCard()
    {
        var card = _remindCard;
        if (card == null) return;
        if (_underline != null) { ReminderLayer.Children.Remove(_underline); _underline = null; }
        var index = LineOf(_cardKey);
        WrittenLine written;
        // If the line the card is about has been deleted or retyped, the card closes instead of
        // floating over other text.
        if (index < 0 || (written = Editor.Line(index)) == null) { CloseReminderCard(); return; }
        double width = ReminderLayer.ActualWidth, height = ReminderLayer.ActualHeight;
        // Before the layer is laid out there is no room to measure; the card stays where it is
        // until SizeChanged calls again.
        if (width <= 0 || height <= 0) return;

        // The card is never wider than CardWidth and never narrower than 260, even in a narrow
        // layer. A 300-wide layer gives max(260, 280) = 280; a 1000-wide layer gives 366.
        card.Width = Math.Min(CardWidth, Math.Max(260, width - 20));
        // The card is measured by hand at its new width so DesiredSize gives its height now,
        // before layout runs.
        card.Measure(new Size(card.Width, double.PositiveInfinity));
        // The card sits 18 pixels in from the right edge. If the card is wider than the layer
        // allows, it is pinned to the left edge instead.
        double cardHeight = card.DesiredSize.Height, left = Math.Max(0, width - card.Width - 18);
        double top = written.Bottom + 8;
        // If the card would run past the bottom, it goes above the line. If that runs off the top
        // too, it sits 4 pixels above the bottom edge.
        if (top + cardHeight > height) top = written.Top - cardHeight - 8;
        if (top < 0) top = Math.Max(0, height - cardHeight - 4);

        // The card never covers the caret: it moves to the top or the bottom instead.
        var caret = Editor.CaretBox;
        if (!caret.IsEmpty)
        {
            var box = new Rect(left, top, card.Width, cardHeight);
            // The caret box gets at least 1 pixel of width so a zero-width caret can still
            // intersect the card.
            if (box.IntersectsWith(new Rect(caret.X, caret.Y, Math.Max(1, caret.Width), caret.Height)))
                top = caret.Y > height / 2 ? 4 : Math.Max(0, height - cardHeight - 4);
        }
        Canvas.SetLeft(card, Math.Round(left));
        Canvas.SetTop(card, Math.Round(top));

        // The dotted underline is drawn only for a suggestion with a found phrase, and only when
        // the phrase's bottom edge is inside the layer.
        if (_cardPhrase.Length > 0 && Editor.WordsBox(index, _cardPhrase) is { } words && words.Bottom < height)
        {
            _underline = new Line { X1 = words.Left, X2 = words.Right, Y1 = words.Bottom, Y2 = words.Bottom,
                StrokeThickness = 3, Stroke = new SolidColorBrush(Color.FromRgb(0xE0, 0xA9, 0x3A)),
                StrokeDashArray = [1, 1], IsHitTestVisible = false };
            // The underline is inserted first, so it is drawn under the bells and the card.
            ReminderLayer.Children.Insert(0, _underline);
        }
    }

    // A bell beside each line with a reminder, to change or remove it.
    void ClearMarks()
    {
        foreach (var b in _marks) ReminderLayer.Children.Remove(b);
        _marks.Clear();
    }

    void RedrawReminders()
    {
        ClearMarks();
        if (!RemindersHere) { CloseReminderCard(); return; }
        double width = ReminderLayer.ActualWidth, height = ReminderLayer.ActualHeight;
        // Bells are drawn only once the layer has a width. Before layout, LaterRedrawReminders
        // brings another pass.
        if (Desk.HasAny && Desk.CanRemind && width > 0)
            foreach (var (index, text) in Editor.TextLines())
            {
                var reminder = Desk.For(text);
                if (reminder == null) continue;
                var line = Editor.Line(index);
                // Lines scrolled fully above or below the layer get no bell.
                if (line == null || line.Bottom < 0 || line.Top > height) continue;

                var due = reminder.Due.ToLocalTime();
                var label = new TextBlock
                {
                    Text = "🔔 " + ReminderChoices.Moment(due, Desk.Now), FontSize = 11.5,
                    FontFamily = (FontFamily)FindResource("BodyFont"), Foreground = (Brush)FindResource("InkBrush"),
                };
                var button = new Button
                {
                    Content = new Border { Background = (Brush)FindResource("AmberBrush"),
                        BorderBrush = (Brush)FindResource("InkBrush"), BorderThickness = new Thickness(1),
                        Padding = new Thickness(6, 1, 6, 2), Child = label },
                    Style = (Style)FindResource("GhostButton"), Padding = new Thickness(0),
                    Cursor = Cursors.Hand, Focusable = false,
                    ToolTip = "Change or remove this reminder", Tag = text,
                };
                AutomationProperties.SetName(button, "Reminder for this line");
                button.Click += (_, _) => ShowSetReminder(text);
                button.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var mark = button.DesiredSize;
                // Just after the line's text, but never past the right edge.
                Canvas.SetLeft(button, Math.Max(0, Math.Min(line.Last.Right + 12, width - mark.Width - 44)));
                // The bell is centred vertically on the last run of the line, measured up from the
                // line's bottom.
                Canvas.SetTop(button, Math.Round(line.Bottom - line.Last.Height / 2 - mark.Height / 2));
                _marks.Add(button);
                ReminderLayer.Children.Add(button);
            }
        if (_remindCard != null)
        {
            // The open card is placed again and kept on top of the bells.
            PlaceReminderCard();
            // Removing the card and adding it back makes it the last child of the canvas, so it is
            // drawn above the bells that were just added.
            if (_remindCard is { } open) { ReminderLayer.Children.Remove(open); ReminderLayer.Children.Add(open); }
        }
    }

    // The card for a reminder already set, to change or remove it.
    internal void ShowSetReminder(string line)
    {
        var reminder = Desk.For(line);
        if (reminder == null) return;
        var card = ReminderCard.Set(reminder.Text, reminder.Due.ToLocalTime(), () => Desk.Now, Desk.UsualTime, () =>
        {
            Desk.Remove(line);
            CloseReminderCard();
            SavedText.Text = "Reminder removed";
            RedrawReminders();
        });
        card.Chosen += (title, due) => SetFromCard(line, title, due);
        card.Dismissed += CloseReminderCard;
        OpenReminderCard(card, ReminderDesk.Key(line), "", suggested: false);
    }

    // Asking about a line: the time written in it is offered when there is one,
    // otherwise the card opens for him to pick one.
    internal void AskReminder(string line)
    {
        HideHover();
        // Without reminders the card only describes them.
        if (!Desk.CanRemind) { ShowTeaser(line); return; }
        if (Desk.For(line) != null) { ShowSetReminder(line); return; }
        var found = WhenReader.Read(line, Desk.Now);
        // Without a found time, the title is the line's plain text with bold and code marks
        // stripped.
        var title = found?.Title ?? WhenReader.Plain(line).Replace("**", "").Replace("`", "");
        // The first letter is capitalised, but only when there is a letter to change.
        if (title.Length > 0) title = char.ToUpperInvariant(title[0]) + title[1..];
        var card = found != null
            ? ReminderCard.Suggest(found, () => Desk.Now, Desk.UsualTime)
            : ReminderCard.Ask(title, () => Desk.Now, Desk.UsualTime);
        card.Chosen += (words, due) => SetFromCard(line, words, due);
        card.Dismissed += CloseReminderCard;
        OpenReminderCard(card, ReminderDesk.Key(line), found?.Phrase ?? "", suggested: false);
        // With no time found, the card opens straight into editing so a time can be typed.
        if (found == null) card.Edit();
    }

    // A line worth remembering can be reminded about straight from the hover: one
    // button, left off headings and off lines that already have a reminder.
    void HoverDayLine(Point at)
    {
        var line = Desk.SwitchedOn ? Editor.LineAt(at) : null;
        // Lines with under three plain characters, headings, and lines that already have a
        // reminder get no hover button. The last rule applies only when reminders are available.
        if (line == null || WhenReader.Plain(line.Text).Length < 3 || line.Text.TrimStart().StartsWith('#')
            || (Desk.CanRemind && Desk.For(line.Text) != null))
        { HideHover(); return; }
        // The buttons are not rebuilt while the pointer stays on the same line, so a click is not
        // lost halfway through.
        if (_hoverLine == line.Index && HoverActions.IsVisible) return;
        _hoverLine = line.Index;
        HoverButtons.Children.Clear();
        var pal = new Image
        {
            Source = SpriteFactory.Get(PalCatalog.Get("Bumble"))[Pose.Idle],
            Width = 22,
            Height = 22,
            SnapsToDevicePixels = true,
        };
        RenderOptions.SetBitmapScalingMode(pal, BitmapScalingMode.NearestNeighbor);
        var button = new Button
        {
            Content = pal, Width = 32, Height = 28, Padding = new Thickness(0),
            Style = (Style)FindResource("GhostButton"),
            ToolTip = Desk.CanRemind ? "Remind me about this line" : "Reminders come with the full version",
        };
        AutomationProperties.SetName(button, "Remind me about this line");
        var text = line.Text;
        button.Click += (_, _) => AskReminder(text);
        HoverButtons.Children.Add(button);
        // 14 is half the 28-pixel button, so the hover box is centred on the line.
        HoverActions.Margin = new Thickness(0, Math.Max(0, line.Top + (line.Bottom - line.Top) / 2 - 14), 16, 0);
        HoverActions.Visibility = Visibility.Visible;
    }

    // Ctrl+Enter and ESC, handled even when the editor holds the keyboard.
    void OnReminderKey(object sender, KeyEventArgs e)
    {
        if (_remindCard == null) return;
        // Ctrl+Enter is consumed only when the card accepted it; otherwise the key reaches the
        // editor.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Control && _remindCard is ReminderCard c)
        { if (c.Confirm()) e.Handled = true; return; }
        if (e.Key == Key.Escape)
        {
            // A suggestion closed with ESC is not offered again for that line.
            if (_cardSuggested)
            {
                // When no line matches, FirstOrDefault gives a default tuple whose Text is null,
                // so nothing is dismissed.
                var line = Editor.TextLines().FirstOrDefault(l => ReminderDesk.Key(l.Text) == _cardKey).Text;
                if (line != null) Desk.Dismiss(line);
            }
            CloseReminderCard();
            Editor.Focus();
            e.Handled = true;
        }
    }

    protected override NavTarget? NavCurrent => NavTarget.Notebook;

    /// <summary>Asks for a reminder about a task's text.</summary>
    public event Action<string> RemindRequested;

    /// <summary>Asks for the add-a-note form.</summary>
    public event Action NewNoteRequested;
    public NoteStore Store => _services.Notes;
    readonly Services _services;
    readonly DispatcherTimer _watch = new() { Interval = TimeSpan.FromSeconds(1.5) };
    readonly DispatcherTimer _autosave = new() { Interval = TimeSpan.FromMilliseconds(800) };
    internal readonly MarkdownEditor Editor = new();
    NotebookPage _page;
    string _dayFile;
    string _file = "", _savedText = "";
    DateTime _stamp;
    bool _revealed, _loading, _unread;
    internal readonly Button CalendarButton = new()
    {
        Width = 46,
        Height = 38,
        Padding = new Thickness(0),
        ToolTip = "Pick a day from the calendar",
    };

    // The DAILY JOURNAL heading with the calendar on its right, made once and kept
    // between rebuilds of the list.
    DockPanel _daysHeading;
    TextBlock _daysChevron;
    // Which day's headings are open; one at a time, so the list stays short.
    string _expandedDay;
    NotebookPage? _preview;

    double _panelExtra;
    bool _selfNotify;
    int _hoverLine = -1;
    string _dayHeading = "";
    Popup _calendar;
    DateOnly _calendarMonth;
    readonly List<(int Index, TextBox Board, DispatcherTimer Save)> _stickyBoxes = [];
    readonly List<(int Index, TextBox Board, DispatcherTimer Save)> _sideBoxes = [];

    public NotebookWindow(Services services)
    {
        _services = services;

        InitializeComponent();

        EditorHost.Children.Insert(0, Editor);
        NewNoteButton.Click += (_, _) => NewNoteRequested?.Invoke();
        DeleteDayButton.Content = BinPicture();
        CalendarButton.Content = new Image
        {
            Source = PixelIcons.Calendar(),
            Width = 24,
            Height = 24,
            SnapsToDevicePixels = true,
        };
        RenderOptions.SetBitmapScalingMode(((Image)CalendarButton.Content), BitmapScalingMode.NearestNeighbor);
        AutomationProperties.SetName(CalendarButton, "Calendar");
        SideCollapseButton.Click += (_, _) => ToggleSidePanel();
        SideShowButton.Click += (_, _) => ToggleSidePanel();
        TimesButton.Click += (_, _) =>
        {
            // The setting is flipped first, then read back to restyle the editor.
            _services.Settings.Update(s => s.HideNoteTimes = !s.HideNoteTimes);
            Editor.HideTimes = _services.Settings.Current.HideNoteTimes;
            Editor.RestyleAll();
            ShowTimesButton();
        };
        SideAddButton.Click += (_, _) => AddStickyForToday();
        AllSideNotesButton.Click += (_, _) => ShowPage(NotebookPage.SideNotes);
        PrevDayButton.Click += (_, _) => StepDay(-1);
        NextDayButton.Click += (_, _) => StepDay(1);
        CalendarButton.Click += (_, _) => OpenCalendar();
        DeleteDayButton.Click += (_, _) => DeleteCurrentDay();
        NewStickyButton.Click += (_, _) => AddSticky();
        Editor.MouseMove += OnEditorMouseMove;
        Editor.MouseLeave += (_, _) => HideHoverSoon();
        HoverActions.MouseLeave += (_, _) => HideHoverSoon();
        // Scrolling moves the lines away from the hover buttons, so they go.
        Editor.AddHandler(ScrollViewer.ScrollChangedEvent,
            new ScrollChangedEventHandler((_, _) => HideHover()));

        Store.Changed += OnStoreChanged;
        Closed += (_, _) => Store.Changed -= OnStoreChanged;

        NotepadButton.Click += (_, _) =>
        {
            // The note is saved before Notepad opens it, and nothing opens if the file does not
            // exist yet.
            Flush();
            if (File.Exists(_file))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("notepad.exe", $"\"{_file}\"") { UseShellExecute = true });
        };
        FolderButton.Click += (_, _) =>
        {
            // The folder is created first, so Explorer always opens an existing folder.
            Directory.CreateDirectory(_services.NotesFolder);
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{_services.NotesFolder}\"") { UseShellExecute = true });
        };
        RevealButton.Click += (_, _) =>
        {
            // Any typing is saved before the view switches between hidden and shown.
            Flush();
            _revealed = !_revealed;
            Load();
        };

        Editor.Edited += () =>
        {
            if (_loading) return;
            SavedText.Text = "Typing...";
            _autosave.Stop();
            _autosave.Start();
        };
        _autosave.Tick += (_, _) => Flush();
        Editor.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                Flush();
                e.Handled = true;
            }
        };
        // Closing the notebook, or switching away from it, never loses the last keystrokes.
        Closing += (_, _) => Flush();
        Deactivated += (_, _) => Flush();

        _watch.Tick += (_, _) => RefreshIfChangedElsewhere();
        _watch.Start();
        Closed += (_, _) => _watch.Stop();

        // Coming back to the window checks for outside changes and refreshes the day list.
        Activated += (_, _) =>
        {
            RefreshIfChangedElsewhere();
            BuildPageList();
        };

        // The edition change is handled on the window's dispatcher.
        Action onEdition = () => Dispatcher.BeginInvoke(() =>
        {
            // When the edition changes, a preview turns into the real page, or a page
            // outside the edition into its preview.
            if (Edition.IsFull && _preview is { } page) ShowPage(page);
            else if (!Edition.IsFull && _page is not (NotebookPage.Today or NotebookPage.Day))
                ShowPage(_page);
            BuildPageList();
            RefreshTasksBox();
            RefreshSidePanel();
        });
        Edition.Changed += onEdition;
        Closed += (_, _) => Edition.Changed -= onEdition;

        StartReminders();
        BuildPageList();
        Load();
    }

    public void ShowPage(NotebookPage page)
    {
        // A feature page shows a picture of it instead of the live feature;
        // going back to a note page closes it.
        if (!Edition.IsFull && page is not (NotebookPage.Today or NotebookPage.Day)) { ShowPreview(page); return; }
        ClosePreview();
        Flush();
        _page = page;
        _dayFile = null;
        _revealed = false;
        BuildPageList();
        Load();
    }

    internal NotebookPage? Previewing => _preview;

    void ShowPreview(NotebookPage page)
    {
        Flush();
        // The window behind a preview never stays on a feature page; it falls back to Today.
        if (_page is not (NotebookPage.Today or NotebookPage.Day))
        {
            _page = NotebookPage.Today;
            _dayFile = null;
            _revealed = false;
            Load();
        }
        FeatureCard.Close(this);
        _preview = page;
        CloseReminderCard();
        PreviewHost.Children.Clear();
        PreviewHost.Children.Add(NotebookPreview.Build(page));
        PreviewHost.Visibility = Visibility.Visible;
        PageArea.Visibility = Visibility.Hidden;
        PreviewHost.Focus();
        Visitors.Invite(this, "Nerd");
        BuildPageList();
    }

    void ClosePreview()
    {
        if (_preview == null) return;
        FeatureCard.Close(this);
        Visitors.Leave(this);
        _preview = null;
        PreviewHost.Children.Clear();
        PreviewHost.Visibility = Visibility.Collapsed;
        PageArea.Visibility = Visibility.Visible;
    }

    string CurrentFile() => _page switch
    {
        NotebookPage.Today => Store.TodayFile(),
        NotebookPage.Tasks => Store.TasksFile,
        NotebookPage.SideNotes => Store.SideNotesFile,
        NotebookPage.Passwords => Store.PasswordsFile,
        _ => _dayFile ?? Store.TodayFile(),
    };

    void BuildPageList()
    {
        // The day that is open is passed in so it is not removed while it is still empty.
        Store.PruneEmptyDays(_dayFile);
        PageList.Children.Clear();
        var s = _services.Settings.Current;

        // "YOUR PAGES" carries its own fold arrow, the same as the daily journal's.
        var pagesOpen = !s.NotebookPagesFolded;
        PageList.Children.Add(SectionHeading("YOUR PAGES", pagesOpen,
            () => _services.Settings.Update(a => a.NotebookPagesFolded = !a.NotebookPagesFolded)));
        if (pagesOpen) foreach (var (page, title, hint) in new[]
        {
            (NotebookPage.Today, "TODAY", "today's note"),
            (NotebookPage.Tasks, "TASKS", "your checklist"),
            (NotebookPage.SideNotes, "SIDE NOTES", "odds and ends"),
            (NotebookPage.Passwords, "PASSWORDS", "kept hidden until you ask"),
        })
            PageList.Children.Add(Row(title, hint, _preview is { } previewing ? previewing == page : _page == page && _dayFile == null,
                () => ShowPage(page),
                locked: !Edition.IsFull && page is not (NotebookPage.Today or NotebookPage.Day)));

        // "DAILY JOURNAL" is a heading with its own fold arrow, with the calendar on
        // the same line; the dated days are listed below it, and the headings of
        // the day expanded there hang beneath that day.
        var journalOpen = !s.NotebookJournalFolded;
        if (_daysHeading == null)
        {
            _daysHeading = new DockPanel { Margin = new Thickness(0, 12, 0, 8) };
            // The calendar hangs on the right of this same line, with its own space
            // rather than sharing a crowded row with the "DAILY JOURNAL" title.
            DockPanel.SetDock(CalendarButton, Dock.Right);
            _daysHeading.Children.Add(CalendarButton);
            var journalTitle = SectionHeading("DAILY JOURNAL", journalOpen,
                () => _services.Settings.Update(a => a.NotebookJournalFolded = !a.NotebookJournalFolded));
            journalTitle.Margin = new Thickness(0);
            _daysChevron = (TextBlock)journalTitle.Tag;
            _daysHeading.Children.Add(journalTitle);
        }
        _daysChevron.Text = journalOpen ? "▾" : "▸";
        PageList.Children.Add(_daysHeading);

        // Folding away the DAILY JOURNAL hides the dated days written below it. The
        // calendar stays: it is on the heading's own line.
        if (!journalOpen) return;

        var now = DateTime.Now;
        var today = DateOnly.FromDateTime(now);
        var todayFile = Store.TodayFile();
        AddJournalRow(todayFile, now.ToString("ddd d MMM", CultureInfo.CurrentCulture).ToUpperInvariant(), "today",
                      _preview is null && _page == NotebookPage.Today, () => ShowPage(NotebookPage.Today), null);
        // Today is listed above on its own row and left out here. At most 30 further days are
        // listed.
        foreach (var (date, file) in Store.DailyNotes().Where(d => d.Date != today).Take(30))
        {
            AddJournalRow(file, date.ToString("ddd d MMM", CultureInfo.CurrentCulture).ToUpperInvariant(),
                date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                _preview is null && _page == NotebookPage.Day && _dayFile == file, () => OpenDayFile(file), () => DeleteDayFile(file, date));
        }
    }

    internal void ExpandDay(string file) { _expandedDay = file; BuildPageList(); }

    void OpenDayFile(string file)
    {
        ClosePreview();
        Flush();
        _page = NotebookPage.Day;
        _dayFile = file;
        _revealed = false;
        BuildPageList();
        Load();
    }

    // A heading with a fold arrow; its Tag holds the arrow so it can be turned later.
    StackPanel SectionHeading(string text, bool open, Action toggle)
    {
        var chevron = new TextBlock
        {
            Text = open ? "▾" : "▸", FontSize = 15, Width = 18,
            Foreground = (Brush)FindResource("InkBrush"), VerticalAlignment = VerticalAlignment.Center,
        };
        var heading = new StackPanel
        {
            Orientation = Orientation.Horizontal, Cursor = Cursors.Hand,
            Background = Brushes.Transparent, Margin = new Thickness(0, 0, 0, 10),
            Tag = chevron,
            ToolTip = "Show or hide this list",
            Children =
            {
                chevron,
                new TextBlock { Text = text, Style = (Style)FindResource("Label"), VerticalAlignment = VerticalAlignment.Center },
            },
        };
        heading.MouseLeftButtonUp += (_, _) => { toggle(); BuildPageList(); };
        AutomationProperties.SetName(heading, text);
        return heading;
    }

    void AddJournalRow(string file, string title, string hint, bool selected, Action open, Action delete)
    {
        // File paths are compared ignoring case, here and wherever _file and _dayFile are matched.
        var expanded = string.Equals(_expandedDay, file, StringComparison.OrdinalIgnoreCase);
        PageList.Children.Add(Row(title, hint, selected, open, delete, expand: () =>
        {
            _expandedDay = expanded ? null : file;
            BuildPageList();
        }, expanded: expanded));
        if (!expanded) return;

        // The day that is open is read from the editor, so unsaved headings show. Any other day is
        // read from its file, or is empty if the file is missing.
        var day = string.Equals(file, _file, StringComparison.OrdinalIgnoreCase) && _page is
            NotebookPage.Today or NotebookPage.Day
            ? Editor.Markdown : File.Exists(file) ? SafeRead(file) : "";
        var rows = MarkdownEditor.Headings(day, true);
        var list = new StackPanel { Margin = new Thickness(14, -4, 0, 12) };
        if (rows.Count == 0)
            list.Children.Add(new TextBlock
            {
                Text = "No headings yet. Select a line and press H1, H2 or H3.",
                Style = (Style)FindResource("Soft"), FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
            });
        for (var i = 0; i < rows.Count; i++)
        {
            var index = i;
            var (level, name) = rows[i];
            var text = new TextBlock
            {
                Text = name, FontSize = level == 1 ? 14.5 : 13.5,
                FontWeight = level == 1 ? FontWeights.Bold : FontWeights.Normal,
                Foreground = (Brush)FindResource("InkBrush"), TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness((level - 1) * 10, 0, 0, 0), Padding = new Thickness(6, 3, 6, 3),
            };
            var hit = new Border
            {
                Child = text, Cursor = Cursors.Hand, Background = Brushes.Transparent,
                BorderBrush = (Brush)FindResource("InkBrush"), BorderThickness = new Thickness(2, 0, 0, 0),
                ToolTip = name,
            };
            hit.MouseEnter += (_, _) => hit.Background = (Brush)FindResource("LilacBrush");
            hit.MouseLeave += (_, _) => hit.Background = Brushes.Transparent;
            hit.MouseLeftButtonUp += (_, _) => ShowHeading(file, open, index);
            list.Children.Add(hit);
        }
        PageList.Children.Add(list);
    }

    // Opens the day first when it is not the one showing, then scrolls to the heading
    // once the editor has laid it out.
    void ShowHeading(string file, Action open, int index)
    {
        if (!string.Equals(file, _file, StringComparison.OrdinalIgnoreCase)
            || _page is not (NotebookPage.Today or NotebookPage.Day))
            open();
        // The scroll waits at Background priority, after open() has loaded the day and the editor
        // has laid it out.
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Editor.ScrollToHeading(index)));
    }

    // One fixed height and one alignment, so Today and Tasks sit on the same line.
    FrameworkElement Row(string title, string hint, bool selected, Action click, Action delete = null,
                         bool locked = false, bool expanded = false, Action expand = null)
    {
        var text = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = title, FontFamily = (FontFamily)FindResource("PixelFont"), FontSize = 15, Margin = new(0, 0, 0, 1) },
                new TextBlock { Text = hint, FontSize = 13, Foreground = (Brush)FindResource("InkSoftBrush") },
            },
        };
        FrameworkElement content = text;
        Button bin = null;
        if (delete != null)
        {
            bin = new Button
            {
                Content = BinPicture(),
                Width = 34,
                Height = 32,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, -6, -8, -6),
                Style = (Style)FindResource("GhostButton"),
                ToolTip = "Delete this day's note\nIts tasks stay in your task list.",
                Visibility = Visibility.Hidden,
            };
            AutomationProperties.SetName(bin, "Delete day");
            bin.Click += (_, e) => { e.Handled = true; delete(); };
            // The bin sits at the right edge and only shows while the pointer is on the row.
            var line = new DockPanel();
            DockPanel.SetDock(bin, Dock.Right);
            line.Children.Add(bin);
            line.Children.Add(text);
            content = line;
        }
        // A page outside this edition is shown faded, padlocked at the right.
        if (locked && delete == null)
        {
            var line = new DockPanel { ToolTip = "Part of the full Desk Pals" };
            var lockPict = Locks.LockImage(26);
            lockPict.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(lockPict, Dock.Right);
            text.Opacity = 0.5;
            line.Children.Add(lockPict);
            line.Children.Add(text);
            content = line;
        }
        Button arrow = null;
        if (expand != null)
        {
            arrow = new Button
            {
                Content = new TextBlock
                {
                    Text = expanded ? "▾" : "▸", FontSize = 17,
                    Foreground = (Brush)FindResource("InkBrush"),
                },
                Width = 28, Height = 32, Padding = new Thickness(0), Margin = new Thickness(-8, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)FindResource("GhostButton"), ToolTip = "Show this day's headings",
            };
            AutomationProperties.SetName(arrow, "Headings of " + title);
            arrow.Click += (_, e) => { e.Handled = true; expand(); };
            var line = new DockPanel();
            DockPanel.SetDock(arrow, Dock.Left);
            line.Children.Add(arrow);
            line.Children.Add(content);
            content = line;
        }
        var inner = new Border
        {
            Child = content, Padding = new Thickness(12, 7, 12, 8),
            BorderThickness = new Thickness(3),
            BorderBrush = (Brush)FindResource("InkBrush"),
            Background = (Brush)FindResource(selected ? "BlueBrush" : "WhiteBrush"),
        };
        var card = new Border
        {
            Child = inner, Margin = new Thickness(0, 0, 0, 10),
            Cursor = Cursors.Hand,
            Background = (Brush)FindResource("InkBrush"),
            BorderBrush = (Brush)FindResource("InkBrush"), BorderThickness = new Thickness(0, 0, 0, 4),
        };
        card.MouseLeftButtonUp += (_, e) =>
        {
            // A click on the bin or the arrow also reaches the card's mouse-up. It is ignored here
            // so the row does not open as well.
            if (bin != null && bin.IsMouseOver) return;
            if (arrow != null && arrow.IsMouseOver) return;
            click();
        };
        if (bin != null)
        {
            card.MouseEnter += (_, _) => bin.Visibility = Visibility.Visible;
            card.MouseLeave += (_, _) => bin.Visibility = Visibility.Hidden;
        }
        return card;
    }

    bool Hidden => _page == NotebookPage.Passwords && !_revealed;

    void Load(double? keepOffset = null)
    {
        _file = CurrentFile();
        Editor.NoteFile = _file;
        var (title, sub) = _page != NotebookPage.Day ? Titles(_page) : DayTitles();
        PageTitle.Text = title;
        PageSub.Text = sub;
        DayNav.Visibility = _page is NotebookPage.Today or NotebookPage.Day ? Visibility.Visible : Visibility.Collapsed;
        UpdateDayNav();
        RevealButton.Visibility = _page == NotebookPage.Passwords ? Visibility.Visible : Visibility.Collapsed;
        RevealButton.Content = _revealed ? "Hide passwords" : "Show passwords";
        var sticky = _page == NotebookPage.SideNotes;
        // The editor is hidden both for hidden passwords and on the side notes page, which shows
        // stickies instead.
        Editor.Visibility = Hidden || sticky ? Visibility.Collapsed : Visibility.Visible;
        HiddenNote.Visibility = Hidden ? Visibility.Visible : Visibility.Collapsed;
        StickyScroll.Visibility = sticky ? Visibility.Visible : Visibility.Collapsed;
        NewStickyButton.Visibility = sticky ? Visibility.Visible : Visibility.Collapsed;
        DeleteDayButton.Visibility = _page is NotebookPage.Today or NotebookPage.Day ? Visibility.Visible : Visibility.Collapsed;
        DeleteDayButton.ToolTip = _page == NotebookPage.Today
            ? "Clear today's note\nThe tasks stay in your task list."
            : "Delete this day's note\nThe tasks stay in your task list.";
        // Hover buttons from the last page never stay over the new one.
        HideHover();
        DayHeading.Visibility = _page is NotebookPage.Today or NotebookPage.Day ? Visibility.Visible : Visibility.Collapsed;
        SavedText.Text = "";
        // A tidied view is for reading; editing restores the day's own order. When this
        // Load is only the store changing under the open page, hold the tidy order so
        // the list being looked at, like the caret, does not keep jumping about.
        if (_page == NotebookPage.Tasks && !keepOffset.HasValue) Store.TidyTasks();
        Editor.TimeColumn = _page is NotebookPage.Today or NotebookPage.Day;
        Editor.HideTimes = _services.Settings.Current.HideNoteTimes;
        ShowTimesButton();
        // While _loading is set, the Edited handlers ignore the text being put in the editor.
        _loading = true;
        try
        {
            Editor.DatedTasks = _page == NotebookPage.Tasks;
            // Hidden passwords, the side notes page and a missing file all load as empty text.
            var text = "";
            _unread = false;
            if (!(Hidden || sticky) && File.Exists(_file))
            {
                try { text = File.ReadAllText(_file); }
                // A note that cannot be read right now is never written over until it has been read.
                catch (IOException) { _unread = true; }
            }
            _dayHeading = "";
            if (_page is NotebookPage.Today or NotebookPage.Day)
                text = SplitHeading(text);
            Editor.Markdown = text;
            // The saved copy is taken from the editor after it has parsed the text. A note that is
            // only reformatted on load therefore does not count as changed.
            _savedText = Editor.Markdown;
            // A missing file gets DateTime.MinValue, the same value the poller uses, so no reload
            // is triggered.
            _stamp = File.Exists(_file) && !_unread ? File.GetLastWriteTimeUtc(_file) : DateTime.MinValue;
        }
        finally { _loading = false; }
        if (_unread) SavedText.Text = "Could not read the note";
        // A new page starts with no typed lines, no card and no bells.
        RemindersForNewPage();
        ShowDayHeading();
        RefreshTasksBox();
        // When only the store changed under the open page and a sticky is being typed
        // in, the side panel is left alone so the sticky keeps its place.
        if (!keepOffset.HasValue || !StickyHasFocus()) RefreshSidePanel();
        if (sticky)
        {
            BuildStickies();
            return;
        }
        if (!Hidden)
        {
            if (!keepOffset.HasValue) Editor.Focus();
            // A reload keeps the scroll where it was, once the document has been
            // laid out again.
            if (keepOffset is { } offset)
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => Editor.ScrollToVerticalOffset(offset)));
            else if (_page != NotebookPage.Day)
            // The work being done today belongs with him when he comes back, so its
            // own note opens at the end.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                Editor.CaretPosition = Editor.Document.ContentEnd;
                Editor.ScrollToEnd();
            }));
        }
    }

    // Polled, rather than watching the file, so it works over every kind of network
    // path with no Windows event to miss. What is on screen is replaced only when
    // nothing has been typed yet: his own unsaved words are kept, and will win.
    internal void RefreshIfChangedElsewhere()
    {
        if (_page == NotebookPage.SideNotes)
        {
            // A sticky being typed in is never rebuilt under the hand.
            if (StickyHasFocus()) return;
            var sideNotesFile = CurrentFile();
            var stamp = File.Exists(sideNotesFile) ? File.GetLastWriteTimeUtc(sideNotesFile) : DateTime.MinValue;
            if (stamp != _stamp)
            {
                _stamp = stamp;
                BuildStickies();
            }
            return;
        }
        if (Hidden || Editor.IsKeyboardFocusWithin || Editor.Markdown != _savedText) return;   // never trample a note being written
        var file = CurrentFile();
        var fileStamp = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
        // When the open page now resolves to a different file than the one loaded, it is loaded
        // fresh without keeping the scroll.
        if (file != _file)
        {
            if (!StickyHasFocus()) { Load(); BuildPageList(); }
        }
        else if (fileStamp != _stamp) { Load(Editor.VerticalOffset); BuildPageList(); }
    }

    internal void Flush()
    {
        _autosave.Stop();
        if (_page == NotebookPage.SideNotes)
        {
            CommitStickies();
            return;
        }
        // Nothing is written for hidden passwords, for a note that could not be read, or before
        // the first Load has set a file.
        if (_unread) SavedText.Text = "Could not read the note";
        if (Hidden || _unread || _file.Length == 0) return;
        var text = Editor.Markdown;
        // Unchanged text is never written, so an idle autosave does not touch the file's time.
        if (text == _savedText) return;

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // The split-off heading is put back in front with one blank line. The file is written
            // as UTF-8 without a byte order mark.
            File.WriteAllText(_file, _page is NotebookPage.Today or NotebookPage.Day && _dayHeading.Length > 0
                ? _dayHeading + Environment.NewLine + Environment.NewLine + text
                : text, new System.Text.UTF8Encoding(false));
            _savedText = text;
            // The stamp is taken from this write, so the poller does not treat the note's own save
            // as a change made elsewhere.
            _stamp = File.GetLastWriteTimeUtc(_file);
            SavedText.Text = "Saved";
            // Tasks are read elsewhere too, so the others are told; an expanded day
            // gets its headings list rebuilt from the new text.
            if (_page == NotebookPage.Tasks) TellOthers();
            else if (string.Equals(_expandedDay, _file, StringComparison.OrdinalIgnoreCase))
                Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)BuildPageList);
        }
        catch (Exception ex)
        {
            Log.Error("Could not save the note", ex);
            SavedText.Text = "Could not save";
        }
    }

    void TellOthers()
    {
        // OnStoreChanged returns early while this is set, so a change raised during the call is
        // not reloaded in this window.
        _selfNotify = true;
        try { Store.NotifyChanged(); }
        finally { _selfNotify = false; }
    }

    // The checklist and the stickies are shared with other windows. A change made
    // elsewhere is shown here at once, unless the editor holds unsaved words that
    // the file's copy would overwrite.
    void OnStoreChanged()
    {
        if (_selfNotify) return;
        Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            RefreshTasksBox();
            // Do not rebuild the side panel while a sticky has focus: rebuilding
            // clears the whole panel.
            if (!StickyHasFocus()) RefreshSidePanel();
            if (_page == NotebookPage.Tasks)
            {
                // The checklist is reloaded only when nothing unsaved is in the editor, and the
                // scroll is kept.
                if (!Hidden && Editor.Markdown == _savedText) Load(Editor.VerticalOffset);
            }
            else if (_page == NotebookPage.SideNotes)
            {
                if (!StickyHasFocus())
                {
                    // The stamp is refreshed before rebuilding, so the poller does not rebuild a
                    // second time.
                    _stamp = File.Exists(_file) ? File.GetLastWriteTimeUtc(_file) : DateTime.MinValue;
                    BuildStickies();
                }
            }
            BuildPageList();
        }));
    }

    # region Picking a day from a calendar, and paging through the days
    static Image BinPicture()
    {
        var bin = new Image
        {
            Source = PixelIcons.Bin(),
            Width = 22,
            Height = 24,
            SnapsToDevicePixels = true,
        };
        RenderOptions.SetBitmapScalingMode(bin, BitmapScalingMode.NearestNeighbor);
        return bin;
    }

    // The date the open page is about: today, or a day's own file. Tasks and
    // the side notes are not dated.
    DateOnly? PageDay() => _page == NotebookPage.Today
            ? DateOnly.FromDateTime(DateTime.Now)
            : _page == NotebookPage.Day
                && DateOnly.TryParseExact(Path.GetFileNameWithoutExtension(_file), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    // The checklist beside the note, for the day he is looking at. Today and every
    // dated day share this box. Only the Tasks page keeps the big editable list instead.
    void RefreshTasksBox()
    {
        TasksBoxList.Children.Clear();
        var day = PageDay();
        // Undated pages have no tasks box.
        var items = day == null
            ? []
            : Store.GetTasks().Where(t => t.Date == day.Value).ToList();
        // The box is hidden when the day has no tasks or in the limited edition.
        TasksBox.Visibility = items.Count == 0 || !Edition.IsFull ? Visibility.Collapsed : Visibility.Visible;
        if (items.Count == 0 || !Edition.IsFull) return;
        TasksBoxCount.Text = $"{items.Count(t => t.Done)} of {items.Count} done";
        foreach (var task in items)
            TasksBoxList.Children.Add(TaskRows.Create(task, Store, () => RefreshTasksBox(),
                text => RemindRequested?.Invoke(text),
                text => SavedText.Text = text));
    }

    (string Title, string Sub) DayTitles()
    {
        if (PageDay() is not { } day) return ("Notes", "");
        // A day in another year shows that year in its subtitle.
        return ((day.ToString("dddd d MMMM", Here)),
                day.Year == DateTime.Now.Year
                    ? "An earlier day. Just type; it saves by itself."
                    : day.Year + ". Just type; it saves by itself.");
    }

    // Dated days with notes, and today, oldest first, used by the arrows to step through them.
    List<DateOnly> DaysWithNotes()
    {
        Store.PruneEmptyDays(_dayFile);
        // Today is always a stop for the arrows, even with no file. Distinct stops it appearing
        // twice when it has one.
        return Store.DailyNotes().Select(d => d.Date).Append(DateOnly.FromDateTime(DateTime.Now)).Distinct().OrderBy(d => d).ToList();
    }

    void UpdateDayNav()
    {
        if (DayNav.Visibility != Visibility.Visible || PageDay() is not { } day) return;
        var all = DaysWithNotes();
        PrevDayButton.IsEnabled = all.Any(d => d < day);
        NextDayButton.IsEnabled = all.Any(d => d > day);
    }

    // Steps to the nearest earlier or later day with a note.
    void StepDay(int direction)
    {
        if (PageDay() is not { } day) return;
        var all = DaysWithNotes();
        // Left takes the latest day before the open one; right takes the earliest day after it. If
        // there is none, nothing happens.
        var target = direction < 0
            ? all.Where(d => d < day).Select(d => (DateOnly?)d).LastOrDefault()
            : all.Where(d => d > day).Select(d => (DateOnly?)d).FirstOrDefault();
        if (target is { } to) OpenDay(to);
    }

    // Open a day that already has its own note file; today opens the live Today page.
    internal void OpenDay(DateOnly day)
    {
        if (day == DateOnly.FromDateTime(DateTime.Now)) { ShowPage(NotebookPage.Today); return; }
        var entry = Store.DailyNotes().FirstOrDefault(d => d.Date == day);
        if (entry.File == null) return;   // no file yet; there is nothing to open in the editor
        Flush();
        _page = NotebookPage.Day;
        _dayFile = entry.File;
        _revealed = false;
        BuildPageList();
        Load();
    }

    void OpenCalendar()
    {
        // Pressing the button while the calendar is open closes it.
        if (_calendar is { IsOpen: true }) { _calendar.IsOpen = false; return; }
        var day = PageDay() ?? DateOnly.FromDateTime(DateTime.Now);
        _calendarMonth = new DateOnly(day.Year, day.Month, 1);
        // The popup is made once and kept; only its content is rebuilt.
        _calendar ??= new Popup
        {
            PlacementTarget = CalendarButton,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.None,
            VerticalOffset = 6,
        };
        _calendar.Child = BuildCalendar(_calendarMonth);
        _calendar.IsOpen = true;
    }

    // The calendar card the popup shows, for the given month.
    internal Border BuildCalendar(DateOnly month)
    {
        // The shown month is also stored, so reopening and the month arrows start from it.
        var shown = _calendarMonth = month;
        var today = DateOnly.FromDateTime(DateTime.Now);
        var pageDay = PageDay();
        var withNotes = new HashSet<DateOnly>(DaysWithNotes());
        var ink = (Brush)FindResource("InkBrush");
        var inkSoft = (Brush)FindResource("InkSoftBrush");

        var box = new StackPanel { Width = 266 };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        Button Nav(string text, int months)
        {
            var b = new Button
            {
                Content = text, Width = 34, Padding = new Thickness(0, 2, 0, 3), FontSize = 15,
                ToolTip = months < 0 ? "Earlier month" : "Later month",
            };
            b.Click += (_, _) =>
            {
                // The arrows rebuild from the month captured for this card, not from whatever the
                // field holds later.
                if (_calendar != null) _calendar.Child = BuildCalendar(shown.AddMonths(months));
            };
            return b;
        }
        var back = Nav("<", -1);
        DockPanel.SetDock(back, Dock.Left);
        head.Children.Add(back);
        var forward = Nav(">", 1);
        DockPanel.SetDock(forward, Dock.Right);
        head.Children.Add(forward);
        head.Children.Add(new TextBlock
        {
            Text = shown.ToString("MMMM yyyy", Here).ToUpperInvariant(),
            FontFamily = (FontFamily)FindResource("PixelFont"), FontSize = 17, Foreground = ink,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        });
        box.Children.Add(head);

        var days = new UniformGrid { Columns = 7, Margin = new Thickness(0, 0, 0, 4) };
        // The calendar follows the current culture's first day of the week.
        var first = Here.DateTimeFormat.FirstDayOfWeek;
        for (var i = 0; i < 7; i++)
        {
            // The day names are rotated to start at the culture's first weekday. With Monday
            // first, i = 6 gives (1 + 6) % 7 = 0, which is Sunday, in the last column.
            var name = Here.DateTimeFormat.GetShortestDayName((DayOfWeek)(((int)first + i) % 7));
            days.Children.Add(new TextBlock
            {
                Text = name.ToUpperInvariant(), FontSize = 12, FontWeight = FontWeights.Bold,
                Foreground = inkSoft, HorizontalAlignment = HorizontalAlignment.Center,
            });
        }
        box.Children.Add(days);

        var grid = new UniformGrid { Columns = 7 };
        // This is the number of blank cells before the 1st, counted from the culture's first
        // weekday. With Monday first (1) and a month starting on a Sunday (0), (0 - 1 + 7) % 7 = 6
        // blanks. The + 7 keeps the result non-negative.
        var before = ((int)shown.DayOfWeek - (int)first + 7) % 7;
        for (var i = 0; i < before; i++) grid.Children.Add(new Border { Height = 34 });
        for (var day = 1; day <= DateTime.DaysInMonth(shown.Year, shown.Month); day++)
        {
            var date = new DateOnly(shown.Year, shown.Month, day);
            // Only days with a note are clickable; other cells have no click handler.
            var has = withNotes.Contains(date);
            var selected = pageDay != null && date == pageDay.Value;
            // Today always shows: the bordered square on its own number, whether or
            // not a note has been written for it yet.
            var isToday = date == today;
            // Days with a note are in plain ink; the others are faded grey to say
            // they cannot be opened.
            var number = new TextBlock
            {
                Text = day.ToString(Here), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, FontSize = 15,
                FontWeight = has ? FontWeights.Bold : FontWeights.Normal,
                Foreground = selected ? (Brush)FindResource("CardBrush")
                    : has ? ink
                    : new SolidColorBrush(Color.FromRgb(0xB4, 0xB2, 0xC8)),
            };
            var cell = new Border
            {
                Height = 32, Margin = new Thickness(2), CornerRadius = new CornerRadius(7),
                Child = number,
                Background = selected ? ink
                    // Days with a note are filled blue; the viewed day is inked.
                    : has ? (Brush)FindResource("BlueBrush")
                    : Brushes.Transparent,
                BorderBrush = ink,
                // Today keeps its bordered square even when the viewed day is
                // another one, so "now" stays visible while choosing a day.
                BorderThickness = new Thickness(isToday ? 2.5 : 0),
                Cursor = has ? Cursors.Hand : Cursors.Arrow,
                ToolTip = has ? (isToday ? "Today" : "Open this day's note")
                    : date > today ? "Not here yet" : "Nothing written this day",
            };
            AutomationProperties.SetName(cell, date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                + (has ? " has a note" : " has no note"));
            if (has)
            {
                // The viewed day keeps its ink fill when hovered.
                cell.MouseEnter += (_, _) => { if (!selected) cell.Background = (Brush)FindResource("LilacBrush"); };
                cell.MouseLeave += (_, _) => { if (!selected) cell.Background = (Brush)FindResource("BlueBrush"); };
                cell.MouseLeftButtonUp += (_, _) =>
                {
                    // A day with a note: opening it is how he gets back to old notes.
                    if (_calendar != null) _calendar.IsOpen = false;
                    OpenDay(date);
                };
            }
            grid.Children.Add(cell);
        }
        box.Children.Add(grid);

        var todayButton = new Button { Content = "TODAY", Margin = new Thickness(0, 10, 0, 0),
            Style = (Style)FindResource("PixelButtonPrimary"), Padding = new Thickness(10, 3, 10, 5), FontSize = 14 };
        todayButton.Click += (_, _) => { if (_calendar != null) _calendar.IsOpen = false; OpenDay(today); };
        box.Children.Add(todayButton);

        return new Border
        {
            Child = box, Padding = new Thickness(14), CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 6, 6),
            Background = (Brush)FindResource("CardBrush"), BorderBrush = ink, BorderThickness = new Thickness(3),
            Effect = new DropShadowEffect { Color = Color.FromRgb(0x3B, 0x2A, 0x55), Opacity = 0.35, BlurRadius = 0, ShadowDepth = 5, Direction = 315 },
        };
    }

    void DeleteDayFile(string file, DateOnly day)
    {
        if (!PixelDialog.Confirm(this, "Delete this day's note?",
            $"The note for {day.ToString("dddd d MMMM", CultureInfo.CurrentCulture)} is removed from your notebook. Its tasks stay in your task list.",
            "Delete", "Keep it", true)) return;
        var open = _page == NotebookPage.Day && string.Equals(_dayFile, file, StringComparison.OrdinalIgnoreCase);
        // A pending autosave is stopped so it cannot write the deleted note back to its file.
        if (open) _autosave.Stop();
        Store.DeleteDay(file);
        if (open)
        {
            // Opening a day sets _dayFile; after it is gone, fall back to Today instead
            // of Load() opening a file that no longer exists.
            _page = NotebookPage.Today;
            _dayFile = null;
            BuildPageList();
            Load();
        }
        else BuildPageList();
    }

    void DeleteCurrentDay()
    {
        if (_page is not (NotebookPage.Today or NotebookPage.Day)) return;
        var isToday = _page == NotebookPage.Today;
        if (!PixelDialog.Confirm(this,
            isToday ? "Clear today's note?" : "Delete this day's note?",
            (isToday ? "Everything written in today's note is removed." : "This day's note is removed from your notebook.") + " Its tasks stay in your task list.",
            "Delete", "Keep it", true)) return;
        // The same applies here: a pending autosave must not write back the day being deleted.
        _autosave.Stop();
        Store.DeleteDay(_file);
        // Clearing Today stays on Today, which then loads empty. Deleting another day falls back
        // to Today.
        if (!isToday)
        {
            _page = NotebookPage.Today;
            _dayFile = null;
        }
        BuildPageList();
        Load();
    }
    #endregion

    #region Hovering to add a task or remind about a line
    void OnEditorMouseMove(object sender, MouseEventArgs e) => HoverAt(e.GetPosition(Editor));

    internal void HoverAt(Point at)
    {
        // While the pointer is on the hover buttons, they are left alone so they can be clicked.
        if (Hidden || (HoverActions.IsVisible && HoverActions.IsMouseOver)) return;
        // Any plain line of a day, or of the Today page, can take a reminder, with
        // no marker needed. On the Tasks page the hover shows the task's own buttons.
        if (_page is NotebookPage.Today or NotebookPage.Day) { HoverDayLine(at); return; }
        if (_page != NotebookPage.Tasks) return;
        // Only a line that parses as a task with some text gets the task buttons.
        if (Editor.HoveredTask(at) is not { } hit || NoteStore.ParseTask(hit.Text, hit.LineIndex) is not { } task
            || task.Text.Trim().Length == 0)
        { HideHover(); return; }
        var (_, top, height, _) = hit;
        if (_hoverLine == task.LineIndex && HoverActions.IsVisible) return;
        // The task buttons act on the stored checklist, so the editor's text is written first.
        Flush();
        _hoverLine = task.LineIndex;
        HoverButtons.Children.Clear();

        foreach (var button in TaskRows.Buttons(task, Store, DateOnly.FromDateTime(DateTime.Now),
            () => { HideHover(); Load(Editor.VerticalOffset); BuildPageList(); },
            text => RemindRequested?.Invoke(text),
            text => SavedText.Text = text))
            HoverButtons.Children.Add(button);

        // 16 is half the height the task buttons are given, so they are centred on the task.
        HoverActions.Margin = new Thickness(0, Math.Max(0, top + height / 2 - 16), 16, 0);
        HoverActions.Visibility = Visibility.Visible;
    }

    void HideHover()
    {
        _hoverLine = -1;
        HoverActions.Visibility = Visibility.Collapsed;
    }

    // Later than the editor's own mouse-move, so the hover button can be given a
    // chance to receive the pointer before it is taken away.
    void HideHoverSoon() => Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
    {
        // The buttons hide only if the pointer ended up on neither the editor nor the buttons.
        if (!HoverActions.IsMouseOver && !Editor.IsMouseOver) HideHover();
    }));
    #endregion

    #region Side notes as stickies
    /// <summary>
    /// This checks whether any sticky box, on the page or in the side panel, holds the keyboard.
    /// </summary>
    bool StickyHasFocus() =>
        _stickyBoxes.Concat(_sideBoxes).Any(s => s.Board.IsKeyboardFocused);

    // Saves every sticky whose pause timer is still waiting.
    void CommitStickies()
    {
        foreach (var (index, board, timer) in _stickyBoxes.Concat(_sideBoxes).ToList())
        {
            // Only a sticky with its pause timer still running has unsaved text; a stopped timer
            // means it was already saved.
            if (!timer.IsEnabled) continue;   // nothing waiting: never saved twice
            timer.Stop();
            SaveSticky(index, board.Text);
        }
    }

    internal void SaveSticky(int index, string text)
    {
        _selfNotify = true;
        try { Store.UpdateSticky(index, text); }
        finally { _selfNotify = false; }
        // The stamp is refreshed after the write, so the poller does not rebuild the stickies from
        // this save.
        if (_page == NotebookPage.SideNotes) _stamp = File.Exists(Store.SideNotesFile) ? File.GetLastWriteTimeUtc(Store.SideNotesFile) : DateTime.MinValue;
        SavedText.Text = "Saved";
        TellOthers();
    }

    void AddSticky()
    {
        CommitStickies();
        _selfNotify = true;
        int index;
        try { index = Store.AddSticky(""); }
        finally { _selfNotify = false; }
        // The new sticky gets focus once the rebuilt page is laid out.
        BuildStickies(index);
    }

    void BuildStickies(int? focusIndex = null)
    {
        // Flush the open sticky's pending text first: Build below clears every box
        // and rebuilds from disk, so an unsaved edit would otherwise be lost.
        CommitStickies();
        StickyWrap.Children.Clear();
        _stickyBoxes.Clear();
        // The NEW STICKY card is always first.
        StickyWrap.Children.Add(NewStickyCard());

        var all = Store.GetStickies();
        // Every sticky knows its own shade: where it falls when all of them are put together.
        var shade = new Dictionary<int, int>();
        foreach (var s in all.OrderBy(s => s.Index))
        {
            // Each sticky's shade is its day number plus how many stickies with a lower index
            // share that day. Two stickies written on a day whose DayNumber is 739000 get 739000
            // and 739001, so after the modulo in StickyCard they land on neighbouring colours. A
            // sticky with no time counts as day 0.
            var day = (s.When is { } w ? DateOnly.FromDateTime(w) : new DateOnly()).DayNumber;
            shade[s.Index] = day + all.Count(o => o.Index < s.Index && (o.When is { } ow ? DateOnly.FromDateTime(ow) : new DateOnly()).DayNumber == day);
        }

        // Stickies are shown newest first. Ones with no time sort last, and ties go by the higher
        // index.
        foreach (var sticky in all.OrderByDescending(s => s.When ?? DateTime.MinValue).ThenByDescending(s => s.Index))
            StickyWrap.Children.Add(StickyCard(sticky, shade[sticky.Index], _stickyBoxes));

        // If no box has that index, the default tuple's Board is null and nothing is focused.
        if (focusIndex is { } focus && _stickyBoxes.FirstOrDefault(s => s.Index == focus).Board is { } board)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
            {
                board.Focus();
                StickyScroll.ScrollToTop();
            }));
    }

    // The same shades as the side notes page, for the side panel.
    static Dictionary<int, int> Shades(IReadOnlyList<Sticky> all)
    {
        var shade = new Dictionary<int, int>();
        // This must stay the same sum as in BuildStickies, so a sticky keeps its colour between
        // the side notes page and the side panel.
        foreach (var s in all.OrderBy(o => o.Index))
        {
            var day = (s.When is { } w ? DateOnly.FromDateTime(w) : new DateOnly()).DayNumber;
            shade[s.Index] = day + all.Count(o => o.Index < s.Index && (o.When is { } ow ? DateOnly.FromDateTime(ow) : new DateOnly()).DayNumber == day);
        }
        return shade;
    }
    #endregion

    #region Times off, the panel folding away, and the day's own side notes
    void ShowTimesButton()
    {
        TimesButton.Visibility = _page is NotebookPage.Today or NotebookPage.Day ? Visibility.Visible : Visibility.Collapsed;
        var hidden = _services.Settings.Current.HideNoteTimes;
        // A clock face, struck through while the times are hidden.
        var ink = (Brush)FindResource("InkBrush");
        var clock = new Canvas { Width = 18, Height = 18, Opacity = hidden ? 0.3 : 0.6, IsHitTestVisible = false };
        clock.Children.Add(new Ellipse { Width = 16, Height = 16, Stroke = ink, StrokeThickness = 2, Margin = new Thickness(1) });
        clock.Children.Add(new System.Windows.Shapes.Path { Data = Geometry.Parse("M9,4 V9 H13"), Stroke = ink, StrokeThickness = 2 });
        if (hidden) clock.Children.Add(new Line { X1 = 2, Y1 = 16, X2 = 16, Y2 = 2, Stroke = ink, StrokeThickness = 2 });
        TimesButton.Content = clock;
        TimesButton.ToolTip = _services.Settings.Current.HideNoteTimes
            ? "Show the time in front of each entry"
            : "Leave the times out and show only the text";
    }

    void ToggleSidePanel()
    {
        _services.Settings.Update(s => s.SideNotesCollapsed = !s.SideNotesCollapsed);
        ApplySideCollapse();
        // The window grows or shrinks by the panel's width, so the note keeps its room.
        MakeRoomForPanel();
    }

    void ApplySideCollapse()
    {
        // In the limited edition the panel and its show button always stay hidden.
        if (!Edition.IsFull) { SidePanel.Visibility = Visibility.Collapsed; SideShowButton.Visibility = Visibility.Collapsed; return; }
        var collapsed = _services.Settings.Current.SideNotesCollapsed;
        SideShowButton.Visibility = collapsed && PageDay() != null ? Visibility.Visible : Visibility.Collapsed;
        // The panel shows only on a dated page and only while it is not folded.
        SidePanel.Visibility = collapsed || PageDay() == null ? Visibility.Collapsed : Visibility.Visible;
        SidePanel.Width = 338;
        SideScroll.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        SideFooter.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        SideTitle.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        // A sticky can be added from the panel only on today's page.
        SideAddButton.Visibility = collapsed || PageDay() is not { } day || day != DateOnly.FromDateTime(DateTime.Now)
            ? Visibility.Collapsed
            : Visibility.Visible;
        SideCollapseButton.ToolTip = collapsed ? "Show the side notes" : "Fold the side notes away";
        AutomationProperties.SetName(SideCollapseButton, collapsed ? "Show the side notes" : "Fold the side notes");
        SideHeader.BorderThickness = collapsed ? new Thickness(0) : new Thickness(0, 0, 0, 3);
    }

    void MakeRoomForPanel()
    {
        // A maximised or minimised window is left as it is, and _panelExtra does not change.
        if (WindowState != WindowState.Normal) return;
        // _panelExtra is how much width this window has already added for the panel. The change is
        // the gap between what the panel needs now (338 wide plus a 16 margin = 354) and that
        // amount. Folding the panel asks for 0 - _panelExtra, which gives back only what was
        // added.
        var change = (SidePanel.Visibility == Visibility.Visible ? SidePanel.Width + SidePanel.Margin.Left : 0) - _panelExtra;
        // Changes under half a pixel are ignored. This covers the 0 - 0 case on every refresh.
        if (Math.Abs(change) < .5) return;
        var work = Monitors.WorkAreaAt(new(Left + Width / 2, Top + Height / 2));
        // The new width is clamped to the screen's work area and to MinWidth. Starting at 1000 on
        // a 1200-wide work area, opening the panel gives 1200, not 1354.
        var width = Math.Max(MinWidth, Math.Min(Width + change, work.Width));
        // The growth actually taken is recorded, not the growth asked for. In the 1000-to-1200
        // case this is 200, so folding later shrinks back to 1000.
        _panelExtra += width - Width;
        var centre = Left + Width / 2;
        Width = width;
        // The window keeps its centre where it can. It is then pushed back inside the work area if
        // the new width would spill past either edge.
        Left = Math.Max(work.Left, Math.Min(centre - Width / 2, work.Right - Width));
    }

    void RefreshSidePanel(int? focusIndex = null)
    {
        if (!Edition.IsFull)
        {
            SidePanel.Visibility = Visibility.Collapsed;
            SideShowButton.Visibility = Visibility.Collapsed;
            _sideBoxes.Clear();
            return;
        }
        var day = PageDay();
        // Undated pages drop the panel and forget its boxes.
        SidePanel.Visibility = day == null ? Visibility.Collapsed : Visibility.Visible;
        if (day == null)
        {
            _sideBoxes.Clear();
            SideShowButton.Visibility = Visibility.Collapsed;
            return;
        }
        ApplySideCollapse();
        MakeRoomForPanel();
        // A sticky being typed may still be waiting to save; save it before every
        // box is cleared.
        CommitStickies();
        SideList.Children.Clear();
        _sideBoxes.Clear();
        var all = Store.GetStickies();
        var shade = Shades(all);
        // Only stickies from the viewed day are shown, oldest first, with ties going by index.
        var notes = all.Where(s => s.When is { } w && DateOnly.FromDateTime(w) == day)
                       .OrderBy(s => s.When).ThenBy(s => s.Index).ToList();
        if (notes.Count == 0)
            SideList.Children.Add(new TextBlock
            {
                Text = day == DateOnly.FromDateTime(DateTime.Now)
                    ? "No side note today yet. Press + to add a sticky, or save one from Nerd."
                    : "No side note on this day.",
                Style = (Style)FindResource("Soft"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 8, 12),
            });
        foreach (var sticky in notes)
            SideList.Children.Add(StickyCard(sticky, shade[sticky.Index], _sideBoxes));
        if (focusIndex is { } focus && _sideBoxes.FirstOrDefault(s => s.Index == focus).Board is { } board)
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, (Action)(() =>
            {
                board.Focus();
                SideScroll.ScrollToEnd();
            }));
    }

    void AddStickyForToday()
    {
        // Stickies are added from the panel only while today's page is open.
        if (PageDay() is not { } day || day != DateOnly.FromDateTime(DateTime.Now)) return;
        CommitStickies();
        _selfNotify = true;
        int index;
        try { index = Store.AddSticky(""); }
        finally { _selfNotify = false; }
        // AddSticky ran with _selfNotify set, so the other windows are told here, once the new
        // index is known.
        TellOthers();
        RefreshSidePanel(index);
    }
    #endregion

    #region Sticky cards
    // The paper colours, picked by a sticky's shade: top, bottom and tape.
    static readonly (string Top, string Bottom, string Tape)[] StickyColours =
    [
        ("#FFFBE3", "#FFF3BF", "#FFE88A"),
        ("#FFF1F6", "#FFE0EC", "#FFC4DC"),
        ("#EEF7FF", "#DCEBFF", "#B9D4FF"),
        ("#F0FBF3", "#DDF3E3", "#BFE8CC"),
        ("#FFF5EB", "#FFE6D2", "#FFD0AA"),
        ("#F5F0FF", "#E7DEFF", "#D3C4FF"),
    ];

    /// <summary>
    /// A hex string becomes a brush through WPF's own converter.
    /// </summary>
    static Brush Colour(string hex) => (Brush)new BrushConverter().ConvertFrom(hex)!;

    /// <summary>
    /// An angle of 90 runs the gradient from the top colour down to the bottom one.
    /// </summary>
    static Brush Paper(string top, string bottom) =>
        new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top),
                                (Color)ColorConverter.ConvertFromString(bottom), 90);

    // A card of paper on an ink shadow.
    static Border Paper(Brush colour, UIElement content)
    {
        // Every sticky and the NEW STICKY card share one size, so the wrap panel lines them up in
        // a grid.
        var shadow = new Border
        {
            Width = 262,
            Height = 240,
            Margin = new Thickness(0, 0, 18, 18),
            Background = (Brush)Application.Current.FindResource("InkBrush"),
            BorderBrush = (Brush)Application.Current.FindResource("InkBrush"),
            BorderThickness = new Thickness(0, 0, 0, 5),
        };
        shadow.Child = new Border
        {
            Background = colour,
            BorderBrush = (Brush)Application.Current.FindResource("InkBrush"),
            BorderThickness = new Thickness(3),
            Child = content,
        };
        return shadow;
    }

    Border NewStickyCard()
    {
        var content = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = "+",
                    FontFamily = (FontFamily)FindResource("PixelFont"),
                    FontSize = 44,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = (Brush)FindResource("InkBrush"),
                },
                new TextBlock
                {
                    Text = "NEW STICKY",
                    FontFamily = (FontFamily)FindResource("PixelFont"),
                    FontSize = 15,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = (Brush)FindResource("InkBrush"),
                },
            },
        };
        var card = Paper(Paper("#F6F9FF", "#E6EEFF"), content);
        card.Cursor = Cursors.Hand;
        card.MouseLeftButtonUp += (_, _) => AddSticky();
        AutomationProperties.SetName(card, "New sticky note");
        return card;
    }

    Border StickyCard(Sticky sticky, int shade, List<(int Index, TextBox Board, DispatcherTimer Save)> into)
    {
        // A shade is never negative, because DayNumber starts at 0. Six colours means 739001 % 6
        // picks the sixth entry.
        var (top, bottom, tape) = StickyColours[shade % StickyColours.Length];
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var head = new DockPanel { Margin = new Thickness(14, 8, 8, 0) };
        var bin = new Button
        {
            Content = BinPicture(),
            Width = 34,
            Height = 32,
            Padding = new Thickness(0),
            Style = (Style)FindResource("GhostButton"),
            ToolTip = "Delete this sticky",
            Visibility = Visibility.Hidden,
            Margin = new Thickness(0, -4, 0, -4),
        };
        AutomationProperties.SetName(bin, "Delete sticky");
        DockPanel.SetDock(bin, Dock.Right);
        head.Children.Add(bin);
        head.Children.Add(new TextBlock
        {
            Text = sticky.When is { } when ? when.ToString("dd/MM/yyyy  HH:mm", CultureInfo.InvariantCulture) : "Older notes",
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("InkSoftBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        layout.Children.Add(head);

        var box = new TextBox
        {
            Text = sticky.Text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            FontSize = 15,
            Margin = new Thickness(14, 6, 10, 14),
            Template = Bare(),
        };
        AutomationProperties.SetName(box, "Sticky note");
        Grid.SetRow(box, 1);
        layout.Children.Add(box);

        // A short pause is enough, so a slow sentence is not rewritten after every
        // single letter, and closing or switching pages still saves what is there.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        var index = sticky.Index;
        timer.Tick += (_, _) => { timer.Stop(); SaveSticky(index, box.Text); };
        // Each keystroke restarts the wait.
        box.TextChanged += (_, _) => { timer.Stop(); timer.Start(); SavedText.Text = "Typing..."; };
        into.Add((index, box, timer));

        bin.Click += (_, _) =>
        {
            // An empty sticky is deleted without asking.
            if (box.Text.Trim().Length > 0 && !PixelDialog.Confirm(this, "Delete this sticky?", "It is removed from your side notes.", "Delete", "Keep it", true))
                return;
            // This sticky's own timer is stopped before CommitStickies, so the sticky being
            // deleted is not saved again.
            timer.Stop();
            // A pending edit of another sticky is written first: deleting here
            // rebuilds the panel and would otherwise throw that edit away too.
            CommitStickies();
            _selfNotify = true;
            try { Store.DeleteSticky(index); }
            finally { _selfNotify = false; }
            TellOthers();
            // The stickies are rebuilt wherever this card lives: the side notes page or the side
            // panel.
            if (_page == NotebookPage.SideNotes) BuildStickies();
            else RefreshSidePanel();
        };

        // A strip of tape on the top edge and a folded corner at the bottom right,
        // both in the tape colour.
        var pin = new Border
        {
            Width = 74,
            Height = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -14, 0, 0),
            Background = Colour(tape),
            Opacity = 0.9,
            RenderTransform = new RotateTransform(-3, 37, 10),
            IsHitTestVisible = false,
            BorderBrush = (Brush)FindResource("InkBrush"),
            BorderThickness = new Thickness(2, 0, 2, 0),
        };
        // The tape is drawn above the sticky's text and header.
        Panel.SetZIndex(pin, 5);
        var fold = new Polygon
        {
            Points = [new(26, 0), new(0, 26), new(26, 26)],
            Fill = Colour(tape),
            Stroke = (Brush)FindResource("InkBrush"),
            StrokeThickness = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Width = 26,
            Height = 26,
            Margin = new Thickness(0, 0, -3, -3),
            IsHitTestVisible = false,
        };
        Grid.SetRowSpan(pin, 2);
        Grid.SetRowSpan(fold, 2);
        layout.Children.Add(pin);
        layout.Children.Add(fold);

        var card = Paper(Paper(top, bottom), layout);
        // The bin shows while the pointer is on the card or the sticky is being typed in.
        card.MouseEnter += (_, _) => bin.Visibility = Visibility.Visible;
        // The bin stays while the sticky is being typed in, even after the pointer leaves.
        card.MouseLeave += (_, _) => { if (!box.IsKeyboardFocusWithin) bin.Visibility = Visibility.Hidden; };
        box.LostKeyboardFocus += (_, _) => { if (!card.IsMouseOver) bin.Visibility = Visibility.Hidden; };
        return card;
    }

    /// <summary>
    /// This keeps only the scroll host a TextBox needs by the name PART_ContentHost, with no border
    /// or background, so the paper shows through.
    /// </summary>
    static ControlTemplate Bare()
    {
        return new ControlTemplate(typeof(TextBox))
        {
            VisualTree = new FrameworkElementFactory(typeof(ScrollViewer)) { Name = "PART_ContentHost" },
        };
    }
    #endregion

    // A note written as "# title" keeps its own first line as a heading, shown apart
    // from the body so the editor is only ever about what comes after it.
    string SplitHeading(string text)
    {
        // Only the first non-blank line can be the heading, and only if it starts with "# ". "\n#
        // Trip\n\nPacked" gives the heading "# Trip" and the body "Packed". Blank lines around the
        // heading are dropped.
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        var start = lines.FindIndex(l => l.Trim().Length > 0);
        if (start < 0 || !lines[start].StartsWith("# ", StringComparison.Ordinal) || lines[start].TrimEnd().Length <= 2) return text;
        _dayHeading = lines[start].TrimEnd();
        lines.RemoveRange(0, start + 1);
        while (lines.Count > 0 && lines[0].Trim().Length == 0) lines.RemoveAt(0);
        // The body is joined with the platform newline, whatever newlines the file used.
        return string.Join(Environment.NewLine, lines);
    }

    void ShowDayHeading()
    {
        DayHeading.Inlines.Clear();
        if (_dayHeading.Length == 0) { DayHeading.Visibility = Visibility.Collapsed; return; }
        DayHeading.Inlines.Add(new Run("# ") { Foreground = (Brush)FindResource("InkSoftBrush") });
        // The text after "# " is shown; the prefix is guaranteed by SplitHeading.
        DayHeading.Inlines.Add(new Run(_dayHeading[2..]));
        DayHeading.Visibility = Visibility.Visible;
    }

    static (string Title, string Sub) Titles(NotebookPage page) => page switch
    {
        NotebookPage.Today => ("Today", DateTime.Now.ToString("dddd d MMMM", CultureInfo.CurrentCulture) + ". Just type; it saves by itself."),
        NotebookPage.Tasks => ("Tasks", "Press Enter for the next tick box. Press Enter on an empty one to finish the list."),
        NotebookPage.SideNotes => ("Side notes", "One sticky note for each day. Add as many more as you like."),
        NotebookPage.Passwords => ("Passwords", "A plain file, like a sticky note. A password manager is safer for real secrets."),
        _ => ("Notes", ""),
    };

    static string SafeRead(string file)
    {
        // Only IOException reads as empty; any other failure is passed up to the caller.
        try { return File.ReadAllText(file); }
        catch (IOException) { return ""; }
    }
}
