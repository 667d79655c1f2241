using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DeskPals.App.Ui;

/// <summary>
/// A number on a wheel: the value large in the middle, its neighbours small above and below.
/// Turned with the mouse wheel, the arrow keys or a click on a neighbour; typed digits and
/// letters pick a value directly. Enter or a double click commits.
/// </summary>
public sealed class WheelPicker : Control
{
    private int _min, _max = 59, _value;
    private Func<int, string> _format = v => v.ToString();

    /// <summary>The digits typed so far, so "4" then "5" reads as 45.</summary>
    private string _typed = "";

    public WheelPicker()
    {
        Focusable = true;
        Width = 72;
        Height = 104;
        FontSize = 30;
        Margin = new Thickness(4, 0, 4, 0);
        Cursor = Cursors.Hand;
    }

    /// <summary>Raised whenever the value changes, except through <see cref="SetQuietly"/>.</summary>
    public event Action? ValueChanged;

    /// <summary>Raised only when the person commits the wheel (Enter or a double click).</summary>
    public event Action? Committed;

    public int Min { get => _min; set { _min = value; _value = Fit(_value); InvalidateVisual(); } }

    public int Max { get => _max; set { _max = value; _value = Fit(_value); InvalidateVisual(); } }

    /// <summary>Whether stepping past one end comes round to the other, as a clock's hours do.</summary>
    public bool Wrap { get; set; }

    /// <summary>How a value reads on the wheel, such as "05" or "PM".</summary>
    public Func<int, string> Format { get => _format; set { _format = value; InvalidateVisual(); } }

    public int Value
    {
        get => _value;
        set
        {
            var fitted = Fit(value);
            if (fitted == _value) return;
            _value = fitted;
            InvalidateVisual();
            ValueChanged?.Invoke();
        }
    }

    /// <summary>Sets the value without raising <see cref="ValueChanged"/>.</summary>
    public void SetQuietly(int value)
    {
        _value = Fit(value);
        InvalidateVisual();
    }

    /// <summary>
    /// Keyboard entry. Digits add to the ones typed before while the number stays within Max,
    /// and otherwise start again; a letter picks the value whose text starts with it.
    /// </summary>
    /// <returns>False when the text cannot make a value here.</returns>
    public bool Type(string text)
    {
        if (text.Length == 0) return false;
        if (text.All(char.IsAsciiDigit))
        {
            var typed = _typed + text;
            if (!int.TryParse(typed, out var number) || number > _max) typed = text;
            if (!int.TryParse(typed, out number) || number > _max) return false;
            _typed = typed;
            // A leading 0 on a 1-12 wheel waits for the next digit, as in "09".
            if (number >= _min) Value = number;
            return true;
        }
        for (var v = _min; v <= _max; v++)
        {
            if (Format(v).StartsWith(text[0].ToString(), StringComparison.OrdinalIgnoreCase))
            {
                _typed = "";
                Value = v;
                return true;
            }
        }
        return false;
    }

    private int Fit(int value)
    {
        if (_max < _min) return _min;
        if (!Wrap) return Math.Clamp(value, _min, _max);
        var span = _max - _min + 1;
        return _min + ((value - _min) % span + span) % span;
    }

    private void Step(int by)
    {
        _typed = "";
        Value = _value + by;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        Step(e.Delta > 0 ? 1 : -1);
        // Handled, so a scrolling page around the wheel stays put.
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Focus();
        var y = e.GetPosition(this).Y;
        // The top third is the next value up, the bottom third the one below.
        if (y < ActualHeight / 3) Step(1);
        else if (y > ActualHeight * 2 / 3) Step(-1);
        else if (e.ClickCount == 2) Committed?.Invoke();
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Up: Step(1); break;
            case Key.Down: Step(-1); break;
            case Key.Enter: Committed?.Invoke(); break;
            default: return;
        }
        e.Handled = true;
    }

    protected override void OnTextInput(TextCompositionEventArgs e)
    {
        if (Type(e.Text)) e.Handled = true;
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        _typed = "";
        InvalidateVisual();
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var ink = Foreground ?? Brushes.Black;
        var box = new Rect(0, 0, ActualWidth, ActualHeight);
        // A thicker frame shows where typing goes.
        var frame = IsKeyboardFocused ? 4 : 2;
        dc.DrawRectangle(ink, null, box);
        dc.DrawRectangle(Background ?? Brushes.White, null, new Rect(frame, frame,
            Math.Max(0, box.Width - 2 * frame), Math.Max(0, box.Height - 2 * frame)));

        var face = new Typeface(FontFamily, FontStyle, FontWeight, FontStretch);
        var dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        void Label(int value, double size, double centreY, double opacity)
        {
            var text = new FormattedText(Format(value), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                face, size, ink, dip);
            dc.PushOpacity(opacity);
            dc.DrawText(text, new Point((box.Width - text.Width) / 2, centreY - text.Height / 2));
            dc.Pop();
        }
        Label(_value, FontSize, box.Height / 2, 1);
        // Neighbours show only where stepping reaches one.
        if (Wrap || _value < _max) Label(Fit(_value + 1), FontSize / 2, box.Height / 6, 0.45);
        if (Wrap || _value > _min) Label(Fit(_value - 1), FontSize / 2, box.Height * 5 / 6, 0.45);
    }
}
