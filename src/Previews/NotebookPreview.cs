/*
 * Builds a read-only mock of one notes page (tasks, side notes or passwords) with sample entries,
 * for the help window's right panel. Build picks a header and a content builder for the page, puts
 * the content in a scrolling card, and hands the result to Preview.Wrap together with the page's
 * feature id. Each clickable piece is passed through Preview.Means with a feature id from
 * Features, and the returned element is the one kept and added. Styles and brushes come from
 * application resources through Res, so a running Application with those keys is required.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Media = System.Windows.Media;
using DeskPals.App.Notes;

namespace DeskPals.App.Previews;

/// <summary>
/// The notes pages, mocked up with made-up entries and labelled, for the right
/// panel of the help window. Each control points at the feature it explains
/// through <see cref="Preview"/>.
/// </summary>
internal static class NotebookPreview
{
    /// <summary>
    /// FindResource searches the application's resources and throws if the key is missing. The cast
    /// then requires the resource to be of the requested type, for example a Style for "H2".
    /// </summary>
    private static T Res<T>(string key) => (T)System.Windows.Application.Current.FindResource(key);

    /// <summary>
    /// The feature each page belongs to, from <see cref="Features"/>.
    /// </summary>
    public static string FeatureOf(NotebookPage page)
        => page switch
        {
            NotebookPage.SideNotes => "sidenotes",
            NotebookPage.Passwords => "passwords",
            _ => "tasks"
        };

    /// <summary>
    /// One notes page, as the right side of the help window.
    /// </summary>
    public static FrameworkElement Build(NotebookPage page)
    {
        // The third value is the label passed to Preview.Wrap, describing the mock as sample
        // content.
        var (title, sub, label) = page switch
        {
            NotebookPage.SideNotes => ("Side notes", "Odds and ends, on sticky notes.", "Sticky notes, shown with made-up entries."),
            NotebookPage.Passwords => ("Passwords", "Kept hidden until you ask.", "The passwords page, shown with made-up entries."),
            _ => ("Tasks", "Your checklist, by day.", "Your task list, shown with made-up tasks.")
        };

        // The page's own header.
        var head = new DockPanel { Margin = new Thickness(0, 12, 0, 12) };
        // Only the side-notes page gets a button in its header. It is docked right and added
        // before the title stack, so the title, added last, fills what is left.
        if (page == NotebookPage.SideNotes)
        {
            var add = new Button { Content = "NEW STICKY", Style = Res<Style>("PixelButtonPrimary"), Padding = new Thickness(16, 4, 16, 5), FontSize = 15, VerticalAlignment = VerticalAlignment.Center };
            // Means returns the element to keep, so the reassignment is needed before the button
            // is docked and added.
            add = Preview.Means(add, "sidenotes.add");
            DockPanel.SetDock(add, Dock.Right);
            head.Children.Add(add);
        }
        head.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock { Text = title, Style = Res<Style>("H2") },
                new TextBlock { Text = sub, Style = Res<Style>("Soft"), Margin = new Thickness(0, 2, 0, 0) }
            }
        });

        // The content card with the sample entries of this page.
        FrameworkElement content = page switch
        {
            NotebookPage.SideNotes => Stickies(),
            NotebookPage.Passwords => Passwords(),
            _ => Tasks()
        };
        // The ScrollViewer lets long sample content scroll inside the card instead of stretching
        // the panel.
        var card = new ContentControl
        {
            Style = Res<Style>("PixelCard"),
            Padding = new Thickness(22, 16, 10, 16),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content }
        };

        // The header is docked to the top and the card is added last. DockPanel's last child fills
        // the rest, so the card takes all space below the header.
        var stack = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        stack.Children.Add(head);
        stack.Children.Add(card);
        // The whole page is tied to its bare feature id, such as "tasks", while inner controls
        // point at sub-features such as "tasks.carry".
        return Preview.Wrap(stack, FeatureOf(page), label);
    }

    /// <summary>
    /// A pixel picture at the given size, scaled nearest-neighbour so its
    /// pixels stay sharp.
    /// </summary>
    private static Image Icon(Media.Imaging.BitmapSource source, double w, double h)
    {
        var image = new Image
        {
            Source = source,
            Width = w,
            Height = h,
            SnapsToDevicePixels = true
        };
        // Without nearest-neighbour scaling, WPF would smooth the small pixel art when it is drawn
        // at 22 to 24 pixels, blurring its edges.
        Media.RenderOptions.SetBitmapScalingMode(image, Media.BitmapScalingMode.NearestNeighbor);
        return image;
    }

    /// <summary>
    /// Builds two day headings, each followed by task rows. Which buttons a row shows depends on
    /// its done and earlier flags.
    /// </summary>
    private static FrameworkElement Tasks()
    {
        var list = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };

        // Two days, so an unfinished task has a day to be carried from.
        void Day(string name)
        {
            list.Children.Add(new TextBlock { Text = name, Style = Res<Style>("H3"), FontSize = 20, Margin = new Thickness(0, 4, 0, 12) });
        }

        // For example, "Finish the slides" (not done, earlier) gets Delete, Carry and Remind. "Pay
        // the rent" (done) gets only Delete.
        void Task(string text, bool done, bool earlier)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10), LastChildFill = true };

            // Docked right in the order added, so Delete, added first, sits rightmost.
            void Button(UIElement picture, string feature, string tip)
            {
                // The ToolTip and the automation name get the same tip text, so screen readers
                // hear what hovering shows.
                var b = new Button { Content = picture, Width = 34, Height = 32, Padding = new Thickness(0), Style = Res<Style>("GhostButton"), ToolTip = tip };
                b = Preview.Means(b, feature);
                AutomationProperties.SetName(b, tip);
                DockPanel.SetDock(b, Dock.Right);
                row.Children.Add(b);
            }

            var checkbox = new CheckBox
            {
                IsChecked = done,
                VerticalAlignment = VerticalAlignment.Center,
                Content = new TextBlock { Text = text, Style = Res<Style>(done ? "Soft" : "Body"), TextDecorations = done ? TextDecorations.Strikethrough : null }
            };
            // A done task shows ticked, in the Soft style with a strikethrough. Clicking either
            // state points at "tasks.tick".
            checkbox = Preview.Means(checkbox, "tasks.tick");

            // The delete button is tied to "tasks.tick", the same feature as the checkbox, so
            // there is no separate delete entry.
            Button(Icon(Ui.PixelIcons.Bin(), 22, 24), "tasks.tick", "Delete this task");

            if (!done && earlier)
            {
                // An unfinished task from an earlier day can be carried to today.
                Button(Icon(Ui.PixelIcons.Carry(), 22, 22), "tasks.carry", "Carry task to today");
            }

            // The reminder button uses Bumble's idle sprite, drawn through Icon at 24 by 24.
            if (!done)
            {
                // Bumble offers a reminder for any open task.
                Button(Icon(Pals.SpriteFactory.Get(Pals.PalCatalog.Get("Bumble"))[Pals.Pose.Idle], 24, 24), "tasks.remind", "Remind me");
            }

            // The checkbox is added after every right-docked button, so as last child it fills the
            // remaining width to the left of them.
            row.Children.Add(checkbox);
            list.Children.Add(row);
        }

        Day("Today");
        Task("Reply to Sam about the invoice", false, false);
        Task("Book the dentist", true, false);
        Task("Water the plant", false, false);
        Day("Yesterday");
        Task("Finish the slides for Friday", false, true);
        Task("Pay the rent", true, true);

        return list;
    }

    // A small set of coloured sticky notes at a slight angle, with made-up entries.
    private static FrameworkElement Stickies()
    {
        var wrap = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The d suffix on -2d makes the angle a double literal. Each tuple gives the day label,
        // the note text, a hex colour and a tilt in degrees.
        foreach (var (day, text, color, angle) in new[]
            {
                ("Today", "Gift idea for Alex: the blue mug from the market.", "#FFF3A6", -2d),
                ("Today", "The internet engineer comes Tuesday, 9 to 12.", "#FFD2E2", 1.6),
                ("Yesterday", "Try the noodle place near the station.", "#CFF3DC", -1.2),
                ("Last week", "Film to watch: the one with the lighthouse.", "#D9E3FF", 2.2)
            })
        {
            var inner = new StackPanel();
            inner.Children.Add(new TextBlock { Text = day.ToUpperInvariant(), Style = Res<Style>("Label"), Margin = new Thickness(0, 0, 0, 6) });
            inner.Children.Add(new TextBlock { Text = text, Style = Res<Style>("Body") });
            // RenderTransform applies after layout, so the WrapPanel places each note by its
            // unrotated 210-wide box. The right and bottom margins leave room for the tilted
            // corners. The origin of (0.5, 0.5) turns each note about its centre.
            var note = new Border
            {
                Width = 210,
                MinHeight = 160,
                Margin = new Thickness(0, 0, 22, 24),
                Padding = new Thickness(14, 12, 14, 14),
                Background = new Media.SolidColorBrush((Media.Color)Media.ColorConverter.ConvertFromString(color)),
                BorderBrush = Res<Media.Brush>("InkBrush"),
                BorderThickness = new Thickness(3, 3, 3, 5),
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = new Media.RotateTransform(angle),
                Child = inner,
                Cursor = Cursors.Hand
            };
            note = Preview.Means(note, "sidenotes");
            wrap.Children.Add(note);
        }
        return wrap;
    }

    // A few named entries with their passwords shown as dots, and the button
    // that reveals them.
    private static FrameworkElement Passwords()
    {
        var list = new StackPanel { Margin = new Thickness(0, 4, 12, 0) };
        // These are entry names only. Each value is a fixed row of dots, so no password text is
        // ever built here.
        foreach (var name in new[] { "Email", "Home router", "Streaming", "Bank website hint" })
        {
            // A transparent background, unlike a null one, makes the whole row area respond to the
            // mouse, not just its text.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8), Background = Media.Brushes.Transparent };
            // The fixed 220 width lines the dot columns up across rows, whatever the name's
            // length.
            row.Children.Add(new TextBlock { Text = name, Style = Res<Style>("Body"), FontWeight = FontWeights.Bold, Width = 220 });
            row.Children.Add(new TextBlock { Text = "••••••••••••", Style = Res<Style>("Soft"), FontSize = 18 });
            list.Children.Add(Preview.Means(new Border
            {
                Child = row,
                Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 8),
                BorderBrush = Res<Media.Brush>("InkBrush"),
                BorderThickness = new Thickness(2),
                Background = Res<Media.Brush>("PanelBrush"),
                Cursor = Cursors.Hand
            }, "passwords"));
        }
        // Only this button is tied to "passwords.show". The rows above point at the bare
        // "passwords" feature.
        var show = new Button { Content = "SHOW PASSWORDS", Style = Res<Style>("PixelButtonPink"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        show = Preview.Means(show, "passwords.show");
        list.Children.Add(show);
        return list;
    }
}
