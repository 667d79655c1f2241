using System;
using System.Collections.Generic;
using System.Windows;
using DeskPals.App.Pals;
using DeskPals.App.Sessions;

namespace DeskPals.App.Pets;

/// <summary>
/// One desktop pet: wanders, idles, and reacts to its agent session. Pure logic — it only says
/// where to be and how to look; the window does the drawing.
/// </summary>
public sealed class Pet {
    readonly Random _rng;
    double _t;
    double _activityLeft;      // seconds left in the current wander
    double _laughLeft;          // playful pause after being poked
    double _deadLeft;           // sprawled out after too many clicks
    double _lift;               // smoothed hover height for floating pals
    double _sickLeft;           // unsteady after being shaken too much
    double _sitLeft;            // a timed rest, from the context menu
    double _coolLeft;           // acting aloof, from the context menu
    bool _camera;
    /// <summary>
    /// Times of recent pokes. Only those within the last 3 seconds are kept.
    /// </summary>
    readonly Queue<double> _clicks = [];

    public int Dir { get; set; } = 1; // -1 left, +1 right

    /// <summary>
    /// Moves rest and position together, so the "support moved away" check in Tick does not read
    /// this as a fall.
    /// </summary>
    public void Ride(double by) { Rest += by; Y += by; }

    public void Sit(double seconds) => _sitLeft = seconds;
    public void Cool(double seconds) => _coolLeft = seconds;
    public bool IsCool => Pose == Pose.Cool;

    /// <summary>Eyes shut — a still, quiet moment. Set and cleared by the avatar controller
    /// while it is speaking.</summary>
    public bool EyesShut { get; set; }
    /// <summary>While set, the pal walks towards this screen X instead of wandering — used to go
    /// and see the agent in its terminal window.</summary>
    public double? FocusTargetX { get; set; }
    /// <summary>The pal is dancing to the music. Cleared by the controller when it stops.</summary>
    public bool Dancing { get; set; }
    /// <summary>Dot's DJ mode — she dances whenever her own player is making music. Read from the
    /// player rather than set, because the player can start and stop on its own.</summary>
    public bool DjMode => Pal.Name == "Dot" && Session == null && Player.MusicPlayer.Current?.IsPlaying == true;
    public void Sick(double seconds) => _sickLeft = seconds;
    public bool IsSick => _sickLeft > 0 && !Dead;

    /// <summary>Shaken too hard: the pet looks ill for a little while and says so.</summary>
    public void ShakenTooMuch() {
        // A shake while already sick or dead neither extends the 7 seconds nor repeats the line.
        if (Dead || _sickLeft > 0) return;
        _sickLeft = 7;
        Speak("Whoa... too much shaking!");
    }

    void Speak(string line) => Spoke?.Invoke(this, line, 3);

    /// <summary>Some of the pals are best off in the air.</summary>
    public bool Floats => Pal.Name == "Boo";
    public bool NeverSleeps => Pal.Name == "Nerd"; // glued to a screen, like a real coder
    public bool Stays => Pal.Name == "Pip";        // homebody — wanders only so far from her house

    /// <summary>
    /// Starts airborne so the first Tick drops it onto whatever surface is below.
    /// </summary>
    public Pet(PalDef pal, Random rng) { Pal = pal; _rng = rng; Airborne = true; }
    public PalDef Pal { get; }
    /// <summary>The agent session this pet is watching, or null for a free-roaming extra.</summary>
    public SessionInfo? Session { get; set; }
    /// <summary>The agent has arrived and is speaking, so the pal stops clocking it. Cleared by the
    /// avatar controller when the words pass on.</summary>
    public bool Acknowledged { get; set; }
    public string Label => !string.IsNullOrWhiteSpace(CustomName) ? CustomName : (Session?.Project ?? Pal.Name);
    public string? CustomName { get; set; } // renamed by the person, kept alongside the character
    public bool Seated { get; set; }        // perching on the window's title bar
    public string NameKey => Session is null ? Pal.Name : "session:" + Session.Id;

    /// <summary>The top edge of a window the pet is perched on, in screen coordinates.</summary>
    public Rect? Platform { get; set; }

    public double X { get; set; }
    public double Y { get; set; }
    public double Vx { get; set; }
    public double Vy { get; set; }
    public bool Airborne { get; set; }
    public double Rest { get; set; }    // y of the ground when standing
    public bool Dragging { get; set; }
    public bool Dead { get; private set; }
    public Activity? Current { get; private set; }
    public Pose Pose { get; private set; } = Pose.Idle;
    public double Hop { get; private set; }
    public double Shake { get; private set; }
    public bool Sleeping => Current == Activity.Sleep && !Airborne && !Dead && _laughLeft <= 0;
    public double IdleSeconds { get; private set; }
    public bool ThrownByUser { get; private set; }
    public double LaunchX { get; private set; }
    public double LastCentreY { get; set; }
    public bool Scored { get; set; }

