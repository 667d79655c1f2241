/*
 * Checks the pure helpers behind the desktop pals: the physics step that moves a body inside
 * screen bounds, hoop scoring, shake detection and the pal action lookup. PetPhysics.Step changes
 * a Body passed by ref, so loops keep stepping the same value until Airborne turns false, and
 * Clamp limits a throw's speed before it is stepped. None of these helpers touch files or a clock.
 */
using DeskPals.App.Pets;

namespace DeskPals.Tests;

public class PetsTests
{
    [Fact]
    public void A_falling_pal_comes_to_rest_on_the_floor()
    {
        // Read from the asserts, the body stays within 0 to 1000 across and 0 to 800 down, and
        // comes to rest at 800.
        var bounds = new Bounds(0, 1000, 0, 800);
        var b = new Body { X = 100, Y = 0, Vx = 300, Airborne = true };
        // At most 1000 steps of 16 ms; landing zeroes both velocities and pins Y to the floor.
        for (int i = 0; i < 1000 && b.Airborne; i++) PetPhysics.Step(ref b, 0.016, bounds);

        Assert.False(b.Airborne);
        Assert.Equal((800.0, 0.0, 0.0), (b.Y, b.Vx, b.Vy));
    }

    [Fact]
    public void A_hard_throw_bounces_off_the_walls_and_ceiling_and_stays_inside()
    {
        var bounds = new Bounds(0, 1000, 0, 800);
        double vx = 9000, vy = -9000;
        // Clamp caps each component at 1750 in size while keeping its sign.
        PetPhysics.Clamp(ref vx, ref vy);
        Assert.Equal((1750.0, -1750.0), (vx, vy));

        var b = new Body { X = 900, Y = 100, Vx = vx, Vy = vy, Airborne = true };
        // One 0.1 s step from (900, 100) would reach (1075, -75); instead the body is pinned to
        // the wall and ceiling and both velocities turn around.
        PetPhysics.Step(ref b, 0.1, bounds);
        Assert.Equal((1000.0, 0.0), (b.X, b.Y));
        Assert.True(b.Vx < 0 && b.Vy > 0);
        for (int i = 0; i < 1000 && b.Airborne; i++)
        {
            PetPhysics.Step(ref b, 0.016, bounds);
            Assert.InRange(b.X, 0, 1000);
            Assert.InRange(b.Y, 0, 800);
        }
        Assert.False(b.Airborne);
    }

    [Fact]
    public void Only_a_ball_coming_down_through_the_opening_scores()
    {
        // Crossing the rim height downward, from 390 to 405 past 400, 30 px off centre scores.
        Assert.True(HoopScoring.ThroughRim(lastCentreY: 390, centreY: 405, centreX: 530, rimX: 500, rimY: 400, velocityY: 600));
        // Rising through the rim, or passing beside it.
        Assert.False(HoopScoring.ThroughRim(410, 395, 500, 500, 400, -600));
        // The same fall 40 px off centre misses, so the opening reaches past 30 px but not 40.
        Assert.False(HoopScoring.ThroughRim(390, 405, 540, 500, 400, 600));
    }

    [Fact]
    public void Points_and_praise_grow_with_the_distance()
    {
        // Points grow with distance: 1 at 0, 12 at 250, 50 at 1000.
        Assert.Equal([1, 12, 50], new[] { 0.0, 250, 1000 }.Select(HoopScoring.Points));
        Assert.Equal("Too easy! Step back.", HoopScoring.Praise(299));
        // 300 is the first distance past the "too easy" praise.
        Assert.Equal("Nice one!", HoopScoring.Praise(300));
        Assert.Equal("Great shot!", HoopScoring.Praise(900));
        Assert.Equal("AMAZING!", HoopScoring.Praise(1400));
    }

    /// <summary>Swings between 0 and 60 px, one turn every step seconds; true when one reported a shake.</summary>
    private static bool Shaken(ShakeDetector shake, double step, int turns)
    {
        bool any = false;
        // turns + 1 legs give turns changes of direction; each sample is timed at a half or whole
        // multiple of step.
        for (int i = 1; i <= turns + 1; i++)
        {
            // Two samples a leg, so each leg has a direction before it turns.
            double x = i % 2 == 1 ? 60 : 0;
            any |= shake.Add((x + 30) / 2, i * step - step / 2);
            any |= shake.Add(x, i * step);
        }
        return any;
    }

    [Fact]
    public void Five_quick_swings_are_a_shake_but_slow_or_small_ones_are_not()
    {
        var shake = new ShakeDetector();
        shake.Reset(0);
        // Five turns 0.2 s apart make a shake.
        Assert.True(Shaken(shake, 0.2, 5));

        shake.Reset(0);
        // Twelve turns 0.5 s apart never do, however many there are.
        Assert.False(Shaken(shake, 0.5, 12));

        shake.Reset(0);
        // Swings of only 20 px, even every 0.05 s, never make a shake.
        for (int i = 0; i < 20; i++) Assert.False(shake.Add(i % 2 * 20, i * 0.05));
    }

    [Fact]
    public void A_pal_with_a_fixed_job_keeps_it_and_another_takes_the_chosen_action()
    {
        var chosen = new Dictionary<string, string>
        {
            ["Boo"] = "calc", ["Bun"] = "downloads", ["Mochi"] = "app:C:\\Tools\\x.exe", ["Dot"] = "gone", ["Maple"] = "app:",
        };
        // Boo and Nerd keep their fixed jobs whatever the map says; an unknown value, an "app:"
        // with no path and a missing pal all give "none".
        Assert.Equal("taskmgr", PetActions.Effective(chosen, "Boo"));
        Assert.Equal("notebook", PetActions.Effective(chosen, "Nerd"));
        Assert.Equal("downloads", PetActions.Effective(chosen, "Bun"));
        Assert.Equal("app:C:\\Tools\\x.exe", PetActions.Effective(chosen, "Mochi"));
        Assert.Equal("none", PetActions.Effective(chosen, "Dot"));
        Assert.Equal("none", PetActions.Effective(chosen, "Maple"));
        Assert.Equal("none", PetActions.Effective(chosen, "Lily"));
    }

    [Fact]
    public void Only_web_addresses_are_opened()
    {
        // Input is trimmed and given https and a trailing slash; an http address is kept; other
        // schemes, empty and null give null.
        Assert.Equal("https://example.com/", PetActions.NormalizeUrl(" example.com "));
        Assert.Equal("http://example.com/a", PetActions.NormalizeUrl("http://example.com/a"));
        Assert.All(new[] { "file:///C:/Windows/notepad.exe", "javascript://x", "ftp://example.com", "", null },
            bad => Assert.Null(PetActions.NormalizeUrl(bad)));
    }
}
