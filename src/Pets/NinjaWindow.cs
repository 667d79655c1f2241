using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DeskPals.App.Pals;
using DeskPals.App.Util;

namespace DeskPals.App.Pets;

/// <summary>
/// The ninja's intro: run in, leap (or drop) to the pet, carry it off with the
/// pet's own frame showing, gone. Every frame is a 16x16 drawing like the pet,
/// and nothing loads from disk: these ninja frames draw the same way as the pet's
/// sprites, on one shared timer, so a ninja's window is pure presentation.
/// </summary>
internal sealed class NinjaWindow : Window
{
    /// <summary>
    /// The running frames' colours: k dark, r red, s skin, e eyes.
    /// </summary>
    private static readonly Dictionary<char, string> Palette = new()
    {
        ['k'] = "#2d2a4a", ['r'] = "#e63946", ['s'] = "#ffd9b3", ['e'] = "#1a1a1a",
    };

    // Two running frames: a dark hood and body, a red headband and belt, the face
    // showing through, and the legs swapping between frames.
    private static readonly string[] Run1 = [
        "................",
        "................",
        "......kkkk......",
        "....kkkkkkkk....",
        "...kkkkkkkkkk.rr",
        "..rrrrrrrrrrrrr.",
        "..ksssssssssk...",
        "..ksesssssesk...",
        "..kkssssssskk...",
        "...kkkkkkkkkk...",
        "..kkkkkkkkkkkk..",
        "..kkkkkkkkkkkk..",
        "..kkkkrrrrkkkk..",
        "...kkkkkkkkkk...",
        "...kk......kk...",
        "..kkk......kkk..",
    ];
    private static readonly string[] Run2 =
    [
        "................",
        "................",
        "......kkkk......",
        "....kkkkkkkk....",
        "...kkkkkkkkkkr..",
        "..rrrrrrrrrrrr.r",
        "..ksssssssssk...",
        "..ksesssssesk...",
        "..kkssssssskk...",
        "...kkkkkkkkkk...",
        "..kkkkkkkkkkkk..",
        "..kkkkkkkkkkkk..",
        "..kkkkrrrrkkkk..",
        "...kkkkkkkkkk...",
        "....kk....kk....",
        "...kkk....kkk...",
    ];
    private enum Stage { Waiting, Running, Leaping, Falling, Carrying }

    /// <summary>
    /// In pixels per second squared. Every step advances by a fixed 0.016 seconds.
    /// </summary>
    private const double Gravity = 2800;

    private readonly double _size;
    private readonly double _floor, _targetX, _exitX, _petHeight, _speed;
    private readonly System.Action _onGrab;
    private Stage _stage;
    /// <summary>
    /// _x is the ninja's left edge on screen, _h its height above _floor and _vh its upward speed.
    /// </summary>
    private double _x, _h, _vh, _t, _delay;
    private bool _grabbed;
    private readonly Image _ninja = new() { RenderTransformOrigin = new Point(0.5, 0.5) };
    private readonly ScaleTransform _flip = new();
    private readonly Image _carried = new()
    {
        Visibility = Visibility.Collapsed,
        RenderTransformOrigin = new Point(0.5, 1),
    };

    private static BitmapSource[] _frames;
    /// <summary>
    /// Drawn once, on first use, and shared by every ninja.
    /// </summary>
    private static BitmapSource[] Frames => _frames ??= [SpriteFactory.Render(Run1, Palette), SpriteFactory.Render(Run2, Palette)];
    internal static BitmapSource Preview => Frames[0]; // the settings tab's little picture
    internal static bool Disabled { get; set; }

    // At most this many ninjas on screen at once.
    private static readonly List<NinjaWindow> Active = [];
    private const int MaxAtOnce = 3;

    // All ninjas share one clock: one timer, stopped once the last one closes.
    private static readonly DispatcherTimer Shared = new() { Interval = TimeSpan.FromMilliseconds(16) };

    /// <summary>Closes every ninja on screen at once.</summary>
    public static void CancelAll()
    {
        // Closing raises Closed, which removes the ninja from Active, so the loop runs over a
        // copy; Step below can close one mid-loop too.
        foreach (var n in Active.ToList()) n.Close();
    }

    static NinjaWindow()
    {
        Shared.Tick += (_, _) =>
        {
            foreach (var n in Active.ToList()) n.Step();
            if (Active.Count == 0) Shared.Stop();
        };
    }

