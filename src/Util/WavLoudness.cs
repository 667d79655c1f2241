namespace DeskPals.App.Util;

/// <summary>
/// Turns a voice note up to a decent volume. PCM only.
/// </summary>
internal static class WavLoudness
{
    /// <summary>Near full without clipping.</summary>
    private const int Target = 29000;

    /// <summary>Below this the file is quiet, not recorded, and gain would not help.</summary>
    private const int SilentBelow = 150;

    /// <summary>The most a quiet recording is turned up, so noise is not turned up with it.</summary>
    private const double MaxGain = 10;

    public static Result Boost(string file)
    {
        // The array is changed in place, and the file is written back only when it got louder.
        var wav = File.ReadAllBytes(file);
        var result = Boost(wav);
        if (result == Result.Louder)
        {
            File.WriteAllBytes(file, wav);
        }

        return result;
    }

    public enum Result { Unchanged, Louder, Silent, NotAWav }

    internal static Result Boost(byte[] wav)
    {
        if (Samples(wav) is not var (start, covered))
        {
            return Result.NotAWav;
        }

        // Two bytes a sample, so a trailing odd byte is ignored.
        var count = covered / 2;
        if (count == 0)
        {
            return Result.Silent;
        }

        // The hundredth largest sample, not the largest, so a click is not the loudness.
        var histogram = new int[32769];
        for (var i = 0; i < count; i++)
        {
            histogram[Math.Abs((int)BitConverter.ToInt16(wav, start + i * 2))]++;
        }

        // One sample in 2000 is skipped from the top. Two seconds at 44.1 kHz is 88,200 samples,
        // so 44 are skipped. Under 2000 samples the peak itself is used.
        var skip = count / 2000;
        var level = 32768;
        // Walks down from the top and stops at the first level whose count would use up what is
        // left to skip. All-silent audio ends at 0.
        while (level > 0 && skip >= histogram[level])
        {
            skip -= histogram[level--];
        }

        if (level < SilentBelow)
        {
            return Result.Silent;
        }

        // A level of 2,900 gives the cap of 10. A level of 5,000 gives 5.8. A level of 25,000
        // gives 1.16, below 1.25, so the file is left alone.
        var gain = Math.Min(MaxGain, (double)Target / level);
        if (gain < 1.25)
        {
            return Result.Unchanged;
        }

        for (var i = 0; i < count; i++)
        {
            var at = start + i * 2;
            // Clamped after rounding, so peaks above the level saturate instead of wrapping.
            var sample = (short)Math.Clamp(Math.Round(BitConverter.ToInt16(wav, at) * gain), short.MinValue, short.MaxValue);
            // Written back little-endian, low byte first.
            wav[at] = (byte)sample;
            wav[at + 1] = (byte)(sample >> 8);
        }

        return Result.Louder;
    }

    /// <summary>Where the sound is, when the file is 16-bit PCM.</summary>
    /// <returns>The first sample and how many bytes hold them, or none for anything that is not one.</returns>
    private static (int Start, int Length)? Samples(byte[] wav)
    {
        if (!At(wav, 0, "RIFF") || !At(wav, 8, "WAVE"))
        {
            return null;
        }

        var plain = false;
        var spot = 12;
        while (spot + 8 <= wav.Length)
        {
            // Read as signed, so a size of 2 GB or more comes out negative and is rejected.
            var size = BitConverter.ToInt32(wav, spot + 4);
            if (size < 0)
            {
                return null;
            }

            if (At(wav, spot, "fmt ") && spot + 24 <= wav.Length)
            {
                // Format tag 1 (PCM) at offset 8 and 16 bits per sample at offset 22. Channels are
                // not checked.
                plain = BitConverter.ToInt16(wav, spot + 8) == 1 && BitConverter.ToInt16(wav, spot + 22) == 16;
            }

            if (At(wav, spot, "data"))
            {
                // A data chunk that comes before fmt yields null. The length is cut to the bytes
                // actually present, so a truncated file still reads.
                return plain ? (spot + 8, Math.Min(size, wav.Length - spot - 8)) : null;
            }

            // Chunks are word-aligned, and an odd size carries one pad byte.
            long next = spot + 8L + size + (size & 1);
            if (next > wav.Length)
            {
                return null;
            }

            spot = (int)next;
        }

        return null;
    }

    /// <summary>
    /// False when fewer than four bytes remain at that offset.
    /// </summary>
    internal static bool At(byte[] bytes, int at, string tag) =>
        bytes.Length >= at + 4 && System.Text.Encoding.ASCII.GetString(bytes, at, 4) == tag;
}