    public event Action<Pet, string, double>? Spoke;

    /// <summary>A new game begins: put the pal wherever the trigger is.</summary>
    public void Place(double x, double y) { X = x; Y = y; Vx = Vy = 0; Airborne = true; }

    /// <summary>Mid-air, on purpose — from a drag and release, or a minigame's flick.</summary>
    public void Throw(double vx, double vy, bool byUser = false) {
        ThrownByUser = byUser;
        Scored = false;
        LaunchX = X;
        LastCentreY = double.MinValue;
        PetPhysics.Clamp(ref vx, ref vy);
        (Vx, Vy) = (vx, vy);
        Airborne = true;
        Dragging = false;
        IdleSeconds = 0;
        // The wander timer is left running, so after this the pet stands idle until that time runs
        // out.
        Current = null;
    }

    /// <summary>A soft, one-off laugh.</summary>
    public void Giggle() { if (!Dead) { IdleSeconds = 0; _laughLeft = 1.0; Current = null; } }

    /// <summary>Player clicked the pet. Many rapid clicks make it laugh and scatter; extreme
    /// clicking drops it flat, with eyes inverted, for a few seconds.</summary>
    public void Poke(double now) {
        if (Dead) return;
        IdleSeconds = 0;
        while (_clicks.Count > 0 && now - _clicks.Peek() > 3) _clicks.Dequeue();
        _clicks.Enqueue(now);

        if (_clicks.Count >= 9) {
            // Cleared so that, after reviving, the count starts from zero.
            _clicks.Clear();
            Dead = true;
            _deadLeft = 5;
            Spoke?.Invoke(this, "x_x", 5);
            return;
        }

        _laughLeft = 1.2;
        Current = null;
        // Four to eight pokes in the window get the tickled lines; fewer get the pal's own lines.
        string line = _clicks.Count >= 4
            ? (new[] { "Hehe, stop it!", "That tickles!", "Mercy!" })[_rng.Next(3)]
            : Pal.Lines[_rng.Next(Pal.Lines.Count)];
        Spoke?.Invoke(this, line, 4);
    }

