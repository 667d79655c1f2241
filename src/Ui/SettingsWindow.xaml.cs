/*
 * Builds and runs the settings window. The constructor creates the generated controls, fills the
 * pal cards and the size and hoop side radio groups, copies the stored values into the controls,
 * then wires each control so a click writes one field back through Settings.Update. The state
 * shared by the methods is the live settings store plus the _loading flag, which stops radio
 * buttons that are checked during loading from writing their own value back. Every switch with a
 * privacy meaning also calls RefreshPrivacyText, so its explanation matches the new setting.
 * Subscriptions to Edition, Settings and Sessions events are taken in the constructor and dropped
 * again in Closed handlers, and the Claude status and session list are re-read each time the
 * window is activated.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using DeskPals.App.Licensing;
using DeskPals.App.Pals;
using DeskPals.App.Pets;
using DeskPals.App.Previews;
using DeskPals.App.Settings;
using DeskPals.App.Sessions;
using DeskPals.App.Tray;
using DeskPals.App.Util;

namespace DeskPals.App.Ui;

/// <summary>
/// Settings in pixel style: the pals, the Claude Code connection and its sessions,
/// the notes folder, plain English explanations of every privacy related switch,
/// and the about block.
/// </summary>
public partial class SettingsWindow : PixelWindow
{
    /// <summary>
    /// Size choices offered as radio buttons. The number is stored as Settings.Scale, and
    /// LoadValues matches it back against each button's Tag, so a Scale value that appears nowhere
    /// in this list leaves every size choice unchecked.
    /// </summary>
    private static readonly (string Label, int Scale)[] Sizes =
    [
        ("Small", 3),
        ("Normal", 4),
        ("Large", 5),
        ("Extra large", 6),
    ];

    /// <summary>
    /// The shared app services handed in by the caller. The settings store, the Claude connection,
    /// the session list and the notes are all reached through it.
    /// </summary>
    private readonly Services _services;
    /// <summary>
    /// True only while LoadValues copies settings into the controls. The radio button Checked
    /// handlers test it, so checking a button from code does not call Settings.Update.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Maps a pal name to its "On my desk" checkbox, ignoring case like the EnabledPals lookups.
    /// Only unlocked pals are added, so SyncPalToggles never touches a locked card. Each
    /// BuildPalGrid rebuild replaces the entries by name.
    /// </summary>
    internal readonly Dictionary<string, CheckBox> _palToggles = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Tells the PixelWindow base that this window is the Settings navigation target.
    /// </summary>
    protected override NavTarget? NavCurrent => NavTarget.Settings;

    /// <summary>Shortcut to the live settings store.</summary>
    private SettingsStore Settings => _services.Settings;

#pragma warning disable CS8618 // wired in the generated InitializeComponent
    /// <summary>
    /// Order matters here. InitializeComponent must run before any named control is touched, and
    /// the radio groups must exist before LoadValues checks them. WPF raises the Click handlers
    /// attached below only for user input, not when LoadValues sets IsChecked.
    /// </summary>
    public SettingsWindow(Services services)
    {
        InitializeComponent();
        _services = services;
        // The pal cards are built first and read the current EnabledPals for the starting state of
        // their checkboxes.
        BuildPalGrid();
        // This button only sets PalsVisible. SyncPalToggles, attached to Settings.Changed further
        // down, then hides the banner and ticks the enabled pals again.
        ShowPalsButton.Click += (_, _) => Settings.Update(s => s.PalsVisible = true);
        BuildSizeChoices();
        BuildHoopSideChoices();
        LoadValues();

        // Start-up is not kept in settings. Set returns a problem text or null, and the checkbox
        // is then re-read from the registration itself, so a failed change shows the real state
        // rather than the state that was clicked.
        StartWithWindows.Click += (_, _) =>
        {
            // Writing IsChecked == true turns the nullable checkbox value into false for both
            // unchecked and null.
            var problem = StartupRegistration.Set(StartWithWindows.IsChecked == true);
            StartWithWindows.IsChecked = StartupRegistration.IsEnabled();
            if (problem != null)
            {
                PixelDialog.Info(this, "Start with Windows", problem);
            }

            RefreshPrivacyText();
        };
        // The name tag switch has no privacy line, so it only writes the setting.
        ShowNameTags.Click += (_, _) => Settings.Update(s => s.ShowNameTags = ShowNameTags.IsChecked == true);
        BooWatches.Click += (_, _) =>
        {
            Settings.Update(s => s.BooWatchesPc = BooWatches.IsChecked == true);
            RefreshPrivacyText();
        };
        // PasswordBox2 is a checkbox, and it stores ShutEyesForPasswords.
        PasswordBox2.Click += (_, _) =>
        {
            Settings.Update(s => s.ShutEyesForPasswords = PasswordBox2.IsChecked == true);
            RefreshPrivacyText();
        };
        // Hoop on or off has no privacy line, so the text is not refreshed.
        HoopBox.Click += (_, _) =>
        {
            Settings.Update(s => s.HoopEnabled = HoopBox.IsChecked == true);
        };
        ClipBox.Click += (_, _) =>
        {
            Settings.Update(s => s.BunHoldsClipboard = ClipBox.IsChecked == true);
        };
        AmbientBox.Click += (_, _) =>
        {
            Settings.Update(s => s.AmbientRemarks = AmbientBox.IsChecked == true);
            RefreshPrivacyText();
        };
        DanceBox.Click += (_, _) =>
        {
            Settings.Update(s => s.DanceToMusic = DanceBox.IsChecked == true);
            RefreshPrivacyText();
        };
        FullscreenBox.Click += (_, _) =>
        {
            Settings.Update(s => s.FullscreenPrompt = FullscreenBox.IsChecked == true);
            RefreshPrivacyText();
        };
        UseHotkeys.Click += (_, _) =>
        {
            Settings.Update(s => s.Hotkeys = UseHotkeys.IsChecked == true);
            RefreshPrivacyText();
        };
        // Quitting goes through a confirmation first. The actual shutdown is left to whoever
        // subscribes to QuitRequested.
        QuitButton.Click += (_, _) => AskToQuit();
        SmartBox.Click += (_, _) => Settings.Update(s => s.SmartReminders = SmartBox.IsChecked == true);
        // The reminder time is committed only when focus leaves the box or Enter is pressed, never
        // on each keystroke, so a half typed time is never parsed.
        RemindAtBox.LostKeyboardFocus += (_, _) => CommitRemindAt();
        RemindAtBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                CommitRemindAt();
                // Marking Enter as handled keeps the key from reaching other handlers further up
                // the element tree.
                e.Handled = true;
            }
        };

        OpenSettingsFolder.Click += (_, _) => OpenFolder(AppPaths.DataDir);
        OpenLogFolder.Click += (_, _) => OpenFolder(AppPaths.LogDir);
        DeleteData.Click += (_, _) => DeleteMyData();

        ConnectButton.Click += (_, _) => ConnectClaude();
        DisconnectButton.Click += (_, _) => DisconnectClaude();
        // The explanation card switches between Visible and Collapsed. Collapsed also gives up its
        // space in the layout.
        ExplainToggle.Click += (_, _) =>
            ExplainCard.Visibility = ExplainCard.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        // The explanation is fixed text, except for the Store-only warning that is added when
        // Package.IsStore is true.
        ConnectExplain.Text = "Claude Code lets programs run a small command when something happens in a session. Connect adds one such command for each of six events (session start, prompt sent, tool used, notification, finished, session end) to Claude Code's own settings file. The command saves a tiny note into a local folder: the session id, the folder name and, for notifications, their kind. It never saves what you typed, what Claude replied, or any file contents. Before the first change a backup is saved next to the file, and Disconnect removes exactly what Connect added. Claude Code runs the command with Git Bash, which it needs on Windows anyway." + (Package.IsStore
            ? " Press Disconnect before you uninstall: Windows removes a Store app without giving it a chance to tidy up. If you forget, the command does nothing once the app is gone."
            : "");
        // Shows the command that HookCommand.Build produces for the "prompt" event. The Store flag
        // is passed in, so the preview follows the install type.
        CommandPreview.Text = HookCommand.Build("prompt", Package.IsStore);

        ChangeNotesFolder.Click += (_, _) => ChooseNotesFolder();
        // Resetting stores an empty NotesFolder. The folder shown afterwards is whatever
        // _services.NotesFolder reports for that empty setting.
        ResetNotesFolder.Click += (_, _) =>
        {
            Settings.Update(s => s.NotesFolder = "");
            RefreshNotes();
            RefreshPrivacyText();
        };
        OpenNotesFolder.Click += (_, _) =>
        {
            // The folder is created before Explorer opens it, because the notes folder may not
            // exist yet. CreateDirectory does nothing when the folder is already there.
            System.IO.Directory.CreateDirectory(_services.NotesFolder);
            OpenFolder(_services.NotesFolder);
        };
        OpenTodayNote.Click += (_, _) =>
        {
            // The path is wrapped in quotes so that a path containing spaces reaches Notepad as
            // one argument.
            Process.Start(new ProcessStartInfo("notepad.exe", "\"" + _services.Notes.TodayFile() + "\"")
            {
                UseShellExecute = true,
            });
        };

        var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        VersionTag.Content = "VERSION " + version;

        StyleLicenceButton();
        LicenceButton.Click += (_, _) => Locks.Ask(this, null);
        TourButton.Click += (_, _) => Locks.RequestTour();

        // BeginInvoke queues the restyle on this window's UI thread, whichever thread raises the
        // event. The delegate is kept in a variable so the same instance can be removed on Closed;
        // otherwise the event, reached through the type, would keep the closed window referenced.
        Action licenceChanged = () => Dispatcher.BeginInvoke(StyleLicenceButton);
        Edition.Changed += licenceChanged;
        Closed += (_, _) => Edition.Changed -= licenceChanged;

        // The about block always shows Nerd's idle sprite.
        AboutOwl.Source = SpriteFactory.Get(PalCatalog.Get("Nerd"))[Pose.Idle];

        // One line, with the site as a clickable link (handed to the browser).
        var copyright = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
            ?.Replace("©", "(c)") ?? "";
        var domain = new Hyperlink(new Run("store.example"))
        {
            NavigateUri = new Uri("https://store.example"),
            ToolTip = "https://store.example",
        };
        domain.RequestNavigate += (_, e) =>
        {
            try
            {
                // UseShellExecute hands the address to the default browser. Without it,
                // Process.Start would try to run the address as a program.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
                // No browser in front is no reason to throw; the address is written out above.
            }

            // Handled is set even when starting the browser failed, so the event goes no further
            // up the tree.
            e.Handled = true;
        };
        CopyrightText.Inlines.Add(new Run(copyright + "  -  "));
        CopyrightText.Inlines.Add(domain);
        DistributionText.Text = "The Desk Pals is distributed only by store.example and the Microsoft Store. No other company or person has the right to sell, share or distribute it.";

        // These subscriptions last as long as the window. Each one is undone by a Closed handler
        // below.
        _services.Sessions.Changed += OnSessionsChanged;
        Settings.Changed += SyncPalToggles;
        // An edition change can lock or unlock pals, so the whole grid is rebuilt rather than
        // restyled.
        Action rebuildPals = () => Dispatcher.BeginInvoke(BuildPalGrid);
        Edition.Changed += rebuildPals;
        Closed += (_, _) => Edition.Changed -= rebuildPals;
        Closed += (_, _) => Settings.Changed -= SyncPalToggles;
        Closed += (_, _) => _services.Sessions.Changed -= OnSessionsChanged;
        // Each activation re-reads the connection status, so changes to the settings file made
        // outside the app show up when the user comes back to this window.
        Activated += (_, _) => RefreshClaude();

        // Initial fill of the Claude status, the notes folder, the privacy lines and the pal
        // ticks. Later pal changes arrive through the Settings.Changed handler.
        RefreshClaude();
        RefreshNotes();
        RefreshPrivacyText();
        SyncPalToggles();
    }

    /// <summary>Choose which tab the window shows when a tray item asked for one.</summary>
    public void SelectTab(SettingsTab tab)
    {
        // The cast relies on the order of SettingsTab values matching the order of the tabs, so
        // value 0 selects the first tab.
        Tabs.SelectedIndex = (int)tab;
    }

    // Resource keys already end in "Brush", so look them up by name as-is.
    private Brush Res(string key) => (Brush)FindResource(key);

    private void LoadValues()
    {
        // While _loading is true, checking a radio button below does not write its value back
        // through Settings.Update.
        _loading = true;
        StartWithWindows.IsChecked = StartupRegistration.IsEnabled();
        ShowNameTags.IsChecked = Settings.Current.ShowNameTags;
        UseHotkeys.IsChecked = Settings.Current.Hotkeys;
        SmartBox.IsChecked = Settings.Current.SmartReminders;
        // The time box is left alone while the user is typing in it, so a reload does not
        // overwrite a half typed time.
        if (!RemindAtBox.IsKeyboardFocusWithin)
        {
            RemindAtBox.Text = JobLogic.ClockText(Settings.Current.RemindAt);
        }

        BooWatches.IsChecked = Settings.Current.BooWatchesPc;
        DanceBox.IsChecked = Settings.Current.DanceToMusic;
        AmbientBox.IsChecked = Settings.Current.AmbientRemarks;
        HoopBox.IsChecked = Settings.Current.HoopEnabled;
        ClipBox.IsChecked = Settings.Current.BunHoldsClipboard;
        // Each hoop radio button carries its side string in Tag. The one equal to HoopSide is
        // checked and the others are cleared, so "auto" checks FAR SIDE.
        foreach (RadioButton choice in HoopSideChoices.Children)
        {
            choice.IsChecked = (string)choice.Tag == Settings.Current.HoopSide;
        }

        PasswordBox2.IsChecked = Settings.Current.ShutEyesForPasswords;
        FullscreenBox.IsChecked = Settings.Current.FullscreenPrompt;
        // Scale is matched the same way, so Scale 4 checks NORMAL.
        foreach (RadioButton c in SizeChoices.Children)
        {
            c.IsChecked = (int)c.Tag == Settings.Current.Scale;
        }

        // This is cleared only after every control is set, so no Checked handler in between can
        // write a value back.
        _loading = false;
    }

    /// <summary>
    /// Quit Desk Pals, asking first.
    /// </summary>
    public event Action? QuitRequested;

    /// <summary>
    /// Asks before quitting. The true passed to Confirm matches the delete dialog, while Connect
    /// passes false.
    /// </summary>
    private void AskToQuit()
    {
        if (!PixelDialog.Confirm(this, "Quit The Desk Pals?",
                "The pals leave the desk, and reminders and alarms stop until you start Desk Pals again.",
                "Quit", "Stay", true))
        {
            return;
        }

        // With no subscriber, a confirmed quit does nothing more.
        QuitRequested?.Invoke();
    }

    /// <summary>
    /// Nugget's alarm time: read only when the box is left, never while a
    /// time is half typed, and a time nobody can read puts the last good one back.
    /// </summary>
    internal void CommitRemindAt()
    {
        // ParseClock returns null for any text it cannot read.
        var parsed = JobLogic.ParseClock(RemindAtBox.Text);
        // Settings are written only when the parsed time differs from the stored one, so leaving
        // the box unchanged raises no update.
        if (parsed != null && parsed != Settings.Current.RemindAt)
        {
            Settings.Update(s => s.RemindAt = parsed);
        }

        // The hint appears only for text that cannot be read, and it is cleared again by the next
        // good entry.
        RemindAtNote.Text = parsed == null ? "Try 9 AM, 8:30 or 18:00." : "";
        // The box is always rewritten from the stored value. A good entry comes back in ClockText
        // form, and an unreadable one is replaced by the last stored time.
        RemindAtBox.Text = JobLogic.ClockText(Settings.Current.RemindAt);
    }

    /// <summary>
    /// Far side is stored as "auto". The labels are shown upper-cased, while Tag keeps the
    /// lowercase value that LoadValues compares against.
    /// </summary>
    private void BuildHoopSideChoices()
    {
        (string Label, string Side)[] choices =
        [
            ("Far side", "auto"),
            ("Left", "left"),
            ("Right", "right"),
        ];
        foreach (var (label, side) in choices)
        {
            var choice = new RadioButton
            {
                Content = label.ToUpperInvariant(),
                Tag = side,
                GroupName = "hoopside",
                Style = (Style)FindResource("PixelChoice"),
            };
            // Only Checked is handled, because the group clears the other buttons by itself, and
            // _loading blocks writes during LoadValues.
            choice.Checked += (_, _) =>
            {
                if (!_loading)
                {
                    Settings.Update(s => s.HoopSide = side);
                }
            };
            HoopSideChoices.Children.Add(choice);
        }
    }

    private void BuildSizeChoices()
    {
        // Same pattern as the hoop choices: the label is upper-cased, the scale goes into Tag, and
        // the shared group name makes the buttons exclusive.
        foreach (var (label, scale) in Sizes)
        {
            var choice = new RadioButton
            {
                Content = label.ToUpperInvariant(),
                Tag = scale,
                GroupName = "size",
                Style = (Style)FindResource("PixelChoice"),
            };
            // The scale is captured per button, so each handler writes its own value.
            choice.Checked += (_, _) =>
            {
                if (!_loading)
                {
                    Settings.Update(s => s.Scale = scale);
                }
            };
            SizeChoices.Children.Add(choice);
        }
    }

    private void BuildPalGrid()
    {
        // Clears and rebuilds every card. The index delays each card's bob by 0.3 s, so the third
        // card (index 2) starts 0.6 s late.
        PalGrid.Children.Clear();
        var index = 0;
        foreach (var pal in PalCatalog.CrewPals)
        {
            PalGrid.Children.Add(BuildPalCard(pal, index++));
        }
    }

    /// <summary>
    /// Keep the pal checkboxes in sync with the settings, so they never show a stale "on".
    /// </summary>
    private void SyncPalToggles()
    {
        // The banner is shown exactly when the pals are hidden.
        HiddenBanner.Visibility = Settings.Current.PalsVisible ? Visibility.Collapsed : Visibility.Visible;
        foreach (var pair in _palToggles)
        {
            // A box is ticked only when the pals are visible and its name is in EnabledPals.
            // Hiding the pals therefore unticks every box without changing EnabledPals.
            pair.Value.IsChecked = Settings.Current.PalsVisible
                                   && Settings.Current.EnabledPals.Contains(pair.Key, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Applies one checkbox click inside a single update. For example, with the pals hidden and
    /// {Nerd, Trolly} enabled, ticking Trolly clears the set, adds Trolly and shows the pals,
    /// leaving only {Trolly}. Unticking never changes PalsVisible.
    /// </summary>
    private void PalToggle(bool value, string pal)
    {
        Settings.Update(s =>
        {
            // While the pals are hidden, picking one starts the set afresh with
            // just that pal and shows the pals again.
            if (!s.PalsVisible)
            {
                s.EnabledPals.Clear();
            }

            // Removing before the conditional Add means that ticking a pal already listed under
            // the same name does not add it a second time.
            s.EnabledPals.Remove(pal);
            if (value)
            {
                s.EnabledPals.Add(pal);
                s.PalsVisible = true;
            }
        });
    }

    private FrameworkElement BuildPalCard(PalDef pal, int index)
    {
        // Builds one card. On top is a 150-high stage with the floor and the idle sprite; below it
        // come the name, role, description and friend line, then either the desk checkbox or an
        // UNLOCK button, depending on whether the edition has this pal free.
        var preview = new Image
        {
            Source = SpriteFactory.Get(pal)[Pose.Idle],
            Width = 112,
            Height = 112,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 16),
            RenderTransform = new TranslateTransform(),
        };
        // Nearest neighbour scaling keeps the sprite's pixels sharp at 112 px instead of blurring
        // them.
        RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.NearestNeighbor);
        // The bob runs only when Windows has client area animation turned on.
        if (SystemParameters.ClientAreaAnimation)
        {
            // Two discrete key frames give a hard two-step bob: y stays at 0 for the first 0.6 s,
            // then at -6 (six units up) for the rest of each 1.2 s cycle.
            var bobAnimation = new DoubleAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(1.2),
                RepeatBehavior = RepeatBehavior.Forever,
                BeginTime = TimeSpan.FromSeconds(index * 0.3),
            };
            bobAnimation.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            bobAnimation.KeyFrames.Add(new DiscreteDoubleKeyFrame(-6, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.6))));
            ((TranslateTransform)preview.RenderTransform).BeginAnimation(TranslateTransform.YProperty, bobAnimation);
        }

        var floor = new Border
        {
            Height = 28,
            Background = Res("FloorBrush"),
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        // This decides both the grey, locked look and whether the card offers a checkbox or an
        // UNLOCK button.
        var locked = !Edition.PalIsFree(pal.Name);

        var stage = new Grid();
        stage.Children.Add(floor);
        stage.Children.Add(preview);
        if (locked)
        {
            // Locked in the free edition: greyed out, with a lock at the corner.
            if (preview.Source is BitmapSource sprite)
            {
                // Only a BitmapSource can be muted. Any other image type keeps its colours.
                preview.Source = PixelIcons.Muted(sprite);
            }
            // Replacing the transform detaches the sprite from the animated TranslateTransform, so
            // a locked sprite does not bob even when animation is on.
            preview.RenderTransform = Transform.Identity;   // the greyed shape stays put

            // The large lock sits in the stage's top-right corner, above the sprite, because it is
            // added last.
            var bigLock = Locks.LockImage(34, null);
            bigLock.HorizontalAlignment = HorizontalAlignment.Right;
            bigLock.VerticalAlignment = VerticalAlignment.Top;
            bigLock.Margin = new Thickness(0, 12, 14, 0);
            stage.Children.Add(bigLock);
        }

        var stageBorder = new Border
        {
            Height = 150,
            Background = Res("PanelBrush"),
            BorderBrush = Res("InkBrush"),
            BorderThickness = new Thickness(0, 0, 0, 4),
            Child = stage,
        };

        var name = new TextBlock { Text = pal.Name, Style = (Style)FindResource("H2") };
        var role = new ContentControl
        {
            Style = (Style)FindResource("PixelTag"),
            Content = pal.Role,
            Margin = new Thickness(0, 6, 0, 0),
        };
        var description = new TextBlock
        {
            Text = pal.Description,
            Style = (Style)FindResource("Body"),
            Margin = new Thickness(0, 10, 0, 0),
        };
        var friend = new TextBlock
        {
            Text = "Best friend: " + pal.Friend,
            Style = (Style)FindResource("Soft"),
            Margin = new Thickness(0, 8, 0, 0),
        };

        // The starting tick follows the same rule as SyncPalToggles: pals visible and the name in
        // EnabledPals.
        var toggle = new CheckBox
        {
            Content = "On my desk",
            IsChecked = Settings.Current.PalsVisible
                        && Settings.Current.EnabledPals.Contains(pal.Name, StringComparer.OrdinalIgnoreCase),
            Margin = new Thickness(0, 14, 0, 0),
        };
        // Locked pals still get a checkbox object, but it is never added to the card or to the
        // sync map.
        if (!locked)
        {
            _palToggles[pal.Name] = toggle;
        }

        // Click fires after WPF has already toggled IsChecked, so the handler passes the new
        // state.
        toggle.Click += (_, _) => PalToggle(toggle.IsChecked == true, pal.Name);

        var cardBody = new StackPanel { Margin = new Thickness(16, 14, 16, 16) };
        cardBody.Children.Add(name);
        cardBody.Children.Add(role);
        cardBody.Children.Add(description);
        cardBody.Children.Add(friend);

        // lockedCard is captured by the local function and is set only once the card exists. For
        // locked pals, both the UNLOCK button and the card click show the feature card for "pal."
        // plus the pal name.
        ContentControl? lockedCard = null;
        void showPalFeature() =>
            FeatureCard.Show(lockedCard, "pal." + pal.Name);

        if (locked)
        {
            var unlock = new Button
            {
                Content = "UNLOCK",
                Margin = new Thickness(0, 14, 0, 0),
                Padding = new Thickness(10, 4, 10, 5),
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            unlock.Click += (_, _) => showPalFeature();
            cardBody.Children.Add(unlock);
        }
        else
        {
            cardBody.Children.Add(toggle);
        }

        // The card has zero padding so that the stage border runs to the card's edges, while
        // cardBody keeps its own margin.
        var card = new ContentControl
        {
            Style = (Style)FindResource("PixelCard"),
            Width = 268,
            Margin = new Thickness(0, 0, 22, 14),
            Padding = new Thickness(0),
            Content = new StackPanel { Children = { stageBorder, cardBody } },
        };
        if (locked)
        {
            lockedCard = card;
            // The hand cursor marks the whole locked card as clickable.
            card.Cursor = Cursors.Hand;
            card.MouseLeftButtonUp += (_, _) => showPalFeature();
        }

        return card;
    }

    // ---- Claude Code connection ----

    private void RefreshClaude()
    {
        // Maps the connection status to a heading and a detail line, and decides which buttons
        // work. Connect is disabled only when already connected or when the file is unreadable.
        // Disconnect is enabled only when Desk Pals or prototype entries are present.
        var status = _services.Claude.GetStatus();
        var path = _services.Claude.SettingsPath;
        string stateText, detail;
        switch (status)
        {
            case ConnectionStatus.Connected:
                stateText = "CONNECTED";
                detail = "New and running Claude Code sessions show up as pals. Hooks load when a session starts, so sessions that were already open may need a restart.";
                break;
            case ConnectionStatus.NotConnected:
                stateText = "NOT CONNECTED";
                detail = "Nothing has been changed in " + path + ".";
                break;
            case ConnectionStatus.NotInstalled:
                stateText = "CLAUDE CODE SETTINGS NOT FOUND";
                detail = "Expected at " + path + ". Install Claude Code and start it once, or press Connect to create the file.";
                break;
            case ConnectionStatus.Partial:
                stateText = "PARTLY CONNECTED";
                detail = "Some Desk Pals entries are missing. Press Connect to repair them.";
                break;
            case ConnectionStatus.Legacy:
                stateText = "OLD PROTOTYPE HOOKS FOUND";
                detail = "Hooks from the earlier PowerShell prototype are present. Connect replaces them with the new ones.";
                break;
            // Any status not listed above lands here, including Unreadable. The path is quoted so
            // the user can find the file.
            default:
                stateText = "SETTINGS FILE UNREADABLE";
                detail = path + " could not be read as JSON, so it will not be touched. Fix or delete it, then try again.";
                break;
        }

        ClaudeStatus.Text = stateText;
        ClaudeDetail.Text = detail;
        ConnectButton.IsEnabled = status is not (ConnectionStatus.Connected or ConnectionStatus.Unreadable);
        DisconnectButton.IsEnabled = status is ConnectionStatus.Connected or ConnectionStatus.Partial or ConnectionStatus.Legacy;
        // The session list is rebuilt here as well, so activating the window refreshes both.
        RefreshSessions();
    }

    private void ConnectClaude()
    {
        var path = _services.Claude.SettingsPath;
        // Nothing is written unless the user confirms. The dialog names the file path before the
        // change is made.
        if (!PixelDialog.Confirm(this, "Connect to Claude Code",
                "This adds six small entries to Claude Code's settings file:\n\n" + path +
                "\n\n- A backup is saved first, next to the file.\n- Only the session id, the folder name and the notification kind are ever recorded. Never your prompts or code.\n- Disconnect removes exactly these entries again.\n\nContinue?",
                "Connect", "Not now", false))
        {
            return;
        }

        // Connect reports its own outcome message, which is shown as is. The status is then
        // re-read rather than assumed from the result.
        var result = _services.Claude.Connect();
        PixelDialog.Info(this, "Connect to Claude Code", result.Message);
        RefreshClaude();
    }

    private void DisconnectClaude()
    {
        // Disconnect runs without a confirmation. The button is enabled only for statuses that
        // have entries to remove.
        var result = _services.Claude.Disconnect();
        PixelDialog.Info(this, "Disconnect from Claude Code", result.Message);
        RefreshClaude();
    }

    // ---- Claude sessions ----

    private void OnSessionsChanged(SessionInfo info, SessionChange change)
    {
        // Any change rebuilds the whole list; the session and change arguments are not used.
        RefreshSessions();
    }

    private void RefreshSessions()
    {
        SessionList.Children.Clear();
        // Sorting by project keeps the rows in a stable order between rebuilds.
        var sessions = _services.Sessions.Sessions.OrderBy(s => s.Project).ToList();
        // An empty list shows a single hint line instead of rows.
        if (sessions.Count == 0)
        {
            SessionList.Children.Add(new TextBlock
            {
                Text = "No sessions yet. Start Claude Code (or send it a prompt) and its pal appears.",
                Style = (Style)FindResource("Soft"),
            });
            return;
        }

        foreach (var session in sessions)
        {
            SessionList.Children.Add(BuildSessionRow(session));
        }
    }

    private FrameworkElement BuildSessionRow(SessionInfo s)
    {
        // A session whose pal name is not found in the catalog is drawn as Trolly.
        var pal = PalCatalog.Find(s.Pal) ?? PalCatalog.Get("Trolly");
        var preview = new Image
        {
            Source = SpriteFactory.Get(pal)[Pose.Idle],
            Width = 48, Height = 48, Margin = new Thickness(0, 0, 14, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.NearestNeighbor);

        // The tag colour follows the state. All waiting kinds are amber, with the text naming
        // permission or question when known, and any other state shows as IDLE in lilac.
        var (stateText, brushKey) = s.State switch
        {
            SessionState.Working => ("WORKING", "BlueBrush"),
            SessionState.Waiting => (s.Kind switch
            {
                WaitKind.Permission => "NEEDS PERMISSION",
                WaitKind.Question => "HAS A QUESTION",
                _ => "WAITING FOR YOU",
            }, "AmberBrush"),
            SessionState.Done => ("FINISHED", "MintBrush"),
            _ => ("IDLE", "LilacBrush"),
        };
        var stateTag = new Border
        {
            Background = Res(brushKey), BorderBrush = Res("InkBrush"), BorderThickness = new Thickness(2),
            Padding = new Thickness(8, 1, 8, 2), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0),
            Child = new TextBlock { Text = stateText, FontSize = 12.5 },
        };

        // When WindowExists is false, a zero handle reads as "window unknown" and any other handle
        // as "window closed".
        var windowText = Native.WindowExists(s.Hwnd) ? "window open" : s.Hwnd == 0 ? "window unknown" : "window closed";
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = s.Project, Style = (Style)FindResource("H3") });
        info.Children.Add(new TextBlock { Text = pal.Name + "  -  " + windowText, Style = (Style)FindResource("Soft") });
        info.Children.Add(stateTag);

        // GO is enabled only if the window existed when this row was built.
        var go = new Button
        {
            Content = "GO",
            Margin = new Thickness(10, 0, 8, 0),
            IsEnabled = Native.WindowExists(s.Hwnd),
            VerticalAlignment = VerticalAlignment.Center,
        };
        go.Click += (_, _) => Native.Focus(s.Hwnd);

        var remove = new Button
        {
            Content = "REMOVE",
            Style = (Style)FindResource("PixelButtonPink"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The id is copied into a local, so REMOVE works on the session id rather than on the row.
        var id = s.Id;
        remove.Click += (_, _) => _services.Sessions.Remove(id);

        // Columns are the sprite (Auto), the info (star-sized, taking the spare width), then GO
        // and REMOVE (Auto). The preview stays in the default column 0.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(info, 1);
        Grid.SetColumn(go, 2);
        Grid.SetColumn(remove, 3);
        row.Children.Add(preview);
        row.Children.Add(info);
        row.Children.Add(go);
        row.Children.Add(remove);

        return new ContentControl
        {
            Style = (Style)FindResource("PixelCard"),
            Content = row,
            Margin = new Thickness(0, 0, 0, 12),
            Padding = new Thickness(14, 10, 14, 10),
        };
    }

    // ---- notes folder ----

    private void RefreshNotes()
    {
        // The box shows the folder the notes service resolves, not the raw setting, which may be
        // empty.
        NotesFolderBox.Text = _services.NotesFolder;
    }

    private void ChooseNotesFolder()
    {
        // The dialog starts in the current folder only if that folder exists. An empty
        // InitialDirectory leaves the starting place to the dialog.
        var dialog = new OpenFolderDialog
        {
            Title = "Choose where Nerd keeps your notes",
            InitialDirectory = Directory.Exists(_services.NotesFolder) ? _services.NotesFolder : "",
        };
        // ShowDialog returns false or null on cancel, and either one leaves the setting unchanged.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        Settings.Update(s => s.NotesFolder = dialog.FolderName);
        RefreshNotes();
        RefreshPrivacyText();
    }

    // ---- privacy explanations ----

    private void RefreshPrivacyText()
    {
        // Rewrites every privacy line from the current settings, the connection status, the
        // licence state and the install type. It is called after each change that alters what one
        // of these lines says.
        SettingsPathText.Text = "-  Your choices (which pals, size, name tags): " + AppPaths.SettingsFile;
        // Store installs also name the separate inbox folder under SharedDir.
        SessionsPathText.Text = "-  The list of Claude sessions, and a short inbox of events that is emptied as it is read: " + AppPaths.DataDir + (Package.IsStore ? " (the inbox is in " + Path.Combine(AppPaths.SharedDir, "inbox") + ")" : "");
        LogPathText.Text = "-  A small problem log, only ever stored on this PC: " + AppPaths.LogDir;
        NotesPathText.Text = "-  Your notes, as Markdown files you own: " + _services.NotesFolder;
        // Partial counts as connected here, because some hook entries are still in the settings
        // file.
        var connected = _services.Claude.GetStatus() is ConnectionStatus.Connected or ConnectionStatus.Partial;
        ClaudePathText.Text = connected
            ? "-  Six small hook entries in Claude Code's settings (" + _services.Claude.SettingsPath + "). Disconnect removes them."
            : Package.IsStore
                ? "-  Claude Code: this Store app is not connected, and has added nothing to its settings."
                : "-  Nothing in Claude Code's settings: you have not connected it.";
        MemoriesPathText.Text = "-  Photos and videos you paste into Pip's Memories (shrunk copies, plus the original of an edited photo) and what you wrote under them: " + Path.Combine(AppPaths.MemoryRoot, "memories") + ". They never leave this PC.";
        // The wording depends on whether LicenseService.Current holds a licence. Both branches
        // name the same license.json path.
        LicencePathText.Text = LicenseService.Current != null
            ? "-  Your licence key and the install number Freemius gave this PC, so the app knows it is unlocked: " + Path.Combine(AppPaths.SharedDir, "license.json") + ". The key, a random code made on this PC (kept in device.uid beside it) and a short random label go to Freemius once when you activate it, and once more if you remove it; never otherwise. No Freemius secret or token is ever kept."
            : "-  No licence key: this is the free edition. If you enter one it is kept in " + Path.Combine(AppPaths.SharedDir, "license.json") + ".";
        // Start-up wording depends on the live registration and on the install type, because the
        // Store build uses a start-up task rather than a Run entry.
        StartupText.Text = StartupRegistration.IsEnabled()
            ? Package.IsStore
                ? "-  \"Start with Windows\" is ON: Windows starts this app's start-up task when you sign in. You can also turn it off in Task Manager."
                : "-  \"Start with Windows\" is ON: one entry under HKEY_CURRENT_USER\\...\\Run named DeskPals."
            : "-  \"Start with Windows\" is OFF: Desk Pals does not start by itself.";

        RecordingText.Text = "-  Pip's voice recorder uses the microphone only from when you press it until you press stop; the sound file goes to Documents\\Desk Pals Recordings and stays on this PC. While it records, the app reads how loud the microphone is to draw the waves over Pip, and a quiet recording is turned up before it is saved. Pip's screenshot and screen recording buttons press Windows' own shortcuts: Windows does the capturing and saving. On Windows 11, after the recording button, the app reads Windows' note of whether Snipping Tool is capturing, to show a REC card whose pause and stop buttons press Snipping Tool's own; while it is up the app reads the words on Snipping Tool's pause button.";
        UninstallText.Text = Package.IsStore
            ? "-  Uninstalling removes the app, its settings, reminders, alarms and log. Your notes, recordings and Pip's journal in Documents stay, and so does " + AppPaths.SharedDir + " (your licence and this PC's code, so that installing again does not use another of the key's places). To use the key on another PC, remove it first. If you connected Claude Code, press Disconnect first."
            : "-  Uninstalling removes the program, its start-up entry and its Claude Code hooks, and offers to remove your settings, log and licence file. Your notes, recordings and Pip's journal stay. To use the key on another PC, remove it first.";
        // Each switch chooses between an ON sentence that says what is read and an OFF sentence
        // that says it is not read.
        AmbientText.Text = Settings.Current.AmbientRemarks
            ? "-  Comments are ON, at most one every twelve minutes: the app checks every five minutes how long since you last touched the keyboard or mouse (never what you type), reads the brightness number from your power plan, and, when sound starts, compares the title of the window in front with a list of video sites and players, once, without keeping it."
            : "-  Comments are OFF: the app does not check screen time, brightness or what is playing.";
        PasswordText.Text = Settings.Current.ShutEyesForPasswords
            ? "-  Eyes-shut is ON: the app asks Windows one question about the box that has focus, whether it is a password field, and nothing else. It never reads what you type or what is in the box."
            : "-  Eyes-shut is OFF: the app does not look at which box has focus.";
        // Built from three switches plus a fixed ending. For example, dancing off, full-screen on
        // and clipboard off gives the dancing OFF sentence, then the full-screen notice, then "
        // Bun's clipboard is OFF.", then the fixed text.
        SoundText.Text = (Settings.Current.DanceToMusic
                             ? "-  Dancing is ON: the app reads one number, how loud the speakers are right now, and never records or listens to any sound. "
                             : "-  Dancing is OFF: the app does not look at the speakers. ")
                         + (Settings.Current.FullscreenPrompt
                             ? "It also notices when a program covers the whole screen (only the window's size), to offer to hide the pals."
                             : "Full-screen detection is OFF.")
                         + (Settings.Current.BunHoldsClipboard
                             ? " Bun's clipboard is ON: the app notes only whether you copied text or a picture; what you copied is read only when you click Bun's icon, and is never stored or sent."
                             : " Bun's clipboard is OFF.")
                         + " Dot plays only the songs you add: where each file is kept is in your settings file, and nothing is uploaded or recorded. Bumble's reminders and Nugget's alarm time are kept in your settings file too. Reminders from notes: your lines are read on this PC only, to spot days and times; a reminder you confirm keeps its short title and time there, and a fingerprint of its line, not the line itself.";
        // Boo's line depends only on BooWatchesPc.
        BooText.Text = Settings.Current.BooWatchesPc
            ? "-  Boo is ON: every 20 seconds it reads the program names and the memory and processor numbers Task Manager shows, only to comment on them. Nothing is stored or sent."
            : "-  Boo's PC watching is OFF: the app does not look at what is running.";
    }

    // ---- your data ----

    private static void OpenFolder(string path)
    {
        // The path is quoted so that a path with spaces opens in Explorer as one folder.
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + path + "\"")
        {
            UseShellExecute = true,
        });
    }

    private void DeleteMyData()
    {
        // After confirmation, this turns off start-up, deletes the log files one by one, removes
        // every session and the sessions file, then resets the settings and redraws the window. A
        // log file that cannot be deleted is logged and marks the result incomplete without
        // stopping the others. Any other exception skips the remaining file steps, but the
        // settings are reset even then.
        if (!PixelDialog.Confirm(this, "Delete my data",
                "This deletes your saved settings, the saved list of Claude sessions and the local log, and turns off \"Start with Windows\".\n\nYour notes are never deleted, and Claude Code's settings are not changed (use Disconnect for that).\n\nContinue?",
                "Delete", "Keep it", true))
        {
            return;
        }

        // The problem text returned by Set is not checked here.
        StartupRegistration.Set(false);
        var incomplete = false;
        try
        {
            if (Directory.Exists(AppPaths.LogDir))
            {
                foreach (var file in Directory.EnumerateFiles(AppPaths.LogDir))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Could not delete " + file, ex);
                        incomplete = true;
                    }
                }
            }

            // ToList takes a copy first, because Remove changes the collection that is being
            // walked.
            foreach (var session in _services.Sessions.Sessions.ToList())
            {
                _services.Sessions.Remove(session.Id);
            }

            // The sessions file is deleted after the in-memory list has been emptied.
            var sessionsFile = Path.Combine(AppPaths.DataDir, "sessions.json");
            if (File.Exists(sessionsFile))
            {
                File.Delete(sessionsFile);
            }
        }
        catch (Exception e)
        {
            Log.Error("Could not clear everything", e);
            incomplete = true;
        }

        // Most fields go back to AppSettings defaults or fixed values, all inside one update. An
        // empty NotesFolder brings back whatever folder _services.NotesFolder reports for no
        // setting, and HoopBest 0 clears the stored best score.
        Settings.Update(s =>
        {
            var defaults = new AppSettings();
            s.EnabledPals = defaults.EnabledPals;
            s.Scale = defaults.Scale;
            s.ShowNameTags = defaults.ShowNameTags;
            s.NotesFolder = "";
            s.PalsVisible = true;
            s.WelcomeShown = true;
            s.Hotkeys = true;
            s.PetNames.Clear();
            s.DoubleClickActions.Clear();
            s.ClickUrls.Clear();
            s.BooWatchesPc = true;
            s.DanceToMusic = true;
            s.FullscreenPrompt = true;
            s.ShutEyesForPasswords = true;
            s.HoopEnabled = true;
            s.HoopSide = "auto";
            s.BunHoldsClipboard = true;
            s.HoopBest = 0;
            s.AmbientRemarks = true;
            s.SmartReminders = true;
            s.RemindAt = defaults.RemindAt;
            s.AnsweredReminders.Clear();
        });
        // Rebuilds the cards and reloads every control, so the window shows the reset values.
        // LoadValues guards the radio buttons, so this reload does not write the values again.
        BuildPalGrid();
        LoadValues();
        RefreshNotes();
        RefreshPrivacyText();
        // Only a failure to delete is reported; a full success shows no message.
        if (incomplete)
        {
            PixelDialog.Info(this, "Delete my data",
                "Some files could not be deleted, for example a log file that is still in use. The rest was cleared. You can delete what is left from the log folder.");
        }
    }

    // The licence button: an open lock and its words, with room so neither is squashed.
    private void StyleLicenceButton()
    {
        // Runs at start and on every Edition.Changed, so the button text and the line beside it
        // switch between the full and free wording as the edition changes.
        var openLock = Locks.OpenLockImage(32);
        openLock.Margin = new Thickness(0, 0, 10, 0);
        openLock.VerticalAlignment = VerticalAlignment.Center;
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(openLock);
        content.Children.Add(new TextBlock
        {
            Text = Edition.IsFull ? "LICENCE" : "UNLOCK THE FULL VERSION",
            VerticalAlignment = VerticalAlignment.Center,
        });
        LicenceButton.Content = content;
        LicenceButton.Height = 46;
        LicenceButton.Padding = new Thickness(16, 0, 16, 0);
        LicenceButton.VerticalContentAlignment = VerticalAlignment.Center;
        LicenceText.Text = Edition.IsFull ? "Full version, thank you." : "Free edition: Nerd and Trolly.";
    }
}
