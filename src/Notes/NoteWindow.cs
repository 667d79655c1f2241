using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DeskPals.App.Licensing;
using DeskPals.App.Pals;
using DeskPals.App.Reminders;
using DeskPals.App.Ui;
using DeskPals.App.Util;

namespace DeskPals.App.Notes;

/// <summary>
/// A quick note box shown above the pal. Text goes to today's note, the
/// tasks, the side notes or the passwords, and the day's tasks sit
/// underneath.
/// </summary>
public partial class NoteWindow : PixelWindow
{
  /// <summary>Bumble shows at most this many cards, so the note stays short.</summary>
  private const int MostCards = 3;

  /// <summary>
  /// Stays null when no reminder desk is given; the reading timer is then never wired and no
  /// reminder cards appear.
  /// </summary>
  private ReminderDesk? _desk;

  /// <summary>The readings already on screen, so a tick does not repaint cards you can see.</summary>
  private string? _shownCards = "";

  /// <summary>
  /// Set once the teaser card is added, so later readings in the same opening never add a second
  /// one.
  /// </summary>
  private bool _teasing;

  public event Action? NotebookRequested;

  public event Action<NoteSaveResult>? Saved;

  public event Action<string>? RemindMoreRequested;

  private readonly NoteStore _store;
  /// <summary>
  /// The 800 ms grace in the watch timer and in ClickedAway is measured from here, so focus lost
  /// while the window is still appearing is ignored.
  /// </summary>
  private readonly DateTime _opened = DateTime.Now;
  /// <summary>
  /// Every way out sets this before Close, so a second Finish, Add or report is refused once
  /// closing has begun.
  /// </summary>
  private bool _closing;
  /// <summary>
  /// Set when the window is closed from outside; Finish then reports without calling Close a second
  /// time.
  /// </summary>
  private bool _goingAway;
  /// <summary>
  /// Once the window has been in front, losing the foreground alone counts as a click away; before
  /// that, only a left click outside the bounds does.
  /// </summary>
  private bool _wasFront;
  /// <summary>
  /// The category a button or shortcut last picked; plain Enter keeps using it until another is
  /// picked.
  /// </summary>
  private NoteCategory? _mode;

  /// <summary>What kind the last added note was.</summary>
  public NoteCategory? LastCategory { get; private set; }

  /// <summary>Notes added with this opening, and where they went.</summary>
  private int _added;
  /// <summary>
  /// MinValue keeps the 1500 ms guard in ClickedAway from applying before the first add.
  /// </summary>
  private DateTime _lastAdd = DateTime.MinValue;
  private string _addedLabel = "";
  /// <summary>
  /// True once adds in this opening went under more than one label; the report then says "your
  /// notes".
  /// </summary>
  private bool _mixed;

