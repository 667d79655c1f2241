using DeskPals.App.Memories;
using DeskPals.App.Notes;
using DeskPals.App.Player;
using DeskPals.App.Reminders;
using DeskPals.App.Sessions;
using DeskPals.App.Settings;
using DeskPals.App.Util;

namespace DeskPals.App;

/// <summary>The stores and hubs the windows share, made once at start-up and handed round.</summary>
public sealed class Services(SettingsStore settings, SessionHub sessions, ClaudeCodeConnector claude)
{
    private NoteStore? _notes;
    private MemoryStore? _memories;

    public SettingsStore Settings { get; } = settings;
    public SessionHub Sessions { get; } = sessions;
    public ClaudeCodeConnector Claude { get; } = claude;
    public ReminderDesk NoteReminders { get; } = new(settings);

    /// <summary>The folder the settings name, or the default one.</summary>
    public string NotesFolder => Settings.Current.NotesFolder is { Length: > 0 } folder ? folder : AppPaths.NotesDir;

    /// <summary>The notes in the folder the settings name now; a new store once it changes.</summary>
    public NoteStore Notes => _notes is { } notes && notes.Root == NotesFolder ? notes : _notes = new NoteStore(NotesFolder);

    public MemoryStore Memories => _memories ??= new MemoryStore();

    /// <summary>The app's one player: the first one made, or one made now on these settings.</summary>
    public MusicPlayer Music => MusicPlayer.Current ?? new MusicPlayer(Settings);
}
