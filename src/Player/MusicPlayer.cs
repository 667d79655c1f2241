using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using DeskPals.App.Settings;
using DeskPals.App.Util;

namespace DeskPals.App.Player;

/// <summary>A small music player, and the only one in DeskPals.
/// One instance, because a warning needs to know whether the player is carrying sound at
/// that moment, and two players on the same machine would never agree. This holds which
/// song is playing, at what volume, and in what order.</summary>
public sealed class MusicPlayer
{
    public static readonly string[] Extensions = { ".mp3", ".m4a", ".wav", ".wma", ".aac" };

    public static MusicPlayer? Current { get; private set; }

    private readonly SettingsStore _settings;
    private readonly MediaPlayer _player = new();
    /// <summary>
    /// Ticks only run between Start and Stop. Play and resume start it, while pause, stop and
    /// failure stop it.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly Random _random = new();

    // one instance so the warning can ask whether the moment is carrying sound
    public MusicPlayer(SettingsStore settings)
    {
        _settings = settings;
        // The stored level is clamped to 0 to 1 before use, the range the engine takes, so a
        // hand-edited settings file cannot push it outside.
        _volume = Math.Clamp(settings.Current.MusicVolume, 0, 1);
        _player.Volume = _volume;
        // the engine reports the end through an event; without this the list would stop
        // after one song no matter what shuffle or repeat were set to. Ended() works out
        // what comes next.
        _player.MediaEnded += (_, _) => Ended();
        // a file must be open before asking how long it is (an open that fails never
        // fires this)
        _player.MediaOpened += (_, _) => Changed?.Invoke();
        _player.MediaFailed += (_, e) => Failed(e.ErrorException?.Message);
        // tells the cards to redraw while a song plays so their position lines advance
        _tick.Tick += (_, _) => Progress?.Invoke();
        // Only the first player built becomes Current. A later instance never replaces it, so
        // anything reading Current always sees that first one.
        Current ??= this;
    }

    // -- the tracks --

    public IReadOnlyList<string> Tracks => _settings.Current.MusicTracks;
    public int Index { get; private set; } = -1;
    public bool IsPlaying { get; private set; }
    public string Error { get; private set; } = "";

    // fired when the list, the current song or the play state changes
    public event Action? Changed;
    // fired while a song is going, for the moving progress line
    public event Action? Progress;

    public bool Shuffle => _settings.Current.MusicShuffle;
    public int Repeat => _settings.Current.MusicRepeat;   // 0 off, 1 all, 2 one

    public void ToggleShuffle()
    {
        _settings.Update(s => s.MusicShuffle = !s.MusicShuffle);
        Changed?.Invoke();
    }

    public void CycleRepeat()
    {
        // Cycles 0, 1, 2, then back to 0.
        _settings.Update(s => s.MusicRepeat = (s.MusicRepeat + 1) % 3);
        Changed?.Invoke();
    }

    private void Ended()
    {
        // With shuffle on, the list never runs out, even when repeat is off. Only in plain order
        // does the last row stop playback.
        if (Repeat == 2) Play(Index);              // same song again
        else if (!Shuffle && Repeat == 0 && Index >= Tracks.Count - 1) Stop();
        else Next();
    }

    private double _volume;
    public double Volume
    {
        get => _volume;
        set { _volume = Math.Clamp(value, 0, 1); _player.Volume = _volume; }
    }

    /// <summary>Saves the current level to settings. Called once the drag ends, not on
    /// every tick of it, because the settings file is read and written whole each time.</summary>
    public void SaveVolume() => _settings.Update(s => s.MusicVolume = _volume);

    public TimeSpan Position => Index >= 0 ? _player.Position : TimeSpan.Zero;

    /// <summary>The current song's length, or zero until the engine has read it, which it
    /// only does once the file is open and it knows what it holds.</summary>
    public TimeSpan Length => Index < 0 || !_player.NaturalDuration.HasTimeSpan
        ? TimeSpan.Zero : _player.NaturalDuration.TimeSpan;

    public static string TitleOf(string path) =>
        Path.GetFileNameWithoutExtension(path).Replace('_', ' ').Trim();

    public string? CurrentTitle => Index >= 0 && Index < Tracks.Count ? TitleOf(Tracks[Index]) : null;

