using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DeskPals.App.Ui;

namespace DeskPals.App.Previews;

/// <summary>A page in demo mode, with one strip along its top that says what the page
/// is and offers the full app.</summary>
internal static class Preview
{
    /// <summary>What a click on a control explains, when that control has no
    /// <see cref="Features.Get"/> id of its own. Rows, cards that group
    /// controls, and rows of knobs carry one here.</summary>
    public static readonly DependencyProperty FeatureProperty =
        DependencyProperty.RegisterAttached("Feature", typeof(string), typeof(Preview));

    public static void SetFeature(DependencyObject element, string value) =>
        element.SetValue(FeatureProperty, value);

    public static string? GetFeature(DependencyObject element) =>
        element.GetValue(FeatureProperty) as string;

    /// <summary>Give <paramref name="element"/> its own explanation and say
    /// so. Fluent, so a control reads as its own entry:
    /// <c>new Slider…().Means(Idle.Breathing)</c>.</summary>
    public static T Means<T>(this T element, string feature) where T : DependencyObject
    {
        SetFeature(element, feature);
        return element;
    }

    /// <summary>The preview chrome: a strip along the top, and the page below it with
    /// every control switched off.</summary>
    /// <param name="line">One line in the app's words: what the page is, offered to
    /// demo users as something they can have.</param>
    /// <param name="feature">The page's own first control, explained on the spot when
    /// the strip is clicked.</param>
    public static Grid Wrap(UIElement page, string feature, string line)
    {
        Grid shell = new();
        // The strip's row takes only the height it needs, and the page gets all the rest.
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // The strip stays outside the guarded grid, so its own buttons keep working.
        shell.Children.Add(Strip(feature, line));

        // Clicking anything below the strip opens a card about it. A transparent backing
        // means clicks that land on padding - inside a page, between two rows - are caught
        // too, instead of falling through to the window behind.
        Grid content = new() { Background = Brushes.Transparent };
        content.Children.Add(page);
        Grid.SetRow(content, 1);
        shell.Children.Add(content);

        // Every press, key and drop below the strip is caught and explained
        // instead of acted on.
        Guard(content, feature);

        return shell;
    }

    /// <summary>The one shared strip: what the page is, a way to buy it the moment
    /// it makes sense, and that the page's own controls are switched off.</summary>
    private static FrameworkElement Strip(string feature, string line)
    {
        // Each handler gets the button itself, so a card or dialog can be anchored to it or find
        // its window.
        Button Make(string text, string style, Action<Button> click)
        {
            Button b = new() { Content = text, Style = (Style)Application.Current.FindResource(style), FontSize = 14, Padding = new Thickness(12, 4, 12, 5), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            b.Click += (_, _) => click(b);
            return b;
        }

        Border badge = new() { Background = (Brush)Application.Current.FindResource("GoldBrush"), Padding = new Thickness(9, 2, 9, 3), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, Child = new TextBlock { Text = "PREVIEW", FontFamily = (FontFamily)Application.Current.FindResource("PixelFont"), FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Application.Current.FindResource("InkBrush") } };

        TextBlock caption = new()
        {
            Text = line + " Click anything to see what it does.",
            Foreground = Brushes.White,
            FontSize = 14.5,
            FontFamily = (FontFamily)Application.Current.FindResource("BodyFont"),
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 0, 0) };
        buttons.Children.Add(Make("WHAT YOU GET", "PixelButtonLilac", b => FeatureCard.Show(b, feature)));
        buttons.Children.Add(Make("GET FULL  ·  $4.99", "PixelButtonGold", _ => Locks.OpenBuyPage()));
        buttons.Children.Add(Make("I HAVE A KEY", "PixelButton", b => Locks.Ask(Window.GetWindow(b), Features.Get(feature).Place)));

        // The buttons sit at the right while the strip has room for them, and on a row of
        // their own under the line when the window is too narrow to hold all three beside it.
        DockPanel row = new();
        // A DockPanel gives its last child whatever space is left, so the caption must be added
        // after the badge and the buttons.
        DockPanel.SetDock(badge, Dock.Left);
        DockPanel.SetDock(buttons, Dock.Right);
        row.Children.Add(badge);
        row.Children.Add(buttons);
        row.Children.Add(caption);

        Border strip = new()
        {
            Background = (Brush)Application.Current.FindResource("InkBrush"),
            Padding = new Thickness(16, 8, 14, 8),
            Child = row,
        };

        const double narrowBelow = 900;
        // This starts false to match the docked-right layout above, so a first size that is
        // already wide changes nothing.
        bool narrow = false;
        strip.SizeChanged += (_, e) =>
        {
            bool now = e.NewSize.Width < narrowBelow;
            // The buttons are re-docked only when the width crosses the threshold, not on every
            // resize.
            if (now == narrow) return;
            narrow = now;
            row.Children.Remove(buttons);
            DockPanel.SetDock(buttons, now ? Dock.Bottom : Dock.Right);
            // On a row of their own, the buttons keep to the right edge.
            buttons.HorizontalAlignment = now ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            buttons.Margin = now ? new Thickness(0, 8, 0, 0) : new Thickness(8, 0, 0, 0);
            // The buttons go back in at the front so they are docked before the badge. Docked at
            // the bottom, they then span the strip's full width, and the caption stays last to
            // take what is left.
            row.Children.Insert(0, buttons);
        };

        return strip;
    }