    /// <summary>
    /// A ninja comes for the pet: run in from the nearer screen edge, leap (or
    /// drop in) next to it, <paramref name="onGrab"/> while it carries the pet's
    /// own frame off, gone.
    /// </summary>
    public static void Take(Rect petBounds, BitmapSource petFrame, double scale, System.Action onGrab,
        double delaySeconds = 0, Action<Action> smokeBomb = null)
    {
        if (Disabled || !SystemParameters.ClientAreaAnimation) { onGrab(); return; }
        if (Active.Count >= MaxAtOnce)
        {
            // Too many on screen already: hand over after a short pause rather than
            // stacking more ninjas.
            var late = new DispatcherTimer { Interval = TimeSpan.FromSeconds(0.1 + delaySeconds * 0.45) };
            late.Tick += (_, _) => { late.Stop(); if (smokeBomb != null) smokeBomb(onGrab); else onGrab(); };
            late.Start();
            return;
        }
        try
        {
            // If building or showing the window fails, the pet is still handed over.
            var ninja = new NinjaWindow(petBounds, petFrame, scale, onGrab, delaySeconds);
            Active.Add(ninja);
            if (!Shared.IsEnabled) Shared.Start();
            ninja.Closed += (_, _) => Active.Remove(ninja);
            // Shown so the window gets created, then hidden until Step's first frame after the
            // delay.
            ninja.Show();
            ninja.Visibility = Visibility.Hidden;
        }
        catch (Exception ex) { Log.Error("Ninja failed", ex); onGrab(); }
    }

    private NinjaWindow(Rect pet, BitmapSource petFrame, double scale, System.Action onGrab, double delay)
    {
        _onGrab = onGrab;
        _delay = delay;
        _size = 16 * scale;
        // 980 px/s for a 64-pixel ninja at scale 4, and 490 at scale 2.
        _speed = 980 * (_size / 64); // px/s, scaled with the pet

        // Both on the pet's own screen, so the run and the standing point agree
        // across a monitor boundary.
        var work = Monitors.WorkAreaAt(new Point(pet.Left + pet.Width / 2, pet.Bottom - 1));
        var bar = Taskbar.Raise([work], Taskbar.Bars())[0];
        _floor = bar.Bottom; // feet at the bottom of the area the taskbar leaves
        // Zero for a pet standing on the floor or below it.
        _petHeight = Math.Max(0, _floor - pet.Bottom);
        _targetX = pet.Left + pet.Width / 2 - _size / 2;

        // Always closer to the side it crosses; the exit is its own screen's edge,
        // clean off it, so it carries the pet out of a corner rather than past it.
        double left = bar.Left, right = bar.Right;
        // Enters from the nearer edge and leaves by the far one, starting and ending 20 pixels
        // plus its own width beyond the area.
        bool nearLeft = _targetX - left < right - _targetX;
        _exitX = nearLeft ? right + 20 : left - _size - 20;

        // Sometimes it doesn't bother with the ground: it drops straight in from
        // above (half the time at a raised pet, a quarter otherwise).
        bool highPet = _petHeight > _size * 0.4;
        if (new Random().Next(100) < (highPet ? 50 : 25))
        {
            _x = _targetX;
            // _floor − bar.Top is the area's height, so the fall starts two sizes above the top.
            // From 1,000 pixels up, a free fall takes about 0.85 seconds.
            _h = _floor - bar.Top + _size * 2; // off the top of its own screen, whatever its height
            _vh = 0;
            _stage = Stage.Falling;
        }
        else
        {
            _x = nearLeft ? left - _size - 20 : right + 20;
            _h = 0;
            _stage = Stage.Running;
        }

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = null;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;

        // Taller than the ninja, so the carried pet above it still fits in the window.
        Width = _size * 1.5;
        // At scale 4 the window is 96 by 121.6. The ninja sits centred at its bottom, and the
        // carried frame overlaps the ninja's top by 0.13 of a size.
        Height = _size * 1.9;
        _ninja.Width = _ninja.Height = _size;
        _ninja.RenderTransform = _flip;
        RenderOptions.SetBitmapScalingMode(_ninja, BitmapScalingMode.NearestNeighbor);

        // The pet's own frame, smaller and tilted, held above the ninja.
        _carried.Source = petFrame;
        _carried.Width = _carried.Height = _size * 0.75;
        RenderOptions.SetBitmapScalingMode(_carried, BitmapScalingMode.NearestNeighbor);
        // Tilted about its bottom centre, where RenderTransformOrigin puts the pivot.
        _carried.RenderTransform = new RotateTransform(-12);

        var layout = new Canvas { Width = Width, Height = Height };
        Canvas.SetLeft(_ninja, (Width - _size) / 2);
        Canvas.SetTop(_ninja, Height - _size);
        Canvas.SetLeft(_carried, (Width - _size * 0.75) / 2);
        Canvas.SetTop(_carried, Height - _size - _size * 0.62);
        layout.Children.Add(_ninja);
        layout.Children.Add(_carried);
        Content = layout;
        SourceInitialized += (_, _) => Native.MakeOverlay(this, showInAltTab: false);
        Position();
    }