    /// <summary>minutes and seconds, for position bars, not long songs</summary>
    public static string Clock(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    /// <summary>Adds files that are music and not already listed, returns how many that was.
    /// Duplicates because one song could play itself two rows apart, and shuffle would
    /// repeat a song it just played while another sat unplayed.</summary>
    public int Add(IEnumerable<string> paths)
    {
        // Keeps paths that are not blank, exist now, carry a listed extension in any case, and are
        // not listed yet. Distinct then drops repeats inside the same batch, so "A.mp3" and
        // "a.MP3" count once.
        var fresh = paths.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)
            && Extensions.Contains(Path.GetExtension(p), StringComparer.OrdinalIgnoreCase)
            && !Tracks.Contains(p, StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Nothing new means no save and no Changed event.
        if (fresh.Count == 0) return 0;
        _settings.Update(s => s.MusicTracks.AddRange(fresh));
        Changed?.Invoke();
        return fresh.Count;
    }

    public int AddFolder(string folder)
    {
        // Only the folder's own files are read, not subfolders. They are sorted by name so the
        // rows arrive in a stable order. An unreadable or missing folder adds nothing.
        try { return Add(Directory.EnumerateFiles(folder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    public void Remove(int index)
    {
        if (index < 0 || index >= Tracks.Count) return;
        // Read before removal, because the row is gone afterwards. Removing a row above the
        // playing one shifts Index down so it still names the same song: Index 5 with row 2
        // removed becomes 4.
        bool current = index == Index;
        _settings.Update(s => s.MusicTracks.RemoveAt(index));
        if (current) Stop();
        else if (index < Index) Index--;
        Changed?.Invoke();
    }

    // -- playback --

    public void Play(int index)
    {
        if (index < 0 || index >= Tracks.Count) return;
        Error = "";
        Index = index;
        try
        {
            _player.Open(new Uri(Tracks[index]));
            _player.Volume = _volume;
            _player.Play();
            IsPlaying = true;
            _tick.Start();
        }
        catch (Exception ex) { Failed(ex.Message); return; }
        Changed?.Invoke();
    }

    public void Toggle()
    {
        if (Tracks.Count == 0) return;
        if (Index < 0 || Index >= Tracks.Count) Play(0);
        else if (IsPlaying) { _player.Pause(); IsPlaying = false; _tick.Stop(); Changed?.Invoke(); }
        else { _player.Play(); IsPlaying = true; _tick.Start(); Changed?.Invoke(); }
    }

    public void Next()
    {
        if (Tracks.Count == 0) return;
        if (Shuffle && Tracks.Count > 1)
        {
            // The count check above keeps this loop finite. With one track, every pick equals
            // Index. The reroll means shuffle never plays the same song twice in a row.
            int pick; do { pick = _random.Next(Tracks.Count); } while (pick == Index);
            Play(pick);
        }
        else Play(Index < 0 ? 0 : (Index + 1) % Tracks.Count);
    }

    public void Previous()
    {
        if (Tracks.Count == 0) return;
        // a few seconds in, previous means the start of this song, the way it does anywhere
        if (Index >= 0 && Position > TimeSpan.FromSeconds(3)) { Seek(0); return; }
        // From the first row, or from stopped, this wraps to the last row.
        Play(Index <= 0 ? Tracks.Count - 1 : Index - 1);
    }

    /// <summary>Moves within the current song. Does nothing until the engine knows the
    /// length.</summary>
    public void Seek(double fraction)
    {
        if (Index < 0 || Length == TimeSpan.Zero) return;
        // For example, 0.5 of a 3:20 song moves to 100 seconds.
        _player.Position = TimeSpan.FromSeconds(Math.Clamp(fraction, 0, 1) * Length.TotalSeconds);
        Progress?.Invoke();
    }

    public void Stop()
    {
        _player.Stop();
        _player.Close();
        IsPlaying = false;
        // Index -1 means nothing is chosen, so Position and Length both read zero.
        Index = -1;
        _tick.Stop();
        Changed?.Invoke();
    }

    /// <summary>
    /// Sets the shown state without touching the engine, so nothing actually plays.
    /// </summary>
    internal void DemoState(int index, bool playing) { Index = index; IsPlaying = playing; Error = ""; Changed?.Invoke(); }

    private void Failed(string? why)
    {
        Log.Error($"Could not play {(Index >= 0 && Index < Tracks.Count ? Tracks[Index] : "a song")}: {why}");
        Error = "That song would not play. It may have moved or be damaged.";
        IsPlaying = false;
        _tick.Stop();
        Changed?.Invoke();
    }
}
