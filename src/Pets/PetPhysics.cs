/*
 * Moves a pet body one frame at a time. Step adds gravity, decays horizontal speed, moves the
 * body, then pushes it back inside Bounds, reversing and damping the velocity. Clamp caps each
 * velocity component at MaxSpeed, but Step does not call it.
 */
namespace DeskPals.App.Pets;

/// <summary>
/// Y grows downward: gravity adds to Vy, MinY is the ceiling and Floor is the largest Y.
/// </summary>
public readonly record struct Bounds(double MinX, double MaxX, double MinY, double Floor);

public static class PetPhysics
{
    public const double Gravity = 1875.0;
    public const double AirDragPerSecond = 0.125;
    public const double GroundFrictionPerSecond = 8.9;
    public const double WallBounce = 0.3;
    public const double CeilingBounce = 0.2;
    public const double FloorBounce = 0.18;
    public const double HardLandingSpeed = 350.0;
    public const double StopSpeed = 10.0;
    public const double MaxSpeed = 1750.0;

    public static void Clamp(ref double vx, ref double vy)
    {
        vx = Math.Clamp(vx, -MaxSpeed, MaxSpeed);
        vy = Math.Clamp(vy, -MaxSpeed, MaxSpeed);
    }

    /// <summary>Single integration step. Bounces against walls/ceiling/floor and rests when slow. Mutates b in place.</summary>
    public static void Step(ref Body b, double dt, Bounds w, double gravityScale = 1.0)
    {
        b.Vy += Gravity * gravityScale * dt;
        // Exponential decay keeps the loss per second the same whatever dt is, and drag triples
        // when gravityScale is below 1.
        b.Vx *= Math.Exp(-AirDragPerSecond * (gravityScale < 1.0 ? 3.0 : 1.0) * dt);
        b.X += b.Vx * dt; b.Y += b.Vy * dt;
        if (b.X < w.MinX) { b.X = w.MinX; b.Vx = -b.Vx * WallBounce; }
        if (b.X > w.MaxX) { b.X = w.MaxX; b.Vx = -b.Vx * WallBounce; }
        if (b.Y < w.MinY) { b.Y = w.MinY; b.Vy = -b.Vy * CeilingBounce; }
        if (b.Y >= w.Floor)
        {
            b.Y = w.Floor;
            // Only landings faster than HardLandingSpeed bounce. For example, Vy 500 becomes -90,
            // while Vy 300 stops dead.
            b.Vy = Math.Abs(b.Vy) > HardLandingSpeed ? -b.Vy * FloorBounce : 0;
            b.Vx *= Math.Exp(-GroundFrictionPerSecond * dt);
            // The body comes to rest only after a non-bouncing landing with |Vx| under StopSpeed.
            if (b.Vy == 0 && Math.Abs(b.Vx) < StopSpeed) { b.Vx = 0; b.Airborne = false; }
        }
    }
}
