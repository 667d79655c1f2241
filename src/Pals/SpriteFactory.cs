using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DeskPals.App.Pals;

/// <summary>Pixel-art pals on a 16x16 grid, rendered to frozen bitmaps. Rows 14-15
/// hold the feet. Shared pose modifiers (sleep, laugh, dead, shy, cool) apply to
/// every pal.</summary>
public static class SpriteFactory
{
    /// <summary>
    /// Many indices below (8, 14, 15, 15 - y, Take(14)) assume 16; changing Size alone breaks the
    /// poses.
    /// </summary>
    public const int Size = 16;
    private static readonly Dictionary<string, IReadOnlyDictionary<Pose, BitmapSource>> Cache = new();

    // Our own head-gear colours for props that exist on one pal only.
    private static readonly Dictionary<char, string> DjColours = new()
    {
        ['H'] = "#b78cff", ['h'] = "#5a3fc0", ['W'] = "#7fc4ff",
        ['K'] = "#2b2b33", ['G'] = "#c9ccd6", ['L'] = "#ffffff",
        // Camera prop colours; a pal's own palette wins for any letter it already defines.
        ['Y'] = "#ffb347", ['U'] = "#2f2457", ['S'] = "#e4e4ee",
        ['B'] = "#9ccaff", ['F'] = "#fff0a8",
    };

    // Hi-res camera drawn over the 32x32 Pip: 21 columns by 13 rows.
    private static readonly string[] CameraArt =
    {
        "...............YY....",
        ".UUUUUUUUUUUUUUUUUUU.", // dark rim
        ".USSSSSSSSSSSSSSSSSU.", // silver frame
        "UUUUUUUUUUUUUUUUUUUUU", // band seam
        "UKBBBBBKKUUUKKFFFFFKU",
        "UKKKKKKUUGGGUUKKKKKKU",
        "UKKKKKKUGKKKGUKKKKKKU",
        "UKKKKKUGKhhhKGUKKKKKU",
        "UKKKKKUGKhLhKGUKKKKKU",
        "UKKKKKUGKhhhKGUKKKKKU",
        "UKKKKKKUGKKKGUKKKKKKU",
        "UKKKKKKUUGGGUUKKKKKKU",
        "UUUUUUUUUUUUUUUUUUUUU", // base seam
    };

    /// <summary>Bitmaps for every pose of a pal, built once per pal name.</summary>
    public static IReadOnlyDictionary<Pose, BitmapSource> Get(PalDef pal)
    {
        // The whole build runs under the lock, so concurrent first calls for one name build once.
        // Pals sharing a name share bitmaps.
        lock (Cache)
        {
            if (!Cache.TryGetValue(pal.Name, out var frames))
            {
                // The pal's own colours win; the filter keeps ToDictionary from throwing on a
                // letter both define.
                var palette = pal.Palette
                    .Concat(DjColours.Where(c => !pal.Palette.ContainsKey(c.Key)))
                    .ToDictionary(kv => kv.Key, kv => kv.Value);
                // Pip's 16px camera frame is built here too, then replaced by the 32x32 one, so
                // that one bitmap is twice the size of the others.
                var built = BuildPoses(pal).ToDictionary(kv => kv.Key, kv => ToBitmap(kv.Value, palette));
                if (pal.Name == "Pip") built[Pose.Camera] = CameraHiRes(pal, palette);
                frames = built;
                Cache[pal.Name] = frames;
            }
            return frames;
        }
    }

    /// <summary>Character grids for every pose of a pal.</summary>
    public static IReadOnlyDictionary<Pose, string[]> BuildPoses(PalDef pal)
    {
        var idle = Normalize(pal.Rows);
        // Idle, walking, Dj1 and Camera keep any 'd' eyes; only the eye poses convert them.
        var eyed = Eyed(idle);
        // Drops row 14, the upper feet row, and pushes everything down one with a blank top row.
        // Relies on idle having 16 rows.
        var sit = new[] { Blank() }.Concat(idle.Take(14)).Append(idle[15]).ToArray();
        return new Dictionary<Pose, string[]>
        {
            [Pose.Idle] = idle,
            [Pose.Walk1] = Waddle(idle, -1, 1),
            [Pose.Walk2] = Waddle(idle, 1, -1),
            [Pose.Sit] = sit,
            [Pose.Sleep] = Eyes(Eyed(sit), EyeStyle.Closed),
            [Pose.Laugh] = Eyes(eyed, EyeStyle.Happy),
            [Pose.Dead] = LieDown(idle),
            [Pose.Dizzy1] = Eyes(eyed, EyeStyle.Cross),
            [Pose.Dizzy2] = Eyes(eyed, EyeStyle.Plus),
            [Pose.Cool] = Shades(eyed),
            [Pose.Shy] = Eyes(eyed, EyeStyle.Closed),
            [Pose.Dj1] = Headphones(pal.Name, idle),
            [Pose.Dj2] = Headphones(pal.Name, Eyes(eyed, EyeStyle.Closed)),
            [Pose.DjCool] = Headphones(pal.Name, Shades(eyed)),
            [Pose.Plead] = Plead(eyed),
            [Pose.Sad] = Sad(eyed),
            [Pose.Camera] = Camera(pal.Name, idle),
        };
    }

