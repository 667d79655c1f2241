/*
 * Hosts one pal in its own window: the constructor sizes the window from PetMetrics, wraps the
 * XAML content in a grid with an overlay canvas, and builds a tooltip shared by the sprite and its
 * name tag. Outside code drives the overlay effects (smoke, a held clip, popcorn, a music note,
 * sleeping letters, sparkles) by calling the Set methods, often passing a time value t for the
 * animation phase. The mouse handlers turn a left press into a click, a double click or a drag;
 * during a drag they move the window and Pet together and sample the cursor, then on release offer
 * the drop to Dropped handlers or throw the pet using the recent cursor velocity. The bitmaps
 * built from the character grids are rendered lazily and kept in static fields, so every window
 * shares them.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeskPals.App.Pals;
using DeskPals.App.Util;

namespace DeskPals.App.Pets;

public partial class PetWindow
{
    /// <summary>What each pal does, shown when hovering the pal.</summary>
    static readonly Dictionary<string, string> Does = new()
    {
        ["Nerd"]    = "Click to take a note",
        ["Trolly"]  = "Watches your Claude sessions",
        ["Ember"]   = "Delivers messages, out of breath",
        ["Bun"]     = "Holds what you copy",
        ["Pip"]     = "Click for screenshot and tools",
        ["Mochi"]   = "Cheers when you finish things",
        ["Boo"]     = "Watches your PC",
        ["Maple"]   = "Click to compare two texts",
        ["Lily"]    = "Click to start a focus timer",
        ["Bumble"]  = "Click to set a reminder",
        ["Dot"]     = "Click for music",
        ["Nugget"]  = "Click for the alarm clock",
    };

    /// <summary>
    /// Colour key for SmokeRows: each character of the grid is looked up here when
    /// SpriteFactory.Render builds the smoke bitmap.
    /// </summary>
    static readonly Dictionary<char, string> SmokeColours = new()
    {
        ['g'] = "#cfc9e6", ['w'] = "#f4f1ff",
    };

    /// <summary>
    /// A 16 by 16 character grid for the smoke bitmap, rendered once on the first Smoke call and
    /// cached in _smokePicture.
    /// </summary>
    static readonly string[] SmokeRows =
    {
        "................",
        "......ggg.......",
        "....ggwwwgg.....",
        "...gwwwwwwwgg...",
        "..gwwwwwwwwwwg..",
        ".gwwwwwwwwwwwwg.",
        ".gwwwwwwwwwwwwg.",
        "..gwwwwwwwwwwg..",
        ".ggwwwwwwwwwwgg.",
        ".gwwwwwwwwwwwwg.",
        "..gwwwwwwwwwwg..",
        "...gwwwwwwwgg...",
        "....ggwwwgg.....",
        "......ggg.......",
        "................",
        "................",
    };

    /// <summary>
    /// One key shared by NoteRows and PictureRows, both of which are rendered with
    /// SpriteFactory.RenderAny.
    /// </summary>
    static readonly Dictionary<char, string> HeldColours = new()
    {
        ['k'] = "#3b2a55", ['w'] = "#ffffff", ['b'] = "#8E5BFF",
        ['y'] = "#ffd82e", ['s'] = "#a8d8ff", ['g'] = "#6fcf7f",
    };

    /// <summary>
    /// A 12 by 12 grid for the icon shown while a text clip is held; rendered once into _noteIcon.
    /// </summary>
    static readonly string[] NoteRows =
    {
        "....kkkk....",  "..kkkyykkk..",  "..kwwwwwwk..",  "..kwbbbbwk..",
        "..kwwwwwwk..",  "..kwbbbbwk..",  "..kwwwwwwk..",  "..kwbbbwwk..",
        "..kwwwwwwk..",  "..kwbbbbwk..",  "..kwwwwwwk..",  "..kkkkkkkk..",
    };

    /// <summary>
    /// A 12 by 12 grid for the icon shown while a picture clip is held; rendered once into
    /// _pictureIcon.
    /// </summary>
    static readonly string[] PictureRows =
    {
        "............",  ".kkkkkkkkkk.",  ".kssssssssk.",  ".kssyyssssk.",
        ".kssyyssssk.",  ".kssssssgsk.",  ".kssssgggsk.",  ".ksggsgggsk.",
        ".kgggggggsk.",  ".kggggggggk.",  ".kkkkkkkkkk.",  "............",
    };
    /// <summary>
    /// Colour key for PopcornRows, passed with it to SpriteFactory.Render.
    /// </summary>
    static readonly Dictionary<char, string> PropColours = new()
    {
        ['k'] = "#3b2a55", ['r'] = "#ff5d73", ['w'] = "#ffffff",
        ['y'] = "#ffe27a", ['c'] = "#fff3c4",
    };

    /// <summary>
    /// A 16 by 16 grid for the popcorn prop, cached in _popcorn on first use.
    /// </summary>
    static readonly string[] PopcornRows =
    {
        "................",  "....yc...cy.....",  "..cyccyycccycy..",  ".ycccyccycccycy.",
        "..kkkkkkkkkkkk..",  "..krwrwrwrwrwk..",  "..krwrwrwrwrwk..",  "..krwrwrwrwrwk..",
        "..krwrwrwrwrwk..",  "..krwrwrwrwrwk..",  "..krwrwrwrwrwk..",  "...kwrwrwrwrk...",
        "...kwrwrwrwrk...",  "....kkkkkkkk....",  "................",  "................",
    };


    /// <summary>
    /// _down is set on left press and cleared on release; _moved turns true once the cursor strays
    /// more than 4 DIPs, which makes the press a drag instead of a click.
    /// </summary>
    bool _down, _moved;
    Point _startCursor;     // cursor at mouse-down, in virtual screen DIPs
    /// <summary>
    /// The cursor minus the window's Left/Top at press time, so during a drag the same point of the
    /// pal stays under the cursor.
    /// </summary>
    Point _grabOffset;      // where on the sprite the pal was grabbed
    /// <summary>
    /// Marked null! because BuildTooltip assigns it during construction, before any tooltip can
    /// open.
    /// </summary>
    TextBlock _tipExtra = null!;
    TextBlock? _tipDoes;
    TextBlock? _zzz;
    TextBlock? _note;
    UIElement? _body;
    Image? _smoke;
    ScaleTransform? _smokeScale;
    /// <summary>
    /// Static, so all pal windows share one smoke bitmap.
    /// </summary>
    static BitmapSource? _smokePicture;
    Image? _prop;
    static BitmapSource? _noteIcon;
    static BitmapSource? _pictureIcon;
    Image? _held;
    bool _showTag;
    /// <summary>
    /// Copies of the metrics kept for ApplyTagSide, which runs again whenever the label or its side
    /// changes.
    /// </summary>
    double _spriteW;
    double _tagH;
    /// <summary>
    /// 0 for above the pal, -1 or +1 for beside it; set by SetTagSide.
    /// </summary>
    int _tagSide;
    static BitmapSource? _popcorn;
    /// <summary>
    /// Resting spot of the sleeping letters, set in BuildOverlay; SetSleeping offsets from it each
    /// frame.
    /// </summary>
    double _zzzLeft;
    double _zzzTop;
    double _noteTop;
    ScaleTransform? _zzzScale;
    /// <summary>
    /// Environment.TickCount64 of the last single click; reset to 0 after a double click so a third
    /// quick click counts as a new single click.
    /// </summary>
    long _lastClick;
    /// <summary>
    /// Cursor samples with Stopwatch ticks taken during a drag, trimmed to the last quarter second;
    /// the release handler derives the throw velocity from them.
    /// </summary>
    readonly List<(long Ticks, Point Cursor)> _history = new();
    readonly ShakeDetector _shake = new();
    public PetWindow(Pet pet, PetMetrics metrics)
    {
        // Must come first: Sprite, NameTag and the XAML Content exist only after it, and
        // BuildOverlay reparents that Content.
        InitializeComponent();
        Pet = pet;
        Width = metrics.WinW;
        Height = metrics.WinH;
        Sprite.Width = Sprite.Height = metrics.SpriteW;
        _showTag = metrics.ShowTag;
        _spriteW = metrics.SpriteW;
        _tagH    = metrics.TagH;
        NameTag.Visibility = metrics.ShowTag ? Visibility.Visible : Visibility.Collapsed;
        // _tagSide is still 0 here, so SetLabel does not yet call ApplyTagSide.
        SetLabel(pet.Label);
        BuildOverlay(metrics);
        BuildTooltip(pet);

        // Deferred to SourceInitialized because the native window handle exists only from that
        // point.
        SourceInitialized += (_, _) => Native.MakeOverlay(this);
    }

    public Pet Pet { get; }

    public void SetTip(string does)
    {
        // Changes only the description line; if BuildTooltip made none (no session and no entry in
        // Does), the call does nothing.
        if (_tipDoes != null) _tipDoes.Text = does;
    }

    /// <summary>What the pal is doing right now, read when the tooltip opens.</summary>
    public Func<string?>? LiveTip { get; set; }

    void BuildTooltip(Pet pet)
    {
        // CardBrush is looked up in the application resources; all tooltip text shares it.
        var ink = (Brush)Application.Current.FindResource("CardBrush");
        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = $"{pet.Pal.Name}  ·  {pet.Pal.Role}",
            FontWeight = FontWeights.Bold, FontSize = 13, Foreground = ink,
        });
        // A pal standing for a Claude session opens it when clicked; every other pal
        // keeps its description.
        bool linked = pet.Session != null;
        // For example, a pal named "Bun" with no session gets "Holds what you copy"; a name
        // missing from Does yields "", and no description line is added.
        string does = linked
            ? "Click to open its Claude session"
            : (Does.GetValueOrDefault(pet.Pal.Name, ""));
        if (does.Length > 0)
            body.Children.Add(_tipDoes = new TextBlock
            {
                Text = does, FontSize = 12.5,
                Margin = new Thickness(0, 2, 0, 0), Foreground = ink,
            });

        // The line under it carries whatever the pal is doing at this moment. Starts empty
        // and collapsed so a pal with nothing to say still opens to exactly one line.
        _tipExtra = new TextBlock
        {
            FontSize = 12.5,
            Margin = new Thickness(0, 6, 0, 0), Foreground = ink,
            Visibility = Visibility.Collapsed,
            MaxWidth = 300, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        body.Children.Add(_tipExtra);

        var tip = new ToolTip
        {
            Content = body,
            Padding = new Thickness(6, 4, 6, 5),
        };
        // LiveTip is asked afresh each time the tip opens; IO and access errors are swallowed so
        // the tip still opens without the live line, while any other exception propagates.
        tip.Opened += (_, _) =>
        {
            string? live = null;
            try { live = LiveTip?.Invoke(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            _tipExtra.Text = live ?? "";
            _tipExtra.Visibility = string.IsNullOrEmpty(live)
                ? Visibility.Collapsed : Visibility.Visible;
        };
        // Two surfaces, one tip: the sprite, and the tag under it.
        Sprite.ToolTip = tip; NameTag.ToolTip = tip;
        // Half a second to show, eight seconds to stay.
        ToolTipService.SetInitialShowDelay(Sprite, 500);   ToolTipService.SetShowDuration(Sprite, 8_000);
        ToolTipService.SetInitialShowDelay(NameTag, 500);  ToolTipService.SetShowDuration(NameTag, 8_000);
    }

    /// <summary>Puff of smoke over the pal: the pal vanishes under it, <paramref name="done"/>
    /// runs once the smoke clears, and the pal is shown again.</summary>
    public void Smoke(Action done)
    {
        // Without the overlay there is nothing to animate, so done runs at once and callers still
        // continue.
        if (_smoke == null || _smokeScale == null || _body == null) { done(); return; }
        // Rendered on the first call and then reused by every window.
        _smoke.Source = _smokePicture
            ??= SpriteFactory.Render(SmokeRows, SmokeColours);
        _smoke.Visibility = Visibility.Visible;

        // Smoke opacity over 0.8 s: it fades in to full by 18% (about 0.14 s), holds until 55%
        // (0.44 s), then fades out to zero by the end.
        var puff = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(0.8),
        };
        puff.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0,
            System.Windows.Media.Animation.KeyTime.FromPercent(0)));
        puff.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1,
            System.Windows.Media.Animation.KeyTime.FromPercent(0.18)));
        puff.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(1,
            System.Windows.Media.Animation.KeyTime.FromPercent(0.55)));
        puff.KeyFrames.Add(new System.Windows.Media.Animation.LinearDoubleKeyFrame(0,
            System.Windows.Media.Animation.KeyTime.FromPercent(1)));
        // done runs after the smoke is hidden but before the body's opacity is restored, so
        // anything it changes, such as the window's position, happens while the pal is still
        // invisible.
        puff.Completed += (_, _) =>
        {
            _smoke.Visibility = Visibility.Collapsed;
            done();
            // Clear the animations so the base values take over again.
            _body.BeginAnimation(OpacityProperty, null); _body.Opacity = 1;
            _smoke.BeginAnimation(OpacityProperty, null); _smoke.Opacity = 0;
            _smokeScale.BeginAnimation(
                System.Windows.Media.ScaleTransform.ScaleXProperty, null);
            _smokeScale.BeginAnimation(
                System.Windows.Media.ScaleTransform.ScaleYProperty, null);
            _smokeScale.ScaleX = _smokeScale.ScaleY = 1;
        };
        _smoke.BeginAnimation(OpacityProperty, puff);

        // The smoke grows from 0.35 to 1.25 of its size over the same 0.8 s; both axes share one
        // animation, and it scales about the centre set in BuildOverlay.
        var grow = new System.Windows.Media.Animation.DoubleAnimation(
            0.35, 1.25, TimeSpan.FromSeconds(0.8));
        _smokeScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, grow);
        _smokeScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, grow);

        // The pal vanishes as soon as the smoke covers it.
        var vanish = new System.Windows.Media.Animation.DoubleAnimationUsingKeyFrames
        {
            Duration = TimeSpan.FromSeconds(0.8),
        };
        // Discrete frames: the body stays fully visible until 22% (about 0.18 s), just after the
        // smoke reaches full opacity at 18%, then drops to zero in one step.
        vanish.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(1,
            System.Windows.Media.Animation.KeyTime.FromPercent(0)));
        vanish.KeyFrames.Add(new System.Windows.Media.Animation.DiscreteDoubleKeyFrame(0,
            System.Windows.Media.Animation.KeyTime.FromPercent(0.22)));
        _body.BeginAnimation(OpacityProperty, vanish);
    }

    /// <summary>
    /// Raised when the held clip image is clicked, not the pal itself.
    /// </summary>
    public event Action<PetWindow>? HeldClicked;

    /// <summary>A clip rides along above the pal.</summary>
    public void SetHeld(Util.ClipKind? kind)
    {
        // _held is null only if BuildOverlay has not run.
        if (_held == null) return;
        // No clip: hide the image and restore the tag to what the metrics asked for.
        if (kind is null) { _held.Visibility = Visibility.Collapsed;
            NameTag.Visibility = _showTag ? Visibility.Visible : Visibility.Collapsed; return; }
        // Text gets the note icon; any other kind gets the picture icon, each rendered once.
        _held.Source = kind == Util.ClipKind.Text
            ? _noteIcon ??= SpriteFactory.RenderAny(NoteRows, HeldColours)
            : _pictureIcon ??= SpriteFactory.RenderAny(PictureRows, HeldColours);
        // Only the note is tilted, by -18 degrees about its centre.
        _held.RenderTransform = kind == Util.ClipKind.Text
            ? new System.Windows.Media.RotateTransform(-18) : System.Windows.Media.Transform.Identity;
        _held.ToolTip = kind == Util.ClipKind.Text ? "Bun is holding some text you copied. Click to read it."
                                                   : "Bun is holding a picture you copied. Click to see it.";
        _held.Visibility = Visibility.Visible;
        // The tag is hidden while a clip is shown and comes back when the clip is cleared.
        NameTag.Visibility = Visibility.Collapsed;
    }

    /// <summary>Popcorn under a pal that's nearly done counting down.</summary>
    public void SetPopcorn(bool on)
    {
        if (_prop == null) return;
        // The source is only set when turning on; turning off just collapses the image.
        if (on) _prop.Source = _popcorn ??= SpriteFactory.Render(PopcornRows, PropColours);
        _prop.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
    }
    public void SetMusic(bool on, double t)
    {
        if (_note == null) return;
        _note.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on) return;
        // Bob and flip so it never sits still.
        System.Windows.Controls.Canvas.SetTop(_note, Math.Max(0, _noteTop - Math.Abs(Math.Sin(t * 5)) * 8));
        // The glyph alternates every 0.5 units of t: at t = 0.7, (int)1.4 = 1 is odd, so it shows
        // ♫.
        _note.Text = ((int)(t / 0.5) % 2 == 0) ? "♪" : "♫";
    }

    public void SetSleeping(bool on, double t)
    {
        if (_zzz == null) return;
        _zzz.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        if (!on) return;
        // Drift upward and fade, so a sleeping pal visibly isn't working.
        double p = (t % 2.6) / 2.6;
        System.Windows.Controls.Canvas.SetLeft(_zzz, _zzzLeft + p * 10);
        System.Windows.Controls.Canvas.SetTop(_zzz, Math.Max(0, _zzzTop - p * 14));
        // Opacity rises from 0 to 1 over the first 20% of the cycle, then falls to 0.1 at its end.
        _zzz.Opacity = p < 0.2 ? p / 0.2 : 1 - (p - 0.2) / 0.8 * 0.9;
        // The ScaleTransform is made on the first sleeping frame and reused afterwards.
        if (_zzzScale == null) _zzz.RenderTransform = _zzzScale = new System.Windows.Media.ScaleTransform();
        _zzzScale.ScaleX = _zzzScale.ScaleY = 0.8 + p * 0.4;
    }

    /// <summary>
    /// Filled by BuildOverlay with one star per entry in its spots array.
    /// </summary>
    readonly List<FrameworkElement> _sparkles = new();

    /// <summary>Wraps the window's content in a grid with an overlay canvas on top, which carries
    /// the smoke, props, notes and sparkles.</summary>
    void BuildOverlay(PetMetrics metrics)
    {
        // The XAML content becomes the body that Smoke hides; Content is cleared before the pal is
        // added to the grid because an element can have only one parent.
        var pal = (System.Windows.UIElement)Content!;
        _body = pal;
        // The canvas is not hit-testable, so clicks pass through to the pal beneath it; grid
        // children share one cell and later ones draw on top.
        var over = new System.Windows.Controls.Canvas { IsHitTestVisible = false };
        var stack = new System.Windows.Controls.Grid();
        Content = null;
        stack.Children.Add(pal);
        stack.Children.Add(over);
        Content = stack;
        // Size of the held clip: scale 3 or less gives 24 DIPs, 4 gives 36, anything larger gives
        // 48.
        double heldPx = 12 * (metrics.Scale <= 3 ? 2 : metrics.Scale == 4 ? 3 : 4);
        _held = new Image
        {
            Width = heldPx, Height = heldPx, Visibility = Visibility.Collapsed,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Margin = new Thickness(0, 3, 0, 0),
            RenderTransformOrigin = new Point(.5, .5),
        };
        // Nearest-neighbour scaling keeps the small pixel grid crisp when it is drawn larger.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(_held,
            System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        // Clicking the held clip opens it without grabbing the pal.
        _held.MouseLeftButtonDown += (_, e) => e.Handled = true;
        // Handling the release too keeps it from bubbling to the window as a pal release.
        _held.MouseLeftButtonUp   += (_, e) => { e.Handled = true; HeldClicked?.Invoke(this); };
        // Added to the grid, not the hit-test-free canvas, so the clip can receive clicks; it sits
        // top-centre.
        stack.Children.Add(_held);
        double winW = metrics.WinW, spriteW = metrics.SpriteW, tagH = metrics.TagH;

        // Smoke sits centred on the pal.
        double smokeW = spriteW * 1.6;
        // The smoke image is 1.6 times the sprite width, so it covers the pal.
        _smokeScale = new System.Windows.Media.ScaleTransform(1, 1);
        _smoke = new Image
        {
            Width = smokeW, Height = smokeW, Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            RenderTransformOrigin = new Point(.5, .5),
            RenderTransform = _smokeScale, Opacity = 0,
        };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(_smoke,
            System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        System.Windows.Controls.Canvas.SetLeft(_smoke, winW / 2 - smokeW / 2);
        // Centres the smoke on a sprite taken to sit at the window's bottom: with WinH 120 and
        // spriteW 64, smokeW is 102.4 and the top is 120 − 32 − 51.2 = 36.8.
        System.Windows.Controls.Canvas.SetTop(_smoke, metrics.WinH - spriteW / 2 - smokeW / 2);
        over.Children.Add(_smoke);

        _prop = new Image { Width = 40, Height = 40, Visibility = Visibility.Collapsed,
            IsHitTestVisible = false };
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(_prop,
            System.Windows.Media.BitmapScalingMode.NearestNeighbor);
        // The 40-DIP prop sits 38 DIPs outside the sprite's left edge with its bottom near the
        // sprite's bottom; both coordinates are clamped at 0.
        System.Windows.Controls.Canvas.SetLeft(_prop, Math.Max(0, (winW - spriteW) / 2 - 38));
        System.Windows.Controls.Canvas.SetTop(_prop, Math.Max(0, tagH + spriteW - 44));
        over.Children.Add(_prop);

        _note = new TextBlock
        {
            Text = "♪", FontFamily = (System.Windows.Media.FontFamily)Application
                .Current.FindResource("BodyFont"), FontWeight = FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(142, 91, 255)),
            FontSize = 24, Visibility = Visibility.Collapsed, IsHitTestVisible = false,
        };
        // Resting top of the note, just below the tag's height; SetMusic bobs it upward from here.
        _noteTop = tagH + 2;
        System.Windows.Controls.Canvas.SetLeft(_note, (winW - spriteW) / 2 - 14);
        System.Windows.Controls.Canvas.SetTop(_note, _noteTop);
        over.Children.Add(_note);

        _zzz = new TextBlock
        {
            Text = "zZ", FontFamily = (System.Windows.Media.FontFamily)Application
                .Current.FindResource("BodyFont"), FontWeight = FontWeights.Bold,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(91, 108, 255)),
            FontSize = 20, Visibility = Visibility.Collapsed, IsHitTestVisible = false,
            RenderTransformOrigin = new Point(0, 1),
        };
        // The letters rest 26 DIPs inside the sprite's right edge and grow from their bottom-left
        // corner (origin 0,1).
        _zzzLeft = (winW + spriteW) / 2 - 26; _zzzTop = tagH + 4;
        System.Windows.Controls.Canvas.SetLeft(_zzz, _zzzLeft);
        System.Windows.Controls.Canvas.SetTop(_zzz, _zzzTop);
        over.Children.Add(_zzz);

        (double X, double Y, double Px)[] spots =
        {
            ((winW - spriteW) / 2 - 8, tagH + 4, 18),
            ((winW + spriteW) / 2 - 16, tagH - 2 + 0, 22),
            ((winW + spriteW) / 2 - 6, tagH + spriteW * 0.45, 16),
        };
        // Each spot gives left, top and size; Stretch.Fill scales the four-pointed star path to
        // that size.
        foreach (var spot in spots)
        {
            var shape = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(
                    "M 0,-10 L 2.6,-2.6 L 10,0 L 2.6,2.6 L 0,10 L -2.6,2.6 L -10,0 L -2.6,-2.6 Z"),
                Fill = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(255, 216, 46)),
                Stroke = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(201, 138, 0)),
                StrokeThickness = 1, Stretch = System.Windows.Media.Stretch.Fill,
                Width = spot.Px, Height = spot.Px,
                Visibility = Visibility.Collapsed, IsHitTestVisible = false,
            };
            System.Windows.Controls.Canvas.SetLeft(shape, spot.X);
            // The top is clamped because tagH - 2 goes negative when the tag height is under 2.
            System.Windows.Controls.Canvas.SetTop(shape, Math.Max(0, spot.Y));
            over.Children.Add(shape);
            _sparkles.Add(shape);
        }
    }
    public void SetSparkles(bool on, double t)
    {
        // Twinkle each one on its own phase so they never flash together.
        for (int i = 0; i < _sparkles.Count; i++)
        {
            _sparkles[i].Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // Opacity ranges from 0.35 to 1, with each sparkle offset by 1.7 radians: at t = 0,
            // sparkle 0 shows 0.35 and sparkle 1 shows about 0.99.
            if (on) _sparkles[i].Opacity = 0.35 + 0.65 * Math.Abs(Math.Sin(t * 5 + i * 1.7));
        }
    }

    public event Action<PetWindow>? Clicked;
    public event Action<PetWindow>? DoubleClicked;
    public event Action<PetWindow>? DragStarted;
    /// <summary>
    /// Returns whether the drop was handled; the release handler asks every subscriber, not just
    /// the last one.
    /// </summary>
    public event Func<PetWindow, Point, bool>? Dropped;
    public event Action<PetWindow>? DragEnded;
    public event Action<PetWindow>? ContextRequested;

    /// <summary>Label above (0) or beside (±1) the pal.</summary>
    public void SetTagSide(int side)
    {
        _tagSide = side;
        // The label is narrower beside the pal than above it.
        NameText.MaxWidth = side == 0 ? 150 : 104;  // wide labels stay short beside the pal
        ApplyTagSide();
    }
    void ApplyTagSide()
    {
        // Above the pal, the tag keeps its layout position and no offset is needed.
        if (_tagSide == 0) { NameTag.RenderTransform = Transform.Identity; return; }
        // Measuring at infinite size gives the tag's natural width even before a layout pass.
        NameTag.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        double tagW = NameTag.DesiredSize.Width;
        // Pushes the tag past the sprite's half-width plus its own half-width and 2 DIPs: spriteW
        // 64 and tagW 60 on side +1 give 32 + 30 + 2 = 64 to the right.
        double tx = _tagSide * (_spriteW / 2 + tagW / 2 + 2);
        double ty = _tagH + _spriteW * .55 - NameTag.Height / 2;   // about half the sprite high
        NameTag.RenderTransform = new System.Windows.Media.TranslateTransform(tx, ty);
    }
    public void SetLabel(string text)
    {
        // Letter-spaced caps, so the hand-drawn font reads as a label and not a paragraph.
        NameText.Text = string.Join("\u200A\u200A", text.ToUpperInvariant().Select(c => c.ToString()));
        if (_tagSide != 0) ApplyTagSide();   // width changed, so the side offset moved too
    }

    /// <summary>Called by the director each animation frame.</summary>
    public void Render(System.Windows.Media.Imaging.BitmapSource frame)
    {
        Sprite.Source = frame;
        // The sprite is mirrored whenever the pet's direction is negative.
        Flip.ScaleX = Pet.Dir < 0 ? -1 : 1;
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        _down = true; _moved = false;
        // The cursor is read in virtual screen DIPs rather than from e, because the window itself
        // moves under the cursor during a drag.
        _startCursor = Native.CursorInDips(this);
        _grabOffset = new Point(_startCursor.X - Left, _startCursor.Y - Top);
        _history.Clear();
        // Capturing the mouse keeps move and release events coming even if a fast drag leaves the
        // window.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (!_down) return;
        var cursor = Native.CursorInDips(this);

        if (!_moved && (cursor - _startCursor).Length > 4)
        {
            _moved = true;
            // The shake detector starts from the press position, not from where the drag threshold
            // was crossed.
            _shake.Reset(_startCursor.X);
            Pet.Dragging = true;
            Pet.Airborne = true;
            DragStarted?.Invoke(this);
        }
        if (!_moved) return;

        // ShakeDetector gets the cursor X and a timestamp in seconds.
        if (_shake.Add(cursor.X, Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency))
            Pet.ShakenTooMuch();

        // Instant 1:1 tracking, straight off the global cursor.
        Left = cursor.X - _grabOffset.X;
        Top = cursor.Y - _grabOffset.Y;
        // The pet's position follows the window, and its velocity is zeroed so no motion carries
        // over while it is held.
        Pet.X = Left; Pet.Y = Top;
        Pet.Vx = Pet.Vy = 0;

        _history.Add((Stopwatch.GetTimestamp(), cursor));
        // Stopwatch.Frequency / 4 ticks is 250 ms; older samples are dropped.
        long cutoff = Stopwatch.GetTimestamp() - Stopwatch.Frequency / 4;
        _history.RemoveAll(h => h.Ticks < cutoff);
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonUp(e);
        if (!_down) return;
        _down = false;
        ReleaseMouseCapture();

        if (!_moved)
        {
            long clickAt = Environment.TickCount64;
            // Uses the system double-click time. With 500 ms, clicks at 1000 and 1400 make a
            // double click and reset _lastClick to 0; a third at 1700 is then a single click.
            if (clickAt - _lastClick <= Native.DoubleClickMilliseconds) { _lastClick = 0; DoubleClicked?.Invoke(this); }
            else                                                        { _lastClick = clickAt; Clicked?.Invoke(this); }
            return;
        }

        var cursor = Native.CursorInDips(this);
        bool handled = false;
        // Each handler is called separately and the results are ORed, so every handler sees the
        // drop; a plain invoke would return only the last handler's result.
        if (Dropped is { } drop)
            foreach (var d in drop.GetInvocationList())
                handled |= ((Func<PetWindow, Point, bool>)d)(this, cursor);
        // Raised after the drop handlers, whether or not any of them took the drop, and before any
        // throw.
        DragEnded?.Invoke(this);
        if (handled) return;

        // Throw velocity from the last eighth of a second of motion.
        double vx = 0, vy = 0;
        long now = Stopwatch.GetTimestamp();
        // Only samples from the last 1/8 s count. With the first at (100,200) and the last at
        // (160,200) 0.1 s later, vx is 600 DIPs per second.
        var recent = _history.Where(h => now - h.Ticks <= Stopwatch.Frequency / 8).ToList();
        if (recent.Count >= 2)
        {
            var first = recent[0];
            var last = recent[^1];
            double secs = (last.Ticks - first.Ticks) / (double)Stopwatch.Frequency;
            // Spans of 5 ms or less are ignored, so a near-zero divisor cannot produce a huge
            // velocity.
            if (secs > 0.005)
            {
                vx = (last.Cursor.X - first.Cursor.X) / secs;
                vy = (last.Cursor.Y - first.Cursor.Y) / secs;
            }
        }
        // With too few samples the pet is still thrown, at zero velocity.
        Pet.Throw(vx, vy, byUser: true);
    }

    protected override void OnMouseRightButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        base.OnMouseRightButtonUp(e);
        // Fires on release of the right button; marking it handled stops it from bubbling further.
        ContextRequested?.Invoke(this);
        e.Handled = true;
    }
}
