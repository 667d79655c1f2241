namespace DeskPals.App.Pets;

/// <summary>
/// Decides when a window of go-back-and-forth drags becomes a shake. Five horizontal turns are demanded
/// so the sweep of the pointer across the desktop to reach the pet cannot count as one.
/// </summary>
public sealed class ShakeDetector
{
    private double _lastX, _extremeX, _lastTurnX, _windowStart;
    private int _direction, _count;

    private const double MinSwing = 45;
    private const double Window = 1.4;
    private const int Swings = 5;

    public void Reset(double x)
    {
        _lastX = _extremeX = _lastTurnX = x;
        _direction = 0;
        _count = 0;
    }

    /// <summary>Feeds one movement sample. Returns true on the fifth direction change in the window.</summary>
    public bool Add(double x, double time)
    {
        // A sample with no horizontal change is skipped without touching the direction.
        int delta = Math.Sign(x - _lastX);
        _lastX = x;
        if (delta == 0) return false;
        if (_direction == 0 || delta == _direction)
        {
            _direction = delta;
            _extremeX = x;   // still travelling the same way: the turn point moves with it
            return false;
        }

        // The cursor has just turned: the point it turned at is the extreme of
        // the leg it was on.
        double swing = Math.Abs(_extremeX - _lastTurnX);
        // Each swing is measured from the previous turn point. The first turn after Reset is
        // measured from the x given to Reset.
        _lastTurnX = _extremeX;
        _direction = delta;
        _extremeX = x;
        if (swing < MinSwing) return false;   // trembling, not a shake

        // Only turns of at least MinSwing reach here. The window opens at the first counted turn,
        // and a turn more than Window after it starts a new count at 1. Time is in whatever unit
        // the caller passes.
        if (_count == 0 || time - _windowStart > Window)
        {
            _count = 1;
            _windowStart = time;
        }
        else if (++_count >= Swings)
        {
            // The count resets after a shake, so another shake needs five more counted turns.
            _count = 0;
            return true;
        }
        return false;
    }
}
