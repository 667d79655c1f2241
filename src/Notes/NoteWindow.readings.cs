/*
 * Watches the note text for lines that mention a time and paints up to three suggestion cards
 * under it. Picking a card saves that line as a task, sets its reminder and takes the line out of
 * the note. Typing restarts a 450 ms timer, so cards repaint only after a pause, while an emptied
 * box repaints at once. A joined key of the matched lines skips repaints that would show the same
 * cards, and setting it to null forces one. When the edition cannot remind, a single teaser stands
 * in for the cards.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using DeskPals.App.Reminders;
using DeskPals.App.Ui;

namespace DeskPals.App.Notes;

public partial class NoteWindow
{
  private readonly DispatcherTimer _reading = new() { Interval = TimeSpan.FromMilliseconds(450) };

  /// <summary>
  /// EffectiveCategory uses this to turn text into a task. Unlike Found, it keeps blank, untrimmed
  /// lines within its first thirty, so the two can look at different lines.
  /// </summary>
  private bool AsksForReminder()
  {
    if (_desk is not { SwitchedOn: true } )
    {
      return false;
    }

    return Input.Text.Split('\n')
      .Take(30)
      .Any(l => WhenReader.Read(l, _desk.Now) is not null);
  }

  private void StartReading(ReminderDesk? desk)
  {
    _desk = desk;
    // With no desk, the timer is never wired, so typing never triggers ShowReminders.
    if (desk is null)
    {
      return;
    }

    _reading.Tick += (_, _) => ShowReminders();

    Input.TextChanged += (_, _) =>
    {
      _reading.Stop();
      if (Input.Text.Length == 0)
      {
        ShowReminders();
        return;
      }

      _reading.Start();
    };

    Closed += (_, _) => _reading.Stop();
  }

  /// <summary>The lines Bumble has an idea about, in order, and how.</summary>
  private List<(string Line, Detection Found)> Found()
  {
    var found = new List<(string, Detection)>();

    // Only while reminders are switched on.
    if (_desk is not { SwitchedOn: true } )
    {
      return found;
    }

    // One idea per line, and only the first thirty lines.
    foreach (var line in Input.Text.Split('\n')
      .Select(l => l.Trim())
      .Where(l => l.Length > 0)
      .Take(30))
    {
      var detection = _desk.Suggest(line);
      if (detection is not null)
      {
        found.Add((line, detection));
      }

      // Stops at MostCards detections; for example, five dated lines give three cards.
      if (found.Count == MostCards)
      {
        break;
      }
    }

    return found;
  }

  /// <summary>Paints what Bumble understood, under the note.</summary>
  internal void ShowReminders()
  {
    _reading.Stop();
    if (_desk is null)
    {
      return;
    }

    var found = Found();

    // Without reminders in this edition, a single teaser takes the cards' place.
    if (!_desk.CanRemind)
    {
      // _teasing keeps the teaser to one per opening, even if later text finds more lines.
      if (!_teasing && found.Count > 0 && _desk.TakeTeaser())
      {
        _teasing = true;
        ReminderHost.Children.Add(ReminderCard.Teaser(
          () => Locks.Ask(null, "Reminders"),
          () => ReminderHost.Children.Clear()));
      }

      return;
    }

    // A tick that finds the same lines as last time leaves the painted cards untouched.
    var key = string.Join("\n", found.Select(f => f.Line));
    if (key == _shownCards)
    {
      return;
    }

    _shownCards = key;
    ReminderHost.Children.Clear();

    foreach (var (line, detection) in found)
    {
      var card = ReminderCard.Suggest(detection, () => _desk.Now, _desk.UsualTime);
      card.Margin = new Thickness(0, 6, 0, 0);

      card.Chosen += (title, due) => AddWithReminder(line, title, due);

      // A mistaken idea is a line, not a bell.
      card.Dismissed += () =>
      {
        _desk.Dismiss(line);
        // A null key forces the repaint to run, even when the remaining lines match.
        _shownCards = null;
        ShowReminders();
        Input.Focus();
      };

      ReminderHost.Children.Add(card);
    }
  }

  /// <summary>
  /// Adds the line as a task, sets the chosen reminder for it, and takes
  /// the line out of the note.
  /// </summary>
  private void AddWithReminder(string line, string title, DateTime due)
  {
    if (_desk is null || _closing)
    {
      return;
    }

    var lines = Input.Text.Replace("\r\n", "\n").Split('\n').ToList();
    // Found stored trimmed lines, so the match is made on trimmed text. If the line was edited
    // away, the cards are redrawn instead.
    var index = lines.FindIndex(l => l.Trim() == line);
    if (index < 0)
    {
      _shownCards = null;
      ShowReminders();
      return;
    }

    try
    {
      // Setting this before saving makes a click-away right after this add refocus the note
      // instead of closing it.
      _lastAdd = DateTime.Now;
      var saved = _store.Add(NoteCategory.Task, line);
      if (saved.Count == 0)
      {
        return;
      }

      if (_added > 0 && saved.Label != _addedLabel)
      {
        _mixed = true;
      }

      _added += saved.Count;
      _addedLabel = saved.Label;
      LastCategory = NoteCategory.Task;
    }
    catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
    {
      Hint.Text = "Could not save: " + ex.Message + " Your text is still here.";
      return;
    }

    // The reminder is set only once the task is saved. A false result leads to the "time has
    // passed" status.
    var reminded = _desk.Set(title, due, line);
    lines.RemoveAt(index);
    _shownCards = null;
    // Lines are rejoined with Environment.NewLine and trimmed, so removing a middle line leaves no
    // blank gap at either end.
    Input.Text = string.Join(Environment.NewLine, lines).Trim();
    Input.CaretIndex = Input.Text.Length;
    _day = DateOnly.FromDateTime(DateTime.Now);

    ShowStatus(reminded
      ? "Added to your tasks. Bumble will remind you: " + ReminderChoices.Moment(due, _desk.Now) + " ✓"
      : "Added to your tasks. That time has passed, so no reminder.");

    RefreshTasks(true);
    ShowReminders();
    Input.Focus();
  }
}
