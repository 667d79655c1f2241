using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using DeskPals.App.Licensing;
using DeskPals.App.Pets;
using DeskPals.App.Previews;
using DeskPals.App.Settings;
using DeskPals.App.Memories;
using DeskPals.App.Notes;
using DeskPals.App.Sessions;
using DeskPals.App.Ui;

namespace DeskPals.App.Util;

internal static partial class UiSelfTest
{
    static int _controls;
    static List<string> _missing = new();
    static Application _app;
    static bool _petHouse;
    static bool _asked;

    /// <summary>
    /// Counts the controls of <paramref name="w"/> that carry a feature mark in _controls, and adds
    /// each mark that Features does not know to _missing.
    /// </summary>
    static void CountMarked(Window w)
    {
        // Forces a layout pass before walking the window.
        w.UpdateLayout();
        foreach (var node in Drawn(w))
        {
            var id = Preview.GetFeature(node);
            if (id != null)
            {
                _controls++;
                // Every id that Features does not know is added, repeats included.
                if (!Features.Has(id))
                {
                    _missing.Add(id);
                }
            }
        }
    }

    /// <summary>
    /// Looks up a non-public instance method of App by name and runs it on _app. A name that is
    /// not found fails at the Invoke call.
    /// </summary>
    static void Call(string name, params object[] args) =>
        typeof(App).GetMethod(name, System.Reflection.BindingFlags.NonPublic |
                                    System.Reflection.BindingFlags.Instance)!
            .Invoke(_app, args);

    static List<MemoriesWindow> OpenMemoriesWindows()
    {
        return _app.Windows.OfType<MemoriesWindow>().ToList();
    }

    static void MarkPetHouse()
    {
        _petHouse = true;
    }

    static void TourOffered()
    {
        _asked = true;
    }

    static void PreviewChecks(string folder, Action<string, bool> check, Action<System.Windows.Controls.Primitives.ButtonBase> press, Func<Window, Window> hidden)
    {
        // Every check below assumes the free edition. Each later switch to a key is undone before
        // the next group, so the groups do not leak state into one another.
        Edition.Set(false);
        var store = SettingsStore.Load();
        var services = new Services(store, new SessionHub(Dispatcher.CurrentDispatcher), new ClaudeCodeConnector(Path.Combine(folder, "claude.json")));

        // Every card names a picture that moves, and every picture can be drawn
        // at any moment, so a card never opens on a blank stage.
        check("preview: every card names a moving picture that exists", Features.Everything.All(f => Demos.Names.Contains(f.Demo)));
        check("preview: every moving picture can be drawn at any moment", Demos.Names.All(name =>
        {
            var demo = Demos.Build(name);
            // Seeks across the whole loop in 0.1 steps. A picture passes only if seeking leaves it
            // built and not running, so a card can show any frame without starting it.
            for (double at = 0; at <= demo.Loop; at += 0.1) demo.Seek(at);
            return demo.Kind == name && demo.Stage.Children.Count > 0 && !demo.Running;
        }));
        // Every pal that is not free must have a "pal." + name card. Without one, the Pet House
        // has nothing to explain it with.
        check("preview: every locked pal has a card", Pals.PalCatalog.All.Where(p => !Edition.PalIsFree(p.Name)).All(p => Features.Has("pal." + p.Name)));

        // CountMarked adds to these across every window opened below. Both are reset here because
        // the total is judged once, after the notebook pages.
        _missing = new List<string>();
        _controls = 0;
        // Taken before the window opens, so the later comparison proves the sample journal never
        // wrote into the real one.
        int journalBefore = services.Memories.Items.Count;
        var memories = (MemoriesWindow)hidden(new MemoriesWindow(services, null, true));
        CountMarked(memories);

        // The journal opens full of sample moments, explained before anything is saved.
        check("preview: the journal shows sample moments", Drawn(memories).OfType<System.Windows.Controls.TextBlock>().Any(t => t.Text.StartsWith("Sample moments")));

        // A button is never really pressed: the card answers instead.
        var addButton = ScreenshotMode.Marked(memories, "memories.add") as System.Windows.Controls.Button;
        // The check relies on Click reporting whether the press was stopped. If the button is
        // missing, the check fails instead of throwing.
        check("preview: a press on a button is stopped before it reaches the button", addButton != null && Click(addButton));
        check("preview: and answered with that button's card", FeatureCard.On(memories)?.Feature.Id == "memories.add");

        // Cards replace one another: the next press puts the open one away first.
        var slideshow = ScreenshotMode.Marked(memories, "memories.slideshow");
        Click(slideshow);
        // Lets the dispatcher run so the replaced card is gone before the cards are counted.
        Pump(0.3);
        var shown = FeatureCard.On(memories);
        check("preview: the next press shows the next card, one at a time", shown.Feature.Id == "memories.slideshow" && memories.CardLayer.Children.OfType<FeatureCard>().Count() == 1);
        // With client-area animation off, the picture may stand still, so a still picture is
        // accepted then.
        check("preview: the card's picture moves while the card is up", shown.Picture.Running || !SystemParameters.ClientAreaAnimation);

        // A card is never cut off, whatever the pane width.
        shown.UpdateLayout();
        double cardLeft = System.Windows.Controls.Canvas.GetLeft(shown), cardTop = System.Windows.Controls.Canvas.GetTop(shown);
        check("preview: the card lies wholly inside the window", cardLeft >= 0 && cardTop >= 0
            && cardLeft + shown.ActualWidth <= memories.CardLayer.ActualWidth
            && cardTop + shown.ActualHeight <= memories.CardLayer.ActualHeight);

        // Esc puts a card away and keeps the window.
        var escape = new System.Windows.Input.KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice,
            PresentationSource.FromVisual(memories), 0, System.Windows.Input.Key.Escape)
        { RoutedEvent = System.Windows.Input.Keyboard.PreviewKeyDownEvent };
        memories.RaiseEvent(escape);
        check("preview: Esc puts the card away and keeps the window", FeatureCard.On(memories) == null && escape.Handled && memories.IsVisible);
        check("preview: a closed card's picture stops, so nothing runs behind", !shown.Picture.Running);

