using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace DeskPals.App.Pets;

public sealed class PetEnvironment {
    public IReadOnlyList<Rect> Screens { get; init; } = Array.Empty<Rect>();
    /// <summary>
    /// Falls back to the work area when no screens were given, so Min, Max and the [0] lookup below
    /// never run on an empty list.
    /// </summary>
    private IReadOnlyList<Rect> AllScreens => Screens.Count > 0 ? Screens : new[] { Work };

    public required Rect Work { get; init; }
    public required PetMetrics Metrics { get; init; }
    public required IReadOnlyList<Pet> Pets { get; init; }

    // Inset so the sprite artwork (which is centered in a wider, taller window) stays on screen.
    private double Pad => (Metrics.WinW - Metrics.SpriteW) / 2;
    public double Ground => Work.Bottom - Metrics.WinH;
    public double MinX => AllScreens.Min(s => s.Left) - Pad;
    /// <summary>
    /// Window X at which the sprite's right edge meets the screen's right edge: (WinW + SpriteW) /
    /// 2 is Pad + SpriteW. With WinW 100 and SpriteW 60 that is Right - 80, and the sprite then
    /// spans Right - 60 to Right.
    /// </summary>
    public double MaxX => AllScreens.Max(s => s.Right) - (Metrics.WinW + Metrics.SpriteW) / 2;
    public double MinY => AllScreens.Min(s => s.Top) - Metrics.TagH; // top of the virtual desktop
    public double SpawnMinX => Work.Left - Pad;
    public double SpawnMaxX => Work.Right - (Metrics.WinW + Metrics.SpriteW) / 2;

    /// <summary>Which monitor (by its bounds) the pet is on. Falls back to the nearest one
    /// when off-screen entirely.</summary>
    public Rect ScreenOf(Pet p) {
        // Horizontal centre, one pixel above the window bottom (the feet), so a pet resting
        // exactly on a screen's bottom edge still counts as inside it.
        var centre = new Point(p.X + Metrics.WinW / 2, p.Y + Metrics.WinH - 1);
        var found = AllScreens[0];
        var best = double.MaxValue;
        foreach (var s in AllScreens) {
            // Distance from the point to the rectangle, 0 when inside. Strict < below keeps the
            // earlier screen on a tie.
            double dx = centre.X < s.Left ? s.Left - centre.X : (centre.X > s.Right ? centre.X - s.Right : 0);
            double dy = centre.Y < s.Top ? s.Top - centre.Y : (centre.Y > s.Bottom ? centre.Y - s.Bottom : 0);
            var d = dx * dx + dy * dy;
            if (d < best) { best = d; found = s; }
        }
        return found;
    }

    /// <summary>The top edge of a window — the floor a pet sits on.</summary>
    public Rect? PlatformFor(Pet p) {
        if (p.Platform is not Rect w) return null;
        // must be roughly over it, and at roughly the right height to use it as a floor
        var centre = p.X + Metrics.WinW / 2;
        if (centre < w.Left || centre > w.Right) return null;
        // Screen Y grows downward; feet more than 48 below the window top mean the pet has dropped
        // past it.
        if (p.Y + Metrics.WinH > w.Top + 48) return null; // fell past it
        return w;
    }
    public double GroundFor(Pet p) => PlatformFor(p) is Rect w ? w.Top - Metrics.WinH : ScreenOf(p).Bottom - Metrics.WinH;

    public (double min, double max) WalkRange(Pet p) {
        // Heading to a focus target may cross screens and windows, so the whole desktop range
        // applies.
        if (p.FocusTargetX != null) return (MinX, MaxX);
        if (PlatformFor(p) is Rect w) return (w.Left - Pad, w.Right - (Metrics.WinW + Metrics.SpriteW) / 2);
        var s = ScreenOf(p);
        return (s.Left - Pad, s.Right - (Metrics.WinW + Metrics.SpriteW) / 2);
    }

    /// <summary>How high a pet can stand: the screen floor, or the head of a pet they are riding.
    /// Matching by horizontal overlap lets a pal stack on a stack of pals; a different rest is a
    /// different level, so two pets on the same ground stay side by side rather than climbing each other.</summary>
    public double SurfaceFor(Pet p) {
        double ground = GroundFor(p);
        // A falling pet is measured from where it is now, a standing one from its ground.
        double from = p.Airborne ? p.Y : p.Rest;
        foreach (var other in Pets) {
            if (ReferenceEquals(other, p) || other.Dragging || other.Airborne) continue;
            if (Math.Abs(other.X - p.X) >= Metrics.SpriteW * 0.75) continue;
            // Head top of the other pet: its rest, raised by 4.8 * Scale for a floater and by
            // SpriteW, lowered by 2 * Scale.
            double top = other.Rest - (other.Floats ? Metrics.Scale * 4.8 : 0) - Metrics.SpriteW + 2 * Metrics.Scale;
            // Only heads no more than 6 above this pet's own level count. Among those the highest
            // (smallest Y) wins, so a pet never snaps up onto a taller stack beside it.
            if (top >= from - 6 && top < ground) ground = top;
        }
        return ground;
    }
}
