/*
 * Shows the desktop pets and pals in a WPF window: a list on the left and, on the right, a panel
 * for whichever one is selected. Refresh is the hub. Session, settings and pet change events and a
 * three-second clock all lead to it; it rebuilds the Entry list from PetManager, redraws the left
 * column and calls ShowSelected. ShowSelected fills the right panel for a desk entry, or through
 * ShowAbsent and ShowLocked for a pal not on the desk. Edits to names, links, double-click choices
 * and enabled pals go through Settings.Update and come back through Settings.Changed as another
 * Refresh. A separate set of timers animates the big sprite on the stage with hops, blinks, eye
 * pose sequences and a knock-down after rapid clicking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DeskPals.App.Licensing;
using DeskPals.App.Pals;
using DeskPals.App.Pets;
using DeskPals.App.Previews;
using DeskPals.App.Sessions;
using DeskPals.App.Util;
using WpfMedia = System.Windows.Media;
using WpfAnim = System.Windows.Media.Animation;

namespace DeskPals.App.Ui;

/// <summary>The pet house: the pals on the left; the selected one, its session, its job and its
/// click choices on the right.</summary>
public partial class PetHouseWindow : PixelWindow
{
    /// <summary>
    /// Shared app services: session list, settings and edition checks. The window reads settings
    /// from here and writes every edit back through Settings.Update.
    /// </summary>
    private readonly Services _services;
    /// <summary>
    /// Source of the pets on the desk, each with its pal and optional session; PetsChanged on it
    /// triggers a Refresh.
    /// </summary>
    private readonly PetManager _pets;

    // Which locked pal, if any, is on the right now; null when it is not.
    private string? _lockedShown;

    // The pal's own moving demo, in the panel while it is locked. Null when it is not.
    private Demo? _lockedDemo;

    /// <summary>
    /// Exposes the name of the locked pal whose card is up; it is set in ShowLocked and cleared in
    /// HideLocked.
    /// </summary>
    internal string? LockedShown => _lockedShown;

    /// <summary>
    /// The gold buy button of the locked card now shown; ShowLocked sets it and HideLocked resets
    /// it to null.
    /// </summary>
    internal Button? LockedGet { get; private set; }

    /// <summary>
    /// Wires every control and timer before the first Refresh, so the first paint already has
    /// working buttons.
    /// </summary>
    public PetHouseWindow(Services services, PetManager pets)
    {
        InitializeComponent();
        _services = services;
        _pets = pets;

        CloseButton.Click += (_, _) => Close();
        // Brings the selected session's window forward; it does nothing when the selection has no
        // session.
        GoButton.Click += (_, _) => { var session = Current()?.Session; if (session != null) Native.Focus(session.Hwnd); };
        RemoveButton.Click += (_, _) => RemoveSelected();
        JobButton.Click += (_, _) =>
        {
            // A locked pal's job button opens her card instead of doing her job.
            if (_lockedShown is { } locked)
            {
                // The "pal." prefix plus the name is the same feature key that ShowLocked passes
                // to Features.Get.
                FeatureCard.Show(JobButton, "pal." + locked);
            }
            else
            {
                var current = Current();
                // Only pals without a session have a job; for session pals the button is collapsed
                // anyway.
                if (current != null && current.Session == null) _pets.ClickPet(current.Pet);
            }
        };
        SitBox.Click += (_, _) =>
        {
            var current = Current();
            // IsChecked is a nullable bool, so comparing with true turns an indeterminate state
            // into "not seated".
            if (current != null && current.Session == null) _pets.SetSeated(current.Pet, SitBox.IsChecked == true);
        };
        DoubleButton.Click += (_, _) =>
        {
            // A left click opens the choices, which a Button's ContextMenu otherwise only shows on
            // a right click.
            var menu = DoubleButton.ContextMenu;
            // BuildActionChoices sets the menu to null for session pals and for pals with a fixed
            // double-click, so there is nothing to open.
            if (menu == null) return;
            menu.PlacementTarget = DoubleButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        };
        // The plant bitmap is built once per window and is never redrawn.
        PlantImage.Source = PlantPicture();
        // Each release on the big sprite counts toward the tickle and knock-down thresholds in
        // OnStageClick.
        BigSprite.MouseLeftButtonUp += (_, _) => OnStageClick();

        // The hint in the web address box shows only while it is empty and not focused.
        UrlBox.TextChanged += (_, _) => UpdateUrlHint();
        UrlBox.GotKeyboardFocus += (_, _) => UpdateUrlHint();
        UrlBox.LostKeyboardFocus += (_, _) => UpdateUrlHint();

        // A hop every five to ten seconds while the window is shown.
        _stage.Tick += (_, _) =>
        {
            // The interval is drawn again on every tick, so the first hop comes after the initial
            // 3 seconds and each later one 5 to 10 seconds after the last.
            _stage.Interval = TimeSpan.FromSeconds(5 + _rng.NextDouble() * 5);
            // The timer keeps running while the window is hidden, minimized or the pal is knocked
            // down; those ticks only skip the hop.
            if (IsVisible && WindowState != WindowState.Minimized && !_stageDead) PlayOnStage();
        };
        _stage.Start();
        // The eyes timer is started only by PlayEyes and stops itself once its queue is empty.
        _eyes.Tick += (_, _) => StepEyes();
        _blink.Tick += (_, _) => Blink();
        _blink.Start();
        ShowPalsButton.Click += (_, _) =>
            _services.Settings.Update(s => s.PalsVisible = true);
        NameBox.LostKeyboardFocus += (_, _) => CommitName();
        // UrlBox.LostKeyboardFocus has two handlers, this one and the hint update above, and both
        // run on every focus loss.
        UrlBox.LostKeyboardFocus += (_, _) => CommitUrl();
        UrlBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // ClearFocus raises LostKeyboardFocus, so CommitUrl runs a second time; for a
                // valid address that call finds the saved value unchanged and returns early.
                CommitUrl();
                Keyboard.ClearFocus();
                // Marking the key handled keeps Enter from reaching other handlers, such as a
                // default button.
                e.Handled = true;
            }
        };
        NameBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // As with the address box, the focus loss that follows calls CommitName again, and
                // that call finds nothing new to save.
                CommitName();
                Keyboard.ClearFocus();
                e.Handled = true;
            }
        };

        // Session and pet events queue Refresh on the window's dispatcher, while Settings.Changed
        // calls Refresh directly.
        _services.Sessions.Changed += OnChanged;
        _services.Settings.Changed += Refresh;
        _pets.PetsChanged += OnPetsChanged;
        // The clock refresh keeps the "ago" times and the open or gone state of session windows
        // current without any event.
        _clock.Tick += (_, _) => Refresh();
        _clock.Start();
        // Closing stops every timer and unsubscribes from the long-lived services, so a closed
        // window no longer refreshes.
        Closed += (_, _) =>
        {
            _clock.Stop();
            _stage.Stop();
            _getUp?.Stop();
            _eyes.Stop();
            _blink.Stop();
            _services.Sessions.Changed -= OnChanged;
            _services.Settings.Changed -= Refresh;
            _pets.PetsChanged -= OnPetsChanged;
        };
        // The first Refresh picks the first entry as the selection and fills both columns.
        Refresh();
    }

    protected override NavTarget? NavCurrent => NavTarget.PetHouse;
    private readonly System.Windows.Threading.DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Replaced as a whole on each Refresh; entries are found again by Key, so the selection
    /// survives a rebuild.
    /// </summary>
    private List<Entry> _entries = [];

    // The key of the entry shown on the right.
    private string? _selected;

    // The name of a pal that is not on the desk, shown on the right instead of an entry.
    private string? _absentSelected;

    // The pose the big picture on the stage shows.
    private Pose _stagePose;
    /// <summary>
    /// Raised by each ShowStageLine; a fade that completes after a newer line started leaves the
    /// bubble visible.
    /// </summary>
    private int _bubbleGeneration;
    /// <summary>
    /// True from the knock-down until GetUp runs. While it is set, hops, blinks and stage clicks
    /// are ignored.
    /// </summary>
    private bool _stageDead;
    /// <summary>
    /// Created on the first knock-down and reused for later ones.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _getUp;
    private readonly System.Windows.Threading.DispatcherTimer _stage = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly Random _rng = new();
    /// <summary>
    /// Times of recent stage clicks; OnStageClick drops those more than 3 seconds old before
    /// counting.
    /// </summary>
    private readonly Queue<DateTime> _stageClicks = new();
    /// <summary>
    /// Poses still to show, one per _eyes tick.
    /// </summary>
    private readonly Queue<Pose> _eyeSteps = new();
    /// <summary>
    /// Each queued pose stays 0.12 seconds.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _eyes = new() { Interval = TimeSpan.FromSeconds(0.12) };
    private readonly System.Windows.Threading.DispatcherTimer _blink = new() { Interval = TimeSpan.FromSeconds(3) };

    private static readonly string[] LaughLines = ["Hehe!", "Hahaha! Stop!", "Tickles! Hahaha!", "Ha ha ha ha!"];
    /// <summary>
    /// Looked up by the pal's exact name with the default comparer; a pal not listed speaks
    /// GenericLines.
    /// </summary>
    private static readonly Dictionary<string, string[]> StageLines = new()
    {
        ["Maple"] = ["Two texts? I will find the changes.", "I spot every little difference.", "Paste, compare, done."],
        ["Bumble"] = ["Bzzz! What should I remember?", "Do not forget the thing!", "Reminders are my honey."],
        ["Nugget"] = ["Cock-a-doodle-doo!", "Alarm set? Do not oversleep.", "Early bird here."],
        ["Boo"] = ["Your PC is doing fine.", "Boo! Only kidding.", "Watching the memory for you."],
        ["Nerd"] = ["Got a note for me?", "I never sleep. Notes only.", "Write it down."],
        ["Lily"] = ["Ribbit. Time to focus.", "25 minutes. You can do it.", "Break time soon."],
        ["Dot"] = ["Headphones on.", "Pick a song.", "Turn it up a little."],
        ["Pip"] = ["Smile for the screenshot.", "Cool shades, cool tools.", "Click for the toolbox."]
    };
    private static readonly string[] GenericLines = ["Hi there!", "Nice desk.", "Need anything?", "Pick me up and throw me."];

    /// <summary>The pal on the stage: the absent one being looked at, or the selected entry's.</summary>
    private PalDef? StagePal() =>
        _absentSelected == null ? Current()?.Pet.Pal : PalCatalog.Find(_absentSelected);

    /// <summary>
    /// The pose is stored even when there is no pal, because ShowSelected and ShowAbsent draw a
    /// newly shown pal in _stagePose.
    /// </summary>
    private void SetStagePose(Pose pose)
    {
        _stagePose = pose;
        var pal = StagePal();
        if (pal != null) BigSprite.Source = SpriteFactory.Get(pal)[pose];
    }

    /// <summary>
    /// Replaces any sequence already queued. The first pose is shown at once and the rest follow on
    /// timer ticks; for example, Laugh then Idle shows Laugh now and Idle about 0.12 seconds later.
    /// </summary>
    private void PlayEyes(params Pose[] poses)
    {
        _eyeSteps.Clear();
        foreach (var p in poses) _eyeSteps.Enqueue(p);
        if (_eyeSteps.Count == 0) return;
        SetStagePose(_eyeSteps.Dequeue());
        // A single-pose call never starts the timer.
        if (_eyeSteps.Count > 0) _eyes.Start();
    }

    private void StepEyes()
    {
        // Checking for an empty queue first covers a tick that arrives after the queue was
        // cleared.
        if (_eyeSteps.Count == 0) { _eyes.Stop(); return; }
        SetStagePose(_eyeSteps.Dequeue());
        if (_eyeSteps.Count == 0) _eyes.Stop();
    }

    /// <summary>
    /// The next blink comes 2.5 to 5.5 seconds later. A running eye sequence is left alone, so a
    /// blink never cuts a laugh short.
    /// </summary>
    private void Blink()
    {
        _blink.Interval = TimeSpan.FromSeconds(2.5 + _rng.NextDouble() * 3);
        if (_stageDead || _eyes.IsEnabled || !IsVisible || WindowState == WindowState.Minimized || BigSprite.Source == null) return;
        PlayEyes(Pose.Laugh, Pose.Idle);
    }

    /// <summary>
    /// Counts clicks in a sliding 3-second window. The 1st and 2nd click each give a hop, the 3rd
    /// to 6th a shake with a laugh, and the 7th knocks the pal over. For example, seven clicks
    /// within two seconds get two hops, four shakes, then the fall.
    /// </summary>
    private void OnStageClick()
    {
        if (_stageDead || BigSprite.Source == null) return;
        var now = DateTime.UtcNow;
        _stageClicks.Enqueue(now);
        // The click just added is never dropped, so n is at least 1.
        while (_stageClicks.Count > 0 && (now - _stageClicks.Peek()).TotalSeconds > 3)
            _stageClicks.Dequeue();
        var n = _stageClicks.Count;
        if (n < 3)
        {
            PlayOnStage();
            return;
        }
        if (n < 7)
        {
            // Eight frames alternate between -6 and +6 pixels every 0.05 seconds, and a last frame
            // returns to 0.
            var shake = new WpfAnim.DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(0.4) };
            for (var i = 0; i < 8; i++)
                shake.KeyFrames.Add(new WpfAnim.DiscreteDoubleKeyFrame(i % 2 == 0 ? -6 : 6,
                    WpfAnim.KeyTime.FromPercent(i / 8.0)));
            shake.KeyFrames.Add(new WpfAnim.DiscreteDoubleKeyFrame(0, WpfAnim.KeyTime.FromPercent(1)));
            Hop.BeginAnimation(WpfMedia.TranslateTransform.XProperty, shake);
            PlayEyes(Pose.Dizzy1, Pose.Laugh, Pose.Dizzy1, Pose.Laugh, Pose.Dizzy1, Pose.Idle);
            ShowStageLine(LaughLines[_rng.Next(LaughLines.Length)]);
        }
        else
        {
            // Clearing the clicks makes the count start again from zero after the pal gets up.
            _stageClicks.Clear();
            _stageDead = true;
            // Stopping both hop animations means a jump in progress cannot fight the fall.
            Hop.BeginAnimation(WpfMedia.TranslateTransform.XProperty, null);
            Hop.BeginAnimation(WpfMedia.TranslateTransform.YProperty, null);
            ShowStageLine("Hahaha... I can't... x_x");
            _eyes.Stop();
            _eyeSteps.Clear();
            // The eye queue is emptied first so no queued pose replaces the fallen one.
            SetStagePose(Pose.Dizzy1);
            // With the origin at the bottom-right corner, the 90 degree turn tips the sprite over
            // that corner.
            BigSprite.RenderTransformOrigin = new System.Windows.Point(1, 1);
            Tilt.BeginAnimation(WpfMedia.RotateTransform.AngleProperty,
                new WpfAnim.DoubleAnimation(0, 90, TimeSpan.FromSeconds(0.3)) { FillBehavior = WpfAnim.FillBehavior.HoldEnd });
            Hop.BeginAnimation(WpfMedia.TranslateTransform.XProperty,
                new WpfAnim.DoubleAnimation(0, -160, TimeSpan.FromSeconds(0.3)) { FillBehavior = WpfAnim.FillBehavior.HoldEnd });
            // Stopping first restarts the 3.5-second wait if the timer was already running.
            _getUp ??= new System.Windows.Threading.DispatcherTimer();
            _getUp.Stop();
            _getUp.Interval = TimeSpan.FromSeconds(3.5);
            // GetUp unsubscribes itself when it runs, so each knock-down adds one handler and
            // removes it again.
            _getUp.Tick += GetUp;
            _getUp.Start();
        }
    }

    /// <summary>
    /// Passing null to BeginAnimation removes the animation; the base values are then set to 0 so
    /// the sprite stands upright in place.
    /// </summary>
    private void GetUp(object? sender, EventArgs e)
    {
        _getUp?.Stop();
        if (_getUp != null) _getUp.Tick -= GetUp;
        Tilt.BeginAnimation(WpfMedia.RotateTransform.AngleProperty, null);
        Tilt.Angle = 0;
        Hop.BeginAnimation(WpfMedia.TranslateTransform.XProperty, null);
        Hop.X = 0;
        _stageDead = false;
        SetStagePose(Pose.Idle);
        // Getting up ends with a normal hop and line.
        PlayOnStage();
    }

    /// <summary>
    /// Does nothing when the stage is empty, for example when there are no pets and no absent pal
    /// is shown.
    /// </summary>
    private void PlayOnStage()
    {
        if (BigSprite.Source == null) return;
        // One bounce: up over the first 45 percent of the half second, back down over the rest.
        var jump = new WpfAnim.DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(0.5) };
        // A negative Y moves the sprite up: 34 pixels with easing out, then back down with easing
        // in.
        jump.KeyFrames.Add(new WpfAnim.EasingDoubleKeyFrame(-34, WpfAnim.KeyTime.FromPercent(0.45),
            new WpfAnim.QuadraticEase { EasingMode = WpfAnim.EasingMode.EaseOut }));
        jump.KeyFrames.Add(new WpfAnim.EasingDoubleKeyFrame(0, WpfAnim.KeyTime.FromPercent(1),
            new WpfAnim.QuadraticEase { EasingMode = WpfAnim.EasingMode.EaseIn }));
        Hop.BeginAnimation(WpfMedia.TranslateTransform.YProperty, jump);
        // Four laughs then Idle take about 0.48 seconds at 0.12 seconds per step, which fits the
        // half-second jump.
        if (!_stageDead && !_eyes.IsEnabled) PlayEyes(Pose.Laugh, Pose.Laugh, Pose.Laugh, Pose.Laugh, Pose.Idle);
        // The absent pal's name wins, as in StagePal.
        var name = _absentSelected ?? Current()?.Pet.Pal.Name;
        var lines = name != null && StageLines.TryGetValue(name, out var own) ? own : GenericLines;
        ShowStageLine(lines[_rng.Next(lines.Length)]);
    }

    private void ShowStageLine(string line)
    {
        // The bubble stays fully visible for 3 seconds and then fades out over 0.35 seconds.
        StageBubbleText.Text = line;
        StageBubble.Visibility = Visibility.Visible;
        StageBubble.Opacity = 1;
        // The value is captured per call, so only the newest line's fade may hide the bubble.
        var generation = ++_bubbleGeneration;
        var fade = new WpfAnim.DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.35))
        {
            BeginTime = TimeSpan.FromSeconds(3)
        };
        fade.Completed += (_, _) =>
        {
            if (generation == _bubbleGeneration) StageBubble.Visibility = Visibility.Collapsed;
        };
        // Starting a new animation on Opacity replaces any fade still running.
        StageBubble.BeginAnimation(OpacityProperty, fade);
    }

    /// <summary>A small potted plant beside the stage, drawn pixel by pixel.</summary>
    private static WpfMedia.Imaging.BitmapSource PlantPicture()
    {
        // Each string is one row of eight pixels and there are ten rows; every character is one
        // pixel.
        string[] rows = ["...hg...", ".g.hg.g.", ".ggghgg.", "gggghggg", ".ggghgg.", "...hg...", "..pppp..", "..pqqp..", "..pppp..", "...qq..."];
        // Each value is read as a 32-bit ARGB number; on a little-endian machine its bytes lie in
        // memory as blue, green, red, alpha, which is what Bgra32 expects.
        var colors = new Dictionary<char, uint>
        {
            ['g'] = 0xFF6FCF8A,
            ['h'] = 0xFF3F9A5E,
            ['p'] = 0xFFE08A5A,
            ['q'] = 0xFFB8643A
        };
        // Characters with no color, such as '.', stay 0: zero alpha, so fully transparent.
        var pixels = new uint[8 * 10];
        for (var y = 0; y < 10; y++)
            for (var x = 0; x < 8; x++)
                if (colors.TryGetValue(rows[y][x], out var color)) pixels[y * 8 + x] = color;
        // The stride is 8 pixels times 4 bytes, so 32 bytes per row. At 96 DPI one pixel is one
        // device-independent unit.
        var bitmap = WpfMedia.Imaging.BitmapSource.Create(8, 10, 96, 96, WpfMedia.PixelFormats.Bgra32, null, pixels, 8 * 4);
        // Freezing makes the bitmap read-only, so WPF can share it and skip change tracking.
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// The session and change kind are ignored; every change repaints the whole window.
    /// </summary>
    private void OnChanged(SessionInfo? info, SessionChange change) =>
        Dispatcher.BeginInvoke(Refresh);

    private void OnPetsChanged() => Dispatcher.BeginInvoke(Refresh);

    /// <summary>
    /// Returns null when nothing is selected or when the selected key is gone from the rebuilt
    /// list.
    /// </summary>
    private Entry? Current() => _entries.FirstOrDefault(e => e.Key == _selected);

    /// <summary>Rebuilds the list on the left from the pets on the desk, the hidden pals and the pals
    /// not on the desk, then the panel on the right.</summary>
    public void Refresh()
    {
        // The key is the session id, or "pal:" plus the name for a pal without a session;
        // BuildAddRow depends on that form. A session's subtitle reads, for example, "Open ·
        // Working 3m ago". A window handle of 0 gives "Unknown", and a nonzero handle whose window
        // no longer exists gives "Gone".
        _entries = _pets.Pets.ToList()
            .Select(p => new Entry(
                p.Session?.Id ?? "pal:" + p.Pal.Name,
                p, p.Label,
                p.Session == null ? p.Pal.Role : $"{(Native.WindowExists(p.Session.Hwnd) ? "Open" : p.Session.Hwnd == 0 ? "Unknown" : "Gone")} · {StateWord(p.Session)} {Ago(p.Session.LastEvent)}",
                p.Session == null ? _pets.Visible : Native.WindowExists(p.Session.Hwnd),
                p.Session))
            .ToList();
        // While the pals are hidden, only the session pals stay in the list; the rest go under "Hidden".
        var hidden = !_pets.Visible;

        // The first entry becomes the selection when the old one vanished, but only while no
        // absent pal is on the right.
        if (Current() == null && _absentSelected == null)
            _selected = _entries.FirstOrDefault()?.Key;

        // The count includes the hidden entries, even though they are listed further down.
        var open = _entries.Count(e => e.Open);
        CountText.Text = $"{_entries.Count} {(_entries.Count == 1 ? "pet" : "pets")} · {open} open";
        HiddenBar.Visibility = _pets.Visible ? Visibility.Collapsed : Visibility.Visible;

        PetList.Children.Clear();
        // While the pals are hidden, only session entries get a full row.
        foreach (var e in _entries.Where(x => !hidden || x.Session != null))
            PetList.Children.Add(BuildRow(e));

        // When the pals are visible this list is empty, so no "HIDDEN" header is drawn.
        var hiddenPets = hidden ? _entries.Where(x => x.Session == null).ToList() : [];
        if (hiddenPets.Count > 0)
        {
            PetList.Children.Add(new TextBlock { Text = "HIDDEN", Style = (Style)FindResource("Label"), Margin = new Thickness(0, 8, 0, 8) });
            foreach (var e in hiddenPets) PetList.Children.Add(BuildHiddenRow(e));
        }

        // The other pals, each with an add button.
        var absent = PalCatalog.CrewPals
            .Where(p => !_services.Settings.Current.EnabledPals.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (absent.Count > 0)
        {
            PetList.Children.Add(new TextBlock { Text = "NOT ON THE DESK", Style = (Style)FindResource("Label"), Margin = new Thickness(0, 8, 0, 8) });
            foreach (var p in absent) PetList.Children.Add(BuildAddRow(p));
        }

        // The right panel is drawn last, after the list state it reads is settled.
        ShowSelected();
    }

    /// <summary>
    /// One full card per desk entry, drawn blue when it is the selection.
    /// </summary>
    private FrameworkElement BuildRow(Entry e)
    {
        var selected = e.Key == _selected;
        var sprite = new Image
        {
            Source = SpriteFactory.Get(e.Pet.Pal)[Pose.Idle],
            Width = 44,
            Height = 44,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Nearest-neighbour scaling keeps the pixel-art edges sharp at 44 pixels.
        WpfMedia.RenderOptions.SetBitmapScalingMode(sprite, WpfMedia.BitmapScalingMode.NearestNeighbor);

        var status = new Border
        {
            Width = 11,
            Height = 11,
            Margin = new Thickness(0, 3, 7, 0),
            BorderThickness = new Thickness(2),
            BorderBrush = (WpfMedia.Brush)FindResource("InkBrush"),
            Background = e.Open ? new WpfMedia.SolidColorBrush(WpfMedia.Color.FromRgb(95, 201, 176)) : WpfMedia.Brushes.White,
            VerticalAlignment = VerticalAlignment.Top
        };

        var sub = new DockPanel();
        sub.Children.Add(status);
        // The last child of a DockPanel fills the remaining space, so the text takes what the
        // status square leaves.
        sub.Children.Add(new TextBlock { Text = e.Sub, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, FontFamily = (WpfMedia.FontFamily)FindResource("BodyFont") });
        DockPanel.SetDock(status, Dock.Left);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            // Pixel font in uppercase.
            Text = e.Title.ToUpperInvariant(),
            FontFamily = (WpfMedia.FontFamily)FindResource("PixelFont"),
            FontSize = 16,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 3)
        });
        text.Children.Add(sub);

        // The pink "-" is this pet's remove button: a session is removed, a pal without one is
        // taken off the desk.
        var minus = SignButton("−", "PinkBrush", e.Session == null ? "Take " + e.Title + " off the desk" : "Remove this session's pal");
        minus.MouseLeftButtonUp += (_, ev) =>
        {
            // Marking the event handled stops the card's own handler from also selecting this row.
            ev.Handled = true;
            RemoveEntry(e);
        };

        var row = new DockPanel();
        row.Children.Add(minus);
        row.Children.Add(sprite);
        row.Children.Add(text);
        DockPanel.SetDock(minus, Dock.Right);
        DockPanel.SetDock(sprite, Dock.Left);

        var notched = Notched(new Border { Child = row, Padding = new Thickness(10, 8, 10, 8) },
            selected ? "BlueBrush" : "WhiteBrush");
        notched.Margin = new Thickness(0, 0, 0, 12);
        notched.Cursor = Cursors.Hand;
        // The key is copied into a local so the handler keeps the key this row was built with.
        var key = e.Key;
        notched.MouseLeftButtonUp += (_, _) =>
        {
            // The pal on the desk wins the spotlight back. Focus leaves the boxes first, so text
            // being typed is saved for the pet it was typed for.
            Keyboard.ClearFocus();
            _absentSelected = null;
            _selected = key;
            Refresh();
        };
        return notched;
    }

    /// <summary>A clickable pal card with a plus on its right: the plus runs <paramref name="plus"/>,
    /// the card itself runs <paramref name="view"/>.</summary>
    private FrameworkElement BuildSideRow(PalDef pal, string subtitle, string tip, bool selected, Action plus, Action view, bool locked = false)
    {
        // A locked pal is drawn behind its lock; a free one at 75% opacity.
        FrameworkElement sprite;
        if (locked)
        {
            sprite = Locks.LockedPal(pal, 36);
            sprite.Margin = new Thickness(0, 0, 12, 0);
            sprite.VerticalAlignment = VerticalAlignment.Center;
        }
        else
        {
            sprite = new Image
            {
                Source = SpriteFactory.Get(pal)[Pose.Idle],
                Width = 36,
                Height = 36,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = 0.75
            };
            WpfMedia.RenderOptions.SetBitmapScalingMode(sprite, WpfMedia.BitmapScalingMode.NearestNeighbor);
        }

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = pal.Name.ToUpperInvariant(),
            FontFamily = (WpfMedia.FontFamily)FindResource("BodyFont"),
            FontWeight = FontWeights.Bold,
            FontSize = 15
        });
        text.Children.Add(new TextBlock { Text = subtitle, FontSize = 13, Foreground = (WpfMedia.Brush)FindResource("InkSoftBrush") });

        var plusButton = SignButton("+", locked ? "PanelBrush" : "MintBrush", tip);
        if (locked)
        {
            // A locked pal's sign shows a lock instead of the plus.
            var lockGlyph = Locks.LockImage(16, null);
            lockGlyph.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            lockGlyph.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            plusButton.Child = lockGlyph;
        }
        // Handled here for the same reason as the minus: the card's own view action must not also
        // run.
        plusButton.MouseLeftButtonUp += (_, ev) =>
        {
            ev.Handled = true;
            plus();
        };

        var row = new DockPanel();
        row.Children.Add(plusButton);
        row.Children.Add(sprite);
        row.Children.Add(text);
        DockPanel.SetDock(plusButton, Dock.Right);
        DockPanel.SetDock(sprite, Dock.Left);

        var notched = Notched(new Border { Child = row, Padding = new Thickness(10, 6, 10, 6) },
            selected ? "BlueBrush" : "PanelBrush");
        notched.Margin = new Thickness(0, 0, 0, 10);
        notched.Cursor = Cursors.Hand;
        notched.MouseLeftButtonUp += (_, _) => view();
        return notched;
    }

    /// <summary>
    /// Locked pals never join the desk from here; both the sign and the card only show the pal on
    /// the right. Free pals get a plus that adds them to EnabledPals.
    /// </summary>
    private FrameworkElement BuildAddRow(PalDef pal)
    {
        var name = pal.Name;
        if (!Edition.PalIsFree(name))
        {
            // A locked pal's row does not add it: the sign shows it on the right instead.
            return BuildSideRow(pal, "Full version", "See what " + name + " does",
                _absentSelected == name, () => { _absentSelected = name; Refresh(); }, () => { _absentSelected = name; Refresh(); },
                locked: true);
        }

        return BuildSideRow(pal, pal.Role, "Bring " + name + " onto the desk",
            _absentSelected == name,
            () =>
            {
                Keyboard.ClearFocus();
                _services.Settings.Update(s =>
                {
                    // The check guards against adding a duplicate name in a different case.
                    if (!s.EnabledPals.Contains(name, StringComparer.OrdinalIgnoreCase)) s.EnabledPals.Add(name);
                });
                _absentSelected = null;
                // Selects the key the new pal's entry will have; it matches once PetManager
                // includes the pet.
                _selected = "pal:" + name;
                Refresh();
            },
            () => { _absentSelected = name; Refresh(); });
    }

    /// <summary>A pal's card under "Hidden": the plus shows the pals again with only this one on
    /// the desk.</summary>
    private FrameworkElement BuildHiddenRow(Entry e) => BuildSideRow(e.Pet.Pal,
        "Hidden - " + e.Pet.Pal.Role,
        "Bring " + e.Pet.Pal.Name + " back",
        _absentSelected == null && e.Key == _selected,
        () =>
        {
            var back = e.Pet.Pal.Name;
            _services.Settings.Update(s =>
            {
                s.EnabledPals.Clear();
                s.EnabledPals.Add(back);
                s.PalsVisible = true;
            });
        },
        () => { Keyboard.ClearFocus(); _absentSelected = null; _selected = e.Key; Refresh(); });

    /// <summary>The card every row shares: its fill, a thick ink border and a thicker ink edge
    /// under the bottom.</summary>
    private FrameworkElement Notched(Border inner, string fillKey)
    {
        inner.Background = (WpfMedia.Brush)FindResource(fillKey);
        inner.BorderBrush = (WpfMedia.Brush)FindResource("InkBrush");
        inner.BorderThickness = new Thickness(3);
        return new Border
        {
            Child = inner,
            BorderBrush = (WpfMedia.Brush)FindResource("InkBrush"),
            BorderThickness = new Thickness(0, 0, 0, 5),
            Background = (WpfMedia.Brush)FindResource("InkBrush")
        };
    }

    /// <summary>Shows a pal that is not on the desk on the right.</summary>
    private void ShowAbsent(PalDef pal)
    {
        // A locked pal keeps its card; a free one drops any card left from before.
        var locked = !Edition.PalIsFree(pal.Name);
        if (!locked) HideLocked();
        DoesPanel.Visibility = Visibility.Visible;
        DoesText.Text = pal.Description + " Press the green plus in the list to bring it onto the desk.";
        GoButton.Visibility = Visibility.Collapsed;
        RemoveButton.Visibility = Visibility.Collapsed;
        ActionPanel.Visibility = Visibility.Collapsed;
        UrlPanel.Visibility = Visibility.Collapsed;
        JobButton.Visibility = System.Windows.Visibility.Collapsed;
        SitPanel.Visibility = System.Windows.Visibility.Collapsed;
        // The absent pal keeps whatever pose the stage was in.
        BigSprite.Source = SpriteFactory.Get(pal)[_stagePose];
        BigTag.Content = pal.Name.ToUpperInvariant();
        NameBox.Text = pal.Name;
        // Read-only makes CommitName ignore the box while an absent pal is shown.
        NameBox.IsReadOnly = true;
        OpenBadge.Visibility = Visibility.Visible;
        OpenText.Text = "Off";
        OpenDot.Background = WpfMedia.Brushes.White;
        StatusText.Text = "Not on the desk";
        ActivityPanel.Visibility = Visibility.Collapsed;
        if (locked) ShowLocked(pal);
    }

    /// <summary>Shows a locked pal's card on the right: what she does, her moving demo, and the
    /// way to buy her or enter a key.</summary>
    private void ShowLocked(PalDef pal)
    {
        DoesPanel.Visibility = Visibility.Collapsed;
        OpenText.Text = "Locked";
        OpenDot.Background = (WpfMedia.Brush)FindResource("GoldBrush");
        StatusText.Text = "Full version";
        // The job button carries a lock and opens her card.
        var lockGlyph = Locks.LockImage(16, null);
        lockGlyph.Margin = new Thickness(0, 0, 10, 0);
        lockGlyph.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        // A pal with no job of her own invites you to see what she does.
        var label = JobLabel(pal) is "SAY HI" ? "SEE WHAT " + pal.Name.ToUpperInvariant() + " DOES" : JobLabel(pal);
        JobButton.Visibility = System.Windows.Visibility.Visible;
        JobButton.IsEnabled = true;
        JobButton.Content = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Children =
            {
                lockGlyph,
                new TextBlock { Text = label, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            }
        };
        // The invitation is sent on every call, before the early return for the pal already shown.
        Visitors.Invite(this, pal.Name);
        if (_lockedShown == pal.Name) return;
        _lockedShown = pal.Name;
        // The previous pal's demo is stopped before its panel is cleared.
        _lockedDemo?.Stop();
        LockedPanel.Children.Clear();
        // A card of its own: what she does, what it costs and the key, with her demo to the right
        // of the words.
        var feature = Features.Get("pal." + pal.Name);
        _lockedDemo = Demos.Build(feature.Demo);
        _lockedDemo.Width = 320;
        _lockedDemo.Height = 160;
        var demoBox = new Border
        {
            BorderBrush = (WpfMedia.Brush)FindResource("InkBrush"),
            BorderThickness = new Thickness(3),
            Child = _lockedDemo,
            VerticalAlignment = System.Windows.VerticalAlignment.Top
        };
        var info = new StackPanel { MaxWidth = 380, Margin = new Thickness(0, 0, 18, 10) };
        info.Children.Add(new TextBlock
        {
            Text = "WHAT " + pal.Name.ToUpperInvariant() + " DOES",
            Style = (Style)FindResource("H3")
        });
        info.Children.Add(new TextBlock
        {
            Text = feature.Text,
            Style = (Style)FindResource("Body"),
            FontSize = 14.5,
            LineHeight = 20,
            Margin = new Thickness(0, 6, 0, 2)
        });
        // A feature with no points adds nothing here.
        foreach (var point in feature.Points ?? [])
            info.Children.Add(FeatureCard.Point(point, 14));
        var get = new Button { Content = "GET " + pal.Name.ToUpperInvariant() + "  ·  $4.99", Style = (Style)FindResource("PixelButtonGold"), FontSize = 14.5, Padding = new Thickness(14, 5, 14, 6) };
        // The button is kept in LockedGet so it can be reached from outside.
        LockedGet = get;
        LockedGet.Click += (_, _) => Locks.OpenBuyPage();
        var keyButton = new Button { Content = "I HAVE A KEY", FontSize = 14.5, Padding = new Thickness(12, 5, 12, 6), Margin = new Thickness(8, 0, 0, 0) };
        keyButton.Click += (_, _) => Locks.Ask(this, pal.Name);
        info.Children.Add(new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new Thickness(0, 12, 0, 0),
            Children = { LockedGet, keyButton }
        });
        info.Children.Add(new TextBlock
        {
            Text = "One payment, no subscription. A key works on up to 3 PCs.",
            Style = (Style)FindResource("Soft"),
            FontSize = 12.5,
            Margin = new Thickness(0, 6, 0, 0)
        });
        // The words and the demo together in one card.
        LockedPanel.Children.Add(new System.Windows.Controls.ContentControl
        {
            Style = (Style)FindResource("PixelCard"),
            Padding = new Thickness(14),
            Content = new WrapPanel { Children = { info, demoBox } }
        });
        LockedPanel.Visibility = Visibility.Visible;
    }

    /// <summary>Only acts when something was shown, so the every-three-seconds refresh costs
    /// nothing while the pet's own panel is up.</summary>
    private void HideLocked()
    {
        if (_lockedShown == null) return;
        _lockedShown = null;
        LockedGet = null;
        _lockedDemo?.Stop();
        _lockedDemo = null;
        LockedPanel.Children.Clear();
        LockedPanel.Visibility = Visibility.Collapsed;
        // Closes any card this window opened, and sends its visitors away.
        FeatureCard.Close(this);
        Visitors.Leave(this);
    }

    /// <summary>
    /// An absent pal takes precedence while one is chosen and still not enabled. Otherwise the
    /// current entry, or an empty state, is drawn.
    /// </summary>
    private void ShowSelected()
    {
        if (_absentSelected != null)
        {
            var summoning = PalCatalog.Find(_absentSelected);
            // Enabling counts as case-insensitive, matching Refresh.
            if (summoning != null && !_services.Settings.Current.EnabledPals.Contains(summoning.Name, StringComparer.OrdinalIgnoreCase))
            {
                ShowAbsent(summoning);
                return;
            }
            // It was brought onto the desk since the last repaint: show the desk again.
            _absentSelected = null;
        }

        // Hidden first, so a locked card never stays beside a desk entry.
        HideLocked();
        NameBox.IsReadOnly = false;
        // Every entry on the desk can be removed.
        RemoveButton.Visibility = Visibility.Visible;
        var entry = Current();
        // Go is enabled only for a session whose window still exists.
        GoButton.IsEnabled = entry?.Session != null && Native.WindowExists(entry.Session.Hwnd);
        RemoveButton.IsEnabled = entry != null;
        if (entry == null)
        {
            BigSprite.Source = null;
            BigTag.Content = "";
            NameBox.Text = "No pets on the desk";
            StatusText.Text = "-";
            ActivityPanel.Visibility = Visibility.Collapsed;
            OpenText.Text = "";
            OpenBadge.Visibility = Visibility.Collapsed;
            JobButton.Visibility = Visibility.Collapsed;
            SitPanel.Visibility = Visibility.Collapsed;
            DoesPanel.Visibility = Visibility.Collapsed;
            ActionPanel.Visibility = Visibility.Collapsed;
            UrlPanel.Visibility = Visibility.Collapsed;
            return;
        }
        BigSprite.Source = SpriteFactory.Get(entry.Pet.Pal)[_stagePose];
        BigTag.Content = entry.Title.ToUpperInvariant();
        // The name is not overwritten while the user is typing in the box.
        if (!NameBox.IsKeyboardFocusWithin) NameBox.Text = entry.Title;
        OpenBadge.Visibility = Visibility.Visible;
        // For example, a pal without a session while the pals are hidden reads "Hidden", and a
        // session whose window closed reads "Gone".
        OpenText.Text = entry.Open ? "Open" : entry.Session == null ? "Hidden" : "Gone";
        OpenDot.Background = entry.Open ? new WpfMedia.SolidColorBrush(WpfMedia.Color.FromRgb(95, 201, 176)) : WpfMedia.Brushes.White;
        StatusText.Text = entry.Session == null ? (entry.Open ? "On the desk" : "Hidden (the pals are hidden)")
            : entry.Open ? "Open" : "Window closed";
        ActivityPanel.Visibility = entry.Session == null ? Visibility.Collapsed : Visibility.Visible;
        if (entry.Session is { } shown) ActivityText.Text = StateWord(shown) + " " + Ago(shown.LastEvent);
        GoButton.Visibility = entry.Session == null ? Visibility.Collapsed : Visibility.Visible;
        RemoveButton.Content = entry.Session == null ? "Send home" : "Remove";
        DoesPanel.Visibility = Visibility.Visible;
        DoesText.Text = Describe(entry);
        JobButton.Visibility = entry.Session == null ? Visibility.Visible : Visibility.Collapsed;
        JobButton.Content = JobLabel(entry.Pet.Pal);
        // A pal's job can only run while the pals are visible on the desk.
        JobButton.IsEnabled = entry.Open;
        // The sit toggle is for pals without a session.
        SitPanel.Visibility = entry.Session == null ? Visibility.Visible : Visibility.Collapsed;
        SitBox.IsChecked = entry.Pet.Seated;
        BuildActionChoices(entry);
        ShowUrl(entry);
    }

    /// <summary>Says, in plain words, what clicking this pet does right now (the double-click
    /// choice is written next to its own menu, so this names the default).</summary>
    private string Describe(Entry e)
    {
        var settings = _services.Settings.Current;
        var pal = e.Pet.Pal.Name;
        if (e.Session != null) return "Jumps to the Claude Code window of \"" + e.Session.Project + "\".";
        if (pal == "Nerd") return "Opens the note box. Double-click opens the Notebook.";
        if (pal == "Pip") return "Opens a ring of screenshot, recording and voice tools, and Pip's Memories.";
        if (pal == "Boo") return "Says how your PC is doing. Double-click opens Task Manager.";
        if (pal == "Lily") return "Starts a focus timer: 15, 25 or 50 minutes.";
        if (pal == "Bumble") return "Sets a reminder: what to remember and when.";
        if (pal == "Dot") return "Plays your music. She puts her headphones on.";
        if (pal == "Nugget") return "Sets a daily alarm, or crows now.";
        if (pal == "Maple") return "Opens the diff checker.";
        if (pal == "Bun" && settings.BunHoldsClipboard) return "Shows what he holds from your clipboard.";
        // A saved link that NormalizeUrl rejects falls through to the spoken fallback.
        if (settings.ClickUrls.TryGetValue(pal, out var typed)
            && PetActions.NormalizeUrl(typed) is { } url)
            return "Opens " + url + ".";
        return "Says something in its own voice.";
    }

    /// <summary>The text on a pal's job button; a pal with no job of its own says hi.</summary>
    private static string JobLabel(PalDef pal) => pal.Name switch
    {
        "Maple" => "OPEN DIFF CHECKER",
        "Bumble" => "SET A REMINDER",
        "Nugget" => "SET AN ALARM",
        "Lily" => "START A FOCUS TIMER",
        "Nerd" => "TAKE A NOTE",
        "Dot" => "PLAY SOME MUSIC",
        "Pip" => "OPEN THE TOOLS",
        "Boo" => "HOW IS MY PC?",
        _ => "SAY HI"
    };

    /// <summary>The web address box, shown for a pal without a session whose click is not built
    /// in.</summary>
    private void ShowUrl(Entry e)
    {
        var free = e.Session == null && !PetActions.ClickIsBuiltIn(e.Pet.Pal.Name);
        UrlPanel.Visibility = free ? Visibility.Visible : Visibility.Collapsed;
        if (!free) return;
        // The text is not replaced while the box has focus, so typing survives the three-second
        // refresh.
        if (!UrlBox.IsKeyboardFocusWithin)
            UrlBox.Text = _services.Settings.Current.ClickUrls.TryGetValue(e.Pet.Pal.Name, out var url)
                ? url : "";
        // A pal holds one answer: an app it opens itself, or a link it opens in the browser.
        var hasApp = HasApp(e.Pet.Pal.Name);
        // With an app chosen the box is disabled; the app has to be replaced through the
        // double-click menu first.
        UrlBox.IsEnabled = !hasApp;
        UrlNote.Text = hasApp
            ? "This pal opens one of your apps, so it cannot also open a link. " +
              "Pick another double-click choice above to use a link instead."
            : "Type an address and click this pal on the desktop to open it in your browser. " +
              "A pal opens either a link or one of your apps, not both. " +
              "Leave it empty for no web page.";
    }

    /// <summary>Whether this pal's double-click is one of your apps rather than the built-in
    /// action or Nothing.</summary>
    private bool HasApp(string pal) =>
        _services.Settings.Current.DoubleClickActions.TryGetValue(pal, out var action)
            && action.StartsWith("app:", StringComparison.Ordinal);

    /// <summary>
    /// A link counts only if it still normalizes; an unparseable saved value is treated as no link.
    /// </summary>
    private bool HasLink(string pal) =>
        _services.Settings.Current.ClickUrls.TryGetValue(pal, out var url)
            && PetActions.NormalizeUrl(url) != null;

    /// <summary>
    /// Empty text removes the saved link. Non-empty text that does not normalize keeps the text and
    /// shows a note without saving. Text whose normalized form equals the saved value saves
    /// nothing; for example, with nothing saved and an empty box it returns early.
    /// </summary>
    private void CommitUrl()
    {
        var current = Current();
        if (current == null || current.Session != null || PetActions.ClickIsBuiltIn(current.Pet.Pal.Name)) return;
        var pal = current.Pet.Pal.Name;
        var text = UrlBox.Text.Trim();
        var clean = PetActions.NormalizeUrl(text);
        if (text.Length > 0 && clean == null)
        {
            UrlNote.Text = "That does not look like a web address (use a page starting with http or https, or just a name like example.com).";
            return;
        }
        // An absent entry counts as "", so clearing an already empty link is a no-op.
        var known = _services.Settings.Current.ClickUrls.TryGetValue(pal, out var was) ? was : "";
        if (known == (clean ?? "")) return;
        _services.Settings.Update(s =>
        {
            if (clean == null) s.ClickUrls.Remove(pal);
            else
            {
                s.ClickUrls[pal] = clean;
                // A pal holds one answer: the link takes over from an app it used to open.
                if (s.DoubleClickActions.TryGetValue(pal, out var action)
                    && action.StartsWith("app:", StringComparison.Ordinal))
                    s.DoubleClickActions.Remove(pal);
            }
        });
        // The box shows the saved, normalized form.
        UrlBox.Text = clean ?? "";
        UrlNote.Text = clean == null ? "No web page: a click is just a click." : "Saved. Click this pal on the desktop to open it.";
    }

    /// <summary>Fills the double-click dropdown with this pet's choices, then "Choose an app...".
    /// A pal whose double-click is fixed gets a note instead of the dropdown.</summary>
    private void BuildActionChoices(Entry e)
    {
        ActionPanel.Visibility = e.Session == null ? Visibility.Visible : Visibility.Collapsed;
        // The menu is cleared first, so session pals and fixed pals leave DoubleButton with no
        // menu to open.
        DoubleButton.ContextMenu = null;
        // A session's pal has no choices here.
        if (e.Session != null)
        {
            return;
        }
        var pal = e.Pet.Pal.Name;

        // A pal with a fixed double-click gets a note instead of the button.
        if (PetActions.Fixed(pal) != null)
        {
            DoubleButton.Visibility = Visibility.Collapsed;
            // Only two pals are handled by name here; any other pal that PetActions.Fixed returns
            // a value for gets the Notebook text.
            ActionNote.Text = pal == "Boo" ? "Always opens Task Manager." : "Always opens the Notebook.";
            return;
        }
        DoubleButton.Visibility = Visibility.Visible;

        var current = PetActions.Effective(_services.Settings.Current.DoubleClickActions, pal);
        // A program choice shows its file name without extension; for example,
        // "app:C:\Apps\Notes.exe" shows "Notes". An id not in PetActions.All shows "Nothing".
        var currentLabel = current switch
        {
            "none" => "Nothing",
            not null when current.StartsWith("app:", StringComparison.Ordinal) =>
                Path.GetFileNameWithoutExtension(current["app:".Length..]),
            not null => PetActions.All.FirstOrDefault(c => c.Id == current)?.Label ?? "Nothing"
        };
        DoubleButton.Content = currentLabel + " ▾";

        var menu = new ContextMenu();
        foreach (var c in PetActions.All)
        {
            var id = c.Id;
            var item = new MenuItem { Header = c.Label, IsCheckable = true, IsChecked = id == current };
            item.Click += (_, _) =>
            {
                _services.Settings.Update(s =>
                {
                    // "none" is stored by removing the pal's entry, not by saving the word.
                    if (id == "none") s.DoubleClickActions.Remove(pal);
                    else s.DoubleClickActions[pal] = id;
                });
                // The menu item refreshes at once; Settings.Changed also calls Refresh.
                Refresh();
            };
            menu.Items.Add(item);
        }

        // A pal keeps one answer: while it opens a link, "Choose an app" goes away. The app it had
        // stays in the saved settings.
        if (!HasLink(pal) || current.StartsWith("app:", StringComparison.Ordinal))
        {
            menu.Items.Add(new Separator());
            var choose = new MenuItem { Header = "Choose an app..." };
            choose.Click += (_, _) =>
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Title = "Choose what a double-click on " + pal + " opens",
                    Filter = "Programs and shortcuts|*.exe;*.lnk;*.bat;*.cmd|All files|*.*",
                    CheckFileExists = true
                };
                // A cancelled dialog saves nothing; the refresh below still runs.
                if (dialog.ShowDialog(this) == true)
                {
                    _services.Settings.Update(s =>
                    {
                        s.DoubleClickActions[pal] = "app:" + dialog.FileName;
                        // Choosing an app drops the pal's link.
                        s.ClickUrls.Remove(pal);
                    });
                }
                Refresh();
            };
            menu.Items.Add(choose);
        }
        DoubleButton.ContextMenu = menu;
        // The note explains the missing program item while a link holds the pal.
        ActionNote.Text = HasLink(pal) && !current.StartsWith("app:", StringComparison.Ordinal)
            ? "This pal opens a link, so clear the link below to choose an app." : "";
    }

    /// <summary>
    /// Does nothing for a read-only box or without a selection. Empty text removes the custom name.
    /// A name equal to the saved one, or equal to the current title when nothing is saved, is not
    /// stored; for example, typing "Bun" for an unnamed Bun saves nothing.
    /// </summary>
    private void CommitName()
    {
        if (NameBox.IsReadOnly || Current() is not { } entry) return;
        var name = NameBox.Text.Trim();
        var key = entry.Pet.NameKey;
        var existing = _services.Settings.Current.PetNames.TryGetValue(key, out var known) ? known : null;
        if ((existing ?? "") == name || (existing == null && name == entry.Title)) return;
        _services.Settings.Update(s =>
        {
            if (name.Length == 0) s.PetNames.Remove(key); else s.PetNames[key] = name;
        });
    }

    private void RemoveSelected()
    {
        if (Current() is { } selected) RemoveEntry(selected);
    }

    /// <summary>
    /// A session entry is removed from the session list; a pal without a session is taken out of
    /// EnabledPals.
    /// </summary>
    private void RemoveEntry(Entry e)
    {
        if (e.Session is { } session)
        {
            // A session is removed from the session list.
            _services.Sessions.Remove(session.Id);
        }
        else
        {
            // A pal without a session: drop it from the enabled list.
            _services.Settings.Update(x =>
                x.EnabledPals.RemoveAll(n => n.Equals(e.Pet.Pal.Name, StringComparison.OrdinalIgnoreCase)));
        }
        // Clearing the key lets Refresh pick the first entry as the new selection.
        if (_selected == e.Key) _selected = null; // fall back to the first entry
        Refresh();
    }

    /// <summary>A round sign button with the given glyph, fill and tooltip.</summary>
    private Border SignButton(string sign, string fill, string tip) => new()
    {
        Width = 32,
        Height = 32,
        CornerRadius = new CornerRadius(16),
        Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Background = (WpfMedia.Brush)FindResource(fill),
        BorderBrush = (WpfMedia.Brush)FindResource("InkBrush"),
        BorderThickness = new Thickness(3),
        Cursor = Cursors.Hand,
        ToolTip = tip,
        Child = new TextBlock
        {
            // Nudged up: the sign's glyphs sit low.
            Text = sign,
            FontFamily = (WpfMedia.FontFamily)FindResource("BodyFont"),
            FontWeight = FontWeights.Bold,
            FontSize = 20,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, -3, 0, 0)
        }
    };

    /// <summary>
    /// A waiting session is split by what it waits for; any unlisted state reads "Idle".
    /// </summary>
    private static string StateWord(SessionInfo s) => s.State switch
    {
        SessionState.Working => "Working",
        SessionState.Waiting => s.Kind == WaitKind.Permission ? "Needs permission" : s.Kind == WaitKind.Question ? "Has a question" : "Waiting",
        SessionState.Done => "Done",
        _ => "Idle"
    };

    /// <summary>
    /// The span is measured from local now. For example, 30 seconds gives "just now", 50 seconds
    /// gives "1m ago" because Max raises 0.83 minutes to 1, 90 minutes gives "1h ago", and 50 hours
    /// gives "2d ago". A time in the future gives a negative span and reads "just now".
    /// </summary>
    private static string Ago(DateTimeOffset when)
    {
        var span = DateTimeOffset.Now - when;
        if (span.TotalSeconds < 45) return "just now";
        if (span.TotalMinutes < 60) return $"{(int)Math.Max(1, span.TotalMinutes)}m ago";
        if (span.TotalHours < 24) return $"{(int)span.TotalHours}h ago";
        return $"{(int)span.TotalDays}d ago";
    }

    /// <summary>
    /// The hint shows only while the box is empty and unfocused, so it never covers typed text.
    /// </summary>
    private void UpdateUrlHint() =>
        UrlHint.Visibility = UrlBox.Text.Length == 0 && !UrlBox.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// One row of the list: Key finds it again after a rebuild, Sub is the status line under the
    /// title, and Open drives the status dot.
    /// </summary>
    private sealed record Entry(string Key, Pet Pet, string Title, string Sub, bool Open, SessionInfo? Session);
}