    private void Grab()
    {
        // onGrab runs at most once, however many stages call this; Carrying begins even if it
        // throws.
        if (_grabbed) return;
        _grabbed = true;
        _carried.Visibility = Visibility.Visible;
        try { _onGrab(); }
        catch (Exception ex) { Log.Error("Ninja grab failed", ex); }
        _stage = Stage.Carrying;
    }

    /// <summary>One frame of the flight, on the shared clock.</summary>
    private void Step()
    {
        if (_delay > 0)
        {
            // Counts nominal ticks, not wall time: late ticks stretch the delay, just as they slow
            // every motion here.
            _delay -= 0.016;
            if (_delay > 0) return; // a follower: waits its turn
        }
        if (Visibility != Visibility.Visible) Visibility = Visibility.Visible;
        _t += 0.016;
        double bob = 0, dir = 0;
        switch (_stage)
        {
            case Stage.Running:
                dir = Math.Sign(_targetX - _x);
                _x += dir * _speed * 0.016;
                // Snaps within 1.5 steps so it can't overshoot and turn back. At 980 px/s a step
                // is 15.7 pixels.
                if (Math.Abs(_targetX - _x) < _speed * 0.016 * 1.5)
                {
                    _x = _targetX;
                    if (_petHeight <= _size * 0.4)
                        Grab(); // a pet on the ground: grab it there
                    else
                    {
                        _stage = Stage.Leaping; // a raised pet: leap up to it
                        // sqrt(2gh) would peak exactly at the pet, and 1.02 times that peaks at
                        // 1.02² ≈ 1.04 times the height. For 200 pixels that is about 1,080 px/s,
                        // peaking near 208.
                        _vh = Math.Sqrt(2 * Gravity * _petHeight) * 1.02; // ~2% over its height
                    }
                }
                // A whisker of a bounce, the only thing that makes it look run.
                bob = Math.Abs(Math.Sin(_t * 30)) * _size * 0.1;
                break;
            case Stage.Leaping:
                _vh -= Gravity * 0.016;
                _h += _vh * 0.016;
                // Grabs 0.2 of a size short of the pet, or at the top of the arc, so a leap never
                // ends without a grab.
                if (_h >= _petHeight - _size * 0.2 || _vh <= 0)
                {
                    _h = Math.Min(_h, _petHeight);
                    Grab();
                }
                break;
            case Stage.Falling:
                _vh -= Gravity * 0.016;
                _h += _vh * 0.016;
                // Grabs the pet on the way past, wherever it is standing.
                if (!_grabbed && _h <= _petHeight) Grab();
                if (_h <= 0)
                {
                    _h = 0;
                    _vh = 0;
                    _stage = _grabbed ? Stage.Carrying : Stage.Running;
                }
                break;
            case Stage.Carrying:
                if (_h > 0)
                {
                    // Still in the air: come down first.
                    _vh -= Gravity * 0.016;
                    _h += _vh * 0.016;
                    if (_h < 0) { _h = 0; _vh = 0; }
                }
                else
                {
                    dir = Math.Sign(_exitX - _x);
                    _x += dir * _speed * 0.016;
                    bob = Math.Abs(Math.Sin(_t * 30)) * _size * 0.1;
                    // Returns at once so the closed window isn't positioned again.
                    if (Math.Abs(_exitX - _x) < _speed * 0.016 * 1.5) { Close(); return; }
                }
                break;
        }
        // Faces the way it moves; in the air dir stays 0, so it keeps its last facing.
        if (dir != 0) _flip.ScaleX = dir > 0 ? 1 : -1;
        // Frames swap every 0.06 seconds of _t, in the air as well as on the ground.
        _ninja.Source = Frames[((int)(_t / 0.06)) % 2];
        Position(bob);
    }

    private void Position(double bob = 0)
    {
        Left = _x - (Width - _size) / 2;
        // _h and bob lift the window; when both are zero, its bottom and the ninja's feet sit on
        // _floor.
        Top = _floor - Height - _h - bob;
    }
}
