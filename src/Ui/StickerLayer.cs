/*
 * Keeps a canvas of stickers for the current memory page in step with the MemoryStore. Reload
 * builds one Holder per stored Sticker of that page, in Z order. The mouse handlers on each
 * sticker, its corner handles and its knob change the Sticker's position, size and angle live,
 * then persist. A sticker's horizontal place is stored as a distance from whichever side, L or R,
 * holds its centre, and Position turns that back into a left edge whenever the layer resizes. One
 * selection at a time drives the visible chrome and a shared toolbar that PlaceToolbar keeps
 * beside it. Moving, resizing, adding and removing all end in ReportHeight so the host can grow
 * the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using DeskPals.App.Memories;
using DeskPals.App.Util;

namespace DeskPals.App.Ui;

/// <summary>
/// Stickers placed on a memory page, on either side of the book. Drag to move, a corner to
/// resize, the knob to turn, double-click a bubble to write in it; the toolbar flips, copies,
/// layers and deletes.
/// </summary>
internal sealed class StickerLayer : Canvas
{
    private const string Purple = "#6A58C8";
    /// <summary>
    /// Pairs one stored Sticker with the visuals built for it. El is the square Grid that is
    /// positioned and turned, Content sits inside it, Words exists only for bubbles, and Chrome
    /// holds the frame, corner handles, stem and knob that show only while the sticker is selected.
    /// </summary>
    private sealed class Holder
    {
        public Sticker S = null!;
        public Grid El = null!;
        public FrameworkElement Content = null!;
        public TextBlock? Words;
        public Canvas Chrome = null!;
        /// <summary>
        /// Turn is El's RenderTransform and Flip is Content's, so turning carries the chrome round
        /// with the sticker while mirroring leaves the frame, knob and text unmirrored.
        /// </summary>
        public readonly RotateTransform Turn = new(0);
        public readonly ScaleTransform Flip = new(1, 1);
        public Border Knob = null!;
        public Line Stem = null!;
        public Border Frame = null!;
        /// <summary>
        /// In the order top-left, top-right, bottom-left, bottom-right, matching the cursors chosen
        /// in BuildChrome and the positions set in LayoutChrome.
        /// </summary>
        public readonly List<Border> Corners = new();
    }

    /// <summary>
    /// Fill choices for the colour row, which Select shows only when the selected sticker is a
    /// bubble.
    /// </summary>
    private static readonly string[] Colours = { "#FFFFFF", "#FFC9D6", "#FFE680", "#CFE8FF", "#CFF5D6", "#E6DAFF" };

    private readonly MemoryStore _store;
    /// <summary>
    /// Called at each Reload and Place rather than read once, so one layer can follow whatever page
    /// the host is showing.
    /// </summary>
    private readonly Func<string> _page;
    private readonly Dictionary<string, Holder> _holders = new();
    private readonly Border _toolbar;
    private readonly StackPanel _toolRow;
    private readonly WrapPanel _colourRow;
    private readonly System.Windows.Shapes.Rectangle _hintLeft, _hintRight;
    private readonly TextBlock _tagLeft, _tagRight;
    /// <summary>
    /// The sticker whose chrome is visible and that the toolbar acts on; null when nothing is
    /// selected.
    /// </summary>
    private Holder? _selected;
    /// <summary>
    /// Where the context menu last opened, used by PasteFromClipboard when it is given no point; it
    /// stays at 0,0 until a menu has been shown.
    /// </summary>
    private Point _lastMenuPoint;

    /// <param name="page">The page the stickers belong to, asked afresh on every reload.</param>
    public StickerLayer(MemoryStore store, Func<string> page)
    {
        _store = store;
        _page = page;
        // A dashed box and a word over each gutter show where stickers go. They take no clicks,
        // and the layer has no background, so clicks on empty space reach the photos below.
        System.Windows.Shapes.Rectangle Hint() => new()
        {
            Stroke = MemoriesWindow.Hex(Purple), StrokeThickness = 2, StrokeDashArray = [4, 3],
            Fill = MemoriesWindow.Hex("#226A58C8"), IsHitTestVisible = false,
        };
        TextBlock Word() => new()
        {
            Text = "STICKERS\nGO HERE", FontFamily = MemoriesWindow.Font("PixelFont"), FontSize = 11,
            Foreground = MemoriesWindow.Hex(Purple), IsHitTestVisible = false,
        };
        _hintLeft = Hint();
        _hintRight = Hint();
        _tagLeft = Word();
        _tagRight = Word();
        _toolRow = new StackPanel { Orientation = Orientation.Horizontal };
        _colourRow = new WrapPanel { Margin = new Thickness(6, 0, 6, 8) };
        _toolbar = new Border { Visibility = Visibility.Collapsed };
        BuildToolbar();
        // The toolbar is a child of this same canvas, so it can be placed in the same coordinates
        // as the stickers.
        foreach (var ui in new UIElement[] { _hintLeft, _hintRight, _tagLeft, _tagRight, _toolbar }) Children.Add(ui);
        // Sticker Z values only ever climb, so the toolbar sits above any of them.
        Panel.SetZIndex(_toolbar, int.MaxValue);
        // Hints start collapsed at opacity 0, with no fade.
        ShowHint(false, instant: true);
        // Right-side stickers are stored relative to the right edge, so every change of width has
        // to re-place them.
        SizeChanged += OnSizeChanged;
    }

    /// <summary>How wide the book page itself is, so the sticker gutters know where to stop.</summary>
    public double CentreWidth { get; set; }

    /// <summary>The strip of window that outside stickers live in, each side.</summary>
    public double GutterWidth => Math.Max(0, (ActualWidth - CentreWidth) / 2);

    /// <summary>
    /// Raised with the lowest sticker bottom plus 40; it carries 0 when the page has no stickers.
    /// </summary>
    public event Action<double>? HeightNeeded;

    /// <summary>
    /// Clears the selection first so the toolbar never points at a removed element. It then throws
    /// away all sticker visuals and rebuilds them from the store for the current page, in ascending
    /// Z.
    /// </summary>
    public void Reload()
    {
        Select(null);
        foreach (var h in _holders.Values) Children.Remove(h.El);
        _holders.Clear();
        foreach (var s in _store.Stickers.Where(s => s.Page == _page()).OrderBy(s => s.Z)) Create(s);
        ReportHeight();
    }

    /// <summary>Tells the page how tall it must be so no sticker is cut off.</summary>
    private void ReportHeight()
    {
        // For example, a sticker at Y 300 with size 150 gives 490. DefaultIfEmpty makes an empty
        // page give 0 instead of letting Max throw.
        double bottom = _holders.Values.Select(h => h.S.Y + h.S.Size + 40).DefaultIfEmpty(0).Max();
        HeightNeeded?.Invoke(bottom);
    }

    /// <summary>
    /// Builds the visuals for one sticker. Bubbles get their shape in a Viewbox with a text
    /// overlay; everything else gets an image from StickerLibrary. The hidden chrome goes on top.
    /// Create then registers the holder, applies Z, positions it and wires the mouse, returning the
    /// holder so callers can select it.
    /// </summary>
    private Holder Create(Sticker s)
    {
        var h = new Holder { S = s };
        // The centre origin makes turning spin about the middle, which the centre calculations in
        // Resizing and Turning assume.
        h.El = new Grid { Width = s.Size, Height = s.Size, RenderTransformOrigin = new Point(.5, .5), RenderTransform = h.Turn, Cursor = Cursors.SizeAll };
        h.Turn.Angle = s.Angle;

        if (StickerLibrary.IsBubble(s.Key))
        {
            h.Content = new Viewbox
            {
                Child = StickerLibrary.BubbleShape(s.Key, s.Colour),
                Stretch = Stretch.Uniform
            };
            h.Words = new TextBlock
            {
                Text = s.Text, FontFamily = MemoriesWindow.Hand, FontWeight = FontWeights.Bold,
                Foreground = MemoriesWindow.Hex("#2B2140"), TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false
            };
        }
        else
        {
            var img = new System.Windows.Controls.Image { Source = StickerLibrary.Load(_store, s.Key), Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            // Stickers are scaled freely by resizing, so smoother bitmap scaling is asked for.
            h.Content = img;
        }

        h.Content.RenderTransformOrigin = new Point(.5, .5);
        h.Content.RenderTransform = h.Flip;
        h.Flip.ScaleX = s.Flip ? -1 : 1;

        h.El.Children.Add(h.Content);
        // Words goes in after Content so the text draws over the bubble; Chrome is added after
        // both, so the handles draw over everything.
        if (h.Words != null) h.El.Children.Add(h.Words);

        h.Chrome = new Canvas { Visibility = Visibility.Collapsed };
        h.El.Children.Add(h.Chrome);
        BuildChrome(h);

        Fit(h);
        Children.Add(h.El);
        // Z comes straight from the store, so a reload keeps the stacking.
        Panel.SetZIndex(h.El, s.Z);
        _holders[s.Id] = h;
        // Before the first layout ActualWidth is 0, which puts right-side stickers at left 0 until
        // SizeChanged runs Position again.
        Position(h);

        // A second press on a bubble writes in it rather than starting a drag.
        h.El.MouseLeftButtonDown += (_, e) => { e.Handled = true; if (e.ClickCount == 2 && h.Words != null) { EditText(h); return; } Select(h); BeginDrag(h, e); };
        // Ends the drag begun by the press and commits the new position.
        h.El.MouseLeftButtonUp += (_, _) => EndDrag(h);
        h.El.MouseMove += (_, e) => Drag(h, e);
        // Marked handled so the right-click doesn't go on to the layer's parents; it only selects.
        h.El.MouseRightButtonUp += (_, e) => { e.Handled = true; Select(h); };
        return h;
    }

    /// <summary>
    /// Sizes the grid to the sticker and, for bubbles, scales the text with it. The font is 11.5%
    /// of the size but never below 10, so size 210 gives 24.15 and size 60 gives 10. The text width
    /// is 62% of the size (55% for the shout bubble), and the chat bubble's text is lifted by a
    /// bottom margin of 10% of the size.
    /// </summary>
    private void Fit(Holder h)
    {
        h.El.Width = h.El.Height = h.S.Size;
        if (h.Words == null) return;
        h.Words.FontSize = Math.Max(10, h.S.Size * 0.115);
        h.Words.MaxWidth = h.S.Size * (h.S.Key == "bubble:shout" ? .55 : .62);
        h.Words.Margin = new Thickness(0, 0, 0, h.S.Key == "bubble:chat" ? h.S.Size * .10 : 0);
        h.Words.Text = h.S.Text;
    }

    /// <summary>
    /// For R, the left edge is width minus X minus size, floored at 0. On a 1000-wide layer, X 40
    /// and size 150 give a left edge of 810.
    /// </summary>
    private void Position(Holder h)
    {
        double w = ActualWidth;
        // L is measured from the left edge; R is measured off the right
        SetLeft(h.El, h.S.Side == "R" ? Math.Max(0, w - h.S.X - h.S.Size) : h.S.X);
        SetTop(h.El, h.S.Y);
        // The toolbar follows a selected sticker when it is re-placed.
        if (h == _selected) PlaceToolbar();
    }

    // ------------------------------------------------------------------ drag

    private void BeginDrag(Holder h, MouseButtonEventArgs e)
    {
        // Drag state lives in shared fields because only one sticker drags at a time. Capturing
        // the mouse keeps MouseMove coming to this grid even when the pointer runs off it.
        _from = e.GetPosition(this);
        _startLeft = GetLeft(h.El);
        _startTop = GetTop(h.El);
        _dragging = true;
        h.El.CaptureMouse();
    }

    private Point _from;
    private double _startLeft, _startTop;
    /// <summary>
    /// Set by BeginDrag and cleared by EndDrag. Drag also needs the grid to hold capture, so
    /// movement stops if capture is lost.
    /// </summary>
    private bool _dragging;

    private void Drag(Holder h, MouseEventArgs e)
    {
        if (!_dragging || !h.El.IsMouseCaptured) return;
        var p = e.GetPosition(this);
        // keep most of the sticker inside the layer, and never above its top
        double left = Math.Clamp(_startLeft + p.X - _from.X, -h.S.Size * .3, Math.Max(0, ActualWidth - h.S.Size * .7));
        double top = Math.Max(0, _startTop + p.Y - _from.Y);
        SetLeft(h.El, left);
        SetTop(h.El, top);
        PlaceToolbar();
    }

    /// <summary>
    /// The guard means a mouse-up with no press-started drag, such as the release after a
    /// double-click opens the text box, commits nothing.
    /// </summary>
    private void EndDrag(Holder h)
    {
        if (!_dragging) return;
        _dragging = false;
        h.El.ReleaseMouseCapture();
        Commit(h);
    }

    /// <summary>
    /// For example, on a 1000-wide layer a 150 sticker at left 700 has its centre at 775, which is
    /// past 500, so it becomes R with X = 1000 - 700 - 150 = 150. Position reverses this exactly.
    /// Commit persists every sticker and reports the height; turning persists on its own without
    /// Commit.
    /// </summary>
    private void Commit(Holder h)
    {
        // Store the position from the side whose half holds the sticker's centre, so it stays
        // put against that edge when the window is resized.
        double w = ActualWidth;
        double el = GetLeft(h.El), et = GetTop(h.El);
        bool right = el + h.S.Size / 2 > w / 2;
        h.S.Side = right ? "R" : "L";
        h.S.X = right ? w - el - h.S.Size : el;
        // Drag and resize already keep the top at 0 or more; the floor holds the stored Y to the
        // same rule.
        h.S.Y = Math.Max(0, et);
        _store.PersistStickers();
        ReportHeight();
    }

    // ------------------------------------------------------------------ selection

    /// <summary>Where each sticker currently is, so the book's own marks can draw around them.</summary>
    public IEnumerable<(double top, double bottom)> Extents()
    {
        // A lazy iterator, so the transforms are read when the caller enumerates, not when Extents
        // is called.
        foreach (var h in _holders.Values)
        {
            // the actual painted box: a spun sticker is not its layout box
            var r = h.El.TransformToVisual(this).TransformBounds(new Rect(0, 0, h.S.Size, h.S.Size));
            // TransformToVisual includes the rotation, so a 100 square turned 45 degrees reports
            // about 141 from top to bottom.
            yield return (r.Top, r.Bottom);
        }
    }

    public bool HasSelection => _selected != null;

    /// <summary>Whether the element is part of a sticker or of the sticker toolbar.</summary>
    public bool IsSticker(DependencyObject node)
    {
        while (node != null)
        {
            if (node is Grid g && _holders.Values.Any(h => h.El == g)) return true;
            if (node == _toolbar) return true;
            // VisualTreeHelper.GetParent only accepts visuals, so content elements such as text
            // runs are walked through the logical tree instead.
            node = node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// Hides the old chrome and, for a non-null holder, shows its chrome and the toolbar.
    /// </summary>
    private void Select(Holder? h)
    {
        if (_selected != null) _selected.Chrome.Visibility = Visibility.Collapsed;
        _selected = h;
        if (h == null) { _toolbar.Visibility = Visibility.Collapsed; return; }

        h.Chrome.Visibility = Visibility.Visible;
        _colourRow.Visibility = h.Words != null ? Visibility.Visible : Visibility.Collapsed;
        // Index 0 is the text button only because BuildToolbar adds it first; it and the colour
        // row show only for bubbles.
        _toolRow.Children[0].Visibility = h.Words != null ? Visibility.Visible : Visibility.Collapsed;
        _toolbar.Visibility = Visibility.Visible;
        PlaceToolbar();
    }

    public void Deselect() => Select(null);

    /// <summary>
    /// Adds a frame the size of the sticker, four 15-px corner handles, and a stem rising 22 px
    /// above the top centre with an 18-px knob on it. The frame and stem take no clicks, so presses
    /// there fall through to the grid and start a drag.
    /// </summary>
    private void BuildChrome(Holder h)
    {
        h.Frame = new Border
        {
            BorderBrush = MemoriesWindow.Hex(Purple), BorderThickness = new Thickness(2),
            IsHitTestVisible = false
        };
        h.Chrome.Children.Add(h.Frame);

        // corners
        for (int i = 0; i < 4; i++)
        {
            var c = new Border
            {
                Width = 15, Height = 15, Background = Brushes.White,
                BorderBrush = MemoriesWindow.Hex(Purple), BorderThickness = new Thickness(2),
                Cursor = i == 0 || i == 3 ? Cursors.SizeNWSE : Cursors.SizeNESW
            };
            h.Corners.Add(c);
            h.Chrome.Children.Add(c);
            Resizing(h, c);
        }

        // the stem and its round head
        h.Stem = new Line { Stroke = MemoriesWindow.Hex("#8B78E6"), StrokeThickness = 2, IsHitTestVisible = false };
        h.Knob = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = Brushes.White,
            BorderBrush = MemoriesWindow.Hex(Purple), BorderThickness = new Thickness(3),
            Cursor = Cursors.Hand, ToolTip = "Drag to turn it"
        };
        h.Chrome.Children.Add(h.Stem);
        h.Chrome.Children.Add(h.Knob);
        Turning(h);
        LayoutChrome(h);
    }

    /// <summary>
    /// Re-run on every resize step. The 7.5 offset centres each 15-px handle on its corner. The
    /// knob's left of s/2 - 9 centres it on the stem, and its top of -40 puts its bottom at the
    /// stem's top. For size 150 the knob sits at left 66, top -40.
    /// </summary>
    private static void LayoutChrome(Holder h)
    {
        double s = h.S.Size;
        h.Frame.Width = s;
        h.Frame.Height = s;
        double[][] pos = { new[] { 0.0, 0 }, new[] { s, 0 }, new[] { 0.0, s }, new[] { s, s } };
        for (int i = 0; i < 4; i++)
        {
            SetLeft(h.Corners[i], pos[i][0] - 7.5);
            SetTop(h.Corners[i], pos[i][1] - 7.5);
        }

        h.Stem.X1 = h.Stem.X2 = s / 2;
        h.Stem.Y1 = -22;
        h.Stem.Y2 = 0;
        SetLeft(h.Knob, s / 2 - 9);
        SetTop(h.Knob, -22 - 18);
    }

    /// <summary>Drag a corner to make it bigger or smaller. The sticker keeps its centre.</summary>
    private void Resizing(Holder h, Border corner)
    {
        bool on = false;
        corner.MouseLeftButtonDown += (_, e) => { on = true; corner.CaptureMouse(); e.Handled = true; };
        corner.MouseMove += (_, e) =>
        {
            if (!on) return;
            var p = e.GetPosition(this);
            // how far out from the sticker's centre the corner has been dragged, times the diagonal
            // factor, is the side of the square
            double cx = GetLeft(h.El) + h.S.Size / 2, cy = GetTop(h.El) + h.S.Size / 2;
            double reach = Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Y - cy) * (p.Y - cy)) * Math.Sqrt(2);
            double size = Math.Clamp(reach, 60, 560);
            h.S.Size = size;
            Fit(h);
            LayoutChrome(h);
            SetLeft(h.El, cx - size / 2);
            SetTop(h.El, Math.Max(0, cy - size / 2));
            PlaceToolbar();
        };
        corner.MouseLeftButtonUp += (_, _) => { if (!on) return; on = false; corner.ReleaseMouseCapture(); Commit(h); };
    }

    /// <summary>
    /// Atan2 gives 0 for a pointer straight to the right of centre; adding 90 makes straight above
    /// read 0, which is where the knob sits. Right gives 90 and below gives 180. Left gives 270,
    /// which wraps to -90, so angles stay in (-180, 180]. Only release persists the angle; the
    /// height is not reported, since it depends on Y and size alone.
    /// </summary>
    private void Turning(Holder h)
    {
        bool on = false;
        h.Knob.MouseLeftButtonDown += (_, e) => { on = true; h.Knob.CaptureMouse(); e.Handled = true; };
        h.Knob.MouseMove += (_, e) =>
        {
            if (!on) return;
            var p = e.GetPosition(this);
            double cx = GetLeft(h.El) + h.S.Size / 2, cy = GetTop(h.El) + h.S.Size / 2;
            double angle = Math.Atan2(p.Y - cy, p.X - cx) * 180 / Math.PI + 90;
            if (angle > 180) angle -= 360;
            // snap gently to upright and to a quarter turn either way
            foreach (double snap in new[] { -90.0, 0, 90 }) if (Math.Abs(angle - snap) < 4) angle = snap;
            h.S.Angle = angle;
            h.Turn.Angle = angle;
        };
        h.Knob.MouseLeftButtonUp += (_, _) => { if (!on) return; on = false; h.Knob.ReleaseMouseCapture(); _store.PersistStickers(); };
    }

    /// <summary>
    /// Each button acts on _selected and does nothing when it is null. The text button must stay
    /// first, because Select toggles it by index.
    /// </summary>
    private void BuildToolbar()
    {
        _toolRow.Children.Add(Icon("M5,6 H19 M12,6 V19 M9,19 H15", "Type words in the bubble", () =>
        {
            if (_selected != null) EditText(_selected);
        }));
        _toolRow.Children.Add(Icon("M12,3 V21 M9,7 L3,18 H9 Z M15,7 L21,18 H15 Z", "Flip it", () =>
        {
            if (_selected == null) return;
            _selected.S.Flip = !_selected.S.Flip;
            // The transform is set straight away; the stored flag is what Create reads on the next
            // reload.
            _selected.Flip.ScaleX = _selected.S.Flip ? -1 : 1;
            _store.PersistStickers();
        }));
        _toolRow.Children.Add(Icon("M8,8 H19 V19 H8 Z M5,16 V5 H16", "Make a copy", CopySelected));
        _toolRow.Children.Add(Icon("M12,4 L5,11 H9 V20 H15 V11 H19 Z", "Bring to the front", () =>
        {
            if (_selected == null) return;
            // One above the highest Z across the whole store, not just this page, so Z only
            // climbs: a highest of 7 gives 8.
            _selected.S.Z = _store.Stickers.Select(s => s.Z).DefaultIfEmpty(0).Max() + 1;
            Panel.SetZIndex(_selected.El, _selected.S.Z);
            _store.PersistStickers();
        }));
        _toolRow.Children.Add(Icon("M4,7 H20 M9,7 V4 H15 V7 M6,7 L7,21 H17 L18,7 M10,11 V17 M14,11 V17",
            "Delete it", DeleteSelected, danger: true));

        foreach (var c in Colours)
        {
            var dot = new Border
            {
                Width = 20, Height = 20, Background = MemoriesWindow.Hex(c),
                BorderBrush = MemoriesWindow.Hex("#2B2140"), BorderThickness = new Thickness(2),
                Margin = new Thickness(3, 0, 3, 0), Cursor = Cursors.Hand, ToolTip = "Colour of the bubble"
            };
            string hex = c;
            // The press is swallowed so it reaches no parent; the colour is applied on release.
            dot.MouseLeftButtonDown += (_, e) => e.Handled = true;
            dot.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                if (_selected == null) return;
                _selected.S.Colour = hex;
                // Only the bubble's shapes tagged "shape" are recoloured; for an image sticker
                // FindShapes yields nothing.
                foreach (var shape in FindShapes(_selected.Content)) shape.Fill = MemoriesWindow.Hex(hex);
                _store.PersistStickers();
            };
            _colourRow.Children.Add(dot);
        }

        _toolbar.Child = new StackPanel { Children = { _toolRow, _colourRow } };
        _toolbar.Background = Brushes.White;
        _toolbar.BorderBrush = MemoriesWindow.Hex("#3B2A55");
        _toolbar.BorderThickness = new Thickness(2);
        _toolbar.Effect = new DropShadowEffect { Opacity = .35, BlurRadius = 8, ShadowDepth = 2 };
    }

    /// <summary>
    /// Relies on the Viewbox-over-Canvas structure Create builds for bubbles; any other root yields
    /// an empty sequence.
    /// </summary>
    private static IEnumerable<Shape> FindShapes(DependencyObject root)
    {
        if (root is Viewbox vb && vb.Child is Canvas cv)
            foreach (var s in cv.Children.OfType<Shape>().Where(s => s.Tag as string == "shape")) yield return s;
    }

    /// <summary>
    /// Measures with unbounded space to get the toolbar's natural size. It aims 52 px above the
    /// sticker's top, clear of the knob, which reaches 40 px up. It is centred on the sticker and
    /// held 4 px in from each edge. Placement uses the unturned layout box.
    /// </summary>
    private void PlaceToolbar()
    {
        if (_selected == null) return;
        _toolbar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double w = _toolbar.DesiredSize.Width, height = _toolbar.DesiredSize.Height;
        double cx = GetLeft(_selected.El) + _selected.S.Size / 2;
        double top = GetTop(_selected.El) - height - 52;        // above the knob if it will fit, below if not
        // If that would put it less than 4 px from the top, it goes 14 px below the sticker's
        // bottom instead.
        if (top < 4) top = GetTop(_selected.El) + _selected.S.Size + 14;
        SetLeft(_toolbar, Math.Clamp(cx - w / 2, 4, Math.Max(4, ActualWidth - w - 4)));
        SetTop(_toolbar, top);
    }

    /// <summary>
    /// The copy is offset 26 px down and turned 6 degrees further. For L, X grows by 26; for R, X
    /// shrinks by 26. Since R's X is measured from the right edge, both cases shift the copy to the
    /// right. It takes the top Z, is persisted, created and selected.
    /// </summary>
    private void CopySelected()
    {
        if (_selected == null) return;
        var src = _selected.S;
        var copy = new Sticker
        {
            Page = src.Page, Key = src.Key, Text = src.Text, Colour = src.Colour, Side = src.Side,
            X = src.X + (src.Side == "L" ? 26 : -26), Y = src.Y + 26, Size = src.Size,
            Angle = src.Angle + 6, Flip = src.Flip,
            Z = _store.Stickers.Select(s => s.Z).DefaultIfEmpty(0).Max() + 1
        };
        _store.Stickers.Add(copy);
        _store.PersistStickers();
        Select(Create(copy));
        ReportHeight();
    }

    /// <summary>
    /// Select(null) runs first so the toolbar and chrome are gone before the element leaves the
    /// canvas. The sticker is then dropped from the visuals, the lookup and the store.
    /// </summary>
    public void DeleteSelected()
    {
        if (_selected == null) return;
        var h = _selected;
        Select(null);
        Children.Remove(h.El);
        _holders.Remove(h.S.Id);
        _store.Stickers.Remove(h.S);
        _store.PersistStickers();
        ReportHeight();
    }

    /// <summary>
    /// Lays a TextBox over the bubble, at most 80 characters and sized from the sticker, with Enter
    /// to keep and Escape to discard. The done flag makes Finish act once, since removing the
    /// focused box may also raise LostKeyboardFocus. Kept text is trimmed, shown and persisted; Fit
    /// is not re-run.
    /// </summary>
    private void EditText(Holder h)
    {
        if (h.Words == null) return;
        var box = new TextBox
        {
            Text = h.S.Text, FontFamily = MemoriesWindow.Hand, FontWeight = FontWeights.Bold,
            FontSize = h.Words.FontSize, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap,
            MaxLength = 80, Background = new SolidColorBrush(Color.FromArgb(0xF0, 0xFF, 0xFF, 0xFF)),
            BorderBrush = MemoriesWindow.Hex(Purple), BorderThickness = new Thickness(2),
            Width = h.S.Size * .7, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(4),
            AcceptsReturn = false, MaxHeight = h.S.Size * .6
        };
        bool done = false;
        void Finish(bool keep)
        {
            if (done) return;
            done = true;
            if (keep) { h.S.Text = box.Text.Trim(); h.Words.Text = h.S.Text; _store.PersistStickers(); }
            h.El.Children.Remove(box);
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { Finish(true); e.Handled = true; }
            else if (e.Key == Key.Escape) { Finish(false); e.Handled = true; }
        };
        // Clicking or tabbing away keeps what was typed.
        box.LostKeyboardFocus += (_, _) => Finish(true);
        h.El.Children.Add(box);
        box.Focus();
        // Everything is selected so typing replaces the existing text.
        box.SelectAll();
    }

    // ------------------------------------------------------------------ the gutter

    private void LayoutHint()
    {
        // Each gutter's box is inset 6 px from its sides and 12 px from the top and bottom, with a
        // height of at least 200 - 24. With width 1000 and CentreWidth 700, each gutter is 150 and
        // the boxes are 138 wide, at x 6 and 856.
        double g = GutterWidth;
        double tall = Math.Max(ActualHeight, 200);
        void Put(System.Windows.Shapes.Rectangle r, TextBlock tag, double x)
        {
            r.Width = Math.Max(0, g - 12);
            r.Height = Math.Max(0, tall - 24);
            SetLeft(r, x + 6);
            SetTop(r, 12);
            SetLeft(tag, x + 14);
            SetTop(tag, 18);
        }
        Put(_hintLeft, _tagLeft, 0);
        Put(_hintRight, _tagRight, ActualWidth - g);
    }

    /// <summary>
    /// Stickers are re-placed first so the toolbar is then set against their new positions.
    /// </summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        foreach (var h in _holders.Values) Position(h);
        LayoutHint();
        PlaceToolbar();
    }

    /// <summary>
    /// The instant path clears any running opacity animation first, because an animated value would
    /// otherwise override the opacity set here. A fade-in makes the element visible before it
    /// starts; a fade-out collapses it only when the fade completes.
    /// </summary>
    public void ShowHint(bool on, bool instant = false)
    {
        LayoutHint();
        foreach (var ui in new UIElement[] { _hintLeft, _hintRight, _tagLeft, _tagRight })
        {
            if (instant)
            {
                ui.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                ui.BeginAnimation(OpacityProperty, null);
                ui.Opacity = on ? 1 : 0;
                continue;
            }
            if (on)
            {
                ui.Visibility = Visibility.Visible;
                ui.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, TimeSpan.FromMilliseconds(160)));
            }
            else
            {
                var fade = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(220));
                fade.Completed += (_, _) => ui.Visibility = Visibility.Collapsed;
                ui.BeginAnimation(OpacityProperty, fade);
            }
        }
    }

    public void FlashHint()
    {
        ShowHint(true);
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1600) };
        // The timer stops on its first tick, so the hint fades out once, 1.6 s after it appears.
        t.Tick += (_, _) => { t.Stop(); ShowHint(false); };
        t.Start();
    }

    /// <summary>Right-click on the page or in a gutter offers stickers.</summary>
    public void ShowMenu(Point at)
    {
        // A new menu is built each time, and every item captures this point as the place to drop
        // its sticker. The hints show while it is open and fade when it closes.
        _lastMenuPoint = at;
        ShowHint(true);
        // Hand the popup this app's own font up front.
        var menu = new ContextMenu
        {
            FontFamily = MemoriesWindow.Font("BodyFont"), FontSize = 14,
            Background = MemoriesWindow.Hex("#FFFDF6"), BorderBrush = MemoriesWindow.Hex("#3B2A55"), BorderThickness = new Thickness(2),
            Placement = PlacementMode.MousePoint
        };

        // Each item's click places its key at the menu's point.
        MenuItem Item(string header, string key)
        {
            var item = new MenuItem { Header = header, Icon = StickerLibrary.Thumb(_store, key, 24) };
            item.Click += (_, _) => Place(key, at);
            return item;
        }

        MenuItem Group(string header, string icon, params (string, string)[] entries)
        {
            var group = new MenuItem { Header = header, Icon = StickerLibrary.Thumb(_store, icon, 24) };
            foreach (var (label, key) in entries) group.Items.Add(Item(label, key));
            return group;
        }

        // People are after words in balloons more than anything else, so speech and thought
        // bubbles come first and take your typing; everything else waits further down.
        var items = menu.Items;
        // A disabled item serves as the menu's title.
        items.Add(new MenuItem { Header = "ADD TO THIS PAGE", IsEnabled = false, FontWeight = FontWeights.Bold, Foreground = MemoriesWindow.Hex("#9B8FC0") });
        items.Add(Group("Thought bubble", "bubble:cloud",
            ("Thought bubble: type your own", "bubble:cloud"),
            ("Speech bubble: type your own", "bubble:chat"),
            ("Shout bubble: type your own", "bubble:shout"),
            ("Thinking (hmm...)", "thinking"),
            ("In love", "in-love"),
            ("Shout (wow)", "wow"),
            ("Chat (lol)", "lol-bubble")));
        items.Add(Item("Thumbs up", "thumbs-up"));
        items.Add(Item("Laughing emoji", "laugh"));
        items.Add(Group("Hearts", "heart",
            ("Heart", "heart"),
            ("Pile of hearts", "love-pile"),
            ("Heart eyes", "heart-eyes"),
            ("Cupid", "cupid"),
            ("Kiss", "kiss"),
            ("Love letter", "love-letter"),
            ("XOXO", "xoxo")));

        // Stickers saved from More stickers come next.
        var mine = new MenuItem { Header = "Saved stickers" + (_store.SavedStickers.Count > 0 ? $"  ({_store.SavedStickers.Count})" : "") };
        mine.Icon = StickerLibrary.Thumb(_store, "star", 24);
        // The header carries the count of saved stickers, but only the first 24 are listed.
        if (_store.SavedStickers.Count == 0)
            mine.Items.Add(new MenuItem { Header = "None saved yet: right-click a sticker in More stickers", IsEnabled = false });
        foreach (var k in _store.SavedStickers.Take(24))
            mine.Items.Add(Item(StickerLibrary.Label(k), k));
        items.Add(mine);
        items.Add(Group("Emojis", "cool",
            ("Cool", "cool"),
            ("Wink", "wink"),
            ("Blushing", "blush"),
            ("Crying", "cry"),
            ("Angry", "angry"),
            ("Shocked", "shocked"),
            ("Sleepy", "sleepy"),
            ("Ghost", "ghost"),
            ("Fire", "fire"),
            ("Sparkle", "sparkle"),
            ("Star", "star")));
        items.Add(Group("Arrows", "arrow",
            ("Arrow", "arrow"),
            ("Curvy arrow", "curvy-arrow"),
            ("Loop arrow", "loop-arrow")));
        items.Add(new System.Windows.Controls.Separator());
        var more = new MenuItem { Header = "More stickers..." };
        more.Click += (_, _) => OpenPicker(at);
        items.Add(more);

        bool any = false;
        // Any exception from the clipboard query just leaves Paste disabled.
        try { any = Clipboard.ContainsImage(); } catch { }
        var paste = new MenuItem { Header = "Paste sticker", InputGestureText = "Ctrl\u00A0V", IsEnabled = any };
        paste.Click += (_, _) => PasteFromClipboard(at);
        items.Add(paste);
        var import = new MenuItem { Header = "Import image..." };
        import.Click += (_, _) => ImportImage(at);
        items.Add(import);
        menu.Closed += (_, _) => ShowHint(false);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Modal; a sticker is placed only when the dialog returns true and a choice was made.
    /// </summary>
    private void OpenPicker(Point at)
    {
        var picker = new StickerPicker(_store) { Owner = Window.GetWindow(this) };
        if (picker.ShowDialog() == true && picker.Chosen is { } k) Place(k, at);
    }

    /// <summary>
    /// The file is read fully and the bitmap frozen before it goes to the store. AddImageSticker
    /// may return no key, and then nothing is placed. Load and store failures are logged, not
    /// thrown.
    /// </summary>
    public void ImportImage(Point at)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Pick a picture for a sticker",
            Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var src = new BitmapImage();
            src.BeginInit();
            src.CacheOption = BitmapCacheOption.OnLoad;   // let go of the file straight away
            src.UriSource = new Uri(dlg.FileName);
            src.EndInit();
            src.Freeze();
            if (_store.AddImageSticker(src) is { } key) Place(key, at);
        }
        catch (Exception ex)
        {
            Log.Error("Could not import the sticker picture", ex);
        }
    }

    /// <summary>
    /// Returns true only when a sticker was actually placed. Without a point it uses where the menu
    /// last opened. Clipboard and store failures are logged and give false.
    /// </summary>
    public bool PasteFromClipboard(Point? at = null)
    {
        try
        {
            if (!Clipboard.ContainsImage() || Clipboard.GetImage() is not { } src) return false;
            src.Freeze();
            if (_store.AddImageSticker(src) is { } key) { Place(key, at ?? _lastMenuPoint); return true; }
        }
        catch (Exception ex)
        {
            Log.Error("Could not paste the sticker picture", ex);
        }
        return false;
    }

    /// <summary>
    /// Bubbles start at 210 and other stickers at 150. The width is taken as at least 400 so an
    /// unlaid-out layer still gives usable numbers. For a click at x 900 on a 1000-wide layer with
    /// size 150, the left edge is 825, the centre 900 is past 500, so the sticker is R with X 25.
    /// The angle is a random whole number from -8 to 8.
    /// </summary>
    public void Place(string key, Point at)
    {
        bool bubble = StickerLibrary.IsBubble(key);
        double size = bubble ? 210 : 150;
        double w = Math.Max(ActualWidth, 400);
        double left = Math.Clamp(at.X - size / 2, 0, Math.Max(0, w - size));
        bool right = left + size / 2 > w / 2;
        var s = new Sticker
        {
            Page = _page(), Key = key, Size = size,
            Text = StickerLibrary.DefaultText(key),
            // Remember which side, and how far in from that side.
            Side = right ? "R" : "L",
            X = right ? w - left - size : left,
            Y = Math.Max(0, at.Y - size / 2),
            Angle = Math.Round((_rng.NextDouble() - .5) * 16),
            Z = _store.Stickers.Select(x => x.Z).DefaultIfEmpty(0).Max() + 1
        };
        _store.Stickers.Add(s);
        _store.PersistStickers();
        var placed = Create(s);
        Select(placed);
        // Deferred to Loaded priority so the new bubble is in the tree and laid out before its
        // text box is added and focused.
        if (bubble) Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => EditText(placed));
        ReportHeight();
    }

    private readonly Random _rng = new();

    /// <summary>
    /// Builds a toolbar button: a line-art icon in a padded border, with the tip as both tooltip
    /// and automation name, a hover highlight, and the delete colour when danger is set.
    /// </summary>
    internal static System.Windows.Controls.Border Icon(string icon, string tip, Action click, bool danger = false)
    {
        var b = new Border
        {
            Padding = new Thickness(9, 7, 9, 7), Margin = new Thickness(1),
            Cursor = Cursors.Hand, ToolTip = tip, Background = Brushes.Transparent,
            Child = LineArt.Icon(icon, danger ? MemoriesWindow.Hex("#D32F3F") : MemoriesWindow.Hex("#3B2A55"), 22, 2)
        };
        AutomationProperties.SetName(b, tip);
        b.MouseEnter += (_, _) => b.Background = MemoriesWindow.Hex("#E9E2FF");
        b.MouseLeave += (_, _) => b.Background = Brushes.Transparent;
        b.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // The press is swallowed above, and the action runs on release over the button, so neither
        // reaches the layer's parents.
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(); };
        return b;
    }
}
