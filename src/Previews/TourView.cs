/*
 * Builds a paged feature tour whose whole page is torn down and rebuilt by Go from the static
 * Steps table each time the index changes. Arrow keys, the step dots and the Back and Next buttons
 * all route through Go, which clamps the index and replaces Index, Picture and the button
 * properties. Go is also queued again whenever the edition changes while the view is loaded, which
 * swaps the last page's ending. Skip and the final start buttons only raise Finished and leave the
 * next move to the host.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using DeskPals.App.Licensing;
using DeskPals.App.Pals;
using DeskPals.App.Ui;

namespace DeskPals.App.Previews;

/// <summary>
/// The five-step guided tour of the app's features.
///
/// Each page shows a pal's sprite, a live demo of what they do, the problem in the user's
/// words, the answer and a few points. The last page either ends the tour (full edition) or
/// offers to buy the full edition next to starting for free.
/// </summary>
internal sealed class TourView : Grid
{
    /// <summary>
    /// Pal is looked up in PalCatalog for the sprite, Demo is the key passed to Demos.Build and
    /// compared against "slideshow", and each entry in Points becomes one bullet under the answer.
    /// </summary>
    internal sealed record Step(string Pal, string Demo, string Title, string Problem, string Answer, string[] Points);

    /// <summary>One page per feature group, in the order they are shown.</summary>
    internal static readonly Step[] Steps =
    [
        new("Nerd", "tasks", "Notes and tasks, one click away",
            "Quick thoughts get lost between sticky papers, chats and tabs.",
            "Click Nerd, type, press Enter. Every note is filed under its day.",
            ["Today's note is yours for free", "Tasks you can tick, and carry to today", "Side notes kept beside each day", "A Passwords page that stays hidden"]),
        new("Bumble", "reminder", "Never miss it again",
            "You remember the call an hour after it was due.",
            "Bumble reminds you, Nugget rings your alarms and Lily guards your focus, while Desk Pals is running.",
            ["Write \"tomorrow at 4\" in a note: Bumble offers a reminder", "Reminders that survive a restart", "Alarms on the days you choose", "A focus timer that clears the desk"]),
        new("Dot", "music", "Music without leaving your work",
            "Changing the song means digging through another app.",
            "Dot plays the songs on your PC from a little player on your desktop.",
            ["Add songs or whole folders", "Shuffle and repeat", "She wears her headphones while a song is on"]),
        new("Pip", "slideshow", "Keep the moments that matter",
            "Your best photos sit in a folder you never open.",
            "Pip's journal turns them into pages worth looking at again.",
            ["Instant photos, folders and stickers", "Slideshows with your own music", "Save a page as a PDF", "Kept on your PC, never uploaded"]),
        new("Pip", "tools", "Handy tools on your taskbar",
            "Screenshots, recordings and comparing text each need their own app.",
            "A pal does each job, right where you can reach it.",
            ["Pip: screenshots, screen and voice recording", "Maple: shows what changed between two texts", "Bun: holds what you copy", "Boo: speaks up when your PC is struggling"]),
    ];

    /// <summary>
    /// The grid's only child, cleared and refilled on each Go, so the grid's background and key
    /// handler survive every rebuild.
    /// </summary>
    private readonly Grid _page = new();

    /// <summary>
    /// Set only by Go, so it always lies between 0 and Steps.Length - 1.
    /// </summary>
    public int Index { get; private set; }

    /// <summary>The current page's controls; a button the page does not show is null.</summary>
    internal Button NextButton { get; private set; } = null!;
    internal Button BackButton { get; private set; } = null!;
    internal Button SkipButton { get; private set; } = null!;
    internal Button GetButton { get; private set; } = null!;
    internal Button StartButton { get; private set; } = null!;
    internal Button SampleButton { get; private set; } = null!;
    /// <summary>
    /// The demo on the current page, which the next Go stops before building its replacement.
    /// </summary>
    internal Demo Picture { get; private set; } = null!;

    /// <summary>Skip or finish: the host decides what marks the tour as seen and where it goes next.</summary>
    public event Action? Finished;

    public TourView()
    {
        Background = (Brush)Application.Current.FindResource("DotBrush");
        // The view must be focusable to receive KeyDown, and clearing the focus visual hides the
        // dashed focus rectangle around the whole tour.
        Focusable = true;
        FocusVisualStyle = null;
        Children.Add(_page);

        KeyDown += (_, e) =>
        {
            // Go clamps, so Right on the last page simply rebuilds that same page.
            if (e.Key == System.Windows.Input.Key.Right) { Go(Index + 1); e.Handled = true; }
            else if (e.Key == System.Windows.Input.Key.Left) { Go(Index - 1); e.Handled = true; }
        };

        // BeginInvoke queues the rebuild on this view's dispatcher, so it runs on the UI thread
        // after the raising handler returns.
        void Redo() => Dispatcher.BeginInvoke(() => Go(Index));
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a single subscription when Loaded fires more than once.
            Edition.Changed -= Redo;
            Edition.Changed += Redo;
            Focus();
        };
        // Edition.Changed is reached through the type, so the handler is dropped on unload to stop
        // the static event rebuilding, and holding on to, a view that is no longer shown.
        Unloaded += (_, _) => Edition.Changed -= Redo;

        // Building the first page here gives the view content before it is ever loaded.
        Go(0);
    }

    /// <summary>
    /// The cast throws if the resource under the key is of another type.
    /// </summary>
    private static T Res<T>(string key) => (T)Application.Current.FindResource(key);

    private static Button Make(string text, string style, Action click)
    {
        var b = new Button { Content = text, Style = Res<Style>(style), FontSize = 15, Padding = new Thickness(18, 6, 18, 7) };
        b.Click += (_, _) => click();
        return b;
    }

    public void Go(int index)
    {
        // Out-of-range requests land on an end page: Go(5) gives Index 4 and Go(-1) gives Index 0.
        Index = Math.Clamp(index, 0, Steps.Length - 1);
        var step = Steps[Index];
        bool last = Index == Steps.Length - 1;
        // Read once per build; a later edition change reaches the page through Redo.
        bool full = Edition.IsFull;

        // Stop the previous page's demo so it does not keep running unseen.
        Picture?.Stop();
        _page.Children.Clear();
        // Clearing these lets a button the new page does not create read as null. SkipButton is
        // always recreated, and SampleButton is reset further down.
        NextButton = BackButton = StartButton = GetButton = null!;

        var outer = new DockPanel { Margin = new Thickness(26, 16, 26, 20) };

        // Skip; step N of 5.
        // The Dock is the docking panel's attached property, the same as every other dock in
        // this file.
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        SkipButton = Make(full ? "SKIP" : "SKIP, START FREE", "PixelButton", () => Finished?.Invoke());
        SkipButton.FontSize = 13;
        SkipButton.Padding = new Thickness(12, 4, 12, 5);
        // Docked right and added before the label, Skip takes the right edge and the label fills
        // what is left.
        DockPanel.SetDock(SkipButton, Dock.Right);
        head.Children.Add(SkipButton);
        head.Children.Add(new TextBlock { Text = $"STEP {Index + 1} OF {Steps.Length}", Style = Res<Style>("Label"), VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(head, Dock.Top);
        outer.Children.Add(head);

        // Five dots
        var dots = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 14) };
        for (int i = 0; i < Steps.Length; i++)
        {
            // The for variable is shared across iterations, so without this copy every dot would
            // call Go(Steps.Length), which clamps to the last page.
            int j = i;
            var dot = new Border
            {
                Width = 14, Height = 14, Margin = new Thickness(5, 0, 5, 0),
                BorderBrush = Res<Brush>("InkBrush"), BorderThickness = new Thickness(2),
                Background = Res<Brush>(i == Index ? "GoldBrush" : i < Index ? "InkBrush" : "WhiteBrush"),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // A border has no text of its own, so this name is what screen readers announce for
            // the dot.
            AutomationProperties.SetName(dot, "Step " + (i + 1));
            dot.MouseLeftButtonUp += (_, _) => Go(j);
            dots.Children.Add(dot);
        }

        // Back; next (or the finish).
        var row = new DockPanel { LastChildFill = false };
        if (Index > 0)
        {
            BackButton = Make("BACK", "PixelButton", () => Go(Index - 1));
            DockPanel.SetDock(BackButton, Dock.Left);
            row.Children.Add(BackButton);
        }
        if (!last)
        {
            NextButton = Make("NEXT", "PixelButtonGold", () => Go(Index + 1));
            NextButton.MinWidth = 150;
            DockPanel.SetDock(NextButton, Dock.Right);
            row.Children.Add(NextButton);
        }
        else if (full)
        {
            // Full edition: nothing to buy, the tour just ends.
            StartButton = Make("VISIT PET HOUSE", "PixelButtonGold", () => Finished?.Invoke());
            DockPanel.SetDock(StartButton, Dock.Right);
            row.Children.Add(StartButton);
        }
        else
        {
            // Not full: buying and starting for free are both offered on this page.
            GetButton = Make("GET FULL  ·  $4.99", "PixelButtonGold", Locks.OpenBuyPage);
            DockPanel.SetDock(GetButton, Dock.Right);
            StartButton = Make("START FREE", "PixelButton", () => Finished?.Invoke());
            StartButton.Margin = new Thickness(0, 0, 10, 0);
            DockPanel.SetDock(StartButton, Dock.Right);
            // Both buttons dock right, so the first one added, GetButton, takes the far right and
            // StartButton sits to its left with a 10-unit gap.
            row.Children.Add(GetButton);
            row.Children.Add(StartButton);
        }

        // Dots and buttons stay docked at the bottom whatever the page's length.
        var foot = new StackPanel();
        foot.Children.Add(dots);
        foot.Children.Add(row);

        // The offer, only on the last page and only when the full edition is not unlocked.
        if (last && !full)
        {
            var offer = new StackPanel();
            offer.Children.Add(new TextBlock { Text = $"Everything on these five pages, for $4.99", Style = Res<Style>("H3"), TextWrapping = TextWrapping.Wrap });
            offer.Children.Add(new TextBlock
            {
                Text = "One payment, no subscription. A key works on up to 3 PCs. Free to keep: Nerd's daily note and Trolly.",
                Style = Res<Style>("Soft"), FontSize = 14, Margin = new Thickness(0, 3, 0, 0)
            });
            var card = new ContentControl
            {
                Style = Res<Style>("PixelCard"), Background = Res<Brush>("AmberBrush"),
                Padding = new Thickness(14, 8, 14, 9), Margin = new Thickness(0, 0, 0, 14), Content = offer
            };
            // Inserting at the front puts the offer card above the dots and buttons.
            foot.Children.Insert(0, card);
        }

        // The foot is added before the scroll viewer, so the viewer, as the last child, fills
        // whatever height remains above it.
        DockPanel.SetDock(foot, Dock.Bottom);
        outer.Children.Add(foot);

        // The demo has a fixed size; the text under it scrolls.
        Picture = Demos.Build(step.Demo);
        Picture.Width = 504; Picture.Height = 252;
        var frame = new Border
        {
            BorderBrush = Res<Brush>("InkBrush"), BorderThickness = new Thickness(4, 4, 4, 8),
            Child = Picture, HorizontalAlignment = HorizontalAlignment.Center
        };

        var pal = new Image
        {
            Source = SpriteFactory.Get(PalCatalog.Get(step.Pal))[Pose.Idle], Width = 56, Height = 56,
            Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top
        };
        // Nearest-neighbour scaling keeps the pixel sprite sharp at 56 by 56.
        RenderOptions.SetBitmapScalingMode(pal, BitmapScalingMode.NearestNeighbor);
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        words.Children.Add(new TextBlock { Text = step.Title, Style = Res<Style>("H2"), TextWrapping = TextWrapping.Wrap });
        words.Children.Add(new TextBlock { Text = step.Problem, Style = Res<Style>("Soft"), Margin = new Thickness(0, 3, 0, 0) });
        var speak = new DockPanel { Margin = new Thickness(0, 14, 0, 10) };
        DockPanel.SetDock(pal, Dock.Left);
        speak.Children.Add(pal);
        speak.Children.Add(words);

        var page = new StackPanel();
        page.Children.Add(frame);
        page.Children.Add(speak);
        page.Children.Add(new TextBlock { Text = step.Answer, Style = Res<Style>("Body"), Margin = new Thickness(0, 0, 0, 6) });
        foreach (var p in step.Points)
            page.Children.Add(FeatureCard.Point(p, 14.5));

        SampleButton = null;
        // Only the slideshow page offers the sample album.
        if (step.Demo == "slideshow")
        {
            SampleButton = Make("SAVE A FREE SAMPLE ALBUM (PDF)", "PixelButtonLilac", () =>
            {
                string saved = SampleAlbum.Save(Window.GetWindow(this));
                // Once a sample was written, the button shows what was saved.
                if (saved.Length > 0) SampleButton!.Content = saved.ToUpperInvariant();
            });
            SampleButton.FontSize = 13.5;
            SampleButton.HorizontalAlignment = HorizontalAlignment.Left;
            SampleButton.Margin = new Thickness(0, 12, 0, 0);
            page.Children.Add(SampleButton);
        }

        outer.Children.Add(new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = page
        });
        // The outer panel goes in last, so the page only appears once it is fully assembled.
        _page.Children.Add(outer);
    }
}
