using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DeskPals.App.Pals;
using DeskPals.App.Previews;

namespace DeskPals.App.Ui;

/// <summary>
/// The lock drawn on the things that need the full version, and the way to buy it or enter a
/// key for it. One place, so every screen asks the same way.
/// </summary>
internal static class Locks
{
    /// <summary>The three answers the buy dialog can give.</summary>
    internal enum BuyAnswer { NotNow, Checkout, HaveKey }

    /// <summary>How the third option of the buy dialog reads.</summary>
    internal const string HaveKeyLabel = "I already have a key";

    /// <summary>Question and answer for the buy dialog. Injectable so a test can say what the box offered without the screen it opens on.</summary>
    internal static Func<string, BuyAnswer>? AnswerBuy;

    /// <summary>Where an address goes when browsing it directly is wanted. Default runs the shell. Injectable so a test is not the one to open the real checkout page from a unit-test runner.</summary>
    internal static Action<string>? Browse;

    /// <summary>Whether locks are drawn in purple rather than gold.</summary>
    internal static bool Purple { get; set; } = true;

    /// <summary>The closed lock, drawn once per colour set.</summary>
    public static BitmapSource Lock() => LockPictures.TryGetValue(Purple, out var cached)
        ? cached
        : LockPictures[Purple] = SpriteFactory.RenderAny(LockRows, Purple ? PurpleColours : LockColours);

    /// <summary>
    /// Sixteen rows of fourteen characters. Whole, and the width in LockImage, depend on these
    /// dimensions. OpenRows has the same size, so the open and closed locks line up.
    /// </summary>
    static readonly string[] LockRows =
    {
        "...kkkkkkkk...",
        "..kssssssSSk..",
        "..kssssssSSk..",
        "..ksskkkkSSk..",
        "..kssk..kSSk..",
        "..kssk..kSSk..",
        "..kssk..kSSk..",
        ".kkkkkkkkkkkk.",
        "kLLLLLLLLLLLLk",
        "kLYYYYYYYYYYDk",
        "kLYYYYkkYYYYDk",
        "kLYYYkkkkYYYDk",
        "kLYYYYkkYYYYDk",
        "kLYYYYkkYYYYDk",
        "kLYYYYYYYYYYDk",
        "kLDDDDDDDDDDDk",
    };

    static readonly string[] OpenRows =
    {
        "...kkkkkkkk...",
        "..kssssssSSk..",
        "..ksskkkkSSk..",
        "..kssk..kSSk..",
        "..kssk...kSk..",
        "..kssk....k...",
        "..kssk........",
        ".kkkkkkkkkkkk.",
        "kLLLLLLLLLLLLk",
        "kLYYYYYYYYYYDk",
        "kLYYYYkkYYYYDk",
        "kLYYYkkkkYYYDk",
        "kLYYYYkkYYYYDk",
        "kLYYYYkkYYYYDk",
        "kLYYYYYYYYYYDk",
        "kLDDDDDDDDDDDk",
    };

    static readonly Dictionary<char, string> LockColours = new()
    {
        ['k'] = "#3b2a55", ['s'] = "#d9d4f0", ['S'] = "#9d93d0",
        ['Y'] = "#fcd56b", ['L'] = "#fff0b0", ['D'] = "#e0a93a",
    };

    /// <summary>
    /// Only the Y, L and D entries differ from LockColours.
    /// </summary>
    static readonly Dictionary<char, string> PurpleColours = new()
    {
        ['k'] = "#3b2a55", ['s'] = "#d9d4f0", ['S'] = "#9d93d0",
        ['Y'] = "#b78cff", ['L'] = "#dcc8ff", ['D'] = "#7a55d8",
    };

    /// <summary>
    /// These caches are keyed by the current Purple value, so changing it later gives new images
    /// the other colour set. Images already made keep their bitmap.
    /// </summary>
    static readonly Dictionary<bool, BitmapSource> LockPictures = new();
    static readonly Dictionary<bool, BitmapSource> OpenPictures = new();

    /// <summary>
    /// Rounds a height to a whole multiple of the lock's 16 rows, at least one, so each pixel of
    /// the lock stays a whole square.
    /// </summary>
    static double Whole(double height) => Math.Max(16, Math.Round(height / 16.0) * 16);

    /// <param name="height">Height in pixels; the padlock itself keeps its proportions.</param>
    public static Image LockImage(double height, string? tip = null)
    {
        // For example, 30 becomes 32 and 22 becomes 16. Math.Round rounds halves to even, so 40
        // becomes 32 and 8 falls to 0, which is lifted to 16.
        height = Whole(height);
        var image = new Image
        {
            Source = Lock(),
            Height = height,
            Width = height * LockRows[0].Length / LockRows.Length,
            Stretch = Stretch.Uniform,
            SnapsToDevicePixels = true,
            ToolTip = tip,
        };
        // Nearest-neighbour scaling keeps each lock pixel a hard-edged square.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        return image;
    }