    /// <summary>
    /// Make a page safe for demo browsing without disabling it.
    ///
    /// Presses, keys, typing and drops are swallowed, and a click explains what it
    /// landed on instead. Scrollbars are left alone so the user can still page
    /// around large memory lists and stats screens.
    /// </summary>
    public static void Guard(FrameworkElement page, string fallback)
    {
        // Every press is swallowed except on a scrollbar, so long pages can still be scrolled.
        page.PreviewMouseDown += (_, e) => { if (!InScrollBar(e.OriginalSource)) e.Handled = true; };

        // The explanation comes on release, because the press was already swallowed.
        page.PreviewMouseUp += (_, e) =>
        {
            if (InScrollBar(e.OriginalSource)) return;
            // This is handled before the button check, so middle and side buttons are swallowed
            // too but explain nothing.
            e.Handled = true;
            if (e.ChangedButton is not (MouseButton.Left or MouseButton.Right)) return;

            // Only a PixelWindow has a card layer. Anywhere else no pointer is passed, and the
            // card picks its own place.
            Canvas? cards = Window.GetWindow(page) is PixelWindow w ? w.CardLayer : null;
            Press(page, e.OriginalSource, fallback, cards is null ? null : e.GetPosition(cards));
        };

        // No context menu opens, so a right click shows the explanation instead.
        page.ContextMenuOpening += (_, e) => e.Handled = true;

        page.PreviewKeyDown += (_, e) =>
        {
            // Tab still moves focus and Escape still reaches the window. Keys held with Alt arrive
            // as Key.System, so window shortcuts keep working.
            if (e.Key is Key.Tab or Key.Escape or Key.System) return;
            e.Handled = true;
            // Enter and Space are the keyboard's press, so they explain the focused element.
            if (e.Key is Key.Enter or Key.Space)
                Press(page, e.OriginalSource, fallback);
        };

        // Typing arrives as text input separately from key events, so it is swallowed here as
        // well.
        page.PreviewTextInput += (_, e) => e.Handled = true;

        // Drops are refused outright, like typing.
        void Refuse(object? sender, DragEventArgs e)
        {
            // The cursor shows no-drop while dragging over the page, and handling the drop means
            // nothing lands.
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
        page.PreviewDragEnter += Refuse;
        page.PreviewDragOver += Refuse;
        page.PreviewDrop += Refuse;
    }

    /// <summary>Explain what was clicked.</summary>
    /// <param name="pointer">Where the pointer is in the window's card layer, when
    /// there could be more than one card: without it a card opened from a row of
    /// buttons lands where the last one was.</param>
    internal static void Press(FrameworkElement page, object? source, string fallback, Point? pointer = null)
    {
        (FrameworkElement? control, string feature) = Resolve(page, source as DependencyObject, fallback);
        // If nothing pressable and no feature turned up on the way up, a click on empty space
        // closes any open card.
        if (control is null)
        {
            // A page that is not yet in a window has no card to close.
            if (Window.GetWindow(page) is { } window)
                FeatureCard.Close(window);
        }
        else
            FeatureCard.Show(control, feature, pointer);
    }

    /// <summary>What was clicked, and what it is for: the nearest control that can be
    /// pressed, and the nearest feature attached to any ancestor. Walks the visual tree
    /// so a click on the glyph inside a button still gets the button.</summary>
    internal static (FrameworkElement? Control, string Feature) Resolve(FrameworkElement page, DependencyObject? from, string fallback)
    {
        FrameworkElement? control = null;
        FrameworkElement? anchor = null;
        string? feature = null;
        // The walk stops before the page itself, and anything above it is answered by the
        // fallback.
        for (DependencyObject? at = from; at is not null && at != page; at = Parent(at))
        {
            // The innermost pressable element wins.
            if (control is null && at is FrameworkElement fe && CanBePressed(fe)) control = fe;
            if (feature is null && GetFeature(at) is { } f)
            {
                feature = f;
                // If nothing pressable is found, the card anchors to the element that carries the
                // feature. This stays null when that element is not a FrameworkElement.
                anchor = at as FrameworkElement;
            }
            if (feature is not null && control is not null) break;
        }

        // For example, a glyph in a button inside a row marked with a feature gives the button and
        // the row's feature. Bare padding with no feature above it gives (null, fallback).
        return (control ?? anchor, feature ?? fallback);
    }

    /// <summary>
    /// A hand cursor counts as pressable, which covers clickable panels and images that are not
    /// buttons.
    /// </summary>
    private static bool CanBePressed(FrameworkElement e)
        => e is ButtonBase or TextBoxBase or PasswordBox or Slider
           || e.Cursor == Cursors.Hand;

    /// <summary>The visual parent, or - for things that are not visual, or have no visual
    /// parent - the logical one.</summary>
    private static DependencyObject? Parent(DependencyObject at) => at switch
    {
        Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(at)
            ?? LogicalTreeHelper.GetParent(at),
        _ => LogicalTreeHelper.GetParent(at),
    };

    /// <summary>
    /// Anything that is not a DependencyObject is never in a scrollbar.
    /// </summary>
    private static bool InScrollBar(object source)
    {
        // Besides the bar itself this covers the arrows at its ends, the part between
        // them, and the thumb: anything that moves the page rather than changing a setting.
        for (DependencyObject? at = source as DependencyObject; at is not null; at = Parent(at))
            if (at is ScrollBar) return true;
        return false;
    }
}
