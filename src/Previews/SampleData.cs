using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeskPals.App.Memories;
using DeskPals.App.Pals;
using DeskPals.App.Settings;
using DeskPals.App.Ui;

namespace DeskPals.App.Previews;

/// <summary>
/// Fictitious library entries for the demo: memories, reminders, alarms and
/// task notes, so the pages read as something lived in rather than emptied out.
/// </summary>
internal static class SampleData
{
    // Drawn, not captured: the names and scenes are generic, so a preview of the
    // app's own features never leaks anyone's real desktop, files or people.
    private static readonly Dictionary<int, BitmapSource> Scenes = [];

    /// <summary>
    /// Index i here is drawn by case i in Scene and becomes memory "sample" + i in Journal, so the
    /// order and count must stay in step with both.
    /// </summary>
    public static readonly string[] SceneNames = ["Beach day", "Birthday cake", "Picnic in the park", "Movie night", "First snow", "Evening walk"];
    public static readonly string[] Songs = ["Sunny walk", "Rainy desk", "Night train", "Tiny party", "Cloud nap", "Lunch break", "Last bus home"];

    /// <summary>
    /// Paired with DiffAfter: the first, fourth and last lines are shared, three lines change, and
    /// one line is added before the last, so a comparison has each kind of difference to show.
    /// </summary>
    public const string DiffBefore =
        "Team meeting notes\n" +
        "We meet on Monday at 10:00.\n" +
        "The budget is 4,000.\n" +
        "Sam writes the report.\n" +
        "Bring your laptop.\n" +
        "See you there!";

    public const string DiffAfter =
        "Team meeting notes\n" +
        "We meet on Friday at 10:00.\n" +
        "The budget is 4,500.\n" +
        "Sam writes the report.\n" +
        "Bring your laptop and badge.\n" +
        "Lunch is provided.\n" +
        "See you there!";

    /// <summary>
    /// A checklist in Markdown task syntax: two dated headings, with two of the five items ticked.
    /// </summary>
    public const string Tasks =
        "# Tasks\n" +
        "\n" +
        "## Today\n" +
        "\n" +
        "- [ ] Reply to Sam about the invoice\n" +
        "- [x] Book the dentist\n" +
        "- [ ] Water the plant\n" +
        "\n" +
        "## Yesterday\n" +
        "\n" +
        "- [ ] Finish the slides\n" +
        "- [x] Pay the rent\n";

    /// <summary>A photo-like picture, drawn rather than captured so the demo owns
    /// no real memory either.</summary>
    public static BitmapSource Scene(int index)
    {
        // Any int maps into the six scenes before the cache lookup, so 7 and 1 share one bitmap.
        // For example, 7 gives 7 % 6 = 1, and -8 gives 8 % 6 = 2.
        index = Math.Abs(index) % SceneNames.Length;
        if (Scenes.TryGetValue(index, out BitmapSource? cached)) return cached;

        // An 80 by 84 canvas of big app-pixels: big shapes only, because this
        // is being read as a scene rather than inspected close up.
        DrawingVisual v = new();
        // Nearest-neighbour scaling and aliased edges keep the blocks and the upscaled sprites
        // hard-edged instead of blurred.
        RenderOptions.SetBitmapScalingMode(v, BitmapScalingMode.NearestNeighbor);
        RenderOptions.SetEdgeMode(v, EdgeMode.Aliased);
        // One grid unit is 6 px. Every Fill, Disc and Pal position is in grid units, so the 80 by
        // 84 grid becomes a 480 by 504 px picture.
        const int P = 6;
        using (DrawingContext dc = v.RenderOpen())
        {
            void Fill(string colour, int x, int y, int w, int h)
                => dc.DrawRectangle(new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour)), null,
                    new Rect(x * P, y * P, w * P, h * P));
            // The factor comes from integer division. A 32 px sprite gives 6 and a 48 px sprite
            // gives 4. The target rectangle is 192 px (32 grid units) whatever the factor, and x
            // and y are in grid units like Fill.
            void Pal(string name, int x, int y, Pose pose)
            {
                // Scaled up by a whole factor, to 192 px.
                BitmapSource src = SpriteFactory.Get(PalCatalog.Get(name))[pose];
                BitmapSource big = Ui.MemoriesWindow.Upscale(src, 192 / src.PixelWidth);
                dc.DrawImage(big, new Rect(x * P, y * P, 192, 192));
            }
            // Fills one strip per row with half-width round(sqrt(r² - dy²)). With r = 8, the
            // middle row (dy = 0) is 17 units wide from cx - 8, and the top and bottom rows (dy =
            // ±8) are a single unit.
            void Disc(string colour, int cx, int cy, int r)
            {
                for (int dy = -r; dy <= r; dy++)
                {
                    int dx = (int)Math.Round(Math.Sqrt(r * r - dy * dy));
                    Fill(colour, cx - dx, cy + dy, dx * 2 + 1, 1);
                }
            }

