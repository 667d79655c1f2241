using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DeskPals.App.Util;

/// <summary>
/// Records out of the microphone with the sound card's own MCI driver, which ships
/// in every Windows install, so there is no extra install and no engine to carry.
/// PCM only.
/// </summary>
internal sealed class VoiceRecorder
{
    /// <summary>
    /// Every instance drives the same MCI alias.
    /// </summary>
    private const string Alias = "deskpalsvoice";
    private const int Rate = 44_100;
    private const int Bits = 16;
    private const int Channels = 1;

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern int mciSendString(string command, StringBuilder? result, int resultLength, IntPtr callback);

    [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
    private static extern bool mciGetErrorString(int error, StringBuilder text, int length);

    /// <summary>The folder the recordings are kept in.</summary>
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Desk Pals Recordings");

    /// <summary>Where the recordings go instead, when set.</summary>
    internal string? FolderOverride { get; set; }
    public bool Recording { get; private set; }
    public DateTime Started { get; private set; }
    public bool Paused { get; private set; }

    /// <summary>How long it has been recording, the pauses left out.</summary>
    public TimeSpan Elapsed => _recorded.Elapsed;

    /// <summary>Stops or starts keeping audio, without finishing the file.</summary>
    public bool SetPaused(bool paused)
    {
        // No MCI call is made when not recording or already in the asked state.
        if (!Recording || paused == Paused)
        {
            return false;
        }

        var message = Send((paused ? "pause" : "resume") + " " + Alias);
        if (message != null)
        {
            Log.Error("Could not pause or resume the voice recording: " + message);
            return false;
        }

        // State and the stopwatch change only after MCI accepts the command.
        Paused = paused;
        if (paused)
        {
            _recorded.Stop();
        }
        else
        {
            _recorded.Start();
        }

        return true;
    }

    /// <summary>How the clip came out, so a quiet recording can be said to be quiet.</summary>
    public WavLoudness.Result LastLoudness { get; private set; }

    /// <summary>Plain English for why nothing started, or null when something did.</summary>
    public string? Start()
    {
        // A second Start while recording returns null, the same as a fresh start.
        if (Recording)
        {
            return null;
        }

        var message = Send("open new type waveaudio alias " + Alias);
        if (message != null)
        {
            return "I can't reach a microphone. " + message;
        }

        // Raw PCM, set after the open: at 16-bit mono 44.1 kHz that is 88,200
        // bytes per second.
        Send(FormatCommand);

        message = Send("record " + Alias);
        if (message != null)
        {
            // Closed on failure so the alias is free for the next Start.
            Send("close " + Alias);
            return "I can't start recording. " + message;
        }

        Recording = true;
        Paused = false;
        // Restart zeroes Elapsed for the new clip.
        _recorded.Restart();
        Started = DateTime.Now;
        return null;
    }

    /// <summary>Saves the clip and frees the microphone. Returns the saved file, or null.</summary>
    public string? Stop(out string? error)
    {
        error = null;
        if (!Recording)
        {
            return null;
        }

        // State is cleared before any MCI call, so a failed save still leaves the recorder
        // stopped.
        Recording = false;
        Paused = false;
        _recorded.Stop();

        Send("stop " + Alias);
        var temp = Path.Combine(Path.GetTempPath(), "dpvoice-" + Guid.NewGuid().ToString("N")[..8] + ".wav");
        // The path is quoted because the temp folder may contain spaces.
        error = Send($"save {Alias} \"{temp}\"");
        // Closed whether or not the save worked, which frees the microphone.
        Send("close " + Alias);
        if (error != null || !File.Exists(temp))
        {
            return null;
        }

        try
        {
            var folder = FolderOverride ?? Folder;
            Directory.CreateDirectory(folder);
            // Named to the second. A second clip within the same second overwrites the first,
            // since the move replaces.
            var named = Path.Combine(folder, "Voice " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".wav");
            File.Move(temp, named, true);

            // The clip is turned up to a decent level here, once.
            LastLoudness = TurnUp(named);
            return named;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Error("Could not move the voice recording into place", exception);
            // The temp file is left where it is, and its path is given back instead.
            error = "The recording is kept at " + temp;
            return null;
        }
    }

    private static WavLoudness.Result TurnUp(string file)
    {
        try
        {
            return WavLoudness.Boost(file);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Error("Could not turn up the voice recording", exception);
            // A boost that cannot read or write the file counts as Unchanged, and the clip stays
            // as saved.
            return WavLoudness.Result.Unchanged;
        }
    }

    /// <summary>Raw PCM, set after the open: 88,200 bytes a second and a block of two.</summary>
    internal static string FormatCommand =>
        $"set {Alias} bitspersample {Bits} channels {Channels} samplespersec {Rate} " +
        $"bytespersec {Rate * Channels * Bits / 8} alignment {Channels * Bits / 8}";

    /// <summary>Null on success, the Windows message otherwise.</summary>
    private static string? Send(string command)
    {
        var code = mciSendString(command, null, 0, IntPtr.Zero);
        if (code == 0)
        {
            return null;
        }

        var text = new StringBuilder(256);
        mciGetErrorString(code, text, text.Capacity);
        return text.ToString();
    }

    private readonly Stopwatch _recorded = new Stopwatch();
}
