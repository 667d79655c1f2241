/*
 * Draws a horizontal meter as a two-column Grid. The star widths of the two columns split at the
 * value. A framed track spans both columns, a fill sits in the left column, and a white knob is
 * pinned to that column's right edge. SetValue only resizes the columns. A left press captures the
 * mouse, and each move turns the pointer's x into a fraction and raises Moved, until the release
 * raises Released.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DeskPals.App.Ui;

/// <summary>A chunky two-colour meter: bubble level, volume, heart level, song progress.</summary>
internal sealed class Meter : Grid
{
    private bool _dragging;
    private readonly ColumnDefinition _on = new();
    private readonly ColumnDefinition _off = new();

    public Meter(string track, string fill, double height)
    {
        Height = height;
        Cursor = Cursors.Hand;
        Background = Brushes.Transparent;
        ColumnDefinitions.Add(_on);
        ColumnDefinitions.Add(_off);

        Border trackFrame = new()
        {
            Background = Hex(track), BorderBrush = Hex("#0F0A2E"), BorderThickness = new Thickness(2),
        };
        SetColumnSpan(trackFrame, 2);
        Children.Add(trackFrame);

        Border onFill = new() { Background = Hex(fill), Margin = new Thickness(2) };
        Children.Add(onFill);

        // The knob sits in column 0, aligned right with a -6 margin, so it straddles the split
        // between fill and track. It ignores hit testing, so presses reach the grid itself.
        Border knob = new()
        {
            Width = 12, Height = height + 8, Background = Brushes.White,
            BorderBrush = Hex("#0F0A2E"), BorderThickness = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, -6, 0), IsHitTestVisible = false,
        };
        Panel.SetZIndex(knob, 3);
        Children.Add(knob);

        SetValue(0);

        MouseLeftButtonDown += (_, e) =>
        {
            _dragging = true;
            CaptureMouse();
            Move(e);
        };
        MouseMove += (_, e) =>
        {
            if (_dragging) Move(e);
        };
        MouseLeftButtonUp += (_, _) =>
        {
            if (_dragging)
            {
                _dragging = false;
                ReleaseMouseCapture();
                // Released fires only for a press that began on this meter, because the flag is
                // set only in the down handler.
                Released?.Invoke();
            }
        };
    }

    public event Action<double>? Moved;
    public event Action? Released;
    public bool Dragging => _dragging;

    public static SolidColorBrush Hex(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    public void SetValue(double v)
    {
        v = Math.Clamp(double.IsFinite(v) ? v : 0, 0, 1);
        // The 0.0001 floor keeps both star columns above zero, so at 0 or 1 the layout still has
        // both columns. At v = 0.25 the columns become 0.25* and 0.75*.
        _on.Width = new GridLength(Math.Max(v, 0.0001), GridUnitType.Star);
        _off.Width = new GridLength(Math.Max(1 - v, 0.0001), GridUnitType.Star);
    }

    private void Move(MouseEventArgs e)
    {
        // Flooring ActualWidth at 1 avoids dividing by zero before layout. At width 200, x = 50
        // gives 0.25, and a captured drag past either edge clamps to 0 or 1.
        double v = Math.Clamp(e.GetPosition(this).X / Math.Max(1, ActualWidth), 0, 1);
        SetValue(v);
        Moved?.Invoke(v);
    }
}
