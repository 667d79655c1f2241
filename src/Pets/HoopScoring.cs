using System;

namespace DeskPals.App.Pets;

/// <summary>
/// The hoop, as two decisions: did the ball go through it moving downwards, and how
/// many points is that worth. Plain numbers only, so they can be tested without a
/// window on screen.
/// </summary>
public static class HoopScoring
{
    // <summary>How far out of the rim on either side still counts as through it.</summary>
    public const double HalfOpening = 36;

    // <summary>How far away, horizontally, counts as "across the room".</summary>
    public const double CheerDistance = 300;

    /// <summary>
    /// Did the ball's centre cross the rim's height this frame, coming down (not a
    /// lucky kick up) and within the opening? A ball rising through it doesn't count.
    /// </summary>
    public static bool ThroughRim(
        double lastCentreY, double centreY, double centreX, double rimX, double rimY,
        double velocityY)
        => velocityY > 0 && lastCentreY < rimY && centreY >= rimY && Math.Abs(centreX - rimX) <= HalfOpening;

    /// <summary>
    /// Points for a shot from this far: one for every twenty pixels, and always at
    /// least one.
    /// </summary>
    public static int Points(double distance) => Math.Max(1, (int)Math.Round(distance / 20));

    /// <summary>
    /// What the pet says about a shot from this far: more praise the further it was.
    /// </summary>
    public static string Praise(double distance)
        => distance >= 1400 ? "AMAZING!"
        : distance >= 900 ? "Great shot!"
        : distance >= CheerDistance ? "Nice one!"
        : "Too easy! Step back.";
}
