namespace DeskPals.App.Settings;

/// <summary>
/// Every choice the app keeps between runs. The settings file is this class as indented JSON,
/// so it can be read and edited by hand.
/// </summary>
public sealed class AppSettings
{
    // ---- pals on the desk ----
    public List<string> EnabledPals { get; set; } = ["Nerd", "Trolly"];
    public bool PalsVisible { get; set; } = true;
    /// <summary>Pixel size of a pal: 3 small to 6 extra large.</summary>
    public int Scale { get; set; } = 4;
    public bool ShowNameTags { get; set; } = true;
    /// <summary>Names the user gave, keyed by Pet.NameKey.</summary>
    public Dictionary<string, string> PetNames { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> SeatedPals { get; set; } = [];
    /// <summary>Pal name to a double-click action id, or "app:" and a path.</summary>
    public Dictionary<string, string> DoubleClickActions { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> ClickUrls { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // ---- start ----
    public bool WelcomeShown { get; set; }
    public bool Hotkeys { get; set; } = true;

    // ---- behaviour and privacy switches ----
    public bool BooWatchesPc { get; set; } = true;
    public bool DanceToMusic { get; set; } = true;
    public bool FullscreenPrompt { get; set; } = true;
    public bool ShutEyesForPasswords { get; set; } = true;
    public bool AmbientRemarks { get; set; } = true;
    public bool BunHoldsClipboard { get; set; } = true;

    // ---- hoop game ----
    public bool HoopEnabled { get; set; } = true;
    /// <summary>"auto", "left" or "right".</summary>
    public string HoopSide { get; set; } = "auto";
    public int HoopBest { get; set; }

    // ---- notes and notebook ----
    /// <summary>"" means the default notes folder.</summary>
    public string NotesFolder { get; set; } = "";
    public bool HideNoteTimes { get; set; }
    public bool NotebookPagesFolded { get; set; }
    public bool NotebookJournalFolded { get; set; }
    public bool SideNotesCollapsed { get; set; }

    // ---- alarms, reminders and what happened ----
    public List<Alarm> Alarms { get; set; } = [];
    public List<Reminder> Reminders { get; set; } = [];
    /// <summary>Newest first.</summary>
    public List<Notice> Notices { get; set; } = [];
    public bool StickyNotices { get; set; }

    // ---- reminders read from notes ----
    public bool SmartReminders { get; set; } = true;
    /// <summary>"HH:mm": the usual time for a reminder that names a day but no time.</summary>
    public string RemindAt { get; set; } = "09:00";
    /// <summary>"yyyy-MM-dd|key" of each suggestion already answered.</summary>
    public List<string> AnsweredReminders { get; set; } = [];
    /// <summary>"yyyy-MM-dd" of the free edition's last reminder teaser.</summary>
    public string ReminderTeaserDay { get; set; } = "";

    // ---- music ----
    public List<string> MusicTracks { get; set; } = [];
    public bool MusicShuffle { get; set; }
    /// <summary>0 off, 1 all, 2 one.</summary>
    public int MusicRepeat { get; set; }
    public double MusicVolume { get; set; } = 0.8;
}

/// <summary>Nugget's alarm: a time on some days of the week.</summary>
public sealed class Alarm
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool On { get; set; } = true;
    /// <summary>"HH:mm", 24 hours.</summary>
    public string Time { get; set; } = "";
    /// <summary>Monday = 1 … Sunday = 64; 127 is every day.</summary>
    public int Days { get; set; }
    public string Label { get; set; } = "";
    /// <summary>"yyyy-MM-dd" of the day it last rang.</summary>
    public string LastRang { get; set; } = "";
}

/// <summary>Bumble's reminder.</summary>
public sealed class Reminder
{
    /// <summary>Kept in UTC.</summary>
    public DateTime Due { get; set; }
    public string Text { get; set; } = "";
    /// <summary>The key of the note line it was set from; "" when set by hand.</summary>
    public string Source { get; set; } = "";
}

/// <summary>Something that rang or was missed, for the reminders window's list.</summary>
public sealed class Notice
{
    /// <summary>Kept in UTC.</summary>
    public DateTime When { get; set; }
    /// <summary>"Alarm", "Reminder", "Missed" or "Focus".</summary>
    public string Kind { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>What an alarm should do at this moment.</summary>
public enum AlarmCheck { Nothing, Ring, Missed }
