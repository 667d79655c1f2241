/*
 * Shows a speech bubble above a pet in its own overlay window. Say sets the text, a title and
 * background chosen by BubbleKind, and an expiry timer. Follow centres the bubble over the pet's
 * rectangle, kept inside that monitor's work area. Dismiss stops the timer, raises Dismissed and
 * hides the window rather than closing it, so Say can show it again.
 */
using System.Windows;using System.Windows.Input;using System.Windows.Media;using DeskPals.App.Util;
namespace DeskPals.App.Pets;
/// <summary>The speech bubble is its own window rather than part of the pet window, so it
/// can be wider than the pet, sit above it, and be dismissed without touching the pet.</summary>
public partial class BubbleWindow : Window
{
    public BubbleKind Kind { get; private set; }
    public event Action<BubbleWindow>? Dismissed;
    private static readonly SolidColorBrush Ink = Frozen("#3B2A55");
    private readonly System.Windows.Threading.DispatcherTimer _expiry = new();
    public BubbleWindow() { InitializeComponent(); SourceInitialized += (_, _) => Native.MakeOverlay(this, false); _expiry.Tick += (_, _) => Dismiss(); }
    public void Say(string text, BubbleKind kind, double seconds)
    {
        Kind = kind; MessageText.Text = text; Title = kind == BubbleKind.Sleep ? "Desk Pal is sleeping" : "Desk Pal says";
        Face.Background = (Brush)FindResource(kind switch { BubbleKind.Attention => "AmberBrush", BubbleKind.Success => "MintBrush", BubbleKind.Sleep => "PanelBrush", _ => "CardBrush" });
        // Stopped first so a timer left from an earlier message cannot dismiss this one early;
        // with seconds at zero or below no timer runs and the bubble stays until dismissed.
        _expiry.Stop();
        if (seconds > 0)
        {
            // For example, 4 seconds with 50 characters gives max(6, 8) = 8 seconds, while 20
            // seconds gives 30, capped at 25.
            seconds = Math.Min(25, Math.Max(seconds * 1.5, 5 + text.Length * 0.06));
            _expiry.Interval = TimeSpan.FromSeconds(seconds); _expiry.Start();
        }
        if (!IsVisible) Show();
    }
    public void Follow(Rect pet)
    {
        // Forces layout so ActualWidth and ActualHeight match the new text before they are used
        // below.
        UpdateLayout();
        var work = Monitors.WorkAreaAt(new Point(pet.Left + pet.Width / 2, pet.Top + pet.Height / 2));
        double x = pet.Left + pet.Width / 2 - ActualWidth / 2;
        double y = pet.Top - ActualHeight + 2;
        // The Math.Max keeps the upper bound from falling below the lower one when the bubble is
        // wider than the work area, since Math.Clamp throws in that case.
        Left = Math.Clamp(x, work.Left, Math.Max(work.Left, work.Right - ActualWidth));
        Top = Math.Max(work.Top, y);
    }
    public void Dismiss() { _expiry.Stop(); Dismissed?.Invoke(this); Hide(); }
    private void OnCloseClicked(object sender, MouseButtonEventArgs e) { Dismiss(); e.Handled = true; }
    private void OnCloseEnter(object sender, MouseEventArgs e) => CloseButton.Foreground = (Brush)FindResource("InkBrush");
    private void OnCloseLeave(object sender, MouseEventArgs e) => CloseButton.Foreground = (Brush)FindResource("InkSoftBrush");
    private static SolidColorBrush Frozen(string hex)
    { var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!; brush.Freeze(); return brush; }
}