    /// <summary>Pleading eyes: each eye grows a pixel down, with a 'W' glint beneath.
    /// Only the pal's body is painted over.</summary>
    private static string[] Plead(string[] rows)
    {
        var g = Grid(rows);
        var y0 = Array.FindIndex(g, r => Array.IndexOf(r, 'e') >= 0);
        // No eye pixel (-1) or eyes on the top row leave the pose unchanged.
        if (y0 < 1) return rows;
        void P(int y, int x, char c)
        {
            // Background, eyes and outline are never overwritten, so the glint only lands on the
            // body.
            if (y < 0 || y >= Size || x < 0 || x >= Size || g[y][x] is '.' or 'e' or 'o') return;
            g[y][x] = c;
        }
        foreach (var x in Enumerable.Range(0, Size).Where(x => g[y0][x] == 'e').ToArray())
        {
            P(y0 + 1, x, 'e');
            P(y0 + 2, x, 'W');
        }
        return Rows(g);
    }

    /// <summary>Eyes shut, with a two-pixel tear under each eye.</summary>
    private static string[] Sad(string[] rows)
    {
        var y0 = Array.FindIndex(rows, r => r.Contains('e'));
        if (y0 < 1) return rows;
        // Eye columns are taken before closing, so tears fall under the original eye pixels, not
        // the widened dash.
        var cheek = Enumerable.Range(0, Size).Where(x => rows[y0][x] == 'e').ToArray();
        var g = Grid(Eyes(rows, EyeStyle.Closed));
        void P(int y, int x, char c)
        {
            if (y < 0 || y >= Size || x < 0 || x >= Size || g[y][x] is '.' or 'e' or 'o') return;
            g[y][x] = c;
        }
        foreach (var x in cheek)
        {
            P(y0 + 1, x, 'W');
            P(y0 + 2, x, 'W');
        }
        return Rows(g);
    }

    /// <summary>Dot's DJ headphones: a band over the dome from row 1, earcups down the
    /// sides.</summary>
    private static string[] Headphones(string pal, string[] rows)
    {
        if (pal != "Dot") return rows; // only Dot wears the headphones
        var g = Grid(rows);
        string[] hat =
        {
            "................",
            "...hHHHHHHHHh...",
            "..hh........hh..",
            "..h..........h..",
            "..h..........h..",
            "..h..........h..",
            "hHH..........HHh",
            "hHH..........HHh",
            "hHH..........HHh",
            "hHH..........HHh",
            ".hh..........hh.",
        };
        for (var y = 0; y < hat.Length; y++)
            for (var x = 0; x < Size; x++)
                if (hat[y][x] != '.') g[y][x] = hat[y][x];
        return Rows(g);
    }

    /// <summary>Pals drawn with deeper-set eyes ('d') get them turned into ordinary
    /// eyes ('e'), so the eye poses can find them.</summary>
    private static string[] Eyed(string[] rows) =>
        rows.Any(r => r.Contains('e')) || !rows.Any(r => r.Contains('d'))
            ? rows : rows.Select(r => r.Replace('d', 'e')).ToArray();

