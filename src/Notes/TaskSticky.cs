namespace DeskPals.App.Notes;

/// <summary>A `- [ ]` / `- [x]` task line from a note.</summary>
/// <param name="LineIndex">Line position of the task.</param>
/// <param name="From">Optional date; null when not given.</param>
public sealed record TaskItem(int LineIndex, bool Done, DateOnly Date, string Text, DateOnly? DoneDate, DateOnly? From = null);

/// <summary>A `- ` sticky line with an optional `When` timestamp.</summary>
public sealed record Sticky(int Index, DateTime? When, string Text);

/// <summary>The outcome of saving a note.</summary>
public sealed record NoteSaveResult(string File, string Label, int Count);