    /// <summary>The padlock standing open, for a feature that has just been paid for. Same <paramref name="height"/> and same pixel handling as <see cref="LockImage"/>; only the shackle differs.</summary>
    public static Image OpenLockImage(double height)
    {
        height = Whole(height);
        if (!OpenPictures.TryGetValue(Purple, out var picture))
            OpenPictures[Purple] = picture = SpriteFactory.RenderAny(OpenRows, Purple ? PurpleColours : LockColours);
        var image = new Image
        {
            Source = picture,
            Height = height,
            Width = height * OpenRows[0].Length / OpenRows.Length,
            Stretch = Stretch.Uniform,
            SnapsToDevicePixels = true,
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        return image;
    }

    /// <summary>
    /// A pal shown muted with a padlock on its corner, for a pal that is offered but locked.
    /// </summary>
    public static FrameworkElement LockedPal(PalDef pal, double size, Pose pose = Pose.Idle)
    {
        var face = new Image
        {
            Source = PixelIcons.Muted(SpriteFactory.Get(pal)[pose]),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
        };
        RenderOptions.SetBitmapScalingMode(face, BitmapScalingMode.NearestNeighbor);
        // The size is at least 14 before rounding, so the padlock is never smaller than 16. A size
        // of 100 gives 36, which rounds to 32.
        var padlock = LockImage(Math.Max(14, size * 0.36));
        padlock.HorizontalAlignment = HorizontalAlignment.Right;
        padlock.VerticalAlignment = VerticalAlignment.Bottom;
        // The padlock is added after the face, so it draws on top of it in the bottom-right
        // corner.
        var frame = new Grid { Width = size, Height = size };
        frame.Children.Add(face);
        frame.Children.Add(padlock);
        frame.ToolTip = pal.Name + " comes with the full Desk Pals";
        return frame;
    }

    /// <summary>Raised when something asks for the tour.</summary>
    public static event Action? TourRequested;

    /// <summary>Asks whoever listens to show the tour.</summary>
    internal static void RequestTour() => TourRequested?.Invoke();

    /// <summary>The question the buy dialog asks. Source and tests read it from here.</summary>
    internal static string BuyQuestion => "The full Desk Pals costs $4.99. One payment, no subscription; tax may be added at checkout. A key works on up to 3 PCs.\n\nFreemius, our Merchant of Record, handles the payment on its own page, which opens in your browser. Desk Pals never sees your card details. Your licence key comes by email.";

    /// <summary>The pal that asks in the buy dialog.</summary>
    internal static System.Windows.Media.ImageSource BuyFace =>
        SpriteFactory.Get(PalCatalog.Get("Nerd"))[Pose.Plead];

    /// <summary>Asks before opening the checkout, and offers the key box to a person who already has a key.</summary>
    public static void OpenBuyPage()
    {
        // The owner can be null when no PixelWindow is active, and the dialog then opens without
        // one.
        var owner = Application.Current?.Windows.OfType<PixelWindow>()
            .FirstOrDefault(w => w.IsActive && w.IsVisible);
        // An injected answer replaces the dialog. Otherwise true maps to the first button, false
        // to "Not now", and null to the key option.
        var answer = AnswerBuy?.Invoke(BuyQuestion)
            ?? (PixelDialog.Choose(owner, "Open the checkout?",
                    BuyQuestion,
                    "Open checkout", "Not now", HaveKeyLabel, BuyFace) switch
                {
                    true => BuyAnswer.Checkout,
                    false => BuyAnswer.NotNow,
                    null => BuyAnswer.HaveKey,
                });
        // "Not now" does nothing.
        if (answer == BuyAnswer.Checkout)
        {
            Open(Licensing.Edition.BuyUrl);
        }
        else if (answer == BuyAnswer.HaveKey)
        {
            EnterKey(owner);
        }
    }

    /// <summary>
    /// Closes any feature card on the owner, then opens the key box and puts the cursor in it.
    /// </summary>
    static void EnterKey(Window? owner)
    {
        // Any feature card is closed first, so the key box is the only prompt left on that window.
        if (owner as PixelWindow is { } parent)
        {
            FeatureCard.Close(parent);
        }
        Ask(owner, null);
        // Ask may have reused an UnlockWindow that was already open, so the window to focus is
        // looked up again here.
        Application.Current?.Windows.OfType<UnlockWindow>().FirstOrDefault()?.FocusKey();
    }

    /// <summary>Browsing opens with <see cref="ProcessStartInfo.UseShellExecute"/>, so the default browser takes the request.</summary>
    internal static void Open(string address)
    {
        // An injected Browse takes the address instead of launching anything.
        if (Browse is { } open) { open(address); return; }
        // A failure to start the browser is swallowed, so the call never throws into the UI.
        try { Process.Start(new ProcessStartInfo(address) { UseShellExecute = true }); }
        catch { }
    }

    public static void Ask(Window? owner, string? what)
    {
        // Only one UnlockWindow exists at a time. A second request activates the open one, and its
        // owner and what are ignored.
        var open = Application.Current?.Windows.OfType<UnlockWindow>().FirstOrDefault();
        if (open is not null)
        {
            open.Activate();
            return;
        }
        // WPF refuses an Owner that has never been shown, so only a visible owner is kept.
        var window = new UnlockWindow(what) { Owner = owner is { IsVisible: true } ? owner : null };
        // The window centres on its owner when there is one, and on the screen otherwise.
        window.WindowStartupLocation = window.Owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
        window.Show();
    }
}
