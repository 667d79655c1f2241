/*
 * Shows a click-through, always-on-top pixel speaker that flips between a big-cone frame and a
 * small-cone frame every 225 ms. Both frames are rendered once into static bitmaps from one shared
 * layout, so each tick only toggles _on and swaps the image source. The timer starts on Loaded and
 * stops on Closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DeskPals.App.Pals;
using DeskPals.App.Util;

namespace DeskPals.App.Pets;

/// <summary>Pixel speaker whose cones pulse on a beat of about 133 BPM.</summary>
internal sealed class SpeakerWindow : Window
{
    public const int Cols = 16, Rows = 9;

    private bool _on;

    private static readonly Dictionary<char, string> Palette = new()
    {
        ['k'] = "#3b2a55", ['d'] = "#5a3fc0", ['c'] = "#b78cff", ['o'] = "#ffcc4d"
    };

    private static readonly string[] BigCone =
    {
        "kkkkk",
        "kccck",
        "kcock",
        "kccck",
        "kkkkk",
    };

    private static readonly string[] SmallCone =
    {
        "kkkkk",
        "kdddk",
        "kdodk",
        "kdddk",
        "kkkkk",
    };

    /// <summary>
    /// Builds 9 rows of 16: two frame rows, five cone rows, then two frame rows. Each cone row is 2
    /// + 5 + 2 + 5 + 2 = 16 characters, so cones must stay 5 by 5 to match Cols and Rows.
    /// </summary>
    private static string[] Body(string[] cone)
    {
        // Frame on top, two cones side by side, frame at the bottom.
        var rows = new List<string> { "kkkkkkkkkkkkkkkk", "kddddddddddddddk" };
        rows.AddRange(cone.Select(c => "kd" + c + "dd" + c + "dk"));
        rows.Add("kddddddddddddddk");
        rows.Add("kkkkkkkkkkkkkkkk");
        return rows.ToArray();
    }

    internal static readonly BitmapSource BigFrame = SpriteFactory.RenderAny(Body(BigCone), Palette);
    internal static readonly BitmapSource SmallFrame = SpriteFactory.RenderAny(Body(SmallCone), Palette);

    private readonly System.Windows.Controls.Image _image = new();
    /// <summary>
    /// One toggle every 225 ms gives a big-then-small cycle of 450 ms, which is about 133 cycles a
    /// minute.
    /// </summary>
    private readonly DispatcherTimer _beat = new() { Interval = TimeSpan.FromMilliseconds(225) };

    public SpeakerWindow(int scale)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = null;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;

        // At scale 4 the window is 64 by 36 units, one scale-sized square per sprite pixel.
        Width = Cols * scale;
        Height = Rows * scale;
        _image.Source = BigFrame;
        _image.Width = Width;
        _image.Height = Height;
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
        Content = _image;

        SourceInitialized += (_, _) => Native.MakeOverlay(this, true);
        _beat.Tick += (_, _) =>
        {
            _on = !_on;
            _image.Source = _on ? SmallFrame : BigFrame;
        };
        Loaded += (_, _) => _beat.Start();
        Closed += (_, _) => _beat.Stop();
    }

    public Rect Bounds => new(Left, Top, Width, Height);
}
