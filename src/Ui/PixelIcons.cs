/*
 * Defines small pixel-art icons as rows of palette letters, renders them through SpriteFactory,
 * and caches each rendered bitmap in a static field so later calls return the same instance. For
 * picks a bitmap for each NavTarget, borrowing a pose from a catalogue pal for some targets and a
 * hand-drawn grid for others, with the light gear as the fallback. Diary edits its grid at render
 * time before drawing it. Muted produces a greyed, brightened copy of any icon by rewriting its
 * BGRA bytes.
 */
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeskPals.App.Pals;

namespace DeskPals.App.Ui;

internal static class PixelIcons
{
    // === Pixel-art icons (same doodle language as the pals) ===
    static readonly string[] GearRows = {
        "................",
        "......kkkk......",
        "......kggk......",
        "...kkkkggkkkk...",
        "..kggggggggggk..",
        "..kgggkkkkgggk..",
        ".kkggkkwwkkggkk.",
        "kkggkkwwwwkkggkk",
        "kkggkkwwwwkkggkk",
        ".kkggkkwwkkggkk.",
        "..kgggkkkkgggk..",
        "..kggggggggggk..",
        "...kkkkggkkkk...",
        "......kggk......",
        "......kkkk......",
        "................",
    };

    /// <summary>
    /// This is a base grid only: Diary rewrites its spine column and right edge, then shifts it
    /// down one row, before rendering.
    /// </summary>
    static readonly string[] DiaryRows = {
        "................",
        "..kkkkkkkkkkkk..", ".kskllllllllllk.", ".kskcccccccccck.",
        ".kskckkkkkkkkck.", ".kskckppppppkck.", ".kskckpkkkkpkck.",
        ".kskckppppppkck.", ".kskckpkkkppkck.", ".kskckppppppkck.",
        ".kskckkkkkkkkck.", ".kskccccccccrck.", ".kskccccccccrck.",
        ".kkkkkkkkkkkkkk.", "................", "................",
    };

    static readonly string[] ClockRows = {
        "................",
        "..kkk......kkk..", ".kpppk....kpppk.", ".kppkkkkkkkkppk.",
        "...kwwwwwwwwk...", "..kwwwwkwwwwwk..", "..kwwwwkwwwwwk..",
        ".kwwwwwkwwwwwwk.", ".kwwwwwkkkkwwwk.", ".kwwwwwwwwwwwwk.",
        "..kwwwwwwwwwwk..", "..kwwwwwwwwwwk..", "...kkwwwwwwkk...",
        "..kk.kkkkkk.kk..", "................", "................",
    };

    /// <summary>
    /// The Bin and Carry palettes give a colour only to 'k', so every other cell gets no colour
    /// entry.
    /// </summary>
    static readonly string[] BinRows = {
        "....kkk....", "kkkkkkkkkkk", "kkkkkkkkkkk", "...........",
        ".k.k.k.k.k.", ".k.k.k.k.k.", ".k.k.k.k.k.", ".k.k.k.k.k.",
        ".k.k.k.k.k.", ".k.k.k.k.k.", ".kkkkkkkkk.", "...........",
    };
    static readonly string[] CarryRows = {
        "..........k", "....k.....k", ".....k....k", "......k...k",
        ".......k..k", "kkkkkkkkk.k", ".......k..k", "......k...k",
        ".....k....k", "....k.....k", "..........k",
    };

    static readonly string[] CalendarRows = {
        "..kk....kk..", ".kkkkkkkkkk.", ".kppppppppk.", ".kppppppppk.", ".kkkkkkkkkk.",
        ".kwkwkwkwwk.", ".kwwwwwwwwk.", ".kwkwkwkwwk.", ".kwwwwwwwwk.", ".kwkwkwwwwk.",
        ".kkkkkkkkkk.", "............",
    };
    /// <summary>
    /// Filled lazily by the accessors below through ??=, so each icon is rendered once and then
    /// shared.
    /// </summary>
    static BitmapSource? _calendar, _bin, _carry;

    static BitmapSource? _diary, _owl, _clock, _maple, _dj, _pip;

