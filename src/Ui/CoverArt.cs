/*
 * Builds a fixed-size poster as a WPF Canvas, stacking layers in paint order: night backdrop,
 * violet glow and starburst, ground ledge, stars, bloom, a ring of pals with the one named Nerd in
 * the middle, an optional title, and a gold frame. Every size derives from one unit, so
 * proportions hold at any size. A fixed-seed Random makes the ground stripes and stars the same on
 * every build. AddTitle, AddPal, Label and Rect only create and position children on the canvas
 * passed in. The title text needs a "PixelFont" resource on the running Application.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using DeskPals.App.Pals;

namespace DeskPals.App.Ui;

// A little poster: the pals under a starburst, a title, a ribbon. Drawn in code as a
// Canvas at the exact size passed in, either wide or stacked (tall).
internal static class CoverArt
{
    private static readonly Color Ink = Color.FromRgb(42, 29, 69);
    private static readonly Color Night = Color.FromRgb(27, 20, 63);
    private static readonly Color Gold = Color.FromRgb(255, 210, 107);
    private static readonly Color Orange = Color.FromRgb(224, 132, 44);

    public static Canvas Build(double w, double h, bool stacked = false, bool showTitle = true)
    {
        var canvas = new Canvas
        {
            Width = w,
            Height = h,
            ClipToBounds = true,
            Background = new SolidColorBrush(Night),
            SnapsToDevicePixels = true,
        };
        // Nearest-neighbour scaling keeps pixel sprites blocky instead of blurred when scaled up.
        RenderOptions.SetBitmapScalingMode(canvas, BitmapScalingMode.NearestNeighbor);

        // unit is the smaller of w and 0.77·h. For example, 1200×800 gives min(1200, 616) = 616,
        // and a stacked 800×1200 gives min(800, 924) = 800.
        double unit = Math.Min(w, h * 0.77);  // everything sizes off this
        // Both layouts put the centre at 60% of the height.
        var centre = new Point(w / 2, h * (stacked ? 0.60 : 0.60));

        // Sky: a violet glow behind the centre, then the starburst rays.
        canvas.Children.Add(Rect(0, 0, w, h, new RadialGradientBrush(new GradientStopCollection
        {
            new GradientStop(Color.FromRgb(122, 85, 217), 0),
            new GradientStop(Color.FromRgb(62, 43, 140), 0.55),
            new GradientStop(Night, 1),
        })
        {
            // Radial brush coordinates are fractions of the rectangle, so the glow sits at
            // centre.Y/h = 0.6, right on the centre point.
            Center = new Point(0.5, centre.Y / h),
            GradientOrigin = new Point(0.5, centre.Y / h),
            RadiusX = 0.75,
            RadiusY = 0.65,
        }));

        const int rayCount = 14;
        // Seed 11 fixes the sequence. The stripe loop draws first, then the stars, so reordering
        // those draws changes the picture.
        var rng = new System.Random(11);
        for (int i = 0; i < rayCount; i++)
        {
            double a0 = i * 2 * Math.PI / rayCount;
            // Each of the 14 slots spans 2π/14 (about 25.7°), and a ray fills 0.8·π/14 of it
            // (about 10.3°), which leaves dark gaps between rays.
            double a1 = a0 + (Math.PI / rayCount) * 0.8;
            // From a centre at (w/2, 0.6h), no corner is further than about 0.78·max(w,h), so
            // 1.2·max(w,h) always runs past the edges, and ClipToBounds trims the excess.
            double len = Math.Max(w, h) * 1.2;
            var ray = new Polygon
            {
                Points = new PointCollection
                {
                    centre,
                    new Point(centre.X + Math.Cos(a0) * len, centre.Y + Math.Sin(a0) * len),
                    new Point(centre.X + Math.Cos(a1) * len, centre.Y + Math.Sin(a1) * len),
                },
                Fill = new SolidColorBrush(Color.FromArgb(0x38, 0xC9, 0xB5, 0xFF)),
            };
            canvas.Children.Add(ray);
        }

        // The ground: a moonlit ledge along the bottom.
        double ground = h * 0.86;
        // The ground top is at 86% of the height. Two pillars, each 7% of the width, stand from
        // 30% of the height down to it at the left and right edges.
        canvas.Children.Add(Rect(0, h * 0.30, w * 0.07, ground - h * 0.30, new SolidColorBrush(Color.FromRgb(43, 32, 102))));
        canvas.Children.Add(Rect(w * 0.93, h * 0.30, w * 0.07, ground - h * 0.30, new SolidColorBrush(Color.FromRgb(43, 32, 102))));
        canvas.Children.Add(Rect(0, ground, w, h - ground, new SolidColorBrush(Color.FromRgb(26, 18, 64))));
        // A thin lit edge along the top of the ground, at least 3 px thick.
        canvas.Children.Add(Rect(0, ground, w, Math.Max(3, unit * 0.012), new SolidColorBrush(Color.FromRgb(142, 107, 230))));
        for (int i = 0; i < 4; i++)
        {
            double len = unit * (0.14 + 0.1 * rng.NextDouble());
            // x lies in [0, w−len] so each stripe stays inside the width. Rows fall at 0.20, 0.42,
            // 0.64 and 0.86 of the ground strip's height.
            canvas.Children.Add(Rect(rng.NextDouble() * (w - len), ground + (h - ground) * (0.2 + 0.22 * i), len, Math.Max(4, unit * 0.022), new SolidColorBrush(Color.FromRgb(142, 107, 230))));
        }

        // Stars.
        for (int i = 0; i < 40; i++)
        {
            // About one star in five is double size (0.012 versus 0.006 of unit). The 2 px floor
            // keeps small posters visible, and rng.NextDouble()·h·0.5 keeps stars in the top half.
            double s = Math.Max(2, unit * (rng.NextDouble() < 0.2 ? 0.012 : 0.006));
            canvas.Children.Add(Rect(rng.NextDouble() * w, rng.NextDouble() * h * 0.5, s, s, new SolidColorBrush(Color.FromArgb(0xC0, 0xFF, 0xFF, 0xFF))));
        }

        // A three-layer bloom behind the centre pal.
        foreach (var (radiusFraction, hex) in new[] { (0.30, "#FFB6D5"), (0.22, "#FFE7A8"), (0.15, "#FFF4C4") })
        {
            // The rounded squares are 0.60, 0.44 and 0.30 of unit wide. They are drawn largest
            // first so each smaller one lies on top, and each is raised by 0.05·unit.
            double pw = unit * radiusFraction * 2;
            var petal = new Rectangle { Width = pw, Height = pw, RadiusX = pw * 0.18, RadiusY = pw * 0.18, Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)), Opacity = 0.85 };
            Canvas.SetLeft(petal, centre.X - pw / 2);
            Canvas.SetTop(petal, centre.Y - pw / 2 - unit * 0.05);
            canvas.Children.Add(petal);
        }

        // The others in a shallow ring, then the Nerd front and centre, bigger.
        var pals = PalCatalog.All.Where(p => p.Name != "Nerd").ToList();
        // Seven tilts cycle with i % 7, so any number of pals gets an angle.
        var tilts = new[] { -14.0, 10, -8, 16, -12, 9, -16 };
        double rx = w * (stacked ? 0.30 : 0.33);
        double ry = h * (stacked ? 0.20 : 0.235);
        double palSize = unit * (stacked ? 0.22 : 0.19);
        for (int i = 0; i < pals.Count; i++)
        {
            // Angles start at the top (−π/2), step one slot per pal, and add half a slot plus 0.15
            // rad so no pal sits straight above the centre.
            double a = -Math.PI / 2 + (i + 0.5) * 2 * Math.PI / pals.Count + 0.15;
            // Pals at i = 0, 3, 6 and so on are drawn 1.25 times larger.
            AddPal(canvas, pals[i], centre.X + Math.Cos(a) * rx, centre.Y + Math.Sin(a) * ry, palSize * (i % 3 == 0 ? 1.25 : 1), tilts[i % tilts.Length], unit);
        }
        // Added after the ring, so the centre pal paints over any neighbour it overlaps.
        AddPal(canvas, PalCatalog.Get("Nerd"), centre.X, centre.Y, unit * (stacked ? 0.4 : 0.36), -3, unit);

        if (showTitle) AddTitle(canvas, w, h, unit, stacked);

        // The frame is added last so it lies over everything. Width w−0.05·unit with a 0.025·unit
        // margin insets it evenly on all four sides.
        canvas.Children.Add(new System.Windows.Shapes.Rectangle
        {
            Width = w - unit * 0.05,
            Height = h - unit * 0.05,
            Stroke = new SolidColorBrush(Gold),
            StrokeThickness = Math.Max(3, unit * 0.012),
            Margin = new Thickness(unit * 0.025),
        });

        return canvas;
    }

    private static void AddTitle(Canvas c, double w, double h, double u, bool stacked)
    {
        // The "event" banner across the top, then a big ink-outlined gold title, then
        // the ribbon.
        c.Children.Add(Label("MEET THE", u * (stacked ? 0.06 : 0.043), Color.FromRgb(233, 226, 255), w, h * 0.045));

        var lines = stacked ? new[] { "DESK", "PALS" } : new[] { "DESK PALS" };
        // With unit 616, the wide title is about 89 px. A stacked poster with unit 800 uses 200 px
        // over two lines.
        double fontSize = stacked ? u * 0.25 : u * 0.145;
        double y = h * 0.075;
        foreach (string line in lines)
        {
            // Turning the text into a Geometry lets the same outline be filled and stroked three
            // times.
            Geometry geometry = new FormattedText(line, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface((FontFamily)System.Windows.Application.Current.FindResource("PixelFont")!, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                fontSize, Brushes.White, 1.0).BuildGeometry(new Point(0, 0));
            Rect bounds = geometry.Bounds;

            var rim = new Path { Data = geometry, Fill = new SolidColorBrush(Orange), Stroke = new SolidColorBrush(Orange), StrokeThickness = Math.Max(3, fontSize * 0.07), StrokeLineJoin = PenLineJoin.Round };
            var shade = new Path { Data = geometry, Fill = new SolidColorBrush(Ink), Stroke = new SolidColorBrush(Ink), StrokeThickness = Math.Max(3, fontSize * 0.07), StrokeLineJoin = PenLineJoin.Round };
            var face = new Path { Data = geometry, Fill = new SolidColorBrush(Gold) };

            double thickness = Math.Max(4, fontSize * 0.06);
            // Paint order is the ink shade, then the orange rim, then the gold face. Only the
            // shade is shifted.
            foreach (var path in new[] { shade, rim, face })
            {
                double offsetX = ReferenceEquals(path, shade) ? thickness * 0.5 : 0;
                // The shade shifts by thickness·(0.5, 0.87), a unit vector about 60° below
                // horizontal, giving a drop shadow toward the lower right.
                double offsetY = ReferenceEquals(path, shade) ? thickness * 0.87 : 0;
                // Subtracting bounds.X cancels the glyphs' own left offset inside the geometry, so
                // the visible ink is centred on w.
                Canvas.SetLeft(path, (w - bounds.Width) / 2 - bounds.X + offsetX);
                Canvas.SetTop(path, y + offsetY);
                c.Children.Add(path);
            }
            // Each line advances by 1.05 × fontSize, and the final y places the ribbon just under
            // the last line.
            y += fontSize * 1.05;
        }

        // The ribbon is 0.06·unit tall and 0.78 or 0.86 of unit wide, centred, and sits 0.01·unit
        // below the title.
        double ribbonH = u * 0.06, ribbonW = u * (stacked ? 0.86 : 0.78), ribbonY = y + u * 0.01;
        var ribbon = new Border
        {
            Width = ribbonW,
            Height = ribbonH,
            Background = new SolidColorBrush(Color.FromRgb(107, 85, 201)),
            BorderBrush = new SolidColorBrush(Ink),
            BorderThickness = new Thickness(Math.Max(2, u * 0.008)),
            Child = new TextBlock
            {
                Text = "THE MARGIN CHRONICLES",
                FontFamily = (FontFamily)System.Windows.Application.Current.FindResource("PixelFont")!,
                FontSize = ribbonH * (stacked ? 0.42 : 0.46),
                Foreground = new SolidColorBrush(Color.FromRgb(239, 232, 255)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Canvas.SetLeft(ribbon, (w - ribbonW) / 2);
        Canvas.SetTop(ribbon, ribbonY);
        c.Children.Add(ribbon);
    }

    /// <summary>
    /// The label is full width with centred alignment, so it needs only a top. Canvas treats an
    /// unset left as 0.
    /// </summary>
    private static TextBlock Label(string text, double size, Color colour, double w, double y)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = size,
            Foreground = new SolidColorBrush(colour),
            FontFamily = (FontFamily)System.Windows.Application.Current.FindResource("PixelFont")!,
            Width = w,
            TextAlignment = TextAlignment.Center,
        };
        Canvas.SetTop(label, y);
        return label;
    }

    /// <summary>
    /// size is the sprite's side length and cx, cy its centre. Rotation is about the image centre
    /// because RenderTransformOrigin is (0.5, 0.5).
    /// </summary>
    private static void AddPal(Canvas c, PalDef pal, double cx, double cy, double size, double angle, double u)
    {
        // Ink silhouette underneath, the sprite on top - that is all a sticker sheet is.
        double outline = Math.Max(3, u * 0.014);
        var shade = new System.Windows.Controls.Image
        {
            Source = SpriteFactory.Silhouette(pal, "#2A1D45"),
            Width = size, Height = size,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(angle),
        };
        var sprite = new System.Windows.Controls.Image
        {
            Source = SpriteFactory.Get(pal)[Pose.Idle],
            Width = size, Height = size,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(angle),
        };
        RenderOptions.SetBitmapScalingMode(shade, BitmapScalingMode.NearestNeighbor);
        RenderOptions.SetBitmapScalingMode(sprite, BitmapScalingMode.NearestNeighbor);
        // The silhouette is shifted down-right by outline (at least 3 px) and added first, so its
        // edge shows past the sprite as an ink outline.
        Canvas.SetLeft(shade, cx - size / 2 + outline);
        Canvas.SetTop(shade, cy - size / 2 + outline);
        Canvas.SetLeft(sprite, cx - size / 2);
        Canvas.SetTop(sprite, cy - size / 2);
        c.Children.Add(shade);
        c.Children.Add(sprite);
    }

    private static Rectangle Rect(double x, double y, double w, double h, Brush fill)
    {
        var r = new Rectangle { Width = w, Height = h, Fill = fill };
        Canvas.SetLeft(r, x);
        Canvas.SetTop(r, y);
        return r;
    }
}
