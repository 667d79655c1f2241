using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using DeskPals.App.Licensing;
using DeskPals.App.Ui;
using Input = System.Windows.Input;
using Media = System.Windows.Media;
using Shapes = System.Windows.Shapes;

namespace DeskPals.App.Previews;

/// <summary>
/// The popup for a feature that's locked in the free edition.
///
/// Not a dialog - no title bar - and not sized to a screen fraction
/// either: it's just big enough for its own little demo, and it opens
/// next to the thing you clicked, on the window's card layer, with a
/// gold outline drawn around that thing.
///
/// Never shown once the install is full.
/// </summary>
internal sealed class FeatureCard : Border
{
    public const double CardWidth = 372;

    public Feature Feature { get; }
    public Demo Picture { get; }
    internal Button GetButton { get; }
    internal Button KeyButton { get; }
    internal Button CloseButton { get; }
    internal Button SampleButton { get; }

    static SolidColorBrush Ink => (SolidColorBrush)Application.Current.FindResource("InkBrush");

    FeatureCard(Feature feature, Action close, Window window)
    {
        Feature = feature;
        Width = CardWidth;
        Background = Brushes.White;
        BorderBrush = Ink;
        BorderThickness = new Thickness(3, 3, 3, 7);            // the game card: fatter on the bottom
        Cursor = Input.Cursors.Arrow;

        var layout = new StackPanel { Margin = new Thickness(15, 10, 15, 13) };

        CloseButton = new Button
        {
            Content = "X", Width = 32, Height = 28, Padding = new Thickness(0), FontSize = 13,
            Style = (System.Windows.Style)Application.Current.FindResource("PixelButtonPink"),
            VerticalAlignment = VerticalAlignment.Top
        };
        AutomationProperties.SetName(CloseButton, "Close this card");
        CloseButton.Click += (_, _) => close();

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(CloseButton, Dock.Right);
        header.Children.Add(CloseButton);
        header.Children.Add(new TextBlock
        {
            Text = feature.Title, Style = (System.Windows.Style)Application.Current.FindResource("H2"),
            FontSize = 21, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
        });
        layout.Children.Add(header);

        // The demo itself, in crisp 3px pixels on a 110px field
        const double pixel = 3;
        Picture = Demos.Build(feature.Demo);
        Picture.Width = 110 * pixel;
        Picture.Height = Math.Round(55 * pixel);
        layout.Children.Add(new Border
        {
            BorderBrush = Ink,
            BorderThickness = new Thickness(pixel),
            Child = Picture,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        layout.Children.Add(new TextBlock
        {
            Text = feature.Text, Style = (System.Windows.Style)Application.Current.FindResource("Body"),
            FontSize = 14.5, LineHeight = 20, Margin = new Thickness(0, 9, 0, 0)
        });
        if (feature.Points is not null)
            foreach (var point in feature.Points)
                layout.Children.Add(Point(point, 13.5));

        // The album offers a free sample PDF right on its card.
        if (feature.Id is "memories" or "memories.pdf")
        {
            var said = new TextBlock
            {
                Style = (System.Windows.Style)Application.Current.FindResource("Soft"),
                FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed
            };
            SampleButton = new Button { Content = "SAVE A FREE SAMPLE ALBUM (PDF)" };
            SampleButton.Style = (System.Windows.Style)Application.Current.FindResource("PixelButtonLilac");
            SampleButton.FontSize = 14;
            SampleButton.Padding = new Thickness(12, 5, 12, 6);
            SampleButton.Margin = new Thickness(0, 11, 0, 0);
            SampleButton.Click += (_, _) =>
            {
                var result = SampleAlbum.Save(window);
                // An empty result leaves the note hidden.
                if (result.Length > 0) { said.Text = result; said.Visibility = Visibility.Visible; }
            };
            layout.Children.Add(SampleButton);
            layout.Children.Add(said);
        }

        GetButton = new Button { Content = "GET FULL  ·  $4.99" };
        GetButton.Style = (System.Windows.Style)Application.Current.FindResource("PixelButtonGold");
        GetButton.FontSize = 14.5;
        GetButton.Padding = new Thickness(12, 5, 12, 6);

        GetButton.Click += (_, _) => Locks.OpenBuyPage();

        KeyButton = new Button { Content = "I HAVE A KEY" };
        KeyButton.FontSize = 14.5;
        KeyButton.Padding = new Thickness(12, 5, 12, 6);
        KeyButton.Margin = new Thickness(8, 0, 0, 0);
        // The card is closed first, so it is already gone when Locks.Ask runs.
        KeyButton.Click += (_, _) => { close(); Locks.Ask(window, feature.Place); };

        var buttons = new Grid { Margin = new Thickness(0, 11, 0, 0) };
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // GetButton takes the star column and stretches, while KeyButton keeps its own width on
        // the right.
        Grid.SetColumn(KeyButton, 1);
        buttons.Children.Add(GetButton);
        buttons.Children.Add(KeyButton);
        layout.Children.Add(buttons);

        layout.Children.Add(new TextBlock
        {
            Text = "One payment, no subscription. A key works on up to 3 PCs.",
            Style = (System.Windows.Style)Application.Current.FindResource("Soft"),
            FontSize = 12.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 0)
        });

        Child = layout;
        AutomationProperties.SetName(this, feature.Title);
    }

    /// <summary>A gold square bullet next to its line.</summary>
    internal static FrameworkElement Point(string text, double size)
    {
        var bullet = new Border
        {
            Width = 8, Height = 8, Background = (Media.Brush)Application.Current.FindResource("GoldBrush"), BorderBrush = Ink, BorderThickness = new Thickness(1.5),
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(1, size * 0.4, 8, 0)
        };
        var line = new DockPanel { Margin = new Thickness(0, 3, 0, 0) };
        DockPanel.SetDock(bullet, Dock.Left);
        line.Children.Add(bullet);
        line.Children.Add(new TextBlock
        {
            Text = text,
            Style = (System.Windows.Style)Application.Current.FindResource("Body"),
            FontSize = size, LineHeight = size + 5
        });
        return line;
    }

    // ---- the popup itself --------------------------------------------

    static readonly Dictionary<Window, Open> Cards = new();

    /// <summary>
    /// Everything Close has to take off the layer, and the handlers it has to detach, for one
    /// window's card.
    /// </summary>
    sealed class Open
    {
        public required FeatureCard Card;
        public required Canvas Layer;
        public required Shapes.Rectangle Outline, Shadow;
        public required Action Detach;
    }

    /// <summary>The window's own card, if it has one open.</summary>
    internal static FeatureCard? On(Window window) => Cards.TryGetValue(window, out var open) ? open.Card : null;

    /// <summary>Open the card for this feature, next to its anchor.</summary>
    public static FeatureCard? Show(FrameworkElement anchor, string featureId, Point? pointer = default)
    {
        // Callers get null when the install is full or the anchor's window has no card layer.
        if (Edition.IsFull)
            return null;

        var window = Window.GetWindow(anchor) as PixelWindow;
        if (window?.CardLayer is not { } layer)
            return null;

        // One card per window: any card already open is closed and detached before the new one is
        // built.
        Close(window);
        var feature = Features.Get(featureId);
        var card = new FeatureCard(feature, () => Close(window), window);

        // The highlight traces the button's own outline - an outline, not
        // a filled box, so the button still reads as itself.
        var outline = new Shapes.Rectangle
        { Stroke = (Media.Brush)Application.Current.FindResource("GoldBrush"), StrokeThickness = 4, IsHitTestVisible = false };
        // A faint ink shadow under the card, out to the right and below.
        var shadow = new Shapes.Rectangle
        { Fill = new SolidColorBrush(Media.Color.FromArgb(85, 20, 15, 46)), IsHitTestVisible = false };
        // Canvas children paint in the order they are added, so the outline and shadow go in first
        // and stay under the card.
        layer.Children.Add(outline);
        layer.Children.Add(shadow);
        layer.Children.Add(card);

        // Close the card on Escape, a resize, a wheel or click outside it,
        // the window closing, or the install turning full.
        window.PreviewKeyDown += OnKey;
        window.SizeChanged += OnResized;
        window.PreviewMouseWheel += OnWheel;
        window.Closed += OnClosed;
        window.PreviewMouseDown += OnClick;
        Edition.Changed += OnEdition;

        // Detach must undo every subscription above, one for one. A handler left behind would
        // outlive its card and, because Close looks up whatever card the window has now, could
        // close a later card on a stray click.
        Cards[window] = new Open { Card = card, Layer = layer, Outline = outline, Shadow = shadow,
            Detach = () => { window.PreviewKeyDown -= OnKey; window.SizeChanged -= OnResized; window.PreviewMouseWheel -= OnWheel; window.Closed -= OnClosed; window.PreviewMouseDown -= OnClick; Edition.Changed -= OnEdition; } };

        var box = Place(card, outline, layer, anchor, pointer);
        // The layer has no size yet: the card stays in the layer unplaced, and the shadow is left
        // unsized and unplaced.
        if (box.IsEmpty)
            return card;
        shadow.Width = box.Width;
        shadow.Height = box.Height;
        // The shadow is the card's drawn box, shifted 8px right and 8px down.
        Canvas.SetLeft(shadow, box.X + 8);
        Canvas.SetTop(shadow, box.Y + 8);
        return card;

        void OnKey(object sender, Input.KeyEventArgs e)
        {
            if (e.Key != Input.Key.Escape)
                return;

            Close(window);
            // Marked handled so the Escape that closed the card goes no further.
            e.Handled = true;
        }

        void OnWheel(object sender, Input.MouseWheelEventArgs e)
        {
            // Preview events reach the window before the card's own buttons, so input over the
            // card is left alone and only input elsewhere closes it.
            if (!card.IsMouseOver)
                Close(window);
        }

        void OnResized(object sender, System.Windows.SizeChangedEventArgs e) => Close(window);
        void OnClosed(object? sender, System.EventArgs e) => Close(window);

        void OnClick(object sender, Input.MouseButtonEventArgs e)
        {
            if (!card.IsMouseOver)
                Close(window);
        }

        void OnEdition()
        {
            // The close is queued on the window's dispatcher rather than run inside the event, and
            // IsFull is read again when it runs, so only a change that leaves the install full
            // closes the card.
            window.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (Edition.IsFull)
                    Close(window);
            }));
        }
    }

    /// <summary>Take the window's own card away.</summary>
    public static void Close(Window window)
    {
        // The entry is removed before anything else, so a second Close for the same window, even
        // one raised while detaching, returns here and does nothing.
        if (!Cards.Remove(window, out var open))
            return;
        open.Detach();
        open.Card.Picture.Stop();
        open.Layer.Children.Remove(open.Card);
        open.Layer.Children.Remove(open.Outline);
        open.Layer.Children.Remove(open.Shadow);
    }

    /// <summary>Where the card goes, given where the thing it is about
    /// is: to the right of it when that sits in the left part of the room
    /// and there's space, else below, else above, else to the right, else
    /// to the left, else centred on it. Always clamped inside the room:
    /// the card never hangs off the edge.</summary>
    internal static Point Spot(Rect anchor, Size card, Size room)
    {
        // This keeps an 8px margin from each edge. When the card is wider than the room, Max wins.
        // For a 300-wide room and a 372-wide card, Min gives -80 and the card is pinned at 8.
        double ClampX(double x) => Math.Max(8, Math.Min(x, room.Width - card.Width - 8));
        double ClampY(double y) => Math.Max(8, Math.Min(y, room.Height - card.Height - 8));

        // Room on the right is the preferred side, but only when the
        // anchor sits on the left-of-centre of the room.
        if (anchor.Right < room.Width * 0.4 && anchor.Right + 10 + card.Width <= room.Width - 8)
            return new Point(anchor.Right + 10, ClampY(anchor.Top + anchor.Height / 2 - card.Height / 2));
        // Each side needs a 10px gap from the anchor plus the 8px edge margin. For example, a
        // bottom of 200 and a card 400 tall fit below in a room 620 high, since 610 <= 612.
        if (anchor.Bottom + 10 + card.Height <= room.Height - 8)
            return new Point(ClampX(anchor.Left), anchor.Bottom + 10);
        if (anchor.Top - 10 - card.Height >= 8)
            return new Point(ClampX(anchor.Left), anchor.Top - 10 - card.Height);
        // This is the right side again, now without the left-of-centre rule.
        if (anchor.Right + 10 + card.Width <= room.Width - 8)
            return new Point(anchor.Right + 10, ClampY(anchor.Top + anchor.Height / 2 - card.Height / 2));
        if (anchor.Left - 10 - card.Width >= 8)
            return new Point(anchor.Left - 10 - card.Width, ClampY(anchor.Top + anchor.Height / 2 - card.Height / 2));

        // Nothing fits beside the anchor, so the card is centred on it and may cover it.
        return new Point(ClampX(anchor.Left + anchor.Width / 2 - card.Width / 2),
                         ClampY(anchor.Top + anchor.Height / 2 - card.Height / 2));
    }

    /// <summary>Sit the card by its anchor (scaled down when it doesn't
    /// fit the window) and the outline on the anchor itself.
    /// Returns the card's own box - empty when the layer has no size yet.</summary>
    static Rect Place(FeatureCard card, Shapes.Rectangle outline, Canvas layer, FrameworkElement anchor, Point? pointer)
    {
        // Forces a layout pass so the layer's ActualWidth and ActualHeight are current.
        layer.UpdateLayout();
        var room = new Size(layer.ActualWidth, layer.ActualHeight);
        if (room.Width <= 0 || room.Height <= 0)
            return Rect.Empty;

        Rect box;
        // TransformToVisual throws when anchor and layer share no visual ancestor. The fallback is
        // a zero-size point at the room's centre.
        try { box = anchor.TransformToVisual(layer).TransformBounds(new Rect(0, 0, anchor.ActualWidth, anchor.ActualHeight)); }
        catch (System.InvalidOperationException) { box = new Rect(room.Width / 2, room.Height / 2, 0, 0); }
        // Clips the anchor to the room. An anchor wholly outside it turns Empty and falls back to
        // the centre.
        box.Intersect(new Rect(0, 0, room.Width, room.Height));
        if (box.IsEmpty)
            box = new Rect(room.Width / 2, room.Height / 2, 0, 0);

        // An anchor that covers a large part of the window says little
        // about where the click was: pin the card to the pointer instead.
        if (pointer is { } at && box.Width * box.Height >= room.Width * room.Height * 0.2)
            box = new Rect(at.X, at.Y, 0, 0);

        // Width is fixed by CardWidth, so an unbounded measure yields the card's natural height.
        card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var desired = card.DesiredSize;

        // Fit in both axes, not just the height one, so the card never
        // spills past the window's edge.
        var scale = Math.Min(1, Math.Min((room.Width - 16) / desired.Width, (room.Height - 16) / desired.Height));
        // Example: a room 500 high and a card 620 high give (500 - 16) / 620, about 0.78. The
        // smaller of the two axis ratios wins.
        if (scale < 1)
            card.LayoutTransform = new System.Windows.Media.ScaleTransform(scale, scale);
        // The size after scaling is what Spot must place, since a LayoutTransform changes the
        // card's layout size.
        var drawn = new Size(desired.Width * Math.Min(1, scale), desired.Height * Math.Min(1, scale));

        var spot = Spot(box, drawn, room);
        Canvas.SetLeft(card, Math.Round(spot.X));
        Canvas.SetTop(card, Math.Round(spot.Y));

        // The outline shows only for an anchor over 4px each way and under 40% of the room. The
        // pointer and centre fallbacks, which are zero-size, never get one.
        var outlined = box.Width > 4 && box.Height > 4 && box.Width * box.Height < room.Width * room.Height * 0.4;
        outline.Visibility = outlined ? Visibility.Visible : Visibility.Collapsed;
        // The outline sits 5px outside the anchor on every side.
        outline.Width = box.Width + 10;
        outline.Height = box.Height + 10;
        Canvas.SetLeft(outline, box.Left - 5);
        Canvas.SetTop(outline, box.Top - 5);
        return new Rect(Math.Round(spot.X), Math.Round(spot.Y), drawn.Width, drawn.Height);
    }
}