  public NoteWindow(NoteStore store, ReminderDesk? reminders = null)
  {
    InitializeComponent();
    _store = store;
    StartReading(reminders);
    _store.Changed += OnStoreChanged;
    Closed += (_, _) => _store.Changed -= OnStoreChanged;

    Owl.Source = SpriteFactory.Get(PalCatalog.Get("Nerd"))[Pose.Idle];

    // Follow edition changes, so the buttons and the task strip stay in step.
    void onEdition() => Dispatcher.BeginInvoke(ApplyEdition);
    Edition.Changed += onEdition;
    // The handler is removed on close so the event does not keep a closed window alive.
    Closed += (_, _) => Edition.Changed -= onEdition;

    TaskButton.Click += (_, _) => Add(NoteCategory.Task, remember: true);
    PasswordButton.Click += (_, _) => Add(NoteCategory.Password, remember: true);
    SideButton.Click += (_, _) => Add(NoteCategory.SideNote, remember: true);
    DailyButton.Click += (_, _) => Add(NoteCategory.Daily, remember: true);
    DoneButton.Click += (_, _) => Finish();

    PrevDay.Click += (_, _) => StepDay(-1);
    NextDay.Click += (_, _) => StepDay(1);

    NotebookButton.Click += (_, _) => OpenNotebook();
    NotebookIcon.Source = PixelIcons.For(NavTarget.Notebook);

    HintsButton.Click += (_, _) =>
    {
      KeysHint.Visibility = KeysHint.IsVisible ? Visibility.Collapsed : Visibility.Visible;
      Input.Focus();
    };

    Input.TextChanged += (_, _) => UpdateSuggestion();

    Input.PreviewKeyDown += (_, e) =>
    {
      var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
      if (e.Key != Key.Enter || shift)
      {
        return;
      }

      // Marked handled so the TextBox does not also insert a line break. Shift+Enter returned
      // above, so it still makes a new line.
      e.Handled = true;
      // Enter on an empty box closes the note, like DONE.
      if (Input.Text.Trim().Length == 0)
      {
        Finish();
        return;
      }

      // remember is false, so a plain Enter never changes the picked category.
      Add(EffectiveCategory(), false);
    };

    // Window PreviewKeyDown tunnels before the TextBox's. Escape, Alt and Ctrl shortcuts are taken
    // here, and once handled they never reach the Enter handler on Input.
    PreviewKeyDown += (_, e) =>
    {
      if (HandleKey(e))
      {
        e.Handled = true;
      }
    };

    Closing += (_, _) => _goingAway = true;
    Deactivated += (_, _) => ClickedAway();

    // Polls the foreground and the mouse as well as Deactivated; both paths end in ClickedAway.
    var watch = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
    watch.Tick += (_, _) =>
    {
      if (_closing || (DateTime.Now - _opened).TotalMilliseconds < 800)
      {
        return;
      }

      if (Native.IsForeground(this))
      {
        _wasFront = true;
        return;
      }

      var cursor = Native.CursorInDips(this);
      var outside = cursor.X < Left || cursor.X > Left + ActualWidth
                  || cursor.Y < Top || cursor.Y > Top + ActualHeight;

      // With a left click inside the window and no prior foreground, the note stays open.
      if (_wasFront || (Native.LeftButtonDown() && outside))
      {
        ClickedAway();
      }
    };

    // _fade is declared further down, but field initializers run before the constructor body, so
    // it already exists here.
    _fade.Tick += (_, _) => { _fade.Stop(); Status.Opacity = 0; };
    Closed += (_, _) =>
    {
      watch.Stop();
      _fade.Stop();
    };

    Loaded += (_, _) =>
    {
      // Newly created windows keep losing the focus fight unless we
      // assert ourselves once the handle exists.
      Activate();
      Native.Raise(this);
      Input.Focus();
      watch.Start();
    };

    // The height follows the content, so every resize re-pins the bottom edge to the anchor.
    SizeChanged += (_, _) => KeepAboveAnchor();
    ApplyEdition();
    RefreshTasks(true);
  }

