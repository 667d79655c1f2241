/*
 * Tests WavLoudness, which rewrites a quiet WAV louder in place, plus the key sequence for screen
 * recording and the memory watcher's text. The Wav helper builds files by hand with an odd-sized
 * chunk ahead of fmt, so the reader must walk chunks and honour their padding byte rather than
 * assume a fixed header. Sample reads the i-th sample counting back from the end of the file,
 * which works because the data chunk comes last.
 */
using System.Text;
using DeskPals.App.Util;

namespace DeskPals.Tests;

[Collection("data folder")]
public class WatchersTests
{
    /// <summary>A 16-bit mono PCM WAV of these samples, with an odd-sized LIST chunk before fmt.</summary>
    private static byte[] Wav(short[] samples)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(0); w.Write(Encoding.ASCII.GetBytes("WAVE"));
        // A 3-byte chunk followed by one padding byte to keep the next chunk aligned.
        w.Write(Encoding.ASCII.GetBytes("LIST")); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 });
        w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16);
        // PCM, mono, 44100 Hz, 88200 bytes a second, 2-byte blocks, 16 bits.
        w.Write((short)1); w.Write((short)1); w.Write(44_100); w.Write(88_200); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        return stream.ToArray();
    }

    /// <summary>
    /// One second of a sine wave at the given amplitude.
    /// </summary>
    private static short[] Wave(int amplitude) =>
        Enumerable.Range(0, 44_100).Select(i => (short)(amplitude * Math.Sin(i / 10.0))).ToArray();

    private static short Sample(byte[] wav, int i) => BitConverter.ToInt16(wav, wav.Length - (44_100 - i) * 2);

    [Fact]
    public void A_quiet_recording_is_turned_up_past_a_click_which_saturates_instead_of_wrapping()
    {
        using var data = new TempData();
        var samples = Wave(1000);
        samples[500] = 30_000;
        var file = data.PathOf("quiet.wav");
        File.WriteAllBytes(file, Wav(samples));

        // The quiet wave is made ten times louder even with a loud click present.
        Assert.Equal(WavLoudness.Result.Louder, WavLoudness.Boost(file));

        var louder = File.ReadAllBytes(file);
        Assert.Equal(samples[16] * 10, Sample(louder, 16));
        // The click, multiplied, clips to short.MaxValue instead of wrapping round to a negative
        // sample.
        Assert.Equal(short.MaxValue, Sample(louder, 500));
    }

    [Fact]
    public void A_silent_recording_and_a_file_that_is_not_a_wav_are_left_as_they_are()
    {
        using var data = new TempData();
        var silent = data.PathOf("silent.wav");
        var before = Wav(Wave(100));
        File.WriteAllBytes(silent, before);
        var text = data.PathOf("note.wav");
        File.WriteAllText(text, "RIFF, but only in name");

        // An amplitude of 100 counts as silent and the file's bytes are left unchanged.
        Assert.Equal(WavLoudness.Result.Silent, WavLoudness.Boost(silent));
        Assert.Equal(before, File.ReadAllBytes(silent));
        // Text that only starts with RIFF is reported as not a WAV.
        Assert.Equal(WavLoudness.Result.NotAWav, WavLoudness.Boost(text));
    }

    [Fact]
    public void Windows_11_records_with_snipping_tool_and_windows_10_with_game_bar()
    {
        // Win+Shift+R on Windows 11, Win+Alt+R before it.
        Assert.Equal([0x5B, 0x10, 0x52], ScreenRecording.Keys(ScreenRecording.UsesSnippingTool(new Version(10, 0, 22631))));
        Assert.Equal([0x5B, 0x12, 0x52], ScreenRecording.Keys(ScreenRecording.UsesSnippingTool(new Version(10, 0, 19045))));
    }

    [Fact]
    public void Boo_reports_memory_and_remarks_only_when_it_runs_short_or_a_program_hogs()
    {
        // 2^30 bytes.
        const long GB = 1L << 30;

        // In use is total minus free, 16 - 4 = 12 GB; numbers are formatted in the current
        // culture, hence the interpolated expectation.
        Assert.Equal($"Memory is 75% full ({12.0:0.0} of {16.0:0.0} GB in use). chrome holds the most: {2.5:0.0} GB.",
            SystemWatcher.Describe(75, 16 * GB, 4 * GB, "chrome", 5 * GB / 2));

        // At 75% memory and a program at 30%, no remark is made.
        Assert.Null(SystemWatcher.RemarkFor(75, "chrome", 2 * GB, "code", 30));
        Assert.Equal($"Memory is 93% full! chrome is eating {2.0:0.0} GB!", SystemWatcher.RemarkFor(93, "chrome", 2 * GB, null, 0)?.Text);
        // At 60% memory a program at 85% gives a "busy:" cause naming that program.
        Assert.Equal("busy:code", SystemWatcher.RemarkFor(60, "chrome", 2 * GB, "code", 85)?.Cause);
    }
}