    /// <summary>32x32 Pip with the camera across rows 19-31. Head and body are the
    /// 16px pixels doubled.</summary>
    private static BitmapSource CameraHiRes(PalDef pal,
        IReadOnlyDictionary<char, string> palette)
    {
        var head = Normalize(pal.Rows);
        var g = new char[32][];
        for (var y = 0; y < 32; y++)
        {
            g[y] = new char[32];
            for (var x = 0; x < 32; x++)
            {
                var sx = x + 2; // camera bottom sits beside the thigh, not behind it
                // Each 16px pixel covers 2x2. The two-pixel shift means x = 0 reads source column
                // 1, and columns 30-31 would read past the grid, so they stay blank.
                g[y][x] = sx >= 32 ? '.' : head[y / 2][sx / 2];
            }
        }
        for (var y = 0; y < CameraArt.Length; y++)
            for (var x = 0; x < CameraArt[y].Length; x++)
                if (CameraArt[y][x] != '.') g[19 + y][11 + x] = CameraArt[y][x];

        // Unlike Get, these override Pip's own colours for these letters across the whole 32x32
        // image.
        var pal32 = new Dictionary<char, string>(palette)
        {
            ['K'] = "#2a2a33", ['U'] = "#3b2a55", ['h'] = "#6a58c8",
            ['B'] = "#9ad0ff", ['G'] = "#cfd3dc", ['S'] = "#e7e7ee",
            ['Y'] = "#ffd66e", ['F'] = "#fff2b0", ['L'] = "#ffffff",
        };
        return RenderAny(g.Select(r => new string(r)).ToArray(), pal32);
    }

    /// <summary>An empty row.</summary>
    private static string Blank() => new('.', Size);

    /// <summary>Pip holding a small camera on the 16px grid. Get() swaps in the hi-res
    /// version for the bitmap.</summary>
    private static string[] Camera(string pal, string[] rows)
    {
        if (pal != "Pip") return rows; // only Pip has a camera
        // Nudge Pip two pixels left to make room for the camera.
        var g = Grid(rows);
        for (var r = 0; r < g.Length; r++)
            g[r] = g[r].Skip(2).Concat(new[] { '.', '.' }).ToArray();
        string[] cam =
        {
            // x 6-15, y 9-15.
            "oooooooooo", // dark rim
            "oSSSSSSSYS", // silver casing
            "oKKKKKKKKK",
            "oBBUGGUFFK",
            "oBBGhLGFFK",
            "oKKGhhGKKK",
            "oKKUGGUKKK",
        };
        for (var i = 0; i < cam.Length; i++)
            for (var x = 0; x < 10; x++)
                g[9 + i][6 + x] = cam[i][x];
        return Rows(g);
    }

    private static string[] Normalize(string[] rows) =>
        Enumerable.Range(0, Size)
            .Select(y => (y < rows.Length ? rows[y] : "").PadRight(Size, '.')[..Size])
            .ToArray();

    private static char[][] Grid(string[] rows) =>
        rows.Select(r => r.ToCharArray()).ToArray();

    private static string[] Rows(char[][] g) =>
        g.Select(r => new string(r)).ToArray();

    /// <summary>Walking frame: the left and right halves of the feet rows shift sideways.</summary>
    private static string[] Waddle(string[] rows, int left, int right)
    {
        var g = Grid(rows);
        foreach (var y in new[] { 14, 15 })
        {
            var row = Blank().ToCharArray();
            for (var x = 0; x < Size; x++)
            {
                if (g[y][x] == '.') continue;
                // Columns 0-7 take the left shift. Pixels pushed off the edge are lost; when both
                // halves land on one column, the right half wins.
                var nx = x + (x < 8 ? left : right);
                if (nx is >= 0 and < Size) row[nx] = g[y][x];
            }
            g[y] = row;
        }
        return Rows(g);
    }

