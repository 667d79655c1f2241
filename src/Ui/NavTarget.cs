namespace DeskPals.App.Ui;

/// <summary>The places on the side rail, in rail order.</summary>
public enum NavTarget { PetHouse, Notebook, Music, Memories, Reminders, Diff, Settings }

/// <summary>The settings window's tabs, in their order; the value is the tab's index.</summary>
public enum SettingsTab { Pals, Behaviour, Claude, Notes, Privacy, About }
