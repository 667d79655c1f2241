using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeskPals.App.Memories;
using DeskPals.App.Util;

namespace DeskPals.App.Ui;

/// <summary>The pack of styled reaction pictures, and the little speech capsules.</summary>
internal static class StickerLibrary
{
    public const string Ink = "#2B2140";

    private static readonly Dictionary<string, BitmapSource> Cache = new();

    // Bubble keys ("bubble:...") are drawn in code rather than loaded from a picture.
    public static readonly (string Tab, string[] Keys)[] Groups =
    {
        ("Bubbles", new[] { "bubble:cloud", "bubble:chat", "bubble:shout", "thinking", "lol-bubble", "what", "omg", "wow", "yay", "happy-banner" }),
        ("Reactions", new[] { "thumbs-up", "laugh", "cool", "wink", "blush", "cry", "angry", "shocked", "sleepy", "ghost", "check" }),
        ("Love", new[] { "heart", "love-pile", "love", "in-love", "heart-eyes", "kiss", "lips", "love-letter", "cupid", "xoxo", "bff" }),
        ("Arrows", new[] { "arrow", "curvy-arrow", "loop-arrow" }),
        ("Emojis", new[] { "fire", "star", "sparkle", "sun", "moon", "rainbow", "flower", "butterfly", "cactus", "mushroom", "music", "crown", "camera", "polaroid", "pushpin", "washi-tape", "balloons", "cake", "party", "ice-cream", "pizza", "coffee", "strawberry", "cherries", "bear", "bunny", "cat", "paper-plane", "fun", "bolt" })
    };

    public static bool IsBubble(string key) => key.StartsWith("bubble:");

    /// <summary>
    /// The 7 skips "bubble:", so "bubble:cloud" reads "blank cloud".
    /// </summary>
    public static string Label(string key) => IsBubble(key) ? "blank " + key[7..] : key.StartsWith("img:") ? "mine" : key.Replace('-', ' ');

    /// <summary>The words a bubble starts out saying, before it is typed into.</summary>
    public static string DefaultText(string key) => key switch { "bubble:cloud" => "hmm...", "bubble:chat" => "hello!", "bubble:shout" => "WOW!", _ => "" };

    public static BitmapSource? Load(MemoryStore store, string key)
    {
        if (IsBubble(key)) return null;
        // The cache is checked and filled under separate locks, so two threads can decode the same
        // key at once; the later one simply overwrites the entry.
        lock (Cache)
        {
            if (Cache.TryGetValue(key, out var cached)) return cached;
        }
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.DecodePixelWidth = 400; // they are tiny to start with; no point keeping the full picture
            if (key.StartsWith("img:"))
            {
                bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache; // the same file name may be redrawn in place, so the image cache would serve stale pixels
                bitmap.UriSource = new Uri(store.StickerPath(key));
            }
            else
            {
                bitmap.UriSource = new Uri("pack://application:,,,/Assets/Stickers/" + key + ".png");
            }
            bitmap.EndInit();
            // Frozen, the bitmap can be shared from the cache and used on any thread.
            bitmap.Freeze();
            lock (Cache)
            {
                Cache[key] = bitmap;
            }
            return bitmap;
        }
        catch (Exception ex)
        {
            Log.Error("Could not load the sticker " + key, ex);
            return null;
        }
    }

    /// <summary>A starburst path for the shouting bubble.</summary>
    private static Geometry Spiky()
    {
        const int N = 32;
        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            for (int i = 0; i < N; i++)
            {
                // The step is PI/16, so 32 points go once round, starting straight up at -PI/2.
                double a = (i * Math.PI / (N / 2)) - Math.PI / 2;
                // Even points are tips: every fourth reaches 47, the rest 42. Odd points dip to
                // 30. With the centre at (55,52), point 0 lands at (55,5).
                double r = (i % 2 == 0) ? (i % 4 == 0 ? 47 : 42) : 30;
                var p = new Point(55 + r * Math.Cos(a), 52 + r * Math.Sin(a));
                if (i == 0) c.BeginFigure(p, true, true); else c.LineTo(p, true, true);
            }
        }
        g.Freeze();
        return g;
    }

    /// <summary>A speech capsule drawn for real, so it scales properly even when the sticker is being stretched about. Every shape is tagged "shape".</summary>
    public static Canvas BubbleShape(string key, string colour)
    {
        var canvas = new Canvas { Width = 110, Height = 110 };
        Geometry body = key switch
        {
            "bubble:chat" => Geometry.Parse("M12,20 Q12,10 22,10 H88 Q98,10 98,20 V58 Q98,68 88,68 H48 L28,92 L34,68 H22 Q12,68 12,58 Z"),
            "bubble:shout" => Spiky(),
            _ => Geometry.Parse("M26,60 C8,60 6,36 24,34 C22,16 46,8 56,22 C66,8 92,16 88,36 C104,38 102,62 84,62 C80,76 58,80 50,68 C42,80 24,76 26,60 Z"),
        };
        // The conversion throws if the colour string cannot be parsed.
        var fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour));
        var pen = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Ink));
        canvas.Children.Add(new System.Windows.Shapes.Path { Data = body, Fill = fill, Stroke = pen, StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round, Tag = "shape" });

        if (key == "bubble:cloud")
        {
            // Ellipses are placed by their top-left corner, hence the radius is subtracted:
            // (22,82,7) sits at left 15, top 75.
            foreach (var (cx, cy, r) in new[] { (22.0, 82.0, 7.0), (10.0, 98.0, 4.5) })
            {
                var d = new System.Windows.Shapes.Ellipse { Width = r * 2, Height = r * 2, Fill = fill, Stroke = pen, StrokeThickness = 2.5, Tag = "shape" };
                Canvas.SetLeft(d, cx - r); Canvas.SetTop(d, cy - r);
                canvas.Children.Add(d);
            }
        }
        return canvas;
    }

    /// <summary>A picker thumbnail: for a bubble this is a small one in the default colour.</summary>
    public static FrameworkElement Thumb(MemoryStore store, string key, double size)
    {
        if (IsBubble(key))
        {
            // The Viewbox scales the fixed 110-unit canvas down to the thumbnail size.
            return new Viewbox { Width = size, Height = size, Child = BubbleShape(key, "#FFFFFF"), IsHitTestVisible = false };
        }
        // Load can return null, which leaves the image blank.
        var img = new Image { Source = Load(store, key), Width = size, Height = size, Stretch = Stretch.Uniform, IsHitTestVisible = false };
        RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
        return img;
    }
}
