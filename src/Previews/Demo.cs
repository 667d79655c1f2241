namespace DeskPals.App.Previews;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

// A 320x160 WPF scene drawn from code (no pixel art), wrapped in a Viewbox so it scales to whatever
// space the row gets. It plays forever, `loop` being the one period of the whole scene.
//
// Any scene can be HELD on a frame with Seek(seconds); until it starts playing it shows the frame at
// `loop * 0.7`. When SystemParameters.ClientAreaAnimation is off the scene never starts playing.
internal sealed class Demo : Viewbox
{
  public const double W = 320, H = 160;

  readonly Canvas _stage;
  readonly Action<double> _frame;                  // lays the CURRENT values for a time offset
  readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };  // 20 frames a second
  DateTime _began;
  bool _held;

  // The identity of the demo and the forever loop's period in seconds.
  public double Loop { get; }
  public string Kind { get; }

  internal bool Running => _timer.IsEnabled;       // off: no Loaded yet, Unloaded, held, stopped, or reduced
  internal Canvas Stage => _stage;

  internal Demo(string kind, double loop, Func<Canvas, Action<double>> build)
  {
    _stage = new()
    {
      Width = W,
      Height = H,
      ClipToBounds = true
    };
    Kind = kind;
    Loop = loop;
    Child = _stage;
    Stretch = Stretch.Uniform;                     // keeps the scene's aspect
    IsHitTestVisible = false;
    RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.NearestNeighbor);

    _frame = build(_stage);
    _frame(loop * 0.7);                            // a still frame until the animation starts
    // Frames come from elapsed wall time modulo Loop, so late ticks skip ahead instead of slowing
    // the scene. Loop must be positive.
    _timer.Tick += (_, __) =>
      _frame((DateTime.UtcNow - _began).TotalSeconds % Loop);  // wall time, not tick count
    Loaded += (_, __) =>
    {
      // A held demo never restarts, even when it is loaded again; otherwise each Loaded restarts
      // the scene at time 0.
      if (_held || !SystemParameters.ClientAreaAnimation) return;
      _began = DateTime.UtcNow;
      _frame(0);
      _timer.Start();
    };
    Unloaded += (_, __) => _timer.Stop();
  }

  // Hold a frame: at rest and exact.
  internal void Seek(double seconds)
  {
    // Setting _held keeps any later Loaded from restarting the timer.
    _held = true; _timer.Stop();
    // Wraps into one period: Seek(5) with Loop 2 draws the frame at 1 s.
    _frame(seconds % Loop);
  }

  public void Stop() => _timer.Stop();
}