    public void Tick(double dt, PetEnvironment env) {
        _t += dt;
        IdleSeconds += dt;
        double minX = env.MinX, maxX = env.MaxX;
        var (walkMin, walkMax) = env.WalkRange(this);

        // Dragging overrides everything. The dead and sick timers do not count down while held,
        // and the panic flicker swaps every 0.22 s.
        if (Dragging) { Pose = _sickLeft > 0 ? (((int)(_t / 0.22)) % 2 == 0 ? Pose.PanicA : Pose.PanicB) : Pose.Drag; Hop = 0; Shake = 0; return; }

        // A dead pet falls through to the physics below but skips every behaviour branch, and it
        // keeps Pose.Dead because the pose assignment further down is guarded.
        if (Dead) {
            _deadLeft -= dt;
            Pose = Pose.Dead;
            Hop = 0; Shake = 0;
            if (_deadLeft <= 0) { Dead = false; Spoke?.Invoke(this, "Phew! I'm fine!", 3); }
            if (!Airborne) { Rest = env.SurfaceFor(this); Y = Rest; }
        }

        bool walking = false;
        double walkSpeed = 0;
        double bobY = 0, offY = 0, tilt = 0;
        var pose = Pose.Idle;

        // The branches are in priority order: the first match decides the behaviour for this tick.
        if (!Dead && EyesShut && !Airborne) { Current = null; pose = Pose.Shy; }
        else if (!Dead && FocusTargetX is double target && !Airborne) {
            // Going to see the agent: head for it. The platform check would otherwise pull the
            // pal towards a window's edge and stall the walk on its way in.
            Current = null;
            double d = target - X;
            // Stops within 6 px so it does not jitter around the target. Speed is capped at d /
            // dt, so a step never overshoots: d = 10 at dt 0.016 gives 625, capped to 170, which
            // moves about 2.7 px.
            if (Math.Abs(d) > 6) {
                Dir = Math.Sign(d); walking = true; walkSpeed = Math.Min(170, Math.Abs(d) / Math.Max(dt, 0.001));
            }
        }
        else if (!Dead && DjMode && !Airborne && _sickLeft <= 0 && _laughLeft <= 0) {
            // Dot's own player is making music and nothing else to do — dance. Below the sick
            // and laughing checks so being poked or shaken still wins.
            Current = null;
            pose = ((int)(_t / 0.45)) % 2 == 0 ? Pose.ActA : Pose.ActB;
            offY = Math.Abs(Math.Sin(_t * 7.0)) * 7.0 * (env.Metrics.Scale / 4);
        }
        else if ((_sitLeft > 0 || Seated) && !Dead && _sickLeft <= 0 && _laughLeft <= 0) {
            // put somewhere to sit by the person, or won't move until the clock runs out
            _sitLeft -= dt; Current = null; pose = Pose.Sit;
        }
        else if (!Dead && _coolLeft > 0 && _sickLeft <= 0 && _laughLeft <= 0) {
            // Aloof: stands still and won't be troubled, so it reads as a choice, not as sulking.
            _coolLeft -= dt; pose = Pose.Cool;
        }
        else if (!Dead && _sickLeft > 0) {
            // unsteady on its feet after being shaken too much — reeling, head lolling, eyes shut
            _sickLeft -= dt;
            Current = null;
            tilt = Math.Sin(_t * 9.0) * 4.0;
            pose = ((int)(_t / 0.22)) % 2 == 0 ? Pose.PanicA : Pose.PanicB;
        }
        else if (!Dead && Dancing && (Session is not { State: SessionState.Working or SessionState.Waiting } || Acknowledged)) {
            // The music is on and the pal has nothing more pressing — it dances.
            Current = null;
            pose = ((int)(_t / 0.25)) % 2 == 0 ? Pose.RunA : Pose.RunB; // RunA/RunB double as the two dance poses
            offY = Math.Abs(Math.Sin(_t * 12.5)) * 7.0 * (env.Metrics.Scale / 4);
            tilt = Math.Sin(_t * 6.3) * 4.0;                                 // hips sway side to side
            // Flips direction whenever _t crosses a multiple of 1.3 s.
            if ((int)(_t / 1.3) != (int)((_t - dt) / 1.3)) Dir = -Dir;          // turns and faces the music twice over
            if (Floats) pose = Pose.Idle; // held in the air, so kept to a sway — floating is the point of her
        }
        else if (!Dead && _laughLeft > 0) {
            _laughLeft -= dt;
            tilt = Math.Sin(_t * 45) * 3; // little quiver
            offY = Math.Abs(Math.Sin(_t * 12.5)) * 6;
            pose = Pose.Laugh;
        }
        else if (!Dead && Session is { State: SessionState.Working }) {
            Current = null; walking = true; walkSpeed = 62;
            // At each 4-second boundary there is a one-in-three chance of turning round.
            if ((int)(_t / 4.0) != (int)((_t - dt) / 4.0) && _rng.Next(3) == 0) Dir = -Dir;
        }
        else if (!Dead && Session is { State: SessionState.Waiting } && !Acknowledged) {
            // Bouncing for attention — until it has been seen.
            Current = null;
            offY = Math.Abs(Math.Sin(_t * 6.3)) * 5.0 * env.Metrics.Scale;
        }
        else if (!Dead && Session is { State: SessionState.Done } && !Acknowledged) {
            Current = null;
            // A 2.4 s cycle: one hop arc in the first 0.56 s, where the sine goes 0 to 1 to 0,
            // then still.
            double m = _t % 2.4;
            if (m < 0.56) { offY = Math.Abs(Math.Sin(m / 0.56 * Math.PI)) * 4.0 * env.Metrics.Scale; pose = Pose.Laugh; }
        }
        else if (!Dead) {
            if (_activityLeft <= 0) PickActivity();
            _activityLeft -= dt;

            switch (Current) {
                case Activity.Walk: walking = true; walkSpeed = 38; break;
                case Activity.Run: walking = true; walkSpeed = 90; break;
                case Activity.Sit: pose = Pose.Sit; break;
                case Activity.Sleep: pose = Pose.Sleep; break;
                case Activity.Jump: offY = Math.Abs(Math.Sin(_t * 6.3)) * 9; break;
                case Activity.Cool: pose = (_camera && Pal.Name == "Pip") ? Pose.CamCool : Pose.Cool; break;
                case Activity.Look:
                    // Turns at each whole-second crossing that lands on an even second, so once
                    // every 2 seconds.
                    if ((int)(_t * 1.0) != (int)((_t - dt) * 1.0) && ((int)_t % 2 == 0)) Dir = -Dir;
                    break;
            }
        }

        // figure out what the pal is standing on, and how high up it can be
        double ground = env.SurfaceFor(this);
        if (Airborne) {
            // In the air the pet is bounded by the whole desktop, not its walk range. It lands on
            // the surface found before this step.
            var bounds = new Bounds(minX, maxX, env.MinY, ground);
            var b = new Body { X = X, Y = Y, Vx = Vx, Vy = Vy, Airborne = true };
            PetPhysics.Step(ref b, dt, bounds, Floats ? 0.35 : 1.0);
            X = b.X; Y = b.Y; Vx = b.Vx; Vy = b.Vy; Airborne = b.Airborne;
            if (!Airborne) { Rest = ground; ThrownByUser = false; }
            if (Math.Abs(Vx) > 25) Dir = Math.Sign(Vx);
            // Fast flight, above 250 in combined speed, shows the drag pose.
            if (!Dead) Pose = Math.Abs(Vx) + Math.Abs(Vy) > 250 ? Pose.Drag : Pose.Idle;
            Hop = 0; Shake = 0;
            // Returning here means an airborne pet never walks or bobs.
            return;
        }

        // The surface is now more than 2 px below the ground it stood on, so it drops from there
        // with no velocity.
        if (ground > Rest + 2) { // the thing it was standing on moved away
            Airborne = true; Vx = 0; Vy = 0; Y = Rest;
            return;
        }
        Rest = ground;

        if (walking && !Dead) {
            X += walkSpeed * Dir * dt;
            if (X <= walkMin) { X = walkMin; Dir = 1; }
            if (X >= walkMax) { X = walkMax; Dir = -1; }
            // Faster walkers swap frames more often: 0.12 s above speed 60, otherwise 0.2 s.
            double f = walkSpeed > 60 ? 0.12 : 0.2;
            // Floaters keep their non-walking pose while moving.
            if (!Floats) pose = ((int)(_t / f)) % 2 == 0 ? Pose.RunA : Pose.RunB;
        }

        if (!Dead) Pose = pose;

        // floating pals hover freely and keep bobbing at whatever height they settle at
        double lift = 0;
        if (Floats && !Dead) {
            double hover = env.Metrics.Scale * 3.5 + Math.Sin(_t * 2.3) * env.Metrics.Scale * 1.3;
            // Eases toward the hover height at rate 6 per second. The factor is capped at 1 so a
            // long frame snaps rather than overshoots.
            _lift += (hover - _lift) * Math.Min(1, dt * 6);
            lift = _lift;
        } else _lift = 0;

        Hop = offY + lift;
        Shake = tilt;
        // Y is rebuilt from Rest every tick, so bob and hover offsets never accumulate.
        Y = Rest - offY - lift;
    }

