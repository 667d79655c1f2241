/*
 * Builds the music player's small icons as grids of characters, where each letter is a palette key
 * and characters without a palette entry, such as '.', get no colour from the palette. Some grids
 * are written out literally and others are drawn once at type initialisation by Glyph with Line
 * and Px. The public methods pick a grid and a palette, and PlayButton first wraps its glyph in a
 * disc. Draw renders each combination through SpriteFactory.RenderAny once and caches it under a
 * string key, so the key must differ for every distinct grid and palette.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Imaging;
using DeskPals.App.Pals;

namespace DeskPals.App.Ui;

/// <summary>Pixel art for the music player's icon buttons, built from rows of palette characters
/// and cached so each glyph renders once.</summary>
internal static class PlayerArt
{
    public const string Night = "#1B1245";
    public const string Panel = "#2A1F66";
    public const string Bar = "#221757";
    public const string Track = "#3B2F8A";
    public const string Lilac = "#A98CFF";
    public const string Gold = "#FFCC4D";
    public const string Red = "#E63946";
    public const string Ink = "#0F0A2E";
    public const string Snow = "#F3F7FF";
    public const string Sky = "#B9D4FF";

    /// <summary>
    /// The previous-track glyph is 9 by 9: a two-column bar beside a left-pointing triangle. Next
    /// reverses each row to get its mirror.
    /// </summary>
    private static readonly string[] PrevRows =
    {
        "kk......k",
        "kk.....kk",
        "kk....kkk",
        "kk...kkkk",
        "kk..kkkkk",
        "kk...kkkk",
        "kk....kkk",
        "kk.....kk",
        "kk......k"
    };

    /// <summary>
    /// Disc compares against this exact array instance to apply its one-column nudge, so a copy of
    /// these rows would not be nudged.
    /// </summary>
    private static readonly string[] PlayRows =
    {
        "k......",
        "kk.....",
        "kkk....",
        "kkkk...",
        "kkkkk..",
        "kkkk...",
        "kkk....",
        "kk.....",
        "k......"
    };

    /// <summary>
    /// The result is 11 wide by 9 high, and Glyph runs this lambda once, when the type is
    /// initialised.
    /// </summary>
    private static readonly string[] ShuffleRows = Glyph(11, 9, g =>
    {
        // Two crossing lines with arrow heads either way.
        Line(g, 0, 2, 2, 2); Line(g, 2, 2, 6, 6); Line(g, 6, 6, 8, 6);
        Line(g, 0, 6, 2, 6); Line(g, 2, 6, 6, 2); Line(g, 6, 2, 8, 2);
        foreach (int tip in new[] { 2, 6 })
        {
            // For tip 2 this sets (8,1), (8,3) and (9,2), which makes a head pointing right.
            // (8,tip) is already the end of the line, so setting it again changes nothing.
            Px(g, 8, tip - 1); Px(g, 8, tip + 1); Px(g, 9, tip); Px(g, 8, tip);
        }
    });

    private static readonly string[] RepeatRows = Glyph(11, 9, g =>
    {
        // A loop: top and bottom bars joined by sides, with an arrow head on each bar.
        Line(g, 1, 1, 7, 1); Line(g, 3, 7, 9, 7);
        // The side bars at columns 0 and 10 cover rows 2 to 6. The two Px calls fill the corner
        // gaps, at (1,2) and (9,6), where the sides meet the bars.
        Line(g, 0, 2, 0, 6); Line(g, 10, 2, 10, 6);
        Px(g, 1, 2); Px(g, 9, 6);
        // The top bar's head sits at column 7 and points right. The next line gives the bottom bar
        // a head at column 3 that points left, through (2,7).
        Px(g, 7, 0); Px(g, 7, 2); Px(g, 8, 1);
        Px(g, 3, 6); Px(g, 3, 8); Px(g, 2, 7);
    });

    private static readonly string[] NoteRows =
    {
        "....kk..",
        "....kkk.",
        "....k.kk",
        "....k..k",
        "....k...",
        "....k...",
        "....k...",
        "..kkk...",
        ".kkkk...",
        ".kkkk...",
        "..kk...."
    };

    /// <summary>
    /// Each of the nine rows holds two 2-pixel bars with a 2-column gap between them.
    /// </summary>
    private static readonly string[] PauseRows = Enumerable.Repeat("kk..kk", 9).ToArray();

    /// <summary>A booth: two speaker cones flanking a small panel.</summary>
    private static readonly string[] BoothRows =
    {
        "kkkkkkkkkkkkkkkkkkkkkkkkkkkkkkkk",
        "kddddddddddddddddddddddddddddddk",
        "kdkkkkkkkkddkkkkkkkkddkkkkkkkkdk",
        "kdkvvvvvvkddkDgDDgDkddkvvvvvvkdk",
        "kdkvvrrvvkddkDDDDDDkddkvvrrvvkdk",
        "kdkvvrrvvkddkDgDgDDkddkvvrrvvkdk",
        "kdkvvvvvvkddkDDDDDDkddkvvvvvvkdk",
        "kdkkkkkkkkddkkkkkkkkddkkkkkkkkdk",
        "kddddddddddddddddddddddddddddddk",
        "kkkkkkkkkkkkkkkkkkkkkkkkkkkkkkkk"
    };

    /// <summary>A gold disc with a dark play or pause glyph.</summary>
    public static BitmapSource PlayButton(bool playing) =>
        Draw(playing ? "pause" : "play", Disc(23, playing ? PauseRows : PlayRows), GoldDisc);

    /// <summary>
    /// The palette depends on ink, so the cache key must change with it as well. Otherwise a cached
    /// Snow icon would come back when Ink was asked for.
    /// </summary>
    public static BitmapSource Previous(bool ink = false) =>
        Draw(ink ? "prevInk" : "prev", PrevRows, new Dictionary<char, string> { ['k'] = ink ? Ink : Snow });
    public static BitmapSource Next(bool ink = false) =>
        Draw(ink ? "nextInk" : "next", Mirror(PrevRows), new Dictionary<char, string> { ['k'] = ink ? Ink : Snow });
    public static BitmapSource Note() => Draw("note", NoteRows, new Dictionary<char, string> { ['k'] = "#FFFFFF" });

    /// <summary>
    /// The key is built from both flags. For example, on=true with ink=true gives "shuffleOnInk".
    /// </summary>
    public static BitmapSource Shuffle(bool on, bool ink = false) =>
        Draw((on ? "shuffleOn" : "shuffle") + (ink ? "Ink" : ""), ShuffleRows,
            new Dictionary<char, string> { ['k'] = on ? (ink ? Red : Gold) : (ink ? "#9B8FC0" : "#8E83C9") });

    public static BitmapSource Repeat(int mode, bool ink = false) =>
        // The loop is lit for any mode above off; repeat-one adds a small 1 inside it.
        Draw("repeat" + mode + (ink ? "Ink" : ""), mode == 2 ? WithOne(RepeatRows) : RepeatRows,
            new Dictionary<char, string> { ['k'] = mode > 0 ? (ink ? Red : Gold) : (ink ? "#9B8FC0" : "#8E83C9") });

    public static BitmapSource Booth() => Draw("booth", BoothRows,
        new Dictionary<char, string> { ['k'] = PlayerArt.Ink, ['d'] = "#3A2A8C", ['D'] = PlayerArt.Panel, ['g'] = PlayerArt.Gold, ['r'] = PlayerArt.Red, ['v'] = "#7A5BCB" });

    private static BitmapSource Draw(string key, string[] rows, IReadOnlyDictionary<char, string> palette)
    {
        // The palette is not part of the key. The first palette cached under a key is the one
        // every later call with that key gets.
        if (!Cache.TryGetValue(key, out BitmapSource src)) Cache[key] = src = SpriteFactory.RenderAny(rows, palette);
        return src;
    }

    private static string[] Mirror(string[] rows) =>
        rows.Select(r => new string(r.Reverse().ToArray())).ToArray();

    /// <summary>A glyph centered on a colored disc, so a small inverted shape becomes a button.</summary>
    private static string[] Disc(int size, string[] glyph)
    {
        var g = new char[size][];
        // With size 23, m = 11 and r = 11.5. A corner such as (0,0) lies at distance about 15.6,
        // so it stays '.'. The point (0,11) lies at 11, inside the rim band from 10.1 to 11.5, so
        // it becomes 'e'. The centre becomes 'g'.
        double m = (size - 1) / 2.0, r = size / 2.0;
        for (int y = 0; y < size; y++)
        {
            g[y] = new char[size];
            for (int x = 0; x < size; x++)
            {
                double d = Math.Sqrt((x - m) * (x - m) + (y - m) * (y - m));
                g[y][x] = d > r ? '.' : d > r - 1.4 ? 'e' : 'g';
            }
        }
        // The play triangle's weight sits to the left, so it is shifted a column right to read as optically centered.
        int gw = glyph[0].Length, gh = glyph.Length;
        // For PlayRows, which is 7 by 9, ox = 8 + 1 = 9 and oy = 7. For PauseRows, which is 6 by
        // 9, ox = 8 and oy = 7. Only 'k' cells are copied, so the disc shows through everywhere
        // else.
        int ox = (size - gw) / 2 + (glyph == PlayRows ? 1 : 0), oy = (size - gh) / 2;
        for (int y = 0; y < gh; y++)
            for (int x = 0; x < gw; x++)
                if (glyph[y][x] == 'k') g[oy + y][ox + x] = 'k';
        return g.Select(row => new string(row)).ToArray();
    }

    private static readonly Dictionary<string, BitmapSource> Cache = new();

    // Gold fill with a dark rim and a dark glyph.
    private static readonly Dictionary<char, string> GoldDisc = new() { ['g'] = PlayerArt.Gold, ['e'] = PlayerArt.Ink, ['k'] = PlayerArt.Ink };

    /// <summary>
    /// This goes straight to SpriteFactory.Get and does not use this class's cache.
    /// </summary>
    public static BitmapSource Dot(Pose pose) => SpriteFactory.Get(PalCatalog.Get("Dot"))[pose];

    private static string[] WithOne(string[] rows)
    {
        // The rows are copied first so that the shared RepeatRows array stays unchanged for modes
        // other than 2.
        var rs = rows.Select(r => r.ToCharArray()).ToArray();
        // These cells draw a vertical stroke at column 5 on rows 3 to 5, with a flag at (4,4). All
        // of it falls inside the loop's interior.
        rs[3][5] = 'k'; rs[4][5] = 'k'; rs[5][5] = 'k'; rs[4][4] = 'k';
        return rs.Select(r => new string(r)).ToArray();
    }

    private static string[] Glyph(int w, int h, Action<char[][]> draw)
    {
        var g = Enumerable.Range(0, h).Select(_ => new string('.', w).ToCharArray()).ToArray();
        draw(g);
        return g.Select(r => new string(r)).ToArray();
    }

    private static void Px(char[][] g, int x, int y)
    {
        // Writes that fall outside the grid are dropped. Row 0's width is used for every row,
        // which holds because Glyph makes all rows equal.
        if (y >= 0 && y < g.Length && x >= 0 && x < g[0].Length) g[y][x] = 'k';
    }

    private static void Line(char[][] g, int x0, int y0, int x1, int y1)
    {
        // This uses integer Bresenham stepping, and both endpoints are included. For example,
        // Line(2,2,6,6) starts with dx = 4, dy = -4 and err = 0. Both tests pass on every step, so
        // it plots five diagonal pixels.
        int dx = Math.Abs(x1 - x0), dy = -Math.Abs(y1 - y0);
        int sx = x0 < x1 ? 1 : -1, sy = y0 < y1 ? 1 : -1, err = dx + dy;
        while (true)
        {
            Px(g, x0, y0);
            if (x0 == x1 && y0 == y1) break;
            int e2 = 2 * err;
            if (e2 >= dy) { err += dy; x0 += sx; }
            if (e2 <= dx) { err += dx; y0 += sy; }
        }
    }
}
