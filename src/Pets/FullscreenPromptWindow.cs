/*
 * Shows a one-off round "Hide pets" button near the bottom right of a full-screen display, with a
 * small close badge on its corner. Clicking the button closes the window and then runs the
 * hidePets callback; the badge only closes it. If neither is clicked, the _life timer fires after
 * six seconds and the window fades out and closes. Its position is set once the native window
 * exists, converting the screen rectangle from device pixels by the window's DPI scale.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DeskPals.App.Util;

namespace DeskPals.App.Pets;

/// <summary>
/// A button that appears once when a game or film starts, to clear the pets off the screen
/// with one click. It fades away on its own after a few seconds if nobody uses it.
/// </summary>
internal sealed class FullscreenPromptWindow : Window
{
    /// <summary>
    /// Diameter of the main button; its corner radius is half of this, which makes it a circle.
    /// </summary>
    private const double Size = 104;

    private readonly DispatcherTimer _life = new() { Interval = TimeSpan.FromSeconds(6) };

    public FullscreenPromptWindow(Rect screen, Action hidePets)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = null;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Width = 128; Height = 128;

        var ink = (Brush)Application.Current.FindResource("InkBrush");

        var button = new Border
        {
            Width = Size,
            Height = Size,
            CornerRadius = new CornerRadius(Size / 2),
            Background = ink,
            BorderBrush = (Brush)Application.Current.FindResource("GoldBrush"),
            BorderThickness = new Thickness(5),
            Cursor = Cursors.Hand,
            Child = new TextBlock
            {
                Text = "Hide\npets",
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Foreground = (Brush)Application.Current.FindResource("CardBrush"),
                FontFamily = (FontFamily)Application.Current.FindResource("BodyFont"),
                FontWeight = FontWeights.Bold,
                FontSize = 20,
                LineHeight = 22
            },
            Effect = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 10,
                ShadowDepth = 2,
                Opacity = 0.5
            },
            ToolTip = "Hide the pets while this is full screen"
        };
        // Handled stops the click from travelling further up; the prompt closes before the pets
        // are hidden.
        button.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); hidePets(); };

        var close = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(15),
            Background = (Brush)Application.Current.FindResource("PinkBrush"),
            BorderBrush = ink,
            BorderThickness = new Thickness(3),
            Cursor = Cursors.Hand,
            ToolTip = "Not now",
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = "X",
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Foreground = ink,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); };

        var panel = new Grid();
        // A right and top margin of 12 in the 128 wide window leaves a 116 cell, so the 104 button
        // sits 6 in from the left and 18 down, and the 30 wide badge at the top right overlaps its
        // corner.
        panel.Children.Add(new Grid
        {
            Margin = new Thickness(0, 12, 12, 0),
            Children = { button }
        });
        // Added after the button so it is drawn on top of it.
        panel.Children.Add(close);
        Content = panel;

        SourceInitialized += (_, _) =>
        {
            Native.MakeOverlay(this, false);

            // the screen is measured in device pixels while Left and Top are in device
            // independent units, so convert here
            var dpi = VisualTreeHelper.GetDpi(this);
            double scaleX = dpi.DpiScaleX, scaleY = dpi.DpiScaleY;

            // For example, a screen right edge of 3840 at scale 1.5 is 2560 units, giving Left =
            // 2560 - 128 - 28 = 2404; a bottom of 2160 gives Top = 1440 - 128 - 70 = 1242.
            Left = screen.Right / scaleX - Width - 28;
            Top = screen.Bottom / scaleY - Height - 70;
        };

        // Fades opacity from 1 to 0 over 700 ms, then closes the window when the animation
        // completes; the timer is stopped first so it cannot start the fade a second time.
        void Dismiss()
        {
            _life.Stop();
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(700));
            fadeOut.Completed += (_, _) => Close();
            BeginAnimation(OpacityProperty, fadeOut);
        }

        _life.Tick += (_, _) => Dismiss();
        Loaded += (_, _) => _life.Start();
        // Stops the countdown when the window is closed by a click before the six seconds pass.
        Closed += (_, _) => _life.Stop();
    }
}