    void PickActivity() {
        // weighted: idle pets rest a lot, active ones keep moving
        int r = _rng.Next(100);
        Activity chosen;
        // After 300 idle seconds: Sleep 55%, Sit 15%, Walk 15%, Cool 7%, Look 4%, Run 4%.
        // Otherwise: Walk 35%, Sit 20%, Sleep 10%, Cool 12%, Look 12%, Run 11%.
        if (IdleSeconds >= 300)
            chosen = r < 55 ? Activity.Sleep : r < 70 ? Activity.Sit : r < 85 ? Activity.Walk : r < 92 ? Activity.Cool : r < 96 ? Activity.Look : Activity.Run;
        else
            chosen = r < 35 ? Activity.Walk : r < 55 ? Activity.Sit : r < 65 ? Activity.Sleep : r < 77 ? Activity.Cool : r < 89 ? Activity.Look : Activity.Run;
        if (chosen == Activity.Sleep && NeverSleeps) chosen = Activity.Sit;
        // doesn't like to wander far; hops or sits instead
        if (Stays && chosen is Activity.Walk or Activity.Run) chosen = _rng.Next(2) == 0 ? Activity.Jump : Activity.Sit;
        // Sit and Look (including a Sit from the line above) turn into Cool 55% of the time. The
        // random draw happens only when the first two tests pass.
        if (Stays && chosen is Activity.Sit or Activity.Look && _rng.Next(100) < 55) chosen = Activity.Cool;
        // Rolled only when Cool is chosen; only Pip ever shows the camera pose.
        if (chosen == Activity.Cool) _camera = _rng.Next(100) < 45;

        Current = chosen;
        _activityLeft = chosen switch {
            Activity.Walk => Range(3.2, 10.4),
            Activity.Run => Range(1.6, 4.0),
            Activity.Sit => Range(2.4, 7.2),
            Activity.Sleep => Range(10, 28),
            Activity.Cool => Range(3, 6),
            Activity.Jump => Range(1.2, 2.8),
            _ => Range(2.4, 4.8)
        };
        if (chosen is Activity.Walk or Activity.Run) Dir = _rng.Next(2) == 0 ? 1 : -1;
    }

    /// <summary>
    /// Uniform in [lo, hi).
    /// </summary>
    double Range(double lo, double hi) => lo + _rng.NextDouble() * (hi - lo);
}