        // The keyboard never presses a button either: Enter could be sitting on one.
        var enter = new System.Windows.Input.KeyEventArgs(System.Windows.Input.Keyboard.PrimaryDevice,
            PresentationSource.FromVisual(memories), 0, System.Windows.Input.Key.Enter)
        { RoutedEvent = System.Windows.Input.Keyboard.PreviewKeyDownEvent };
        // Raised on the button itself, as if it held focus. Handled must be true, or Enter would
        // have gone on to press it.
        addButton.RaiseEvent(enter);
        check("preview: the keyboard gets a card too, and does not press the button",
            enter.Handled && FeatureCard.On(memories)?.Feature.Id == "memories.add");
        FeatureCard.Close(memories);

        // The pages keep their wheel and their drag bar.
        var scroll = Drawn(memories).OfType<System.Windows.Controls.Primitives.ScrollBar>().FirstOrDefault(s => s.IsVisible);
        var press2 = new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left)
        { RoutedEvent = System.Windows.Input.Mouse.PreviewMouseDownEvent };
        // Null when no scroll bar is visible. The check then fails on scroll != null rather than
        // throwing.
        scroll?.RaiseEvent(press2);
        // Here the preview layer must not mark the press handled, or the scroll bar would stop
        // working.
        check("preview: the scroll bar still works", scroll != null && !press2.Handled);

        // No drop, no writes on the way out, and no sample leaks into the real store.
        check("preview: files cannot be dropped on it", !memories.AllowDrop);
        var sampleStore = SampleData.Journal();
        // The sample store answers both adds with null, and the real journal keeps its earlier
        // count.
        check("preview: its journal takes nothing in and the real one is untouched",
            sampleStore.IsSample && sampleStore.AddFolder("x", true) == null
            && sampleStore.Add("nothing.jpg", "x", "Fun", DateTime.Today, "", true, 1, 2) == null
            && services.Memories.Items.Count == journalBefore);

        // A key puts an open card away.
        Click(slideshow);
        // The key goes on while a card is open. The pump gives the change time to reach the window
        // before the card is looked for.
        Edition.Set(true);
        Pump(0.3);
        check("preview: a key puts any open card away", FeatureCard.On(memories) == null);
        // Back to the free edition before the window closes, so the music checks run locked.
        Edition.Set(false);
        memories.Close();

        // Music: the list is the real one (other tests add tracks), the player stays still.
        var tracksBefore = services.Music.Tracks.ToList();
        var music = (MusicWindow)hidden(new MusicWindow(services, "peach", true));
        CountMarked(music);
        var playButton = ScreenshotMode.Marked(music, "music.player");
        Click(playButton);
        check("preview: the music page explains its player and plays nothing", FeatureCard.On(music)?.Feature.Id == "music.player"
            && !services.Music.IsPlaying && services.Music.Tracks.SequenceEqual(tracksBefore));
        check("preview: it lists sample songs", Drawn(music).OfType<System.Windows.Controls.TextBlock>().Any(t => t.Text == "NIGHT TRAIN"));
        music.Close();

        // The reminders page: the buttons mean nothing, and reminders explains itself.
        int alarms = store.Current.Alarms.Count, reminders = store.Current.Reminders.Count;
        using (var pets = new PetManager(store, services.Sessions))
        {
            var remind = (RemindersWindow)hidden(new RemindersWindow(services, pets, true));
            CountMarked(remind);
            // A valid time is filled in, so an alarm that is not added is down to the preview and
            // not to bad input.
            remind.AlarmTime.Text = "7:00 AM";
            press(remind.AddAlarmButton);
            press(remind.AddReminderButton);
            press(remind.Focus25);
            check("preview: the reminder buttons are not connected to anything",
                store.Current.Alarms.Count == alarms && store.Current.Reminders.Count == reminders && pets.FocusEnd == null);
            // The page lists exactly two sample alarms and two sample reminders.
            check("preview: sample alarms are listed", remind.AlarmList.Children.Count == 2 && remind.ReminderList.Children.Count == 2);

            Click(remind.AddReminderButton);
            check("preview: Add reminder explains reminders", FeatureCard.On(remind)?.Feature.Id == "reminders.reminder");
            remind.Close();
        }

        var diff = (DiffWindow)hidden(new DiffWindow(true));
        CountMarked(diff);
        Click(diff.CompareButton);
        check("preview: the diff checker shows a finished comparison and explains its button", diff.Last.Rows.Count > 0 && FeatureCard.On(diff)?.Feature.Id == "diff.compare");
        diff.Close();

        // The notebook: its tools, with their real buttons shown at the real size and never run.
        var notebook = (NotebookWindow)hidden(new NotebookWindow(services));
        foreach (var (page, control) in new[] {
            (NotebookPage.Tasks, "tasks.carry"), (NotebookPage.SideNotes, "sidenotes.add"),
            (NotebookPage.Passwords, "passwords.show") })
        {
            notebook.ShowPage(page);
            CountMarked(notebook);
            var marked = ScreenshotMode.Marked(notebook, control);
            // A missing control skips the click, and the check then fails on marked != null.
            if (marked != null) Click(marked);
            check($"preview: the {page} preview explains its controls", marked != null && FeatureCard.On(notebook)?.Feature.Id == control);
        }
        // Moving to Today puts the card away.
        notebook.ShowPage(NotebookPage.Today);
        check("preview: leaving a notebook preview puts its card away", FeatureCard.On(notebook) == null);
        notebook.Close();

        // The lower bound of 26 catches marks not being found at all, which would leave _missing
        // empty and pass.
        check($"preview: all {_controls} marked controls have a card", _controls > 25 && _missing.Count == 0);

        // The card never reaches past a window edge, whatever it was placed under.
        var big = new Size(1000, 700);
        var cardSize = new Size(372, 400);
        // Below the pressed rect: its bottom is 100 + 40 = 140, so Y == 150 puts the card 10 under
        // it.
        var under = FeatureCard.Spot(new Rect(500, 100, 100, 40), cardSize, big);   // below, centred
        // Beside a list on the left: its right edge is 20 + 240 = 260, so X == 270 leaves a gap of
        // 10.
        var beside = FeatureCard.Spot(new Rect(20, 500, 240, 50), cardSize, big);   // a list, so its right
        // Pressed in the corner, a 372 × 400 card must be pulled in to X ≤ 1000 − 372 = 628 and Y
        // ≤ 700 − 400 = 300.
        var inCorner = FeatureCard.Spot(new Rect(950, 660, 40, 30), cardSize, big); // bottom right
        check("card: it goes under what was pressed, or beside a list on the left, and never off the window",
            under.Y == 150 && beside.X == 270
            && inCorner.X + cardSize.Width <= big.Width && inCorner.Y + cardSize.Height <= big.Height
            && inCorner.X >= 0 && inCorner.Y >= 0);

        // The side rail opens a locked place as its preview.
        _app = Application.Current;
        // OnNavigate and SwapPreviews read App's private _services. The test's services go in
        // through reflection and are cleared again at the end. Renaming that field makes GetField
        // return null and SetValue throw.
        var field = typeof(App).GetField("_services", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        field.SetValue(_app, services);
        Call("OnNavigate", new object[] { NavTarget.Memories });
        Pump(0.6);
        var previews = OpenMemoriesWindows();
        check("app: the side rail opens a locked place as its preview", previews.Count == 1 && previews[0].IsPreview && !_app.Windows.OfType<UnlockWindow>().Any());

        // A key turns it into the real page, with the licence window still over it.
        var overIt = new UnlockWindow("Memories") { Owner = previews.FirstOrDefault() };
        overIt.Show();
        Edition.Set(true);
        Call("SwapPreviews", Array.Empty<object>());
        Pump(0.9);
        var swapped = OpenMemoriesWindows();
        check("app: a key turns the preview into the real page", swapped.Count == 1 && !swapped[0].IsPreview);
        check("app: and the licence window stays open over it", overIt.IsVisible && swapped.Count == 1 && overIt.Owner == swapped[0]);
        overIt.Close();
        Edition.Set(false);
        Call("SwapPreviews", Array.Empty<object>());
        Pump(0.9);
        check("app: removing the key brings the preview back", OpenMemoriesWindows() is { Count: 1 } back && back[0].IsPreview);
        foreach (var open in OpenMemoriesWindows()) open.Close();
        field.SetValue(_app, null);

        // The visiting pal: a locked page invites its pal onto the desk.
        store.Update(s => { s.EnabledPals = new List<string> { "Nerd", "Trolly" }; });
        string Invited() => string.Join(",", Visitors.Wanted);
        using (var pets = new PetManager(store, services.Sessions))
        {
            // The work area is overridden, so pal positions do not depend on the machine's
            // screens.
            pets.WorkAreaOverride = new Rect(-9000, 0, 1600, 900);
            pets.Start();
            // Taken before any visitor arrives. Visitors must leave this count and EnabledPals
            // unchanged.
            int enabled = pets.Pets.Count;

            pets.SetVisitors(new[] { "Pip" }, null);
            check("visit: the invited pal drops onto the desk", pets.Visiting.SequenceEqual(new[] { "Pip" }));
            check("visit: a visitor is not counted or saved as one of your pals", pets.Pets.Count == enabled && !store.Current.EnabledPals.Contains("Pip"));

            string? clicked = null;
            pets.VisitorClicked += name => clicked = name;
            pets.ClickVisitorNamed("Pip");
            check("visit: clicking a visitor asks to show what it does, and opens nothing",
                clicked == "Pip" && !_app.Windows.OfType<RadialMenuWindow>().Any());

            pets.SetVisitors(new[] { "Maple" }, null);
            check("visit: moving on sends one home and brings the next", pets.Visiting.SequenceEqual(new[] { "Maple" }));
            Pump(1.2);

            pets.SetVisitors(new[] { "Bumble", "Nugget", "Lily" }, null);
            check("visit: the reminders page brings its three", pets.Visiting.OrderBy(n => n)
                .SequenceEqual(new[] { "Bumble", "Lily", "Nugget" }));

            pets.ToggleFocus();
            check("visit: nobody visits during focus", pets.Visiting.Count == 0);
            pets.ToggleFocus();
            // The same three from before focus return. Focus pauses visitors and does not clear
            // them.
            check("visit: and they are back after it", pets.Visiting.Count == 3);

            store.Update(s => { s.PalsVisible = false; });
            check("visit: nobody visits while the pals are hidden", pets.Visiting.Count == 0);
            store.Update(s => { s.PalsVisible = true; });

            // A visitor never doubles up with a pal that already lives here.
            pets.SetVisitors(new[] { "Nerd" }, null);
            check("visit: a pal that already lives on the desk is not doubled", pets.Visiting.Count == 0);
            pets.SetVisitors(Array.Empty<string>(), null);
            check("visit: leaving the page leaves no visitor behind", pets.Visiting.Count == 0);
            Pump(1.2);
        }

        // Opening one preview over another: the newer page takes the visitor, the
        // earlier page's closing changes nothing, and the last one out sends them
        // home.
        var memories2 = (MemoriesWindow)hidden(new MemoriesWindow(services, null, true));
        Pump(0.2);
        check("visit: the journal's preview invites Pip", Invited() == "Pip");
        var music2 = (MusicWindow)hidden(new MusicWindow(services, "peach", true));
        Pump(0.2);
        check("visit: the music preview opening over it invites Dot instead", Invited() == "Dot");
        memories2.Close();
        check("visit: closing the earlier page changes nothing", Invited() == "Dot");
        music2.Close();
        check("visit: closing the last preview invites nobody", Invited() == "");

        // A page of its own invites its own pal.
        var notebook2 = (NotebookWindow)hidden(new NotebookWindow(services));
        notebook2.ShowPage(NotebookPage.Tasks);
        check("visit: a locked notebook page invites Nerd", Invited() == "Nerd");
        notebook2.ShowPage(NotebookPage.Today);
        check("visit: Today invites nobody", Invited() == "");

        // A key sends them home too.
        var diffPreview = (DiffWindow)hidden(new DiffWindow(true));
        Pump(0.2);
        // A key while a preview is open must empty the visitor list at once, with no pump in
        // between.
        Edition.Set(true);
        check("visit: a key sends every visitor home", Invited() == "");
        Edition.Set(false);
        diffPreview.Close();

        // Pressing a locked pal in the Pet House puts what it can do on show.
        store.Update(s => { s.EnabledPals = new List<string> { "Nerd" }; });
        using (var pets2 = new PetManager(store, services.Sessions))
        {
            var house = (PetHouseWindow)hidden(new PetHouseWindow(services, pets2));
            house.UpdateLayout();
            var before = store.Current.EnabledPals.ToList();
            int namesBefore = store.Current.PetNames.Count;
            // The event is raised on whatever NamePill finds for the name. If nothing is found,
            // nothing is raised and the checks after it fail.
            NamePill("BUMBLE", house)?.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left)
            { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
            house.UpdateLayout();
            check("pet house: pressing a locked pal puts it on show", house.LockedShown == "Bumble"
                && house.LockedPanel.Visibility == Visibility.Visible
                && house.BigSprite.Source != null && house.NameBox.Text == "Bumble");
            check("pet house: with what it does, moving, and the way to get it",
                house.LockedGet != null && Drawn(house.LockedPanel).OfType<Demo>().Any()
                && Drawn(house.LockedPanel).OfType<System.Windows.Controls.TextBlock>().Any(t => t.Text == "WHAT BUMBLE DOES"));
            check("pet house: its controls are put away", house.ActionPanel.Visibility != Visibility.Visible
                && house.SitPanel.Visibility != Visibility.Visible && house.RemoveButton.Visibility != Visibility.Visible);

            // Looking sends nobody away, takes nobody on, names nobody, opens nothing.
            check("pet house: the shown pal visits the desk, and joins nothing",
                Invited() == "Bumble" && store.Current.EnabledPals.SequenceEqual(before));
            press(house.JobButton);
            check("pet house: its job button explains instead of doing",
                FeatureCard.On(house)?.Feature.Id == $"pal.Bumble"
                && !_app.Windows.OfType<ReminderWindow>().Any());
            FeatureCard.Close(house);
            // Both kinds of focus loss are raised, since a rename could be committed on either.
            // Neither may add a name for a locked pal.
            house.NameBox.RaiseEvent(new RoutedEventArgs(UIElement.LostFocusEvent));
            house.NameBox.RaiseEvent(new System.Windows.Input.KeyboardFocusChangedEventArgs(
                System.Windows.Input.Keyboard.PrimaryDevice, 0, house.NameBox, null)
            { RoutedEvent = System.Windows.Input.Keyboard.LostKeyboardFocusEvent });
            check("pet house: looking at it renames nobody", store.Current.PetNames.Count == namesBefore);

            // Another locked pal replaces it; a free one brings the ordinary page back.
            NamePill("DOT", house)?.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left)
            { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
            check("pet house: another locked pal takes its place", house.LockedShown == "Dot" && Invited() == "Dot");
            NamePill("TROLLY", house)?.RaiseEvent(new System.Windows.Input.MouseButtonEventArgs(System.Windows.Input.Mouse.PrimaryDevice, 0, System.Windows.Input.MouseButton.Left)
            { RoutedEvent = UIElement.MouseLeftButtonUpEvent });
            check("pet house: a free pal brings the ordinary page back",
                house.LockedShown == null && house.LockedPanel.Visibility != Visibility.Visible && Invited() == "");

            house.Close();
        }

        // Taskbar: pals on the floor rise with it as it grows and come down with
        // it as it hides. The right-click menu keeps Quit out: quit is in the tray
        // and in Settings.
        store.Update(s => { s.EnabledPals = new List<string> { "Nerd", "Trolly" }; });
        using (var pets = new PetManager(store, services.Sessions))
        {
            var desk = new Rect(-9000, 0, 1600, 900);
            // The bar starts at 898 with 48 height, so it reaches only 2 into the 900-high desk.
            double barTop = 898;
            pets.WorkAreaOverride = desk;
            pets.TaskbarOverride = () => new[] { new Rect(-9000, barTop, 1600, 48) };
            pets.Start();

            // Pals are seated, and four seconds of pumping let them settle on the floor before
            // their rest heights are recorded.
            foreach (var pet in pets.Pets) pet.Seated = true;
            Pump(4);
            // RestOf is the local function declared further down. It records each pal's Rest.
            var before = pets.Pets.ToDictionary(p => p, RestOf);
            bool onFloor = pets.Pets.All(p => !p.Airborne);
            var rose = new List<bool>();
            foreach (double top in new[] { 891d, 878d, 864d, 852d })
            {
                var last = pets.Pets.ToDictionary(p => p, RestOf);
                // Negative while the bar rises. At 891 from 898 each pal should move by −7, within
                // 0.5.
                double moved = top - barTop;
                barTop = top;
                pets.LookAtTaskbar();
                rose.Add(pets.Pets.All(p => !p.Airborne && Math.Abs(p.Rest - (last[p] + moved)) < 0.5));
            }
            check("taskbar: pals on the floor rise with it, step by step", onFloor && rose.All(x => x));
            // Over all steps the bar rose from 898 to 852, so every pal should rest 46 higher than
            // at the start.
            check("taskbar: and stand wholly above it", pets.Pets.All(p => Math.Abs(p.Rest - (before[p] - 46)) < 0.5));

            bool down = true;
            // The same steps in reverse back to 898. No pal may become airborne on the way, and
            // each must end at its first Rest.
            foreach (double top in new[] { 864d, 878d, 891d, 898d })
            {
                barTop = top;
                pets.LookAtTaskbar();
                down &= pets.Pets.All(p => !p.Airborne);
            }
            check("taskbar: they come down with it as it hides, without falling",
                down && pets.Pets.All(p => Math.Abs(p.Rest - before[p]) < 0.5));

            // A visitor rides it too, and the crew's menu never offers to close the app.
            pets.SetVisitors(new[] { "Pip" }, null);
            Pump(3);
            // Taken after the visitor arrives. Raising the bar must not change the count.
            int n = pets.Pets.Count;
            barTop = 852;
            pets.LookAtTaskbar();
            Pump(0.3);
            var words = pets.MenuWords(pets.Pets[0]);
            // Compared against "Settings…" with the single ellipsis character, exactly as written
            // here.
            check("menu: a pal's right-click menu has no Quit (it is in the tray and in Settings)", words.Count > 5
                && !words.Any(w => w.Contains("Quit", StringComparison.OrdinalIgnoreCase))
                && words.Contains("Settings…"));
            check("taskbar: a visitor rides it too, and the crew stays up while it is up",
                n == pets.Pets.Count && pets.Pets.All(p => Math.Abs(p.Rest - (before[p] - 46)) < 0.5));
        }

        // The album: a sample PDF, offered by the PDF card.
        var albumPath = Path.Combine(folder, "album.pdf");
        SampleAlbum.WriteTo(albumPath);
        // Latin1 maps each byte to one char, so the PDF markers can be searched as text whatever
        // bytes lie between them.
        var album = Encoding.Latin1.GetString(File.ReadAllBytes(albumPath));
        check("album: the sample is a PDF of three pages", album.StartsWith("%PDF-") && album.Contains("/Type /Pages /Count 3")
            && album.TrimEnd().EndsWith("%%EOF"));
        var albumMemories = (MemoriesWindow)hidden(new MemoriesWindow(services, null, true));
        albumMemories.UpdateLayout();
        var albumCard = FeatureCard.Show(ScreenshotMode.Marked(albumMemories, "memories.pdf"), "memories.pdf");
        check("album: the PDF card offers it, other cards do not",
            albumCard?.SampleButton != null && FeatureCard.Show(albumMemories.CardLayer, "memories.add")?.SampleButton == null);
        albumMemories.Close();

        // The starter tour: five steps, skippable, offering a key at the end.
        var intro = (IntroWindow)hidden(new IntroWindow());
        // Reset before the handlers are attached, so the flags reflect only this tour and this
        // licence window.
        _petHouse = false; _asked = false;
        intro.PetHouseRequested += MarkPetHouse;
        press(intro.TourButton);
        var tour = intro.Tour;
        check("tour: the welcome page's button starts it at step 1",
            tour != null && tour.Index == 0 && intro.Cover.Visibility != Visibility.Visible
            && tour.BackButton == null && tour.GetButton == null);
        // Step index 0 plus three presses lands on index 3, the memories step.
        for (int i = 0; i < 3; i++) press(tour.NextButton);
        check("album: the tour's memories step offers it too", tour.SampleButton != null);
        press(tour.NextButton);
        check("tour: five steps, ending with the price, \"get full\" and \"start free\"",
            tour.Index == 4 && tour.NextButton == null && tour.GetButton != null && tour.StartButton != null);
        press(tour.BackButton);
        check("tour: Back goes back a step", tour.Index == 3);

        // With a key the last step keeps Start free and drops the way to the
        // full version.
        Edition.Set(true);
        // Go(4) rebuilds the last step under the key, so GetButton is judged against the new
        // edition.
        tour.Go(4);
        check("tour: with a key the last step asks for nothing",
            tour.GetButton == null && tour.StartButton != null);
        Edition.Set(false);

        // Skipping at any step opens the Pet House.
        tour.Go(1);
        // Skipped from step 1, not the last one, to show skipping works mid-tour.
        press(tour.SkipButton);
        check("tour: it can be left at any step, which opens the Pet House", _petHouse && !intro.IsVisible);

        // The licence window offers the same tour; expand everything to reach its button.
        Locks.TourRequested += TourOffered;
        var unlock = (UnlockWindow)hidden(new UnlockWindow("Memories"));
        // The tour button sits in a collapsed section, so everything is expanded and laid out
        // before it is searched for.
        unlock.ExpandAll();
        unlock.UpdateLayout();
        var tourButton = Drawn(unlock).OfType<System.Windows.Controls.Button>()
            .FirstOrDefault(b => b.Content as string == "TAKE THE TOUR");
        // Declared static, so it captures nothing. It can be declared here and still be used
        // earlier, as local functions allow.
        static double RestOf(Pet p) => p.Rest;
        if (tourButton != null) press(tourButton);
        // Unhooked at once, so later tours do not set _asked.
        Locks.TourRequested -= TourOffered;
        check("tour: the licence window can start it", tourButton != null & _asked && !unlock.IsVisible);
    }
}