    /// <summary>Lying down: the idle sprite turned a quarter, shortened along its
    /// length and dropped to the bottom of the grid.</summary>
    private static string[] LieDown(string[] idle)
    {
        // Turn a quarter clockwise: the old columns become the new rows.
        var src = Grid(idle);
        var g = Enumerable.Range(0, Size).Select(_ => Blank().ToCharArray()).ToArray();
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
                g[x][y] = src[15 - y][x];
        var y0 = Array.FindIndex(src, r => Array.IndexOf(r, 'e') >= 0);
        List<(int Row, int Col)> eyes = y0 < 1 ? new List<(int Row, int Col)>()
            : Enumerable.Range(0, Size).Where(x => src[y0][x] == 'e').Select(x => (Row: x, Col: 15 - y0)).ToList();

        var first = Array.FindIndex(g, r => r.Any(c => c != '.'));
        var last = Array.FindLastIndex(g, r => r.Any(c => c != '.'));
        if (first < 0) return idle;

        // Shorten the body to ~80% of its cross-width (at most 11 rows), cutting one
        // row at a time. Never a row next to an eye, never the first or last row.
        // The first pass only removes rows that repeat a neighbour and never two
        // side by side; the second pass takes any remaining row.
        var dropped = new HashSet<int>();
        // Collects the occupied columns of the turned grid, i.e. the pal's old height. A span of
        // 14 gives round(11.2) = 11 target rows; a span of 10 gives 8.
        var runs = g.SelectMany((r, x) => r.Select((c, y) => (c, y))).Where(t => t.c != '.').Select(t => t.y).ToList();
        var wantH = Math.Min(11, (int)Math.Round((runs.Max() - runs.Min() + 1) * 0.8));
        // Only rows strictly between first and last are tried, so x - 1 and x + 1 are always in
        // range. If the target can't be reached after both passes, the body stays longer.
        for (var pass = 0; pass < 2 && last - first + 1 - dropped.Count > wantH; pass++)
            for (var x = last - 1; x > first && last - first + 1 - dropped.Count > wantH; x--)
            {
                if (dropped.Contains(x)) continue;
                // Scanning downward, only x + 1 can already be dropped; skipping here keeps the
                // first pass from cutting two neighbouring rows.
                if (pass == 0 && dropped.Contains(x + 1)) continue;
                if (eyes.Any(e => Math.Abs(e.Row - x) <= 1)) continue;
                var same = g[x].SequenceEqual(g[x - 1]) || g[x].SequenceEqual(g[x + 1]);
                if (pass == 0 && !same) continue;
                dropped.Add(x);
            }

        // Compact: only the rows we're keeping, re-indexed contiguously, so the
        // silhouette never leaves a gap where a trimmed row was.
        var kept = new List<char[]>();
        var remap = new int[Size];
        // remap is filled before the skip check, so a dropped row maps to the next kept row. Eye
        // rows and their neighbours are never dropped, so their remap is exact.
        for (var x = first; x <= last; x++) { remap[x] = kept.Count; if (!dropped.Contains(x)) kept.Add(g[x]); }

        // Redraw the eyes on the compacted grid: 'e' on the four diagonal corners
        // around each eye.
        foreach (var (row, col) in eyes)
        {
            var r = remap[row];
            foreach (var (dr, dc) in new[] { (-1, -1), (-1, 1), (1, -1), (1, 1) })
            {
                var ny = r + dr; var nx = col + dc;
                // Background corners are painted too; only the outline blocks an eye pixel. The
                // centre pixel keeps its turned 'e'.
                if (ny < 0 || ny >= kept.Count || nx < 0 || nx >= Size || kept[ny][nx] == 'o') continue;
                kept[ny][nx] = 'e';
            }
        }

        var ng = Enumerable.Range(0, Size).Select(_ => Blank().ToCharArray()).ToArray();
        // Bottom-aligns the body: 11 kept rows land on rows 5-15.
        var offset = Size - kept.Count;
        for (var i = 0; i < kept.Count; i++) ng[offset + i] = kept[i];
        return Rows(ng);
    }

    /// <summary>Sunglasses: the eye row from one pixel left of the first eye to one
    /// right of the last, and a strip under each eye.</summary>
    private static string[] Shades(string[] rows)
    {
        var g = Grid(rows);
        var y0 = Array.FindIndex(g, r => Array.IndexOf(r, 'e') >= 0);
        if (y0 < 1) return rows;
        var eyes = Enumerable.Range(0, Size).Where(x => g[y0][x] == 'e').ToArray();
        if (eyes.Length == 0) return rows;
        void P(int y, int x)
        {
            if (y < 0 || y >= Size || x < 0 || x >= Size) return;
            if (g[y][x] is 'o' or '.') return; // outline and background stay
            g[y][x] = 'e'; // lens
        }
        // Eye row, filled across the pal only.
        for (var x = eyes.Min() - 1; x <= eyes.Max() + 1; x++) P(y0, x);
        // One row down, a three-pixel strip under each eye.
        foreach (var x in eyes)
        {
            P(y0 + 1, x);
            P(y0 + 1, x - 1);
            P(y0 + 1, x + 1);
        }
        return Rows(g);
    }

