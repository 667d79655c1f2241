/*
 * Shows a non-activating, always-on-top bin near the bottom-left corner of the given work area,
 * drawn as a shared body under one of two lid sprites. Callers test points with Contains, whose
 * box reaches 24 past the left edge, 40 past the right, 30 above and 20 below. Callers then call
 * SetHot, which swaps to the open lid and grows the image by 12% from its bottom centre.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeskPals.App;
using DeskPals.App.Pals;
using DeskPals.App.Pets;
using DeskPals.App.Util;

namespace DeskPals.App.Pets;

/// <summary>Little bin on the desktop; its lid opens while something hovers over it.</summary>
internal sealed class TrashWindow : Window
{
    static readonly Dictionary<char, string> Palette = new()
    {
        ['k'] = "#3b2a55", ['p'] = "#7b5cd6", ['w'] = "#eef3ff", ['s'] = "#8da8f5"
    };

    static readonly string[] Body =
    {
        "...kwwwwwwwwk...",
        "...kwswwwwswk...",
        "...kwswwwwswk...",
        "...kwswwwwswk...",
        "...kwswwwwswk...",
        "...kwswwwwswk...",
        "...kwswwwwswk...",
        "...kwwwwwwwwk...",
        "....kkkkkkkk....",
        "................"
    };

    static readonly string[] ClosedLid =
    {
        "................",
        "......kkkk......",
        "......kppk......",
        "..kkkkkppkkkkk..",
        "..kppppppppppk..",
        "..kkkkkkkkkkkk.."
    };

    static readonly string[] OpenLid =
    {
        "..kkkkkppkkkkk..",
        "..kppppppppppk..",
        "..kkkkkkkkkkkk..",
        "................",
        "................",
        "................"
    };

    readonly System.Windows.Controls.Image _image = new();
    readonly BitmapSource _closed;
    readonly BitmapSource _open;
    bool _hot;

    public TrashWindow(Rect work)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = null;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        IsHitTestVisible = false;

        const double cell = 6;
        // With 6-unit cells, the 96-unit image sits in a 112 by 136 window. The grid margin of 8,
        // 32, 8, 8 adds up to exactly those sizes, and the 32 above leaves room for the 1.12
        // scale, which adds about 11.5 in height and 5.8 on each side.
        Width = 16 * cell + 16;
        Height = 16 * cell + 40;
        Left = work.Left + 12;
        Top = work.Bottom - Height - 8;

        // Six lid rows plus ten body rows make each 16-row sprite. The open lid sits in the top
        // three rows, leaving a gap above the body.
        _closed = SpriteFactory.Render(ClosedLid.Concat(Body).ToArray(), Palette);
        _open = SpriteFactory.Render(OpenLid.Concat(Body).ToArray(), Palette);
        _image.Source = _closed;
        _image.Width = _image.Height = 16 * cell;
        RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
        _image.RenderTransformOrigin = new Point(0.5, 1);
        _image.RenderTransform = new ScaleTransform(1, 1);

        var g = new Grid();
        g.Children.Add(_image);
        g.Margin = new Thickness(8, 32, 8, 8);
        Content = g;

        SourceInitialized += (_, _) => Native.MakeOverlay(this, false);
    }

    /// <summary>Near is enough to count as dropping onto it.</summary>
    public bool Contains(Point p) =>
        p.X >= Left - 24 && p.X <= Left + Width + 40 && p.Y >= Top - 30 && p.Y <= Top + Height + 20;

    /// <summary>
    /// Returns early when the state is unchanged, so repeated hover updates do not reassign the
    /// image. The casts rely on the constructor having set a ScaleTransform as the image's
    /// RenderTransform.
    /// </summary>
    public void SetHot(bool hot)
    {
        if (hot == _hot) return;
        _hot = hot;
        _image.Source = hot ? _open : _closed;
        ((ScaleTransform)_image.RenderTransform).ScaleX =
            ((ScaleTransform)_image.RenderTransform).ScaleY = hot ? 1.12 : 1;
    }
}
