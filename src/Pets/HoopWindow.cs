using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DeskPals.App.Pals;
using DeskPals.App.Util;

namespace DeskPals.App.Pets;

/// <summary>
/// The game's prize: a basket halfway up the screen on one side, its rim open
/// toward the middle, and a score shown briefly above it when a ball goes through
/// it coming down. The window ignores the mouse, so it never gets in the way.
/// </summary>
internal sealed class HoopWindow : Window
{
    /// <summary>
    /// The picture is 24 by 19 cells, 120 by 95 real pixels, with the rim on row 9.
    /// </summary>
    private const double Scale = 5; // one hoop pixel = five real pixels
    private const int Cols = 24, Rows = 19, RimRow = 9;
    private const int RimFrom = 3, RimTo = 20; // where the net spans on the rim row

    private readonly TextBlock _score = new();
    private readonly bool _onRight;

    // The score sits in its own strip at the top of the window, above the picture.
    private readonly double _textRoom;

    // The picture's own width.
    private readonly double _picWidth;

    public HoopWindow(Rect work, bool onRight)
    {
        _onRight = onRight;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = null;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;

        _textRoom = 46;
        double picH = Rows * Scale;
        _picWidth = Cols * Scale;
        Width = _picWidth;
        Height = picH + _textRoom;
        Left = onRight ? work.Right - Width : work.Left;
        // Puts the rim's centre, 46 + 9 × 5 + 2.5 = 93.5 pixels below the window's top, level with
        // the middle of the work area; RimY adds the same sum.
        Top = work.Top + work.Height / 2 - (_textRoom + RimRow * Scale + Scale / 2);

        var image = new Image {Source = SpriteFactory.RenderAny(Picture(), Palette), Width = _picWidth, Height = picH};
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        // The picture has its post on the right. On the left side it is mirrored about its own
        // centre, so the post stays against the screen edge and the window doesn't move.
        if (!onRight) // flip it rather than draw a second one
        {
            image.RenderTransformOrigin = new Point(0.5, 0.5);
            image.RenderTransform = new ScaleTransform(-1, 1);
        }

        // The score, in the app's body font and ink colour; hidden until a ball
        // goes through.
        Canvas.SetLeft(image, 0);
        Canvas.SetTop(image, _textRoom);
        _score.FontFamily = (FontFamily)Application.Current.FindResource("BodyFont");
        _score.FontWeight = FontWeights.Bold;
        _score.FontSize = 22;
        _score.Opacity = 0;
        _score.Foreground = (Brush)Application.Current.FindResource("InkBrush");
        _score.TextAlignment = TextAlignment.Center;
        // Spans the whole window, so the centred text sits over the middle of the picture.
        _score.Width = Width;
        Canvas.SetLeft(_score, 0);
        Canvas.SetTop(_score, 6);

        var canvas = new Canvas
        {
            Width = Width,
            Height = Height,
        };
        canvas.Children.Add(image);
        canvas.Children.Add(_score);
        Content = canvas;
        SourceInitialized += (_, _) => Native.MakeOverlay(this, true);
    }

    /// <summary>
    /// Colours by index: k dark outline, w white, r red bars, o orange rim.
    /// </summary>
    private static readonly Dictionary<char, string> Palette = new()
    {
        ['k'] = "#3b2a55", ['w'] = "#ffffff", ['r'] = "#ff5d73", ['o'] = "#ff8a3d",
    };

    /// <summary>
    /// The basket: a post, an orange rim, and a net hanging under it narrowing
    /// row by row. 24x19 at five real pixels each.
    /// </summary>
    private static string[] Picture()
    {
        var rows = new char[Rows][];
        for (int y = 0; y < Rows; y++) rows[y] = new string('.', Cols).ToCharArray();

        // The post down the right-hand edge: outlined, white with a red band, and
        // closed off at the top and bottom.
        for (int y = 0; y <= 13; y++)
        {
            rows[y][21] = rows[y][23] = 'k';
            rows[y][22] = y is >= 4 and <= 7 ? 'r' : 'w';
            // The end rows are outlined right across, overwriting the white and red set just
            // above.
            if (y is 0 or 13) rows[y][21] = rows[y][22] = rows[y][23] = 'k';
        }

        // The rim, across the top of the net.
        for (int x = RimFrom; x <= RimTo; x++) rows[RimRow][x] = 'o';

        // The net drops from under the rim, a little narrower on each side each row,
        // checked in outline and white.
        for (int y = RimRow + 1; y < Rows; y++)
        {
            // Row 10 spans cells 3 to 20, and each later row gives up one cell per side, so the
            // last row, 18, spans only cells 11 and 12.
            int inset = y - RimRow - 1;
            int left = RimFrom + inset, right = RimTo - inset;
            for (int x = left; x <= right; x++)
                rows[y][x] = (x + y) % 2 == 0 ? 'k' : 'w';
            if (y == Rows - 1) // a solid line across the bottom closes it off
                for (int x = left; x <= right; x++)
                    rows[y][x] = 'k';
        }
        return rows.Select(r => new string(r)).ToArray();
    }

    /// <summary>Where a ball goes through: level with the middle of the rim.</summary>
    public double RimX => Left + (_onRight ? 60 : _picWidth - 60);
    public double RimY => Top + _textRoom + RimRow * Scale + Scale / 2;

    /// <summary>
    /// Shows a score, briefly: fades up, holds, and fades back out over 2.4 seconds.
    /// </summary>
    public void Flash(string text)
    {
        _score.Text = text;
        // Fades in over the first 0.19 seconds, holds until 1.8 seconds and is gone at 2.4.
        var fade = new DoubleAnimationUsingKeyFrames {Duration = TimeSpan.FromSeconds(2.4)};
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.08)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.75)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
        // A new flash replaces one still running and takes over from its current opacity.
        _score.BeginAnimation(OpacityProperty, fade);
    }
}
