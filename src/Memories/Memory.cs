using System.Text.Json.Serialization;

namespace DeskPals.App.Memories;

/// <summary>How a picture is framed: the paper tape's angle and how the photo sits in the print.</summary>
public sealed class PictureEdit
{
    public double Angle { get; set; }      // tape rotation, degrees
    /// <summary>
    /// 1 shows the picture at its own size.
    /// </summary>
    public double Zoom { get; set; } = 1;  // picture size multiplier
    public double MoveX { get; set; }      // picture offset, pixels
    public double MoveY { get; set; }
    public bool FlipH { get; set; }        // mirror the picture left-right
    public bool FlipV { get; set; }        // mirror it top-bottom
    public bool Letterbox { get; set; }    // fit the whole photo, leaving black bars, instead of cropping
}

/// <summary>A pixel sticker Bella drops into the scrapbook.</summary>
public sealed class Sticker
{
    /// <summary>
    /// 32 hex digits with no hyphens. System.Text.Json builds the object with this constructor and
    /// then sets properties, so JSON without an Id gets a fresh one.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>Which page it belongs on: an entry Id, or "*" for the front of the scrapbook.</summary>
    public string Page { get; set; } = "*";
    /// <summary>A named pixel art (Heart, StarSticker, Flower, Rainbow, Note, Kitty).</summary>
    public string Key { get; set; } = "";
    /// <summary>Or pixel letters, drawn in the same thick chunky font as grid art</summary>
    public string Text { get; set; } = "";
    public string Colour { get; set; } = "#FFFFFF";   // hex, crisp single colour
    public string Side { get; set; } = "L";           // L or R page
    public double X { get; set; }                     // canvas position in pixels
    public double Y { get; set; }
    public double Size { get; set; } = 140;           // pixels
    public double Angle { get; set; }                 // degrees
    public bool Flip { get; set; }
    public int Z { get; set; }                        // stacking order
}

/// <summary>
/// One scrapbook entry, with an optional photo or video and its framing.
/// </summary>
public sealed class Memory
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string File { get; set; } = "";                       // name inside Memories, "" = no photo
    public string Heading { get; set; } = "";
    public string Note { get; set; } = "";
    /// <summary>
    /// Local midnight of the day the object is built. JSON that carries a Date replaces it.
    /// </summary>
    public DateTime Date { get; set; } = DateTime.Today;
    public string Category { get; set; } = "Fun";                // e.g. Fun, Family
    public int Size { get; set; } = 1;     // 0 small, 1 medium, 2 large (old "H" = large)
    public int Tape { get; set; } = 2;     // pixel tape script: 0 purple, 1 pink, 2 blue, 3 gold
    /// <summary>
    /// When true, File is a name in Videos rather than Memories.
    /// </summary>
    public bool Video { get; set; }   // File is a name in Videos instead, played when opened

    /// <summary>Per-entry framing. Null is the plain print.</summary>
    public PictureEdit? Edit { get; set; }
}