    /// <summary>Redraws each eye pixel in a style: closed, happy, cross or plus.</summary>
    private static string[] Eyes(string[] rows, EyeStyle style)
    {
        var g = Grid(rows);
        var y0 = Array.FindIndex(g, r => Array.IndexOf(r, 'e') >= 0);
        if (y0 < 1) return rows;
        void P(int y, int x, char c)
        {
            if (y < 0 || y >= Size || x < 0 || x >= Size || g[y][x] == 'o') return;
            g[y][x] = c;
        }
        // ToArray snapshots the eye columns first: the styles write new 'e' pixels on row y0, and
        // a lazy query would pick those up and keep spreading the eyes.
        foreach (var x in Enumerable.Range(0, Size).Where(x => g[y0][x] == 'e').ToArray())
        {
            switch (style)
            {
                case EyeStyle.Closed: // eye widened to a dash
                    P(y0, x - 1, 'e');
                    P(y0, x + 1, 'e');
                    break;
                case EyeStyle.Happy: // ^^ - eye pixel takes the body colour
                    // Picks a body colour for the eye pixel: below, else left, else right.
                    var tip = g[y0 + 1][x];
                    if (tip is '.' or 'e' or 'o') tip = g[y0][x - 1];
                    if (tip is '.' or 'e' or 'o') tip = g[y0][x + 1];
                    P(y0, x, tip);
                    P(y0 - 1, x, 'e');
                    P(y0, x - 1, 'e');
                    P(y0, x + 1, 'e');
                    break;
                case EyeStyle.Plus: // ++
                    P(y0 - 1, x, 'e');
                    P(y0 + 1, x, 'e');
                    P(y0, x - 1, 'e');
                    P(y0, x + 1, 'e');
                    break;
                case EyeStyle.Cross: // ×× - diagonal corners
                    P(y0 - 1, x - 1, 'e');
                    P(y0 - 1, x + 1, 'e');
                    P(y0 + 1, x - 1, 'e');
                    P(y0 + 1, x + 1, 'e');
                    break;
            }
        }
        return Rows(g);
    }

    /// <summary>Every pixel of the pal in one colour.</summary>
    public static BitmapSource Silhouette(PalDef pal, string colorHex)
    {
        // Only the pal's own letters get the colour; '.' and unknown letters stay transparent.
        var mask = pal.Palette.ToDictionary(kv => kv.Key, _ => colorHex);
        return ToBitmap(Normalize(pal.Rows), mask);
    }

    /// <summary>Bitmap of any size; rows may differ in length.</summary>
    public static BitmapSource RenderAny(string[] rows, IReadOnlyDictionary<char, string> palette)
    {
        // rows must be non-empty or Max throws. Short rows leave transparent pixels on the right.
        var w = rows.Max(r => r.Length);
        var h = rows.Length;
        var px = new byte[w * h * 4];
        var colours = palette.ToDictionary(kv => kv.Key, kv => (Color)ColorConverter.ConvertFromString(kv.Value));
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                if (x >= rows[y].Length || !colours.TryGetValue(rows[y][x], out var c)) continue;
                var o = (y * w + x) * 4;
                // Bgra32 byte order. Alpha is always 255, so any alpha in a palette colour is
                // dropped; unmapped letters stay fully transparent.
                px[o] = c.B; px[o + 1] = c.G; px[o + 2] = c.R; px[o + 3] = 255;
            }
        var bitmap = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, w * 4);
        // Frozen so cached bitmaps can be shared across threads.
        bitmap.Freeze();
        return bitmap;
    }

    public static BitmapSource Render(string[] rows, IReadOnlyDictionary<char, string> palette) =>
        ToBitmap(Normalize(rows), palette);

    /// <summary>
    /// Expects 16 rows of at least 16 characters, as Normalize produces.
    /// </summary>
    private static BitmapSource ToBitmap(string[] rows, IReadOnlyDictionary<char, string> palette)
    {
        var pixels = new byte[Size * Size * 4];
        var colours = palette.ToDictionary(kv => kv.Key, kv => (Color)ColorConverter.ConvertFromString(kv.Value));
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
            {
                if (!colours.TryGetValue(rows[y][x], out var c)) continue;
                var o = (y * Size + x) * 4;
                pixels[o] = c.B; pixels[o + 1] = c.G; pixels[o + 2] = c.R; pixels[o + 3] = 255;
            }
        var bitmap = BitmapSource.Create(Size, Size, 96, 96, PixelFormats.Bgra32, null, pixels, Size * 4);
        bitmap.Freeze();
        return bitmap;
    }

    private enum EyeStyle { Closed, Happy, Cross, Plus }
}