  /// <summary>Repaints the task strip when the notes change elsewhere.</summary>
  private void OnStoreChanged()
  {
    Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
    {
      if (!_closing)
      {
        RefreshTasks();
      }
    });
  }

  /// <summary>
  /// Keys for the note: Ctrl+Enter adds and closes, Ctrl+1, 2 and 3 add a
  /// task, side note or password, Ctrl+S adds to today's note and Ctrl+O
  /// opens the notebook.
  /// </summary>
  private bool HandleKey(KeyEventArgs e)
  {
    var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
    var alt = Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);

    // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. Without this,
    // Alt+Left and Alt+Right would never match.
    var key = e.Key == Key.System ? e.SystemKey : e.Key;

    if (key == Key.Escape)
    {
      Discard();
      return true;
    }

    // Alt+Left and Alt+Right step between the days with tasks.
    if (alt && !ctrl && key is Key.Left or Key.Right)
    {
      StepDay(key == Key.Left ? -1 : 1);
      return true;
    }

    // Every shortcut below needs Ctrl, so anything else goes on to normal handling.
    if (!ctrl)
    {
      return false;
    }

    switch (key)
    {
      case Key.Enter:
        Finish();
        return true;
      case Key.D1:
      case Key.NumPad1:
        Add(NoteCategory.Task, remember: true);
        return true;
      case Key.D2:
      case Key.NumPad2:
        Add(NoteCategory.SideNote, remember: true);
        return true;
      case Key.D3:
      case Key.NumPad3:
        Add(NoteCategory.Password, remember: true);
        return true;
      case Key.S:
        Add(NoteCategory.Daily, remember: true);
        return true;
      case Key.O:
        OpenNotebook();
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Shows the task strip only in the full edition, and puts a lock on
  /// the buttons it does not include.
  /// </summary>
  private void ApplyEdition()
  {
    var full = Edition.IsFull;

    TasksPanel.Visibility = full ? Visibility.Visible : Visibility.Collapsed;

    // TODAY is never locked, because daily notes work in every edition.
    foreach (var (button, name) in new[]
    {
      (TaskButton, "TASK"),
      (SideButton, "SIDE NOTE"),
      (PasswordButton, "PASSWORD"),
    })
    {
      if (full)
      {
        button.Content = name;
        button.ClearValue(OpacityProperty);
        button.ClearValue(ToolTipProperty);
        continue;
      }

      // A new padlock is made for each button, because a WPF element can have only one parent.
      var padlock = Locks.LockImage(15);
      padlock.Margin = new Thickness(6, 0, 0, 0);

      button.Opacity = 0.6;
      button.ToolTip = "Part of the full Desk Pals";
      button.Content = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        Children =
        {
          new TextBlock { Text = name },
          padlock,
        },
      };
    }

    // Button highlights and the hint both depend on the edition.
    UpdateSuggestion();
  }

  private void OpenNotebook()
  {
    // Text still in the box is saved first. If that fails, the window stays open so the text is
    // not lost.
    if (Input.Text.Trim().Length > 0 && !Add(EffectiveCategory(), false))
    {
      return;
    }

    // Set before Close, so deactivation during the close cannot run Finish.
    _closing = true;
    ReportAdded();
    Close();
    // Raised only after this window has closed.
    NotebookRequested?.Invoke();
  }

  private void ClickedAway()
  {
    if (_closing || (DateTime.Now - _opened).TotalMilliseconds < 800)
    {
      return;
    }

    // A click away can be reported right after an add. Bringing the focus
    // back keeps the note open instead of closing it on the user.
    if ((DateTime.Now - _lastAdd).TotalMilliseconds < 1500)
    {
      // The refocus is queued so it runs after the pending focus change instead of racing it.
      Dispatcher.BeginInvoke(() =>
      {
        if (_closing)
        {
          return;
        }

        Activate();
        Input.Focus();
      });
      return;
    }

    Finish();
  }

  /// <summary>Escape is handled here, by Discard.</summary>
  protected override bool CloseOnEscape => false;

  /// <summary>
  /// The note opens above the pal so it reads like a speech bubble.
  /// </summary>
  public void PlaceAbove(Rect pal)
  {
    WindowStartupLocation = WindowStartupLocation.Manual;
    var screen = Monitors.WorkAreaAt(new Point(
      pal.Left + (pal.Width / 2), pal.Top + (pal.Height / 2)));

    // Keeps the note inside the work area. The Max stops min from exceeding max when the window is
    // wider than the screen, which Math.Clamp would reject. Example: area 0–1920, Width 440, pal
    // centre at 1900 gives 1680, clamped to 1480.
    Left = Math.Clamp(
      pal.Left + (pal.Width / 2) - (Width / 2),
      screen.Left,
      Math.Max(screen.Left, screen.Right - Width));

    // Leaves a 12 DIP gap between the note's bottom edge and the pal.
    _anchorBottom = pal.Top - 12;
    // Starts as if the window had its 560 MaxHeight. KeepAboveAnchor moves it down once the real
    // height is known.
    Top = Math.Max(screen.Top, _anchorBottom - 560);
  }

  /// <summary>
  /// A single line fits the first time, but adding one grows the window
  /// downward and that is the note off the bottom of the screen.
  /// </summary>
  private void KeepAboveAnchor()
  {
    // NaN until PlaceAbove runs, so a window that was never placed keeps its own position.
    if (double.IsNaN(_anchorBottom) || ActualHeight <= 0)
    {
      return;
    }

    var screen = Monitors.WorkAreaAt(new Point(
      Left + (Width / 2), _anchorBottom));

    // Example: anchor at 900 and height 300 give Top 600. It never goes above the top of the work
    // area.
    Top = Math.Max(screen.Top, _anchorBottom - ActualHeight);
  }

  private double _anchorBottom = double.NaN;

  /// <summary>Puts text into the note without anyone typing it.</summary>
  internal void SetSampleText(string text) => Input.Text = text;

  /// <summary>Closes without saving or reporting what was added.</summary>
  internal void CloseWithoutSaving()
  {
    _closing = true;
    Close();
  }

  /// <summary>
  /// Precedence: a password reading, then a time that asks for a reminder, then the picked
  /// category, then the suggestion, then today's note. A password reading wins even over a picked
  /// category.
  /// </summary>
  private NoteCategory EffectiveCategory()
  {
    if (!Edition.IsFull)
    {
      return NoteCategory.Daily;
    }

    var read = NoteSuggester.Suggest(Input.Text);

    // A password is something you type, and misreading it as a reminder
    // would be worse than the wrong icon.
    if (read == NoteCategory.Password)
    {
      return NoteCategory.Password;
    }

    if (AsksForReminder())
    {
      return NoteCategory.Task;
    }

    return _mode ?? read ?? NoteCategory.Daily;
  }

  private void UpdateSuggestion()
  {
    var read = Edition.IsFull ? NoteSuggester.Suggest(Input.Text) : null;
    var categoryNow = EffectiveCategory();

    var asking = Edition.IsFull && categoryNow == NoteCategory.Task && AsksForReminder();
    if (asking)
    {
      read = NoteCategory.Task;
    }

    var active = (Brush)FindResource("MintBrush");

    foreach (var (button, category) in new[]
    {
      (DailyButton, NoteCategory.Daily),
      (TaskButton, NoteCategory.Task),
      (SideButton, NoteCategory.SideNote),
      (PasswordButton, NoteCategory.Password),
    })
    {
      // TODAY lights whenever it is the effective choice. Other buttons light only when they are
      // suggested or picked.
      if (categoryNow == category && (category == NoteCategory.Daily
        || read == category || _mode == category))
      {
        button.Background = active;
      }
      else
      {
        button.ClearValue(Control.BackgroundProperty);
      }
    }

    Hint.Text = !Edition.IsFull
      ? "Press Enter to add it to today's note."
      : asking
        ? "Nerd will add this as a task. Pick a time below to be reminded too, or press Enter."
        : read is null || _mode is not null
          ? "Press Enter to add it to " + Where(categoryNow) + ". Pick a button for somewhere else."
          : "Nerd thinks this is a " + Describe(read.Value) + ". Enter adds it as one, or pick another.";
  }

  private static string Describe(NoteCategory category) => category switch
  {
    NoteCategory.Task => "task",
    NoteCategory.Password => "password or key",
    _ => "side note",
  };

  private static string Where(NoteCategory category) => category switch
  {
    NoteCategory.Task => "your tasks",
    NoteCategory.Password => "your passwords",
    NoteCategory.SideNote => "your side notes",
    _ => "today's note",
  };

  /// <summary>
  /// Returns true only when something was saved. Callers that would close use false to stay open.
  /// </summary>
  private bool Add(NoteCategory category, bool remember)
  {
    if (_closing)
    {
      return false;
    }

    if (!Edition.IsFull && category != NoteCategory.Daily)
    {
      var why = category switch
      {
        NoteCategory.Task => "Tasks come with the full version: a checklist you can tick and carry to the next day.",
        NoteCategory.Password => "Passwords come with the full version: a page that stays hidden until you ask.",
        _ => "Side notes come with the full version: sticky notes kept beside each day.",
      };

      ShowStatus(why);
      Input.Focus();
      return false;
    }

    var text = Input.Text;

    if (text.Trim().Length == 0)
    {
      ShowStatus("Type something first.");
      Input.Focus();
      return false;
    }

    try
    {
      // Stamped before the save as well, so focus lost during the save already falls inside the
      // 1500 ms guard.
      _lastAdd = DateTime.Now;
      var saved = _store.Add(category, text);
      // A count of zero means the store kept nothing from the text, so nothing is counted or
      // cleared.
      if (saved.Count == 0)
      {
        ShowStatus("Nothing to add.");
        return false;
      }

      if (remember)
      {
        _mode = category;
      }

      if (_added > 0 && saved.Label != _addedLabel)
      {
        _mixed = true;
      }

      _added += saved.Count;
      _addedLabel = saved.Label;
      LastCategory = category;
      _lastAdd = DateTime.Now;

      Input.Clear();

      if (category == NoteCategory.Task)
      {
        // Adding a task brings the strip back to today, where the new task lands.
        _day = DateOnly.FromDateTime(DateTime.Now);
      }

      ShowStatus(category == NoteCategory.Task
        ? $"Added {saved.Count} {(saved.Count == 1 ? "task" : "tasks")} ✓"
        : "Saved to " + saved.Label + " ✓");

      RefreshTasks(category == NoteCategory.Task);
      UpdateSuggestion();
      Input.Focus();
      return true;
    }
    catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
    {
      // The text is not cleared, and the error goes in Hint instead of Status so it does not fade
      // away.
      Hint.Text = "Could not save: " + ex.Message + " Your text is still here.";
      return false;
    }
  }

  /// <summary>
  /// A short note flashes up under the prompt instead of replacing it, and
  /// fades on its own.
  /// </summary>
  private void ShowStatus(string text)
  {
    Status.Text = text;
    Status.Opacity = 1;
    // Stopping first restarts the 2.6 second countdown, so each message gets its full time.
    _fade.Stop();
    _fade.Start();
  }
  private readonly DispatcherTimer _fade = new() { Interval = TimeSpan.FromSeconds(2.6) };

  /// <summary>The day whose tasks the strip is showing.</summary>
  private DateOnly _day = DateOnly.FromDateTime(DateTime.Now);

  /// <summary>Repaints the strip, keeping your place in it.</summary>
  private void RefreshTasks(bool scrollToEnd = false)
  {
    // Read before the rows are rebuilt, so the place can be restored afterwards.
    var scrollOffset = TaskScroll.VerticalOffset;

    var today = DateOnly.FromDateTime(DateTime.Now);
    var all = _store.GetTasks();

    // Every day with something on it, plus today, back to the oldest.
    var days = all.Select(t => t.Date).Append(today).Distinct().OrderBy(d => d).ToList();
    // The shown day can drop out when its last task goes, or when midnight passes. The strip then
    // falls back to today.
    if (!days.Contains(_day))
    {
      _day = today;
    }

    var shown = all.Where(t => t.Date == _day).ToList();

    var index = days.IndexOf(_day);
    PrevDay.IsEnabled = index > 0;
    NextDay.IsEnabled = index < days.Count - 1;

    DayLabel.Text = _day == today ? "TODAY'S TASKS"
      : _day == today.AddDays(-1) ? "YESTERDAY"
      : _day.ToString("ddd d MMM", System.Globalization.CultureInfo.CurrentCulture).ToUpperInvariant();

    TaskCount.Text = shown.Count == 0 ? "nothing yet"
      : $"{shown.Count(t => t.Done)} of {shown.Count} done";

    // Old tasks do not silently hide on today. They are one keystroke away.
    var behind = _day == today
      ? all.Count(t => !t.Done && t.Date < today)
      : 0;
    OlderNote.Text = $"{behind} older task{(behind == 1 ? " is" : "s are")} still open. Press < to see {(behind == 1 ? "it" : "them")}.";
    // Hidden, not Collapsed, keeps the line's space, so the strip does not jump when the count
    // reaches zero.
    OlderNote.Visibility = behind > 0 ? Visibility.Visible : Visibility.Hidden;

    TaskList.Children.Clear();

    if (shown.Count == 0)
    {
      TaskList.Children.Add(new TextBlock
      {
        Text = _day == today ? "No tasks yet today. Type one above." : "No tasks on this day.",
        Style = (Style)FindResource("Soft"),
        Margin = new Thickness(0, 0, 0, 10),
      });
    }

    foreach (var task in shown)
    {
      TaskList.Children.Add(Row(task));
    }

    // Laying out the new rows can come after this, so the scroll waits
    // until there is something to scroll.
    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
    {
      if (scrollToEnd)
      {
        TaskScroll.ScrollToEnd();
      }
      else
      {
        TaskScroll.ScrollToVerticalOffset(scrollOffset);
      }
    });
  }

  /// <summary>Moves between the days Bumble has on the page.</summary>
  private void StepDay(int direction)
  {
    var today = DateOnly.FromDateTime(DateTime.Now);
    var days = _store.GetTasks().Select(t => t.Date).Append(today)
      .Distinct().OrderBy(d => d).ToList();

    var index = days.IndexOf(_day);
    // A day no longer in the list steps from the last entry.
    if (index < 0)
    {
      index = days.Count - 1;
    }

    // Stepping past either end stays on the first or last day.
    _day = days[Math.Clamp(index + direction, 0, days.Count - 1)];
    RefreshTasks();
    TaskScroll.ScrollToTop();
    Input.Focus();
  }

  /// <summary>One task row.</summary>
  private UIElement Row(TaskItem task) => TaskRows.Create(
    task,
    _store,
    () =>
    {
      RefreshTasks();
      Input.Focus();
    },
    text => RemindMoreRequested?.Invoke(text),
    ShowStatus);

  private void Finish()
  {
    if (_closing)
    {
      return;
    }

    if (Input.Text.Trim().Length > 0 && !Add(EffectiveCategory(), false))
    {
      return;
    }

    _closing = true;
    ReportAdded();

    // When the close came from outside, a close is already under way.
    if (!_goingAway)
    {
      Close();
    }
  }

  private void Discard()
  {
    if (_closing)
    {
      return;
    }

    _closing = true;
    ReportAdded();
    Close();
  }

  /// <summary>One note for everything added this opening, or none.</summary>
  private void ReportAdded()
  {
    // Nothing is reported when nothing was added, even if the window closes.
    if (_added > 0)
    {
      Saved?.Invoke(new NoteSaveResult(
        "",
        _mixed ? "your notes" : _addedLabel,
        _added));
    }
  }
}
