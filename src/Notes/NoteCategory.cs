namespace DeskPals.App.Notes;

/// <summary>Where a quick note is filed. Daily is the fallback.</summary>
public enum NoteCategory { Daily, Task, SideNote, Password }

/// <summary>The notebook's pages. Today comes first: a new notebook opens on it.</summary>
public enum NotebookPage { Today, Tasks, SideNotes, Passwords, Day }