            // Shapes are painted in call order, so later ones cover earlier ones: sky, then sun,
            // then ground, then the pal. In the picnic case the basket is drawn after the pal so
            // it overlaps it. Index 5 falls to default.
            switch (index)
            {
                case 0: // beach
                    Fill("#8FD3FF", 0, 0, 80, 38);
                    Disc("#FFD34D", 62, 14, 8);
                    Fill("#FFFFFF", 8, 10, 18, 4); Fill("#FFFFFF", 12, 7, 9, 3);
                    Fill("#2F8FD8", 0, 38, 80, 16);
                    for (int w = 0; w < 6; w++) Fill("#BDE8FF", 4 + w * 13, 42 + (w % 2) * 6, 8, 1);
                    Fill("#F6D99A", 0, 54, 80, 30);
                    Fill("#FF5A5F", 8, 56, 22, 3); Fill("#7A4A21", 18, 59, 2, 18);
                    Pal("Bun", 35, 46, Pose.Cool);
                    break;
                case 1: // cake
                    Fill("#FFC4DC", 0, 0, 80, 58);
                    // Confetti spots are spread by multiplying and taking the remainder. For c =
                    // 7, x = 4 + 77 % 74 = 7 and y = 4 + 119 % 30 = 33. The colour cycles through
                    // three values by c % 3.
                    for (int c = 0; c < 14; c++) Fill(c % 3 == 0 ? "#7FC4FF" : c % 3 == 1 ? "#FFD34D" : "#A98CFF",
                        4 + c * 11 % 74, 4 + c * 17 % 30, 3, 3);
                    Fill("#B97A4A", 0, 58, 80, 26);
                    Fill("#FFF4F8", 40, 44, 30, 18); Fill("#FF7FA8", 40, 50, 30, 4);
                    for (int k = 0; k < 4; k++) { Fill("#7FC4FF", 45 + k * 7, 36, 2, 8); Fill("#FFB347", 45 + k * 7, 32, 2, 4); }
                    Pal("Mochi", 6, 34, Pose.Laugh);
                    break;
                case 2: // picnic
                    Fill("#BFE6FF", 0, 0, 80, 44);
                    Fill("#8EDDA8", 0, 44, 80, 40);
                    Disc("#3FA36B", 16, 28, 13); Fill("#7A4A21", 14, 40, 5, 14);
                    for (int r = 0; r < 4; r++) for (int z = 0; z < 8; z++)
                        Fill((z + r) % 2 == 0 ? "#FF5A5F" : "#FFFFFF", 26 + z * 6, 60 + r * 5, 6, 5);
                    Pal("Pip", 39, 32, Pose.Idle);
                    Fill("#C69562", 28, 60, 10, 8);
                    break;
                case 3: // movie
                    Fill("#1B1245", 0, 0, 80, 84);
                    Fill("#3A2F73", 8, 8, 64, 36);
                    Fill("#B9D4FF", 12, 12, 56, 28);
                    Disc("#FFD34D", 40, 26, 8);
                    Fill("#6E3F8F", 0, 62, 80, 22);
                    for (int s = 0; s < 5; s++) Fill("#8E55B5", 2 + s * 16, 58, 13, 8);
                    Pal("Boo", 24, 40, Pose.Idle);
                    Fill("#FF5A5F", 58, 52, 10, 12);
                    for (int k = 0; k < 5; k++) Fill("#FFF3C6", 58 + k * 2, 49 + (k % 2), 2, 3);
                    break;
                case 4: // snow
                    Fill("#A9C4FF", 0, 0, 80, 52);
                    Fill("#F4F8FF", 0, 52, 80, 32);
                    // Flakes are scattered by the same multiply-and-remainder trick. f = 1 lands
                    // at (23, 37), and f = 4 wraps to (13, 28).
                    for (int f = 0; f < 40; f++) Fill("#FFFFFF", f * 23 % 79, f * 37 % 60, 1, 1);
                    Fill("#2F7A55", 54, 28, 14, 8); Fill("#2F7A55", 50, 36, 22, 10); Fill("#2F7A55", 46, 46, 30, 10);
                    Fill("#7A4A21", 59, 56, 5, 8);
                    Pal("Nugget", 10, 40, Pose.Idle);
                    break;
                default: // evening walk
                    Fill("#FF9E7A", 0, 0, 80, 24);
                    Fill("#FFC08A", 0, 24, 80, 16);
                    Fill("#FFD9A0", 0, 40, 80, 14);
                    Disc("#FFF0B0", 20, 40, 9);
                    Fill("#4B3A78", 0, 54, 80, 30);
                    Fill("#6A579C", 0, 66, 80, 6);
                    for (int b = 0; b < 4; b++) Fill("#2A2050", 36 + b * 12, 38 - (b % 2) * 6, 8, 18 + (b % 2) * 6);
                    Pal("Bumble", 22, 40, Pose.Idle);
                    break;
            }
        }

        // At 96 DPI one pixel is one device-independent unit, so the bitmap matches the 480 by 504
        // px drawing. Freezing makes it read-only, so the cached copy can be handed out on every
        // call.
        RenderTargetBitmap bmp = new(80 * P, 84 * P, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(v);
        bmp.Freeze();
        // The assignment stores the bitmap in the cache and returns it, so each index is drawn at
        // most once.
        return Scenes[index] = bmp;
    }

    /// <summary>A small library of memories drawn above, spread over the tape colours.</summary>
    public static MemoryStore Journal()
    {
        // Read by the same index as SceneNames, so this array needs one entry per scene or the
        // loop runs past its end.
        string[] categories = ["Friends", "Love", "Fun", "Fun", "Lost memories", "Friends"];
        List<(Memory, BitmapSource)> memories = [];
        // Each memory gets its id, file name, heading and category from i. Dates step back 33 days
        // per entry. Tape is 1 for i = 1 and 4 and 2 for the rest.
        for (int i = 0; i < SceneNames.Length; i++)
            memories.Add((new Memory
            {
                Id = "sample" + i,
                File = "sample" + i + ".jpg",
                Heading = SceneNames[i],
                Category = categories[i],
                Date = new DateTime(2026, 9, 21).AddDays(-i * 33),
                Tape = (i % 3 == 1) ? 1 : 2,
            }, Scene(i)));

        // The stickers below go onto the store built from these memories.
        MemoryStore store = MemoryStore.Sample(memories);
        // A few stickers on both sides, so the stickers page has some to show.
        store.Stickers.Add(new Sticker { Key = "bubble:cloud", Text = "best day!", Side = "L", X = 60, Y = 90, Size = 220, Angle = -4, Z = 1, Colour = "#FFFFFF" });
        // Stickers without Text or Colour leave those properties at their defaults. The rising Z
        // values give all four stickers distinct values.
        store.Stickers.Add(new Sticker { Key = "love-pile", Side = "L", X = 80, Y = 470, Size = 140, Angle = -6, Z = 2 });
        store.Stickers.Add(new Sticker { Key = "bubble:shout", Text = "WOW!", Side = "R", X = 70, Y = 330, Size = 210, Angle = 5, Z = 3, Colour = "#FFE680" });
        store.Stickers.Add(new Sticker { Key = "laugh", Side = "R", X = 110, Y = 70, Size = 150, Angle = -3, Z = 4 });
        return store;
    }

    /// <summary>Alarms, reminders and what they have been up to.</summary>
    public static AppSettings Reminders()
    {
        // Read once, so every offset below is measured from the same instant. Reminders fall due
        // after it and notices come before it.
        DateTime now = DateTime.UtcNow;
        return new AppSettings
        {
            Alarms =
            {
                new Alarm { Time = "07:00", Days = 31,  Label = "Wake up" },
                new Alarm { Time = "13:00", Days = 127, Label = "Lunch walk" },
            },
            Reminders =
            {
                new Reminder { Text = "Call Mum", Due = now.AddMinutes(25) },
                new Reminder { Text = "Send the invoice", Due = now.AddHours(3) },
            },
            Notices =
            {
                new Notice { When = now.AddHours(-2),  Kind = "Alarm",    Text = "Stand-up meeting" },
                new Notice { When = now.AddHours(-5),  Kind = "Reminder", Text = "Water the plant" },
                new Notice { When = now.AddDays(-1),   Kind = "Focus",    Text = "25 minutes done. Take a break." },
            },
        };
    }
}
