/*
 * Shows the unlock window, which either asks the user to buy the full edition or manages a key
 * already on this PC. The constructor works out which pal speaks from the string it is given: a
 * pal's own name, a window name mapped through Askers, or Bun when neither matches. It then
 * creates the long-lived controls once and calls Build to lay out the body. Build clears and
 * refills the body from Edition.IsFull, so ActivateKey and Remove can call LicenseService,
 * rebuild, and report the result through Say in the same status line. Hover and keyboard focus on
 * GET and NOT NOW swap the pal's sprite and line through SetMood.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DeskPals.App.Licensing;
using DeskPals.App.Pals;

namespace DeskPals.App.Ui;

/// <summary>
/// The unlock window: a locked pal asks to be adopted, "Get it" opens the buy page,
/// and a key can be pasted in here.
/// </summary>
internal sealed class UnlockWindow : PixelWindow
{
    /// <summary>What each pal says when it asks to be adopted (sprites live in <see cref="SpriteFactory"/>).</summary>
    private static readonly Dictionary<string, string> Pleas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Bun"] = "Are you going to adopt me? I'm very fluffy.",
        ["Dot"] = "Can I be your DJ? Pretty please?",
        ["Bumble"] = "Bzz... will you take me home? I'll remember everything.",
        ["Nugget"] = "Cock-a-doodle... will you adopt me?",
        ["Boo"] = "Boo... I mean, please adopt me.",
        ["Pip"] = "Tweet! Can I come home with you?",
        ["Mochi"] = "Will you take me home? I'll cheer for you.",
        ["Ember"] = "I'll deliver anything if you adopt me.",
        ["Lily"] = "Ribbit. Will you adopt me? I keep time.",
        ["Maple"] = "I can fix any text. Will you adopt me?",
        ["Nerd"] = "I have more pages for you. Will you adopt them?",
    };

    /// <summary>Windows that don't belong to one pal: which pal asks for them.</summary>
    private static readonly Dictionary<string, string> Askers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Music"] = "Dot",
        ["Memories"] = "Pip",
        ["Reminders"] = "Bumble",
        ["Diff"] = "Maple",
        ["Diff checker"] = "Maple",
        ["Tasks"] = "Nerd",
        ["Side notes"] = "Nerd",
        ["Passwords"] = "Nerd",
    };

    /// <summary>
    /// The long-form copy shown inside the LEARN MORE drop-down that Build adds in the free layout.
    /// </summary>
    private const string More =
        "The free Desk Pals has Nerd for daily notes and Trolly for your Claude Code sessions. " +
        "The full version adds every other pal, Tasks, Side notes, Passwords, reminders and alarms, " +
        "music with Dot, Pip's photo journal, and the rest of the tools. One payment, no subscription.";

    /// <summary>
    /// A collapsible section: the header toggles a triangle and the body. Starts closed.
    /// </summary>
    private StackPanel DropDown(string header, UIElement content)
    {
        // The body starts hidden, and the arrow below starts at -90 degrees, so a fresh drop-down
        // always looks closed.
        content.Visibility = Visibility.Collapsed;

        // The points draw a triangle pointing down, and rotating it by -90 turns it to point right
        // while the section is closed.
        var arrow = new System.Windows.Shapes.Polygon
        {
            Points = new PointCollection { new(0, 0), new(12, 0), new(6, 7), },
            Fill = Ink,
            Width = 12,
            Height = 7,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(-90),
        };

        // Keeps the body's visibility and the arrow's angle in step: 0 points the arrow down when
        // open, -90 points it right when closed.
        void SetOpen(bool open)
        {
            content.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            ((RotateTransform)arrow.RenderTransform).Angle = open ? 0 : -90;
        }

        var label = new TextBlock { Text = header, Style = (Style)FindResource("Label"), VerticalAlignment = VerticalAlignment.Center, };
        // A transparent background, unlike a null one, lets clicks land anywhere on the bar and
        // not only on the arrow or the text.
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = System.Windows.Media.Brushes.Transparent,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { arrow, label, },
        };

        // Each click flips the state it reads from the body's current visibility, so no separate
        // open flag is kept.
        bar.MouseLeftButtonUp += (_, _) => SetOpen(content.Visibility != Visibility.Visible);
        // Each call registers one more opener, which only ever opens its section and never closes
        // it.
        _openers.Add(() => SetOpen(true));
        // The bar has no text of its own, so the header is given to screen readers as its name.
        System.Windows.Automation.AutomationProperties.SetName(bar, header);

        return new StackPanel { Children = { bar, content, }, };
    }

    /// <summary>One opener per drop-down, so <see cref="ExpandAll"/> can show all the copy.</summary>
    private readonly List<Action> _openers = [];

    /// <summary>
    /// Runs every registered opener, leaving every drop-down open; sections that are already open
    /// just stay open.
    /// </summary>
    internal void ExpandAll()
    {
        foreach (var open in _openers)
        {
            open();
        }
    }

    /// <summary>
    /// The pal resolved in the constructor, whose sprites and plea the window shows.
    /// </summary>
    private readonly PalDef _pal;
    /// <summary>
    /// The raw argument from the constructor, used in the heading when it does not name a pal; it
    /// may be null.
    /// </summary>
    private readonly string _what;

    /// <summary>The pal's line while it pleads.</summary>
    private readonly string _plea;

    // Whether the window was opened for a pal itself
    private readonly bool _isPal;
    /// <summary>
    /// These controls are created once and moved into each new layout by Build, so their handlers
    /// and state survive a rebuild.
    /// </summary>
    private readonly Image _face;
    private readonly TextBlock _phrase;
    private readonly TextBox _key;
    private readonly TextBlock _status;
    private readonly Button _activate;
    private readonly Button _remove;
    private readonly Button _get;
    private readonly Button _notNow;
    private readonly StackPanel _body;

    /// <summary>The pal's face.</summary>
    internal Image Face => _face;

    /// <summary>What the pal is saying right now, for tests to read.</summary>
    internal TextBlock Phrase => _phrase;

    /// <summary>The GET button, which opens the buy page.</summary>
    internal Button GetButton => _get;

    /// <summary>The NOT NOW button, which closes the window.</summary>
    internal Button NotNowButton => _notNow;

    /// <summary>The key box, so a test can type into it without a click.</summary>
    internal TextBox KeyBox => _key;

    /// <summary>Brings the window forward and puts the focus in the key box.</summary>
    internal void FocusKey() => Dispatcher.BeginInvoke(() =>
    {
        // Deferring to Input priority lets pending layout and rendering finish before the window
        // is raised and the key box takes focus.
        Activate();
        _key.Focus();
    }, System.Windows.Threading.DispatcherPriority.Input);

    // What the window is about: the pal's own name for a pal, anything else for a license
    public UnlockWindow(string what)
    {
        Title = "Desk Pals - Licence";
        Width = 560;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/DeskPals.ico"));
        _what = what;
        // Picks the pal in order: a catalog match by Find, using the catalog's own Name; otherwise
        // an Askers entry, so "diff checker" gives Maple because the lookup ignores case;
        // otherwise Bun, which also covers null.
        _pal = PalCatalog.Get(
            what is not null && PalCatalog.Find(what) is { } found ? found.Name :
                what is not null && Askers.TryGetValue(what, out var asker) ? asker : "Bun");
        // True only when the argument itself names a pal, not when a pal is standing in for a
        // window such as Tasks.
        _isPal = what is not null && PalCatalog.Find(what) is not null;
        // The plea is looked up by the resolved name, so a pal missing from Pleas falls back to
        // the generic question.
        _plea = Pleas.TryGetValue(_pal.Name, out var please) ? please : "Are you going to adopt me?";

        _face = new Image { Width = 128, Height = 128, Stretch = Stretch.Uniform, SnapsToDevicePixels = true, };
        _phrase = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 19,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 8, 0, 0),
        };

        // MaxLength stops a paste longer than 80 characters from reaching the box.
        _key = new TextBox { FontSize = 16, MaxLength = 80, VerticalContentAlignment = VerticalAlignment.Center, };

        // Stays hidden until Say is given non-empty text.
        _status = new TextBlock
        {
            Margin = new Thickness(0, 8, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
        };

        // IsDefault lets Enter in the key box press ACTIVATE.
        _activate = new Button
        {
            Content = "ACTIVATE",
            Style = (Style)FindResource("PixelButtonPrimary"),
            IsDefault = true,
            Margin = new Thickness(10, 0, 0, 0),
            Padding = new Thickness(14, 4, 14, 5),
        };

        _remove = new Button { Content = "REMOVE FROM THIS PC", Margin = new Thickness(0, 0, 10, 0), };

        // Opens the buy page; the pal cheers while it is hovered or focused
        _get = new Button
        {
            Style = (Style)FindResource("PixelButtonLilac"),
            Margin = new Thickness(0, 0, 12, 0),
            FontSize = 18,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Height = 54,
            Padding = new Thickness(20, 0, 20, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };

        // GET's content is filled in by Build, because the label depends on the pal and on whether
        // the window is about that pal.
        _get.Click += (_, _) => Locks.OpenBuyPage();
        _get.MouseEnter += (_, _) => SetMood(Mood.Happy);
        _get.MouseLeave += (_, _) => SetMood(Mood.Plead);
        _get.GotKeyboardFocus += (_, _) => SetMood(Mood.Happy);
        _get.LostKeyboardFocus += (_, _) => SetMood(Mood.Plead);

        // Closes the window; the pal looks sad while it is hovered or focused
        _notNow = new Button
        {
            Content = "NOT NOW",
            IsCancel = true,
            Height = 54,
            Padding = new Thickness(20, 0, 20, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 18,
        };

        // IsCancel makes Escape press NOT NOW, which closes the window.
        _notNow.Click += (_, _) => Close();
        _notNow.MouseEnter += (_, _) => SetMood(Mood.Sad);
        _notNow.MouseLeave += (_, _) => SetMood(Mood.Plead);
        _notNow.GotKeyboardFocus += (_, _) => SetMood(Mood.Sad);
        _notNow.LostKeyboardFocus += (_, _) => SetMood(Mood.Plead);
        // Both handlers await the licence call on the UI thread, so the rebuild that follows runs
        // there too.
        _activate.Click += async (_, _) => await ActivateKey();
        _remove.Click += async (_, _) => await Remove();

        // The body panel must exist before Build, which fills it; the outer card is created once
        // and keeps pointing at this same panel.
        _body = new StackPanel();
        Build();

        var column = new Grid { Margin = new Thickness(26, 22, 26, 26), Children = { new ContentControl { Style = (Style)FindResource("PixelCard"), Padding = new Thickness(22), Content = _body, }, }, };

        Content = column;
    }

    /// <summary>A line of text in the pixel type, with breathing room.</summary>
    private TextBlock Text(string text, string style = "Body", Thickness? margin = null) => new()
    {
        Text = text,
        Style = (Style)FindResource(style),
        TextWrapping = TextWrapping.Wrap,
        Margin = margin ?? new Thickness(0),
    };

    /// <summary>How the pal looks and what it says.</summary>
    private enum Mood
    {
        /// <summary>
        /// Plead is the resting mood, and SetMood falls back to it for any value other than Happy
        /// or Sad.
        /// </summary>
        Plead,
        Happy,
        Sad
    }

    private void SetMood(Mood mood)
    {
        // Maps the mood to a sprite pose: Happy shows Laugh, Sad shows Sad, and Plead shows Plead.
        _face.Source = SpriteFactory.Get(_pal)[
            mood switch { Mood.Happy => Pose.Laugh, Mood.Sad => Pose.Sad, _ => Pose.Plead }];
        // Only Happy and Sad have fixed lines; Plead shows the pal's own plea from the
        // constructor.
        _phrase.Text = mood switch { Mood.Happy => "Yay!! Really? Take me home!", Mood.Sad => "Oh... okay. I'll wait right here.", _ => _plea };
    }

    // Rebuilt after a key is activated or removed, so the window flips without a restart
    private void Build()
    {
        // The status line needs no detaching: it always sits directly in _body, so Clear frees it,
        // while the controls listed below sit in nested panels that keep them.
        _body.Children.Clear();
        // The other reused controls sit in panels of the last layout, which they leave first, or
        // adding them to the new one throws.
        foreach (var reused in new FrameworkElement[] { _face, _phrase, _key, _activate, _remove, _get, _notNow })
            (reused.Parent as Panel)?.Children.Remove(reused);

        // The full layout shows only the licence summary, the status line and the REMOVE and CLOSE
        // buttons, then returns before the pleading layout.
        if (Edition.IsFull)
        {
            _body.Children.Add(new DockPanel
            {
                Margin = new Thickness(0, 0, 0, 12),
                Children = { Text("The full Desk Pals is unlocked", "H2"), },
            });
            var licence = LicenseService.Current;
            // Adds " for " and the customer name only when that name is non-empty; a null licence
            // or an empty name gives an empty suffix.
            var who = licence is { Customer: { Length: > 0 } name } ? $" for {name}" : "";
            // A full edition with no current licence is treated as a team build, which needs no
            // key.
            _body.Children.Add(Text(
                LicenseService.Current is null
                    ? "This is a team build: every pal and every page is open, and no key is needed."
                    : $"This PC has a licence key{who}. Every pal and every page is open.",
                "Body"));
            _body.Children.Add(Text("A key works on up to 3 PCs. To use it on another one, remove it here first.", "Soft", new Thickness(0, 8, 0, 0)));
            // The status line sits under the summary, so the message from ActivateKey or Remove
            // shows in this layout.
            _body.Children.Add(_status);
            var bottom = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0),
                Children =
                {
                    _remove,
                    new Button { Content = "CLOSE", IsCancel = true, },
                },
            };

            ((Button)bottom.Children[1]).Click += (_, _) => Close();
            // Children[1] above is the CLOSE button, which the handler casts back to wire its
            // click.
            _body.Children.Add(bottom);
            return;
        }

        // The pal asks first, and the key box comes after
        RenderOptions.SetBitmapScalingMode(_face, BitmapScalingMode.NearestNeighbor);
        _phrase.Foreground = Ink;
        // Each rebuild resets the pal to its pleading face and line.
        SetMood(Mood.Plead);
        // Gives "Bun is part of the full Desk Pals" for a pal, "Unlock the full Desk Pals" for
        // null, and "Tasks is part of the full Desk Pals" for the string "Tasks".
        var heading = _isPal ? $"{_pal.Name} is part of the full Desk Pals" :
            _what is null ? "Unlock the full Desk Pals" : $"{_what} is part of the full Desk Pals";
        var title = Text(heading, "Label", new Thickness(0));
        var words = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(16, 0, 0, 0),
            Children = { title, _phrase, },
        };
        // The face docks left and the words, added last, fill the rest of the row.
        var header = new DockPanel { Children = { _face, words, }, };
        DockPanel.SetDock(_face, Dock.Left);
        _body.Children.Add(header);

        var tour = new Button
        {
            Content = "TAKE THE TOUR",
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(14, 4, 14, 5),
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Left,
        };

        tour.Click += (_, _) =>
        {
            // The window closes before the tour is requested.
            Close();
            Locks.RequestTour();
        };

        // The long-form copy sits in a drop-down, and the key box follows
        _body.Children.Add(DropDown("LEARN MORE", new StackPanel { Children = { Text(More, "Body", new Thickness(0, 8, 0, 0)), tour, }, }));
        // Labels the key entry row that follows.
        _body.Children.Add(Text("ALREADY BOUGHT IT? PASTE YOUR KEY", "Label", new Thickness(0, 12, 0, 6)));

        // ACTIVATE docks right and is added first, so the key box, as the last child, stretches
        // across the remaining width.
        var entry = new DockPanel();
        DockPanel.SetDock(_activate, Dock.Right);
        entry.Children.Add(_activate);
        entry.Children.Add(_key);
        _body.Children.Add(entry);
        _body.Children.Add(_status);

        // A padlock and the price on the GET button
        var padlock = Locks.OpenLockImage(32);
        // The padlock sits 10 pixels left of the price text, centred against it.
        padlock.Margin = new Thickness(0, 0, 10, 0);
        padlock.VerticalAlignment = VerticalAlignment.Center;
        // Shows, for example, "GET BUN  ·  $4.99" for a pal and "GET IT  ·  $4.99" otherwise.
        _get.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                padlock,
                new TextBlock
                {
                    Text = $"{(_isPal ? $"GET {_pal.Name.ToUpperInvariant()}" : "GET IT")}  ·  $4.99",
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        // The button's content is a panel rather than a string, so screen readers get this name
        // instead.
        System.Windows.Automation.AutomationProperties.SetName(
            _get, _isPal ? $"Get {_pal.Name} with the full version" : "Get the full version");

        // NOT NOW docked to the right of GET, on one row
        _notNow.VerticalAlignment = VerticalAlignment.Center;
        // NOT NOW is docked right and added first, so GET, as the last child, fills the rest of
        // the row.
        var getRow = new DockPanel
        {
            Margin = new Thickness(0, 14, 0, 0),
            LastChildFill = true,
        };

        DockPanel.SetDock(_notNow, Dock.Right);
        getRow.Children.Add(_notNow);
        getRow.Children.Add(_get);
        _body.Children.Add(getRow);

        // Payment happens in the browser; this window only opens the buy page and accepts the key
        // afterwards.
        _body.Children.Add(Text("$4.99, one payment. Freemius handles the payment in your browser.", "Soft", new Thickness(0, 14, 0, 0)));

        // Links to the terms, privacy and refund pages
        var legal = Text("", "Soft", new Thickness(0, 4, 0, 0));
        // Builds one line of three links from the Edition page addresses.
        foreach (var (word, address) in new[]
        {
            ("Terms", Edition.TermsUrl),
            ("Privacy", Edition.PrivacyUrl),
            ("Refunds", Edition.RefundsUrl),
        })
        {
            // A separator goes in only before the second and third links, never before the first.
            if (legal.Inlines.Count > 0)
            {
                legal.Inlines.Add(new System.Windows.Documents.Run("   ·   "));
            }

            var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(word))
            {
                ToolTip = address,
                Foreground = Ink,
            };
            // Each loop pass declares its own address, so each link opens its own page.
            link.Click += (_, _) => Locks.Open(address);
            legal.Inlines.Add(link);
        }

        // The legal line closes the free layout.
        _body.Children.Add(legal);
    }

    /// <summary>
    /// Reads the key box, sends it to LicenseService, and reports the outcome in the status line.
    /// </summary>
    private async System.Threading.Tasks.Task ActivateKey()
    {
        // Disabling the button while the call is in flight stops Enter or a second click from
        // sending the key twice.
        _activate.IsEnabled = false;
        Say("Checking your key...", false);

        // The box text is passed exactly as typed, with no trimming.
        var (ok, message) = await LicenseService.ActivateAsync(_key.Text);

        _activate.IsEnabled = true;
        if (ok)
        {
            // On success the window rebuilds first, so the message lands in the new layout; the
            // status line is the same object, so it carries over.
            Build();
            Say(message, false);
        }
        else
        {
            // Failure keeps the current layout and shows the message in red.
            Say(message, true);
        }
    }

    /// <summary>
    /// Asks first, then deactivates and rebuilds whatever the outcome, showing LicenseService's
    /// message.
    /// </summary>
    private async System.Threading.Tasks.Task Remove()
    {
        if (!PixelDialog.Confirm(this,
                "Remove the key?",
                "This PC goes back to the free Desk Pals (Nerd and Trolly). The key is freed, so you can use it on another PC.",
                "Remove",
                "Keep it",
                false))
        {
            // Declining the confirmation leaves the licence and the layout untouched.
            return;
        }

        _remove.IsEnabled = false;
        // The success flag is ignored: the layout is rebuilt from Edition.IsFull either way, and
        // the message alone tells the user what happened.
        var (_, message) = await LicenseService.DeactivateAsync();
        _remove.IsEnabled = true;
        Build();
        Say(message, false);
    }

    private void Say(string text, bool error)
    {
        _status.Text = text;
        // Empty text hides the status line, so no blank gap is left.
        _status.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Errors show in red; anything else uses the same ink as the rest of the text.
        _status.Foreground = error
            ? new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x4A))
            : Ink;
    }

    /// <summary>
    /// A shared dark brush for the arrows, the pal's phrase, the links and normal status text.
    /// </summary>
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x3B, 0x2A, 0x55));
}