    /// <summary>Desaturated + dimmed copy of an icon.</summary>
    public static BitmapSource Muted(BitmapSource source)
    {
        // Converting to Bgra32 first fixes the byte order as blue, green, red, alpha, which the
        // weights below rely on.
        var fc = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = fc.PixelWidth, h = fc.PixelHeight, stride = w * 4;
        var px = new byte[stride * h];
        fc.CopyPixels(px, stride, 0);
        // Steps one pixel at a time; alpha at i + 3 is never touched, so transparent areas stay
        // transparent.
        for (int i = 0; i < px.Length; i += 4)
        {
            double gray = px[i] * 0.114 + px[i + 1] * 0.587 + px[i + 2] * 0.299;
            for (int c = 0; c < 3; c++)
                px[i + c] = (byte)System.Math.Min(255, (px[i + c] * 0.15 + gray * 0.85) * 0.8 + 51);
        }
        var bmp = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride); // dimmed
        // Freezing makes the bitmap immutable, so it can be shared across threads.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>Pixel calendar icon.</summary>
    public static BitmapSource Calendar() => _calendar ??= SpriteFactory.RenderAny(
        CalendarRows, new Dictionary<char, string> { ['k'] = "#3b2a55", ['p'] = "#ffc4dc", ['w'] = "#ffffff" });

    /// <summary>Pixel trash bin icon.</summary>
    public static BitmapSource Bin() => _bin ??= SpriteFactory.RenderAny(
        BinRows, new Dictionary<char, string> { ['k'] = "#3b2a55" });

    /// <summary>Pixel arrow pointing into a bar.</summary>
    public static BitmapSource Carry() => _carry ??= SpriteFactory.RenderAny(
        CarryRows, new Dictionary<char, string> { ['k'] = "#3b2a55" });

    /// <summary>Pixel notebook icon for the notebook entry.</summary>
    static BitmapSource Diary()
    {
        var rows = DiaryRows.Select(r => r.ToCharArray()).ToArray();
        // Rows 2 to 12 alternate 's' and 'k' in column 2: row 3 gets 's' and row 4 gets 'k'.
        // Column 13 changes only where it holds 'c', so the 'l' cell in row 2 is kept.
        for (int y = 2; y <= 12; y++)                     // alternating rings along the spine
        {
            rows[y][2] = y % 2 == 1 ? 's' : 'k';
            if (rows[y][13] == 'c') rows[y][13] = 'd';    // darker right edge
        }
        // Prepends an empty row and keeps the first 15 edited rows, so the drawing moves down one
        // pixel while the grid stays 16 rows high.
        var set = Enumerable.Concat(new[] { new string('.', 16) }, rows.Select(r => new string(r)).Take(15)).ToArray();
        return SpriteFactory.Render(set, new Dictionary<char, string>
        {
            ['k'] = "#3b2a55", ['c'] = "#9b7be8", ['d'] = "#7a5bcb", ['l'] = "#c7b3ff",
            ['p'] = "#fff6de", ['r'] = "#ff7fa8", ['s'] = "#ede6ff"
        });
    }

    /// <summary>
    /// Each pal-based entry caches one pose from SpriteFactory.Get; any other NavTarget falls back
    /// to the light gear, which has its own cache.
    /// </summary>
    public static BitmapSource For(NavTarget target) => target switch
    {
        NavTarget.PetHouse => _owl ??= SpriteFactory.Get(PalCatalog.Get("Nerd"))[Pose.Idle],
        NavTarget.Notebook => _diary ??= Diary(),
        NavTarget.Music => _dj ??= SpriteFactory.Get(PalCatalog.Get("Dot"))[Pose.Dj1],
        NavTarget.Memories => _pip ??= SpriteFactory.Get(PalCatalog.Get("Pip"))[Pose.Camera],
        NavTarget.Diff => _maple ??= SpriteFactory.Get(PalCatalog.Get("Maple"))[Pose.Idle],
        NavTarget.Reminders => _clock ??= SpriteFactory.Render(ClockRows,
            new Dictionary<char, string> { ['k'] = "#3b2a55", ['p'] = "#ff7fa8", ['w'] = "#fff6de" }),
        _ => Gear(false),
    };

    /// <summary>True = light-coloured gear for dark backgrounds.</summary>
    public static BitmapSource Gear(bool onDark) => onDark
        ? _dark ??= SpriteFactory.Render(GearRows,
              new Dictionary<char, string> { ['k'] = "#f3f7ff", ['g'] = "#b9d4ff", ['w'] = "#3b2a55" })
        : _light ??= SpriteFactory.Render(GearRows,
              new Dictionary<char, string> { ['k'] = "#3b2a55", ['g'] = "#c9ccd6", ['w'] = "#ffffff" });
    static BitmapSource? _dark, _light;
}
