/*
 * Builds a set of short animated scenes on a fixed 320 by 160 logical canvas. Build picks a recipe
 * by name. Each recipe is given a Canvas, sets its backdrop, adds all its elements once through
 * Put and the Box, Words, Sprite and Photo helpers, and returns an Action<double>. That action
 * takes a time t in seconds and only moves, scales, restyles, retexts, shows or hides those same
 * elements; no closure adds anything to the canvas. Ease, Pop and Mix turn t into 0-to-1 progress
 * values. The only state shared between recipes is the cache of frozen brushes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DeskPals.App.Pals;
using DeskPals.App.Pets;
using DeskPals.App.Ui;

namespace DeskPals.App.Previews;

/// <summary>
/// The pop-out preview's demos. Each one is an animation recipe: it builds its nodes
/// on a canvas and returns a closure that, given a time, rearranges them.
/// </summary>
internal static class Demos
{
    /// <summary>The canvas, in logical pixels. The window scales it up crisply.</summary>
    private const double W = 320, H = 160;

    // The palette.
    private const string Ink = "#3B2A55", Night = "#1B1245", Paper = "#FBF8FF",
        Soft = "#7A5BCB", Gold = "#FFC93C", Pink = "#FF9DB8", Mint = "#8EDDA8",
        Blue = "#B9D4FF", Lilac = "#D3C4FF", White = "#FFFFFF";

    /// <summary>The demo names the catalogue entries point at.</summary>
    public static readonly string[] Names =
    [
        "slideshow", "paste", "pdf", "folders", "edit", "stickers", "music",
        "songs", "addsongs", "player", "alarm", "reminder", "focus", "notices",
        "diff", "tasks", "carry", "sidenotes", "passwords", "clipboard", "claude",
        "tools", "cheer", "pcwatch",
    ];

    /// <summary>
    /// Any name that is not listed, including null (the discard pattern matches null), gives the
    /// slideshow, and its Demo is named "slideshow" rather than the name passed in. The number
    /// beside each recipe lines up with the times its closure uses: Player is built with 6 and maps
    /// t / 6.0 to full progress, and the slideshow photo clocks wrap at 7.5.
    /// </summary>
    public static Demo Build(string name) => name switch
    {
        "paste" => new Demo(name, 5, Paste),
        "pdf" => new Demo(name, 4.5, Pdf),
        "folders" => new Demo(name, 6, Folders),
        "edit" => new Demo(name, 6, EditPhoto),
        "stickers" => new Demo(name, 5, Stickers),
        "music" => new Demo(name, 4, Music),
        "songs" => new Demo(name, 6, Songs),
        "addsongs" => new Demo(name, 4.5, AddSongs),
        "player" => new Demo(name, 6, Player),
        "alarm" => new Demo(name, 5, Alarm),
        "reminder" => new Demo(name, 6, Reminder),
        "focus" => new Demo(name, 6, Focus),
        "notices" => new Demo(name, 5, Notices),
        "diff" => new Demo(name, 5, Diff),
        "tasks" => new Demo(name, 5.5, Tasks),
        "carry" => new Demo(name, 4.5, Carry),
        "sidenotes" => new Demo(name, 5, SideNotes),
        "passwords" => new Demo(name, 5, Passwords),
        "clipboard" => new Demo(name, 5, Clipboard),
        "claude" => new Demo(name, 6, Claude),
        "tools" => new Demo(name, 6, Tools),
        "cheer" => new Demo(name, 4, Cheer),
        "pcwatch" => new Demo(name, 6, PcWatch),
        _ => new Demo("slideshow", 7.5, Slideshow),
    };

    // ----------------------------------------------------------------------
    // Building blocks.
    // ----------------------------------------------------------------------

    private static readonly Dictionary<string, SolidColorBrush> Brushes_ = new();

    /// <summary>Frozen, shared brushes: the recipes run 30 times a second.</summary>
    private static Brush B(string hex)
    {
        // A cache hit returns the same frozen instance for the same hex text. "#fff" and "#FFFFFF"
        // are different keys, so they get separate entries.
        if (Brushes_.TryGetValue(hex, out SolidColorBrush? b)) return b;
        // ColorConverter throws on text it cannot parse, so a bad palette string fails here on
        // first use, not later.
        b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)!);
        // A frozen brush cannot be changed, so one instance can be assigned to many elements and
        // reassigned on every frame without copies.
        b.Freeze();
        // Stores the brush and returns it in one expression. The assignment's value is the brush
        // itself.
        return Brushes_[hex] = b;
    }

    /// <summary>
    /// Looks the resource up on every access instead of holding it. FindResource throws if no
    /// resource with this key is reachable from the application.
    /// </summary>
    private static FontFamily Pixel => (FontFamily)Application.Current.FindResource("PixelFont");
    private static FontFamily Body => (FontFamily)Application.Current.FindResource("BodyFont");

    /// <summary>Canvas.SetLeft/Top and returns the element, so a recipe reads.</summary>
    private static T Put<T>(Canvas c, T e, double x, double y) where T : UIElement
    {
        // Only sets the attached position. The element still has to be added to a canvas for these
        // values to take effect, which the next line does.
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
        c.Children.Add(e);
        return e;
    }

    /// <summary>
    /// The closures use At rather than Put because their elements are already children of the
    /// canvas. Calling Put again for the same element would try to add it a second time.
    /// </summary>
    private static void At(UIElement e, double x, double y)
    {
        Canvas.SetLeft(e, x);
        Canvas.SetTop(e, y);
    }

    /// <summary>
    /// Passing edge: null gives no border brush and a zero thickness, so the box is a plain filled
    /// rectangle, as the ruled lines and the floor strip use.
    /// </summary>
    private static Border Box(double w, double h, string fill, string? edge = Ink, double thick = 2) => new()
    {
        Width = w, Height = h,
        Background = B(fill),
        BorderBrush = edge is null ? null : B(edge),
        BorderThickness = new Thickness(edge is null ? 0 : thick),
    };

    /// <summary>
    /// The pixel face is drawn SemiBold and the body face Bold. Recipes pass pixel: false for typed
    /// or handwritten-looking text such as reminders and note contents.
    /// </summary>
    private static TextBlock Words(string text, double size, string colour = Ink, bool pixel = true) => new()
    {
        Text = text, FontSize = size, Foreground = B(colour),
        FontFamily = pixel ? Pixel : Body,
        FontWeight = pixel ? FontWeights.SemiBold : FontWeights.Bold,
    };

    /// <summary>The backdrop colour of the scene.</summary>
    private static void Ground(Canvas c, string colour) => c.Background = B(colour);

    /// <summary>A pal in the given pose, drawn crisp.</summary>
    private static Image Sprite(string pal, double size, Pose pose = Pose.Idle)
    {
        // Fetches the pose bitmap for the named pal each time a sprite is made.
        // SnapsToDevicePixels together with nearest-neighbour scaling keeps the sprite's hard
        // pixel edges when it is enlarged.
        var image = new Image
        {
            Source = SpriteFactory.Get(PalCatalog.Get(pal))[pose],
            Width = size, Height = size,
            Stretch = Stretch.Uniform,
            SnapsToDevicePixels = true,
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        return image;
    }

    /// <summary>Swap the pose, without rebuilding anything.</summary>
    private static void Face(Image image, string pal, Pose pose)
    {
        // Looks up the bitmap for the new pose and assigns it only when it differs. This lets
        // closures call Face on every tick without resetting Source again and again.
        var source = SpriteFactory.Get(PalCatalog.Get(pal))[pose];
        if (image.Source != source) image.Source = source;
    }

    /// <summary>A picture drawn nearest-neighbour, so no blur.</summary>
    private static Image Picture(System.Windows.Media.Imaging.BitmapSource source, double size)
    {
        // Same crisp scaling as Sprite, but for an arbitrary bitmap, used for the tool icons.
        var image = new Image
        {
            Source = source, Width = size, Height = size,
            Stretch = Stretch.Uniform,
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        return image;
    }

    /// <summary>A polaroid: a photo with a caption pad.</summary>
    private static Grid Photo(int scene, double w, string? caption = null, bool tape = false)
    {
        // The photo area is the frame width minus 10 (4 of padding each side plus the 1-pixel
        // border each side) and 0.9 of that tall. UniformToFill crops the scene to fill that area.
        // For w 108 this gives a 98 by 88.2 image.
        var image = new Image { Source = SampleData.Scene(scene), Width = w - 10, Height = (w - 10) * 0.9, Stretch = Stretch.UniformToFill };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);

        // The image goes above a caption pad that is 16 tall when there is a caption and 10 tall
        // when there is none, giving the polaroid's thicker bottom edge.
        var face = new StackPanel { Children = { image } };
        face.Children.Add(new Border
        {
            Height = caption is null ? 10 : 16,
            Child = caption is null ? null : new TextBlock
            {
                Text = caption,
                FontFamily = MemoriesWindow.Hand,
                FontSize = 9, Foreground = B("#2A2438"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });

        // Padding has no bottom value, so the caption pad sits right on the frame's lower border.
        var frame = new Border
        {
            Background = B("#FFFDF6"),
            BorderBrush = B("#CFC8BC"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4, 4, 4, 0),
            Child = face,
        };

        // A Grid so the tape can overlap the frame in the same cell. Turn on this grid tilts the
        // frame and the tape together.
        var stack = new Grid
        {
            Width = w,
            // Tilt spins about the frame's middle, like a print in the hand.
            RenderTransformOrigin = new Point(0.5, 0.5),
            Children = { frame },
        };

        // The negative top margin lifts the tape 4 pixels above the frame, so it straddles the top
        // edge.
        if (tape)
        {
            // Washi tape along the top edge.
            stack.Children.Add(new Border
            {
                Width = 28, Height = 9, Background = B("#FFE66B"), Opacity = 0.85,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -4, 0, 0),
            });
        }
        // Callers place and transform this grid, not the inner image.
        return stack;
    }

    /// <summary>Tilt and pop an element: scale 1 means normal size.</summary>
    private static void Turn(UIElement e, double angle, double scale = 1, double scaleX = 1)
    {
        // Builds a new transform group on each call, replacing whatever was there, so each call
        // fully sets tilt and size from scratch. Scale is applied before rotation, so a negative
        // scaleX mirrors the element about its own axis before it is tilted.
        var group = new TransformGroup();
        // Horizontal scale is scale times scaleX. With scale 1.25 and scaleX -1, the element is
        // 1.25 times as large and mirrored.
        group.Children.Add(new ScaleTransform(scale * scaleX, scale));
        group.Children.Add(new RotateTransform(angle));
        e.RenderTransform = group;
    }

    /// <summary>A value that moves from 0 to 1 between "from" and "to", eased.</summary>
    private static double Ease(double t, double from, double to)
    {
        // Progress from from to to, kept within 0 to 1. The 0.001 floor keeps the division finite
        // if to is not after from. Example: t 0.5 between 0 and 1 gives raw 0.5.
        double raw = System.Math.Clamp((t - from) / System.Math.Max(0.001, to - from), 0, 1);
        // Continuing the example, raw 0.5 gives 1 - 0.5³ = 0.875. The curve moves fast at first
        // and slows into the end.
        return 1 - System.Math.Pow(1 - raw, 3);   // ease-out cubic
    }

    /// <summary>A little pop: grows past full size, then settles, starting at "at".</summary>
    private static double Pop(double t, double at)
    {
        // The pop lasts a fixed 0.35 seconds from at.
        double raw = System.Math.Clamp((t - at) / 0.35, 0, 1);
        // Returns exactly 0 before at, which callers use as "not yet shown". Then it climbs past 1
        // and settles on 1. For example raw 0.1 gives about 0.28, raw 0.5 gives 1 + 0.3 - 0.25 =
        // 1.05, and raw 1 gives 1.
        return raw <= 0 ? 0 : 1 + System.Math.Sin(raw * System.Math.PI) * 0.3 - (1 - raw) * (1 - raw);
    }

    /// <summary>
    /// Straight-line blend. k 0 gives a, k 1 gives b, so Mix(340, 106, 0.5) is 223. A k above 1,
    /// such as a Pop value, overshoots b.
    /// </summary>
    private static double Mix(double a, double b, double k) => a + (b - a) * k;

    /// <summary>
    /// Uses Hidden rather than Collapsed. A hidden element still takes part in layout; on a Canvas
    /// its position stays as set.
    /// </summary>
    private static void Show(UIElement e, bool visible) => e.Visibility = visible ? Visibility.Visible : Visibility.Hidden;

    /// <summary>A speech bubble that pops from its bottom edge.</summary>
    private static Border Bubble(string text, double size = 12) => new()
    {
        Background = B(White), BorderBrush = B(Ink), BorderThickness = new Thickness(2),
        Padding = new Thickness(8, 3, 8, 4),
        Child = Words(text, size, Ink, pixel: true),
        RenderTransformOrigin = new Point(0.5, 1),
    };

    // ----------------------------------------------------------------------
    // The demos.
    // ----------------------------------------------------------------------

    /// <summary>Slideshow: photos flip forward, and flutter off when it is done.</summary>
    private static Action<double> Slideshow(Canvas c)
    {
        // Every photo starts just off the right edge (x = W). The closure takes over its position
        // from the first tick.
        Ground(c, Night);
        var photos = new[] { Photo(0, 108, "BEACH DAY"), Photo(1, 108, "BIRTHDAY"), Photo(2, 108, "PICNIC") };
        foreach (var p in photos) Put(c, p, W, 14);

        var dot = Put(c, Sprite("Dot", 40, Pose.Dj1), 10, 112);
        var notes = new[] { Put(c, Words("♪", 18, Gold), 48, 110), Put(c, Words("♫", 15, Pink), 62, 120) };

        // Each photo runs on a 7.5-second clock offset by 2.5 seconds from the one before. It
        // flies in during the first 0.7 seconds, slowly grows until 2.4, then flutters left and is
        // hidden after 3.1.
        return t =>
        {
            for (int i = 0; i < photos.Length; i++)
            {
                // The added 7.5 keeps the left side of % at zero or above for t of zero or more,
                // since C# % keeps a negative sign. At t 0, photo 1 gets (0 - 2.5 + 7.5) % 7.5 =
                // 5, so it stays hidden until its turn.
                double local = (t - i * 2.5 + 7.5) % 7.5;           // each photo's own clock
                double emerge = Ease(local, 0, 0.7);                // the flip that brings it in
                double depart = Ease(local, 2.4, 3.0);              // the flutter off the stack
                // It slides from W + 20 to 106 as it emerges. Departure then subtracts up to 240,
                // so at local 3.0 it is at 106 - 240 = -134, off the left edge.
                double x = Mix(W + 20, 106, emerge) - depart * 240;
                At(photos[i], x, 14);
                Turn(photos[i],
                    angle: Mix(24, i % 2 == 0 ? -4 : 4, emerge) - depart * 20,
                    scale: 1 + 0.08 * Ease(local, 0.7, 2.4));
                // Newest on top; the others drop away after their turn.
                Panel.SetZIndex(photos[i], local < 2.4 ? 2 : 1);
                Show(photos[i], local < 3.1);
            }

            // The pet bobs along with the beat, and notes come off it.
            Face(dot, "Dot", (int)(t * 3) % 2 == 0 ? Pose.Dj1 : Pose.Dj2);
            // Each note rises 50 pixels and fades over one wrap of n. The second note is half a
            // cycle behind the first, and the sine adds a 4-pixel sideways wobble.
            for (int k = 0; k < notes.Length; k++)
            {
                double n = (t * 0.8 + k * 0.5) % 1.0;
                At(notes[k], 48 + k * 14 + System.Math.Sin(n * 6) * 4, 122 - n * 50);
                notes[k].Opacity = 1 - n;
            }
        };
    }

    /// <summary>Paste moments: photos drop onto the page one by one.</summary>
    private static Action<double> Paste(Canvas c)
    {
        Ground(c, Paper);
        // Draws a pale line every 18 pixels from y 22 down, stopping before the bottom edge H.
        for (int y = 22; y < H; y += 18) Put(c, Box(W, 1, "#D9E3FF", edge: null), 0, y); // ruled paper
        Put(c, Box(2, H, "#F3B6C3", edge: null), 28, 0);                                  // the margin

        var photos = new[] { Photo(3, 78, "MOVIE", tape: true), Photo(0, 78, "BEACH", tape: true), Photo(4, 78, "SNOW", tape: true) };
        // The photos are parked above the canvas. The closure sets their real places.
        foreach (var p in photos) Put(c, p, 0, -100);

        // This placeholder text is replaced on the first tick by the pluralised count.
        var count = Put(c, Words("0 pasted", 13, Soft), 40, 138);

        return t =>
        {
            int done = 0;
            for (int i = 0; i < photos.Length; i++)
            {
                // Photo i falls from 0.3 + 0.8i to 1.1 + 0.8i, so the three land at 1.1, 1.9 and
                // 2.7 seconds.
                double arrive = Ease(t, 0.3 + i * 0.8, 1.1 + i * 0.8);
                // The second photo sits 10 pixels lower than the other two, which staggers the
                // row.
                At(photos[i], 46 + i * 90, Mix(-110, 28 + i % 2 * 10, arrive));
                Turn(photos[i], Mix(40, new[] { -6, 5, -3 }[i], arrive));
                // A photo counts as pasted only once its ease reaches exactly 1, which Ease
                // returns once t is at or past the end time.
                if (arrive >= 1) done++;
            }
            // Gives "1 moment pasted" but "0 moments pasted" and "3 moments pasted".
            count.Text = $"{done} moment{(done == 1 ? "" : "s")} pasted";
        };
    }

    /// <summary>Make PDF: memories fold up into one file.</summary>
    private static Action<double> Pdf(Canvas c)
    {
        Ground(c, "#E4ECFF");
        var photos = new[] { Photo(0, 56), Photo(1, 56), Photo(2, 56), Photo(4, 56) };
        // All four photos are placed at 0,0 first; the closure moves them to their fanned start
        // positions.
        foreach (var p in photos) Put(c, p, 0, 0);

        // A 74 by 92 sheet with a red band across its middle. Its centre origin lets Turn scale it
        // up from the middle.
        var file = new Grid
        {
            Width = 74, Height = 92, RenderTransformOrigin = new Point(0.5, 0.5),
            Children = { Box(74, 92, White, Ink) },
        };
        file.Children.Add(new Border
        {
            Height = 26, Background = B("#E63946"), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "PDF", FontFamily = Pixel, FontSize = 18, Foreground = B(White),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        });
        // W / 2 - 37 centres the 74-wide file on the canvas.
        Put(c, file, W / 2 - 37, 24);

        var name = Put(c, Words("memories.pdf  ✓", 14, Ink), 104, 128);

        return t =>
        {
            // Between 0.8 and 1.8 seconds every photo moves to one central spot and shrinks to
            // 0.4.
            double gather = Ease(t, 0.8, 1.8);                       // the sheets fly to one place
            for (int i = 0; i < photos.Length; i++)
            {
                double startX = 26 + i * 72, startY = 44 + i % 2 * 12;
                // W / 2 - 28 centres a 56-wide photo, so all the photos converge on the same
                // centre the file occupies.
                At(photos[i], Mix(startX, W / 2 - 28, gather), Mix(startY, 40, gather));
                Turn(photos[i], Mix(i % 2 == 0 ? -7 : 6, 0, gather), Mix(1, 0.4, gather));
                // Photos are hidden just before they finish, at gather 0.98, while the file pops
                // in at 1.75 on top of that spot.
                Show(photos[i], gather < 0.98);
            }
            double land = Pop(t, 1.75);                              // ... then pops up as a file
            // Pop is 0 before 1.75, so the file stays hidden until then. After that, its scale
            // briefly passes 1 and settles there.
            Show(file, land > 0);
            Turn(file, 0, land);
            // The file name with its tick appears at 2.4 seconds, after the pop has settled.
            Show(name, t > 2.4);
        };
    }

    /// <summary>Organise Memories: a photo moves into each tabbed shelf in turn.</summary>
    private static Action<double> Folders(Canvas c)
    {
        Ground(c, Paper);
        string[] names = ["LOVE", "FRIENDS", "FUN"];
        // Each shelf has a resting colour (bg) and a brighter colour (on) used when it has just
        // received the photo.
        var tints = new[] { (bg: "#FFE0EA", on: "#FF8FB3"), (bg: "#DDEFFF", on: "#7FC4FF"), (bg: "#FFF3C4", on: "#FFD34D") };

        var tabs = new Border[3];
        var counts = new TextBlock[3];
        for (int i = 0; i < 3; i++)
        {
            // Every shelf starts showing 2. The closure adds one to each shelf that has already
            // received the photo.
            counts[i] = Words("2", 12);
            tabs[i] = Box(90, 30, tints[i].bg);
            tabs[i].Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Children = { Words(names[i] + "  ", 12), counts[i] },
            };
            // Tabs sit 100 pixels apart, starting at x 16, each 90 wide.
            Put(c, tabs[i], 16 + i * 100, 12);
        }

        var photo = Put(c, Photo(5, 70, "PARK"), W / 2 - 35, 74);

        return t =>
        {
            // The animation is split into 2-second rounds, and the shelf changes each round. At t
            // 3.5, shown is 1 and local is 1.5.
            int shown = (int)(t / 2.0) % 3;                  // which shelf is open now
            double local = t % 2.0;
            double to = Ease(local, 0.5, 1.3);
            // The photo aims 10 pixels inside the chosen tab and slightly above it.
            double destX = 16 + shown * 100 + 10, destY = 4;

            At(photo, Mix(W / 2 - 35, destX, to), Mix(74, destY, to));
            Turn(photo, Mix(-4, 14, to), Mix(1, 0.25, to));
            // The photo moves and shrinks during 0.5 to 1.3 seconds of each round and is hidden
            // just after it arrives, at 1.35.
            Show(photo, local < 1.35);

            for (int i = 0; i < 3; i++)                      // the open tab lights up
            {
                // A tab lights up from the moment the photo lands until the round ends.
                bool open = i == shown && local >= 1.3;
                tabs[i].Background = B(open ? tints[i].on : tints[i].bg);
                // Earlier shelves and the one just filled show 3, the rest 2. In the t 3.5 example
                // the counts read 3, 3, 2. At the start of the next round the counts go back to 2
                // only for shelves after the new current one.
                counts[i].Text = (2 + (i < shown || open ? 1 : 0)).ToString();
            }
        };
    }

    /// <summary>Edit photos: one photo gets zoomed, turned, then flipped.</summary>
    private static Action<double> EditPhoto(Canvas c)
    {
        Ground(c, "#2A2438");
        // The photo keeps one position throughout; only its transform changes.
        var photo = Put(c, Photo(1, 110, "BIRTHDAY", tape: true), 50, 18);

        string[] modes = ["ZOOM", "TURN", "FLIP"];
        var chips = new Border[3];
        for (int i = 0; i < 3; i++)
        {
            chips[i] = Box(86, 28, Lilac);
            chips[i].Child = new TextBlock { Text = modes[i], FontFamily = Pixel, FontSize = 14, Foreground = B(Ink), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // The three mode chips are stacked 38 pixels apart on the right.
            Put(c, chips[i], 204, 28 + i * 38);
        }

        return t =>
        {
            // Each mode runs for a 2-second slot, in the order zoom, turn, flip, and then repeats.
            int mode = (int)(t / 2.0) % 3;
            double local = t % 2.0;
            // k rises from 0 to 1 during 0.2 to 1.0 seconds of the slot, holds, then falls back to
            // 0 during 1.4 to 1.95 seconds. So every slot ends with the photo back to normal.
            double k = Ease(local, 0.2, 1.0) - Ease(local, 1.4, 1.95);   // ramps in, then back out

            // Only the active mode uses k. Outside the turn mode the photo keeps a -3 degree rest
            // tilt; in the turn mode it goes from 0 to -18 degrees.
            Turn(photo,
                angle: mode == 1 ? -18 * k : -3,
                scale: mode == 0 ? 1 + 0.25 * k : 1,
                scaleX: mode == 2 ? 1 - 2 * System.Math.Clamp(k, 0, 1) : 1);   // flipped: through edge-on to a mirror image

            // The chip for the current mode turns gold and the others go back to lilac.
            for (int i = 0; i < 3; i++) chips[i].Background = B(i == mode ? Gold : Lilac);
        };
    }

    /// <summary>Add stickers: pop-up marks laid over a memory, each wobbling a little.</summary>
    private static Action<double> Stickers(Canvas c)
    {
        Ground(c, Paper);
        // The same ruled lines as the paste page.
        for (int y = 22; y < H; y += 18) Put(c, Box(W, 1, "#D9E3FF", edge: null), 0, y);
        Put(c, Photo(2, 116, "PICNIC", tape: true), W / 2 - 58, 20);

        var heart = Put(c, Words("♥", 46, "#FF5C8A"), 62, 26);
        var android = Put(c, Bubble("ok but why?", 13), 204, 22);
        var star = Put(c, Words("★", 44, Gold), 214, 92);
        var boom = Put(c, Bubble("WOW!", 18), 28, 100);
        // This bubble alone gets a yellow fill, replacing the white it was made with.
        boom.Background = B("#FFE680");

        // All four share one array so one loop can stagger them. FrameworkElement is the common
        // type that has RenderTransformOrigin.
        var all = new FrameworkElement[] { heart, android, star, boom };
        // The bubbles are built with a bottom-edge origin. Setting the centre here makes these
        // ones pop and wobble about their middles instead.
        foreach (var e in all) e.RenderTransformOrigin = new Point(0.5, 0.5);

        return t =>
        {
            for (int i = 0; i < all.Length; i++)                    // each arrives a beat after the last
            {
                // Pops start at 0.5, 1.2, 1.9 and 2.6 seconds.
                double arrive = Pop(t, 0.5 + i * 0.7);
                Show(all[i], arrive > 0);
                // Each sticker wobbles up to 6 degrees either way, out of phase with the others by
                // its index, and its scale is the pop value.
                Turn(all[i], System.Math.Sin(t * 2 + i) * 6, arrive);
            }
        };
    }

    /// <summary>Music: the pet bops while the bars dance.</summary>
    private static Action<double> Music(Canvas c)
    {
        Ground(c, "#FFE5D3");
        var dot = Put(c, Sprite("Dot", 84, Pose.Dj1), 30, 30);

        // Static controls. Only the sprite and the bars are animated.
        Put(c, Box(112, 34, Ink, edge: null), 16, 112);            // the panel behind the controls
        Put(c, Box(18, 18, Pink), 30, 120);                        // previous
        Put(c, Box(18, 18, Pink), 94, 120);                        // next
        Put(c, Words("NOW PLAYING", 11, Soft), 152, 22);
        Put(c, Words("SUNNY WALK", 18), 152, 38);

        const int bars = 10;
        var eq = new Border[bars];
        // Ten bars, 15 apart, starting at x 152. Their heights and tops are set every tick.
        for (int i = 0; i < bars; i++) eq[i] = Put(c, Box(11, 10, "#FF5A5F", edge: null), 152 + i * 15, 130);

        return t =>
        {
            // Four half-beats per second. The sprite alternates between two poses and drops 4
            // pixels on every other half-beat.
            bool headBack = (int)(t * 4) % 2 == 0;                  // a little sway, not a jitter
            Face(dot, "Dot", headBack ? Pose.Dj1 : Pose.Dj3);
            At(dot, 30, headBack ? 30 : 34);

            for (int i = 0; i < bars; i++)                          // each bar on its own beat
            {
                // The product of two waves at different speeds, kept positive, gives a value from
                // 0 to 1 that does not repeat as plainly as either wave alone. The phase per index
                // keeps neighbouring bars apart.
                double level = System.Math.Abs(System.Math.Sin(t * System.Math.PI * 1.5 + i * 0.9) * System.Math.Cos(t * System.Math.PI + i * 0.37));
                double height = 12 + 46 * level;
                // Heights run from 12 to 58 and are snapped to multiples of 4. For example 30.5 /
                // 4 = 7.625 rounds to 8, giving 32.
                eq[i].Height = System.Math.Round(height / 4) * 4;   // whole steps, the retro way
                // Moving the top by the new height keeps every bar's bottom fixed at y 132, so
                // bars grow upward.
                At(eq[i], 152 + i * 15, 132 - eq[i].Height);
            }
        };
    }

    /// <summary>A playlist row: a band with a title and a playing sign on the right.</summary>
    private static (Border band, TextBlock sign) SongRow(Canvas c, string name, double y)
    {
        // Starts empty. Songs fills it in only for the row that is playing.
        var sign = Words("", 12, "#FF5A5F");
        var band = Box(270, 30, White);
        var row = new DockPanel { Margin = new Thickness(8, 0, 8, 0) };
        // The sign is docked right and added first. The title, as the last child, fills what is
        // left, since a DockPanel fills with its last child by default.
        DockPanel.SetDock(sign, Dock.Right);
        sign.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(sign);
        var title = Words(name, 13);
        title.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(title);
        band.Child = row;
        Put(c, band, 25, y);
        // The band is returned so Songs can recolour it, and the sign so Songs can set its text.
        return (band, sign);
    }

    /// <summary>Titlebar Songs: one playlist, each row playing in turn.</summary>
    private static Action<double> Songs(Canvas c)
    {
        // Four rows 35 pixels apart from y 12, each built and placed by SongRow.
        Ground(c, "#FFF1E6");
        var rows = new[] { "1   SUNNY WALK", "2   RAINY DESK", "3   NIGHT TRAIN", "4   TINY PARTY" }
            .Select((name, i) => SongRow(c, name, 12 + i * 35)).ToArray();

        // The finger: a marker that moves down the list to what is playing.
        var tap = Put(c, Box(14, 14, Gold), 0, 0);

        return t =>
        {
            // A new row starts playing every 1.5 seconds, wrapping after the fourth.
            int playing = (int)(t / 1.5) % 4;
            for (int i = 0; i < 4; i++)
            {
                rows[i].band.Background = B(i == playing ? "#FFD9DF" : White);
                rows[i].sign.Text = i == playing ? "playing" : "";
            }
            // During the first 0.5 seconds of each slot the marker slides; after that it rests.
            double at = Ease(t % 1.5, 0, 0.5);
            // It moves from the previous row, (playing + 3) % 4, to the current one. When the list
            // wraps to row 0 it travels up from row 3, from y 117 to 12, plus the 12-pixel offset
            // that centres it on the row.
            At(tap, 196, Mix(12 + (playing + 3) % 4 * 35, 12 + playing * 35, at) + 12);
        };
    }

    /// <summary>Titlebar +songs: loose files float into the playlist, one by one.</summary>
    private static Action<double> AddSongs(Canvas c)
    {
        Ground(c, "#FFF1E6");

        // The marquee selection box, drawn dashed.
        var marquee = Box(280, 128, White, edge: null);
        // The dashed rectangle is 8 larger than the white box in both directions and placed 4 up
        // and left of it, so the dashes surround the box with a small gap.
        Put(c, new Rectangle { Width = 288, Height = 136, Stroke = B(Soft), StrokeThickness = 3, StrokeDashArray = new DoubleCollection { 3, 2 } }, 16, 12);
        Put(c, marquee, 20, 16);

        var files = new[] { "sunny walk.mp3", "rainy desk.mp3", "night train.mp3" }.Select(name =>
        {
            var f = Box(200, 28, Blue);
            f.Child = new TextBlock { Text = "♪  " + name, FontFamily = Pixel, FontSize = 13, Foreground = B(Ink), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
            // Files start 40 pixels above the canvas. The closure drops them in.
            return Put(c, f, 60, -40);
        }).ToArray();

        return t =>
        {
            for (int i = 0; i < files.Length; i++)
            {
                // File i lands from 0.3 + 0.7i to 1.0 + 0.7i seconds, so the third has arrived by
                // 2.4.
                double land = Ease(t, 0.3 + i * 0.7, 1.0 + i * 0.7);
                At(files[i], 60, Mix(-40, 30 + i * 36, land));
                // Each file straightens from a 12-degree tilt as it lands.
                Turn(files[i], Mix(12, 0, land));
            }
        };
    }

    /// <summary>The player: the seek bar fills while the buttons get pressed.</summary>
    private static Action<double> Player(Canvas c)
    {
        Ground(c, Night);
        Put(c, Words("RAINY DESK", 17, "#F6F3FF"), 24, 18);

        // The dark track. The gold fill and the knob are drawn over it in the closure.
        Put(c, Box(272, 12, "#3A2F73", edge: null), 24, 56);
        var seek = Put(c, Box(10, 12, Gold, edge: null), 24, 56);
        var knob = Put(c, Box(10, 20, White), 24, 52);              // taller than the track
        var time = Put(c, Words("0:00", 12, "#B9A3FF"), 24, 76);

        string[] glyphs = ["⇄", "◀◀", "▶", "▶▶", "↻"];
        var buttons = glyphs.Select((g, i) =>
        {
            var b = Box(i == 2 ? 48 : 40, 34, i == 2 ? Gold : Lilac);
            b.Child = new TextBlock { Text = g, FontSize = 14, FontWeight = FontWeights.Bold, Foreground = B(Ink), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            return Put(c, b, 38 + i * 52, 106);
        }).ToArray();
        // The middle button's text block is kept so the closure can switch between the play and
        // pause glyphs.
        var play = (TextBlock)buttons[2].Child;

        return t =>
        {
            // Progress goes from 0 to 1 over 6 seconds. Past t 6 it is larger than 1 and nothing
            // limits it.
            double progress = t / 6.0;                               // 0..1 across the timeline
            // At t 3, progress 0.5 gives a fill 141 wide, and the knob sits at x 155.
            seek.Width = 10 + 262 * progress;
            At(knob, 24 + 262 * progress, 52);
            // 184 seconds matches the 3:04 total. At t 3 this gives 92 seconds, so the label reads
            // "1:32 / 3:04".
            int secs = (int)(progress * 184);
            time.Text = $"{secs / 60}:{secs % 60:00} / 3:04";

            // The paused window, 2.6 to 3.6, falls inside the two presses of the play button.
            bool paused = t > 2.6 && t < 3.6;
            play.Text = paused ? "▶" : "❚❚";

            // A pressed button sinks a little.
            int pressed = t > 2.5 && (t < 2.9 || t > 3.5 && t < 3.9) ? 2
                        : t > 4.6 && t < 5.0 ? 3
                        : t > 1.0 && t < 1.4 ? 0
                        : -1;
            // Buttons after the play button are shifted 8 more to the right because it is 48 wide,
            // not 40. The pressed one is drawn 4 pixels lower. pressed is -1 outside its windows,
            // so no button sinks.
            for (int i = 0; i < buttons.Length; i++) At(buttons[i], 38 + i * 52 + (i > 2 ? 8 : 0), i == pressed ? 110 : 106);
        };
    }

    /// <summary>Alarm: the clock flips and the rooster shouts.</summary>
    private static Action<double> Alarm(Canvas c)
    {
        Ground(c, "#FFF3C6");
        // Its border is 3 thick, one more than the default.
        var clock = Box(130, 70, White, thick: 3);
        var digits = Words("6:59", 34, Ink);
        digits.HorizontalAlignment = HorizontalAlignment.Center;
        digits.VerticalAlignment = VerticalAlignment.Center;
        clock.Child = digits;
        // A centre origin so the shake tilts the clock in place.
        clock.RenderTransformOrigin = new Point(0.5, 0.5);
        Put(c, clock, 26, 50);

        // W - 106 places the 72-wide sprite with 34 pixels to spare on the right.
        var rooster = Put(c, Sprite("Nugget", 72, Pose.Idle), W - 106, 74);
        var bubble = Put(c, Bubble("Stand-up time!", 12), 180, 28);

        return t =>
        {
            // At 1.6 seconds the digits roll over and turn red.
            bool flip = t > 1.6;
            digits.Text = flip ? "7:00" : "6:59";
            digits.Foreground = B(flip ? "#E63946" : Ink);
            // From 1.6 to 3.6 seconds the clock swings up to 4 degrees either way at a fast rate,
            // then settles back to level.
            Turn(clock, flip && t < 3.6 ? System.Math.Sin(t * 40) * 4 : 0);   // it shakes while it rings

            // Once the time has flipped, the sprite switches pose four times a second and hops up
            // to 12 pixels.
            Face(rooster, "Nugget", flip && (int)(t * 4) % 2 == 0 ? Pose.Happy : Pose.Idle);
            At(rooster, W - 106, flip ? 74 - System.Math.Abs(System.Math.Sin(t * 7)) * 12 : 74);

            // The bubble pops 0.2 seconds after the flip.
            double pop = Pop(t, 1.8);
            Show(bubble, pop > 0);
            Turn(bubble, 0, pop);
        };
    }

    /// <summary>Reminder: type a task, press ADD, a bee carries it to the pet.</summary>
    private static Action<double> Reminder(Canvas c)
    {
        Ground(c, "#E4ECFF");
        var box = Box(190, 30, White);
        var typed = Words("", 13, Ink, pixel: false);
        typed.VerticalAlignment = VerticalAlignment.Center;
        typed.Margin = new Thickness(8, 0, 0, 0);
        box.Child = typed;
        // The text box starts empty. The closure types into it.
        Put(c, box, 20, 28);

        var when = Put(c, Words("in 30 minutes", 13, Soft), 20, 68);
        var add = Box(120, 30, Blue);
        add.Child = new TextBlock { Text = "ADD", FontFamily = Pixel, FontSize = 14, Foreground = B(Ink), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Put(c, add, 20, 96);

        // The sprite starts just past the right edge.
        var bee = Put(c, Sprite("Bumble", 56, Pose.Idle), W, 90);
        var bubble = Put(c, Bubble("Bzz! Call Mum", 12), 190, 58);

        return t =>
        {
            string full = "Call Mum";
            // Reveals 8 characters per second starting at 0.3 seconds. The limit stops the slice
            // at 0 and at the full length, so the 8-character text is complete at 1.3 seconds.
            typed.Text = full[..System.Math.Clamp((int)((t - 0.3) * 8), 0, full.Length)];

            // The button glows during 1.5 to 1.9 seconds, before the countdown starts.
            add.Background = B(t > 1.5 && t < 1.9 ? Gold : Blue);   // the press is the button glowing

            // After 1.9 seconds the countdown runs at 22 minutes a second and stops at 0. (int)((t
            // - 1.9) * 22) reaches 30 at about t 3.26, which shows "now!".
            int minutes = t < 1.9 ? 30 : System.Math.Max(0, 30 - (int)((t - 1.9) * 22));
            when.Text = minutes == 0 ? "now!" : $"in {minutes} minute{(minutes == 1 ? "" : "s")}";

            // The bee comes in from W + 10 during 3.0 to 4.0 seconds, bobbing 4 pixels up and
            // down.
            double fly = Ease(t, 3.0, 4.0);                          // the bee flies in
            At(bee, Mix(W + 10, 232, fly), 92 + System.Math.Sin(t * 9) * 4);

            // The bubble pops at 3.9, just before the bee arrives.
            double pop = Pop(t, 3.9);
            Show(bubble, pop > 0);
            Turn(bubble, 0, pop);
        };
    }

    /// <summary>Focus: the timer counts down while pals hop onto the desk and nap.</summary>
    private static Action<double> Focus(Canvas c)
    {
        Ground(c, "#E2F7EA");
        var clock = Put(c, Words("25:00", 36), 22, 24);
        var note = Put(c, Words("FOCUS", 14, Soft), 24, 76);

        // The pals, waiting to hop onto the desk.
        string[] earned = ["Pip", "Mochi", "Boo"];
        // Each sprite is placed at its waiting spot on the floor. The earned array also supplies
        // the name Face uses later.
        var settled = earned.Select((name, i) => Put(c, Sprite(name, 40, Pose.Walk1), 20 + i * 50, 112)).ToArray();

        // Drawn after the sprites, so the desk sits above them in z-order.
        Put(c, Box(96, 36, "#C69562"), 200, 118);                   // the desk
        Put(c, Box(106, 8, "#A9774A"), 195, 114);                   // its top

        return t =>
        {
            // Seconds left from 1500 (25:00), counting 90 per real second after a 0.8-second hold.
            // At t 6 it is 1500 - 468 = 1032, shown as 17:12. Nothing stops it at zero.
            int left = 1500 - (int)(System.Math.Max(0, t - 0.8) * 90);
            clock.Text = $"{left / 60}:{left % 60:00}";
            // After 3.6 seconds the label switches to the calmer message.
            note.Text = t > 3.6 ? "All quiet. You've got this." : "FOCUS";

            // Each pal bounces in one by one, straight onto the desk, and goes still.
            for (int i = 0; i < settled.Length; i++)
            {
                // Pals set off 0.6 seconds apart, each taking 1.4 seconds to cross.
                double arrive = 0.6 + i * 0.6;
                double land = Ease(t, arrive, arrive + 1.4);
                double x = Mix(20 + i * 50, 212 + i * 22, land);
                // A single arch, up to 46 pixels high, that is only applied while the pal is
                // between its start and the desk.
                double hop = land is > 0 and < 1 ? System.Math.Sin(land * System.Math.PI) * 46 : 0;

                At(settled[i], x, Mix(112, 90, land) - hop);
                // The pose alternates between two walking frames six times a second while the pal
                // travels, and switches to sleeping once land reaches 1.
                Face(settled[i], earned[i], land >= 1 ? Pose.Sleep : ((int)(t * 6) % 2 == 0 ? Pose.Walk1 : Pose.Walk2));
                // Width and height get the same value, so the square sprite shrinks from 40 to 28
                // without changing shape.
                settled[i].Width = settled[i].Height = Mix(40, 28, land);   // they shrink a touch as they settle
            }
        };
    }

    /// <summary>Notices: past alarms and reminders slide into a list.</summary>
    private static Action<double> Notices(Canvas c)
    {
        Ground(c, "#E4ECFF");
        var rows = new[] { ("7:00 AM", "ALARM", "Stand-up"), ("1:00 PM", "REMINDER", "Call Mum"), ("3:25 PM", "FOCUS", "Break time") }
            .Select(r =>
            {
                // One band per row, with a fixed-width time column, a fixed-width kind column and
                // then the text.
                var band = Box(276, 34, White);
                var line = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
                line.Children.Add(new Border { Width = 70, Child = Words(r.Item1, 12, Soft) });
                line.Children.Add(new Border { Width = 80, Child = Words(r.Item2, 12) });
                line.Children.Add(Words(r.Item3, 13, Ink, pixel: false));
                band.Child = line;
                // Rows start off the left edge. The closure sets their y, 44 apart from 18.
                return Put(c, band, -300, 0);
            }).ToArray();

        return t =>
        {
            for (int i = 0; i < rows.Length; i++)
            {
                // Row i slides in during 0.4 + 0.7i to 1.0 + 0.7i seconds.
                double slide = Ease(t, 0.4 + i * 0.7, 1.0 + i * 0.7);
                At(rows[i], Mix(-300, 22, slide), 18 + i * 44);
            }
        };
    }

    /// <summary>Diff: a note before and after, the changed line lit up and the added line sliding in.</summary>
    private static Action<double> Diff(Canvas c)
    {
        Ground(c, "#E4ECFF");
        string[] before = ["Meet on Monday", "at the office", "Bring the laptop"];
        // Only the first line differs from before, which is why the closure highlights rows[0]
        // alone.
        string[] after = ["Meet on Friday", "at the office", "Bring the laptop"];

        // Each line as a pair: the old one on the left, the new one on the right.
        var rows = new List<(Border was, Border now)>();
        // A local helper that reads the index through ref to set the row's y, 40 + i * 28. It does
        // not change the index.
        Border Row(string text, double x, ref int i)
        {
            var inner = Box(140, 26, White);
            inner.Child = new TextBlock
            {
                Text = text, FontFamily = new FontFamily("Consolas"), FontSize = 12, Foreground = B(Ink),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0),
            };
            return Put(c, inner, x, 40 + i * 28);
        }
        // Each pair is made in one step: the before text at x 14 and the after text at x 166, at
        // the same height.
        for (int i = 0; i < before.Length; i++) rows.Add((Row(before[i], 14, ref i), Row(after[i], 166, ref i)));

        Put(c, Words("BEFORE", 12, Soft), 14, 18);
        Put(c, Words("AFTER", 12, Soft), 166, 18);

        // The fourth line, which only the after column has: it slides in below.
        var extra = Box(140, 26, "#E2F7EA", Mint);
        extra.Child = new TextBlock { Text = "and your badge", FontFamily = new FontFamily("Consolas"), FontSize = 12, Foreground = B(Ink), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        // Placed at its final spot here; the closure moves it back to W and slides it in.
        Put(c, extra, 166, 124);

        var summary = Put(c, Words("1 changed, 1 added", 12), 14, 130);

        return t =>
        {
            // From 1.2 seconds the changed line turns pink on the left and gold on the right.
            bool changed = t > 1.2;
            rows[0].was.Background = B(changed ? "#FFE3EE" : White);
            rows[0].was.BorderBrush = B(changed ? Pink : Ink);
            rows[0].now.Background = B(changed ? "#FFF4CF" : White);
            rows[0].now.BorderBrush = B(changed ? Gold : Ink);

            // The added line slides in from the right edge during 2.0 to 2.6 seconds, and is
            // hidden until it starts.
            double grew = Ease(t, 2.0, 2.6);
            Show(extra, grew > 0);
            At(extra, Mix(W, 166, grew), 124);

            // The summary appears after the slide has finished.
            Show(summary, t > 2.8);
        };
    }

    /// <summary>Task list: tick the boxes, and the pet cheers when all are done.</summary>
    private static Action<double> Tasks(Canvas c)
    {
        Ground(c, Paper);
        Put(c, Words("TASKS", 15, Soft), 22, 12);
        // Replaced on every tick by the live count.
        var count = Put(c, Words("0 of 3 done", 12, Soft), 224, 14);

        string[] names = ["Reply to Sam", "Pay the rent", "Water the plant"];
        // Three rows 34 apart, each a check box with its text 30 pixels to the right.
        var lines = names.Select((n, i) => TaskLine(c, n, 22, 42 + i * 34)).ToArray();

        // The cheering sprite exists from the start, but the closure hides it until every box is
        // ticked.
        var cheer = Put(c, Sprite("Mochi", 52, Pose.Laugh), 248, 100);

        return t =>
        {
            int done = 0;
            for (int i = 0; i < 3; i++)
            {
                // Boxes tick at 0.9, 1.9 and 2.9 seconds and stay ticked after that.
                bool on = t > 0.9 + i * 1.0;
                if (on) done++;
                lines[i].mark.Set(on);
                lines[i].text.TextDecorations = on ? TextDecorations.Strikethrough : null;
                // Done tasks are struck through and faded to 0.55.
                lines[i].text.Opacity = on ? 0.55 : 1;
            }
            count.Text = $"{done} of 3 done";

            Show(cheer, done == 3);                              // all done: the pet cheers
            // It bounces up to 14 pixels, updated even while hidden.
            At(cheer, 248, 100 - System.Math.Abs(System.Math.Sin(t * 8)) * 14);
        };
    }

    /// <summary>
    /// A check box that can be switched on and off. It owns its box, which TaskLine places on the
    /// canvas.
    /// </summary>
    private sealed class CheckMark
    {
        /// <summary>
        /// Demos.Box is written out because the property name Box would otherwise hide the method
        /// inside this class.
        /// </summary>
        public Border Box { get; } = Demos.Box(20, 20, White);
        public void Set(bool on)
        {
            // On turns it mint with a tick and off puts it back to white with no child. Each call
            // replaces the child, so calling Set every tick makes a new tick glyph each time.
            Box.Background = B(on ? Mint : White);
            Box.Child = on ? new TextBlock { Text = "✓", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = B(Ink), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } : null;
        }
    }

    /// <summary>
    /// Shared by the task list and the cheer scene. Both callers restyle the returned text
    /// themselves when it is ticked.
    /// </summary>
    private static (CheckMark mark, TextBlock text) TaskLine(Canvas c, string text, double x, double y)
    {
        var mark = new CheckMark();
        Put(c, mark.Box, x, y);
        var label = Put(c, Words(text, 14, Ink, pixel: false), x + 30, y);
        return (mark, label);
    }

    /// <summary>Yesterday brought over: a slip hops from one pad to the next.</summary>
    private static Action<double> Carry(Canvas c)
    {
        Ground(c, Paper);
        // The left pad is plain and the right is tinted. Each is 140 wide with a 16-pixel gap
        // between them.
        Put(c, Box(140, 120, White), 12, 24);
        Put(c, Box(140, 120, "#FFF4CF"), 168, 24);
        Put(c, Words("YESTERDAY", 12, Soft), 22, 32);
        Put(c, Words("TODAY", 12, Soft), 178, 32);

        var task = Box(124, 30, Blue);
        task.Child = new TextBlock { Text = "Send invoice", FontFamily = Body, FontWeight = FontWeights.Bold, FontSize = 13, Foreground = B(Ink), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        Put(c, task, 20, 62);

        // The arrow sits in the gap and shows only before the slip moves.
        var arrow = Put(c, Words("➜", 26, "#E0A93A"), 142, 58);
        var from = Put(c, Words("carried from yesterday", 10, Soft, pixel: false), 178, 100);

        return t =>
        {
            // The slip crosses between 1.2 and 2.2 seconds, from x 20 to 176.
            double m = Ease(t, 1.2, 2.2);
            // sin(m × π) rises from 0 to 1 and back to 0, so the slip arcs up to 30 pixels at the
            // midpoint and lands level on the right pad.
            At(task, Mix(20, 176, m), 62 - System.Math.Sin(m * System.Math.PI) * 30);   // it hops the gap

            Show(arrow, t > 0.6 && t < 1.2);
            // The caption appears just after the slip lands.
            Show(from, t > 2.3);
        };
    }

    /// <summary>Side notes: little square postits laid out on a desktop.</summary>
    private static Action<double> SideNotes(Canvas c)
    {
        Ground(c, "#E4ECFF");
        // Each note is a text and a fill colour. The \n line breaks are part of the text.
        var notes = new[] { ("Gift idea:\nblue mug", "#FFF3A6"), ("Wifi guy\ncomes Tue", "#FFD2E2"), ("Try that\nnoodle place", "#CFF3DC") }
            .Select(n =>
            {
                var f = Box(86, 86, n.Item2);
                var text = Words(n.Item1, 12, Ink, pixel: false);
                text.Margin = new Thickness(8, 14, 6, 0);
                text.TextWrapping = TextWrapping.Wrap;
                f.Child = text;
                // A centre origin so the pop and the tilt happen in place.
                f.RenderTransformOrigin = new Point(0.5, 0.5);
                return Put(c, f, 0, 0);
            }).ToArray();

        return t =>
        {
            for (int i = 0; i < notes.Length; i++)
            {
                // Notes pop 0.9 seconds apart, starting at 0.4.
                double land = Pop(t, 0.4 + i * 0.9);
                Show(notes[i], land > 0);
                // Positions never change; only visibility, tilt and scale are animated. The middle
                // note sits 12 pixels lower.
                At(notes[i], 20 + i * 100, 36 + i % 2 * 12);
                Turn(notes[i], new[] { -5, 4, -2 }[i], land);
            }
        };
    }

    /// <summary>Passwords: one click shows them all, so you can read or copy.</summary>
    private static Action<double> Passwords(Canvas c)
    {
        Ground(c, Paper);
        var secrets = new[] { ("Email", "maple-tree-42"), ("Router", "blue-kettle-7"), ("Streaming", "popcorn-night") };
        // Each label is placed on the canvas as a side effect; only the value text blocks are
        // kept, so the closure can swap masked and plain text.
        var values = secrets.Select((s, i) =>
        {
            Put(c, Words(s.Item1, 14, Ink), 22, 18 + i * 30);
            return Put(c, Words("", 14, Ink, pixel: false), 130, 18 + i * 30);
        }).ToArray();

        var button = Box(160, 30, "#FFC4DC");
        var label = new TextBlock { FontFamily = Pixel, FontSize = 13, Foreground = B(Ink), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        button.Child = label;
        Put(c, button, 80, 116);

        return t =>
        {
            // The values are readable from 1.6 to 3.8 seconds and masked otherwise.
            bool shown = t > 1.6 && t < 3.8;
            for (int i = 0; i < values.Length; i++) values[i].Text = shown ? secrets[i].Item2 : "••••••••••";
            label.Text = shown ? "HIDE PASSWORDS" : "SHOW PASSWORDS";
            // The button glows for 0.3 seconds before each change, at 1.3 and 3.5. && binds
            // tighter than ||, so the grouping inside the parentheses gives those two windows.
            button.Background = B(t > 1.3 && (t < 1.6 || t > 3.5 && t < 3.8) ? Gold : "#FFC4DC");
        };
    }

    // ----------------------------------------------------------------------
    // Utilities: the pet doing something for you.
    // ----------------------------------------------------------------------

    /// <summary>A pal standing on the floor, just off the left edge until it is moved.</summary>
    private static Image Walker(Canvas c, string pal, double size = 72) =>
        Put(c, Sprite(pal, size, Pose.Idle), -size, H - 20 - size);

    /// <summary>The floor strip along the bottom of the scene.</summary>
    private static void Floor(Canvas c) => Put(c, Box(W, 20, "#C9D6FF", edge: null), 0, H - 20);

    /// <summary>Clipboard: copy something, then the pet holds it until you paste.</summary>
    private static Action<double> Clipboard(Canvas c)
    {
        Ground(c, "#E4ECFF");
        // Drawn first, so anything placed later is drawn over the strip.
        Floor(c);
        var line = Put(c, Box(130, 28, White), 18, 30);
        line.Child = new TextBlock { Text = "meeting link", FontFamily = Body, FontSize = 13, Foreground = B(Ink), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
        var keys = Put(c, Words("Ctrl + C", 14, Soft), 18, 70);

        var bun = Walker(c, "Bun");
        // Moved straight onto the floor at x 212; it does not walk in.
        At(bun, 212, H - 20 - 72);

        var held = Box(70, 22, "#FFF3A6");
        held.Child = new TextBlock { Text = "copied!", FontFamily = Pixel, FontSize = 11, Foreground = B(Ink), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        // Placed at 0,0 and hidden until t 1.8; the closure gives it its path.
        Put(c, held, 0, 0);

        return t =>
        {
            // The line is highlighted as selected from 0.8 seconds.
            line.Background = B(t > 0.8 ? Blue : White);
            Show(keys, t > 1.2 && t < 2.4);

            double carry = Ease(t, 1.8, 2.8);                            // the card slides over to the pet
            Show(held, t > 1.8);
            // The card moves from near the copied line to the pal's head over 1.8 to 2.8 seconds,
            // rising up to 30 pixels at the midpoint.
            At(held, Mix(40, 213, carry), Mix(32, 56, carry) - System.Math.Sin(carry * System.Math.PI) * 30);
            // The pal turns happy once the card has arrived.
            Face(bun, "Bun", t > 2.8 ? Pose.Happy : Pose.Idle);
        };
    }

    /// <summary>Claude Code: a task running, asking, then done, each with its little dance.</summary>
    private static Action<double> Claude(Canvas c)
    {
        Ground(c, "#E4ECFF");
        Floor(c);
        var pal = Walker(c, "Ember");
        // An empty bubble is placed once. Its text block is kept so each phase can replace the
        // text.
        var bubble = Put(c, Bubble(""), 0, 20);
        var text = (TextBlock)bubble.Child;

        return t =>
        {
            // Three phases are chosen by time alone: before 2.2, before 4.2, and after that.
            if (t < 2.2)                                                 // working: trots along
            {
                // Moves at 70 pixels a second from x 20. At t 2.2 this is 20 + 154 = 174, the same
                // spot the next two phases use, so the change of phase does not jump.
                double x = 20 + t * 70;
                At(pal, x, H - 20 - 72);
                Face(pal, "Ember", (int)(t * 6) % 2 == 0 ? Pose.Walk1 : Pose.Walk2);
                text.Text = "Claude is working";
                At(bubble, x - 16, 28);
            }
            else if (t < 4.2)                                            // asking: hops up and down
            {
                // Hops up to 30 pixels from the floor position.
                At(pal, 174, H - 20 - 72 - System.Math.Abs(System.Math.Sin(t * 7)) * 30);
                Face(pal, "Ember", Pose.Idle);
                text.Text = "Claude needs you!";
                At(bubble, 150, 8);
            }
            else                                                         // done: the dance
            {
                At(pal, 174, H - 20 - 72);
                Face(pal, "Ember", Pose.Laugh);
                text.Text = "Done!";
                // The bubble moves to a new spot in each phase.
                At(bubble, 188, 28);
            }
        };
    }

    /// <summary>Tools: four little circles spread out of the pet, each shown in turn.</summary>
    private static Action<double> Tools(Canvas c)
    {
        Ground(c, "#E4ECFF");
        Floor(c);

        var pal = Walker(c, "Pip", 68);
        // W / 2 - 34 centres the 68-wide sprite, which the circles spread out from.
        At(pal, W / 2 - 34, H - 20 - 68);

        // The four tools, one circle each.
        var icons = new[] { RadialMenuWindow.Camera, RadialMenuWindow.Record, RadialMenuWindow.Mic, PixelIcons.For(NavTarget.Memories) };
        // Colours, names and target spots are matched to icons by index, so all four arrays must
        // stay in the same order.
        var tints = new[] { Blue, "#FFC4DC", "#C9F0D8", Lilac };
        var names = new[] { "Screenshot", "Screen recording", "Voice recorder", "Memories" };
        var spots = new[] { new Point(60, 80), new Point(96, 26), new Point(186, 26), new Point(222, 80) };

        var circles = icons.Select((icon, i) =>
        {
            var face = new Border
            {
                Width = 40, Height = 40, CornerRadius = new CornerRadius(20),
                Background = B(tints[i]), BorderBrush = B(Ink), BorderThickness = new Thickness(2),
                Child = Picture(icon, 24),
                RenderTransformOrigin = new Point(0.5, 0.5),
            };
            // Each 40-pixel circle is given its place by the closure on every tick.
            return Put(c, face, 0, 0);
        }).ToArray();

        // Sits on the floor strip and is as wide as the canvas minus 8 on each side, so centred
        // text stays centred.
        var label = Put(c, Words("", 13, Ink), 8, H - 20);
        label.Width = W - 16;
        label.TextAlignment = TextAlignment.Center;

        // The pal's middle. The circles start centred there: 20 is subtracted because they are 40
        // wide.
        var centre = new Point(W / 2, H - 20 - 34);

        return t =>
        {
            // Which one is showing: one at a time, in turn.
            int shown = t < 1.4 ? -1 : (int)((t - 1.4) / 1.15) % 4;

            // The showing index is -1 before 1.4 seconds, so the label asks for a click and no
            // circle swells.
            for (int i = 0; i < circles.Length; i++)
            {
                // Circle i moves out between 0.2 + 0.15i and 0.8 + 0.15i seconds, and is hidden
                // until it starts.
                double go = Ease(t, 0.2 + i * 0.15, 0.8 + i * 0.15);     // they spread out, staggered
                At(circles[i], Mix(centre.X - 20, spots[i].X, go), Mix(centre.Y - 20, spots[i].Y, go));
                Show(circles[i], go > 0);
                // Its centre origin makes the swell grow in place.
                Turn(circles[i], 0, i == shown ? 1.25 : 1);              // the showing one swells a touch
            }

            // names is looked up only when shown is 0 to 3. The % 4 above keeps it in that range
            // once t passes 1.4.
            label.Text = shown < 0 ? "Click Pip" : names[shown];
            Face(pal, "Pip", shown == 0 ? Pose.Microphone : Pose.Wave);  // its own pose while the screenshot shows
        };
    }

    /// <summary>Cheering for you: a task ticks off, the pet whoops, and confetti goes.</summary>
    private static Action<double> Cheer(Canvas c)
    {
        Ground(c, "#FFE3EE");
        Floor(c);
        var pal = Walker(c, "Mochi");

        // Reuses the task-list row, so the tick and the strikethrough behave the same as in the
        // task scene.
        var line = TaskLine(c, "Finish the report", 22, 24);
        var bubble = Put(c, Bubble("Yay, you!", 14), 196, 22);

        // Confetti falls from above the tick.
        var colours = new[] { Gold, Mint, Pink, Soft };
        // Eighteen 6-pixel squares, cycling through the four colours. They are placed at 0,0 and
        // hidden until the task is done.
        var bits = Enumerable.Range(0, 18).Select(i => Put(c, Box(6, 6, colours[i % 4], edge: null), 0, 0)).ToArray();

        return t =>
        {
            bool done = t > 1.0;
            // The tick goes on at 1.0 seconds and the bubble pops 0.2 seconds later.
            line.mark.Set(done);
            line.text.TextDecorations = done ? TextDecorations.Strikethrough : null;

            // Once done, the pal bounces up to 24 pixels from the floor.
            At(pal, W - 106, done ? H - 20 - 72 - System.Math.Abs(System.Math.Sin(t * 6)) * 24 : H - 20 - 72);
            Face(pal, "Mochi", done ? Pose.Happy : Pose.Idle);

            double pop = Pop(t, 1.2);
            Show(bubble, pop > 0);
            Turn(bubble, 0, pop);

            for (int i = 0; i < bits.Length; i++)                        // falls, then hides
            {
                // Each bit falls at 50 to 106 pixels a second depending on i % 5, starting at 1.1.
                // Between 1.0 and 1.1 the fall is negative, so a bit shown then is still above the
                // top edge.
                double fall = (t - 1.1) * (50 + i % 5 * 14);
                // A bit is hidden once it has fallen 150 pixels, which is near the floor.
                Show(bits[i], done && fall < 150);
                // Bits are spread 17 apart from x 16, so the last is at 305, and each sways up to
                // 6 pixels.
                At(bits[i], 16 + i * 17 + System.Math.Sin(t * 5 + i) * 6, -8 + fall);
            }
        };
    }

    /// <summary>"My PC feels slow": the pal spots the load and points at it.</summary>
    private static Action<double> PcWatch(Canvas c)
    {
        Ground(c, "#E4ECFF");
        Floor(c);

        Put(c, Words("MEMORY", 13, Soft), 22, 24);
        Put(c, Box(160, 22, White), 22, 46);
        // The fill sits 2 pixels inside the 160-wide box, leaving 156 for the full bar.
        var fill = Put(c, Box(40, 18, Mint, edge: null), 24, 48);
        var amount = Put(c, Words("32%", 13, Ink), 22, 76);

        var pal = Walker(c, "Boo");
        At(pal, W - 94, H - 20 - 72);
        var bubble = Put(c, Bubble("A program is greedy!", 12), 148, 16);

        return t =>
        {
            // Goes from 0.32 to 0.94 between 0.8 and 3.4 seconds, so it never reaches the end of
            // the bar.
            double fraction = 0.32 + 0.62 * Ease(t, 0.8, 3.4);       // fills as something keeps taking more
            fill.Width = 156 * fraction;
            // The colour changes from mint to gold above 0.65 and to pink above 0.85. The 0.85
            // threshold is the same one that scares the pal.
            fill.Background = B(fraction > 0.85 ? Pink : fraction > 0.65 ? Gold : Mint);
            // Rounded so the label runs from 32% to 94%.
            amount.Text = $"{(int)System.Math.Round(fraction * 100)}%";

            bool spooked = fraction > 0.85;
            // While scared the pal switches between two poses five times a second; otherwise it
            // stays idle.
            Face(pal, "Boo", spooked ? (int)(t * 5) % 2 == 0 ? Pose.Boo1 : Pose.Boo2 : Pose.Idle);

            // The bubble pops at 3.1, shortly before the bar stops rising.
            double pop = Pop(t, 3.1);
            Show(bubble, pop > 0);
            Turn(bubble, 0, pop);
        };
    }
}
