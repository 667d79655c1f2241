/*
 * Runs the desktop app's start-up: developer and helper switches are handled first and each exits
 * the process, then a named mutex keeps one running instance per data folder, and later launches
 * wake that instance through named events. The first instance builds the settings, sessions,
 * services and pets, then wires tray, pet, hotkey and window events to the Open methods. Tool
 * windows replace one another instead of stacking. OnNavigate and Swap record the outgoing
 * window's bounds in _carry, Place sizes and positions the new window from them, and Present shows
 * it and closes the others through CloseOthers.
 */
using System.Windows;
using DeskPals.App.Licensing;
using DeskPals.App.Notes;
using DeskPals.App.Pets;
using DeskPals.App.Player;
using DeskPals.App.Sessions;
using DeskPals.App.Settings;
using DeskPals.App.Tray;
using DeskPals.App.Previews;
using DeskPals.App.Ui;
using DeskPals.App.Util;

namespace DeskPals.App;

public partial class App : Application
{
    // A custom data folder gets its own instance names, so such a run sits beside the normal one.
    private static readonly string Own =
        Environment.GetEnvironmentVariable("DESKPALS_DATA_DIR") is { Length: > 0 } dir
            ? "." + dir.Aggregate(17, (h, c) => h * 31 + c).ToString("x")
            : "";
    /// <summary>
    /// Every named object ends in Own. Two launches that share a data folder, or that both have
    /// none, therefore find each other's mutex and events.
    /// </summary>
    private static readonly string MutexName = @"Local\DeskPals.SingleInstance" + Own;
    private static readonly string ShowSignalName = @"Local\DeskPals.ShowSettings" + Own;
    private static readonly string QuitSignalName = @"Local\DeskPals.Quit" + Own;
    private static readonly string NotebookSignalName = @"Local\DeskPals.ShowNotebook" + Own;

    /// <summary>
    /// Created with ownership by the first instance and kept until OnExit, so any later launch sees
    /// the name as taken.
    /// </summary>
    private Mutex? _singleInstance;
    private EventWaitHandle? _showSignal;
    private EventWaitHandle? _quitSignal;
    private EventWaitHandle? _notebookSignal;
    private NotebookWindow? _notebook;

    private HotkeyService? _hotkeys;
    private SettingsStore? _settings;
    private SessionHub? _sessions;
    private Services? _services;
    private PetManager? _pets;
    private TrayHost? _tray;
    private SettingsWindow? _settingsWindow;
    private PetHouseWindow? _petHouse;
    private RemindersWindow? _reminders;
    private MusicWindow? _music;
    private MemoriesWindow? _memories;
    private DiffWindow? _diff;
    private IntroWindow? _intro;
    private NoteWindow? _noteWindow;

    // Tools swap where they belong instead of crowding the screen: keep only
    // the most recent, and open the next where the last one sat.
    private Rect? _carry;
    /// <summary>
    /// Whether the outgoing tool was maximized. Present reapplies this to the incoming one after
    /// moving it into place.
    /// </summary>
    private bool _carryMax;
    /// <summary>
    /// True from the off-screen Show in Present until its deferred move finishes. OnNavigate
    /// ignores requests while it is set, so a second swap can't begin halfway through one.
    /// </summary>
    private bool _swapping;

    /// <summary>
    /// Each switch is checked in a fixed order and returns after its work, so only a launch that
    /// none of them catches goes on to the single-instance check.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The developer switches run against a scratch data folder, set before
        // anything at start-up creates files in the real one.
        if (new[] { "--screenshots", "--selftest-ui", "--installer-art" }.Any(s =>
                Array.FindIndex(e.Args, x => x.Equals(s, StringComparison.OrdinalIgnoreCase)) is var i && i >= 0 && i + 1 < e.Args.Length)
            && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DESKPALS_DATA_DIR")))
        {
            // This only happens when one of these switches has a value after it and no folder was
            // chosen already. An explicit DESKPALS_DATA_DIR is left as it is.
            Environment.SetEnvironmentVariable("DESKPALS_DATA_DIR",
                System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                    "deskpals-devswitch-data"));
        }

        // `--screenshots <dir>` renders the UI offscreen and exits (docs assets);
        // it needs no running instance, because it never shows a window.
        int shot = Array.FindIndex(e.Args, x => x.Equals("--screenshots", StringComparison.OrdinalIgnoreCase));
        // The switch needs a following argument. A bare "--screenshots" as the last argument skips
        // this block, and the launch carries on as a normal start.
        if (shot >= 0 && shot + 1 < e.Args.Length)
        {
            try
            {
                // Exit code 0 means the rendering finished; 1 means it threw, and the error is
                // logged.
                ScreenshotMode.Run(e.Args[shot + 1]);
                Shutdown(0);
            }
            catch (Exception ex)
            {
                Log.Error("Screenshot mode failed", ex);
                Shutdown(1);
            }
            return;
        }

        // `--probe-password <out.txt>`: where is a password box right now?
        int probe = Array.FindIndex(e.Args, x => x.Equals("--probe-password", StringComparison.OrdinalIgnoreCase));
        if (probe >= 0 && probe + 1 < e.Args.Length)
        {
            // The five-second pause leaves time to move focus into some field before
            // FocusIsPassword is checked. The result is written to the given file as "True" or
            // "False".
            Thread.Sleep(5000);
            File.WriteAllText(e.Args[probe + 1], PasswordWatcher.FocusIsPassword().ToString());
            Shutdown(0);
            return;
        }

        // `--installer-art <dir>`: render the pixel art for the installer's
        // banner and icons.
        int art = Array.FindIndex(e.Args, x => x.Equals("--installer-art", StringComparison.OrdinalIgnoreCase));
        if (art >= 0 && art + 1 < e.Args.Length)
        {
            try
            {
                ScreenshotMode.RenderInstallerArt(e.Args[art + 1]);
                Shutdown(0);
            }
            catch (Exception ex)
            {
                Log.Error("Installer art failed", ex);
                Shutdown(1);
            }
            return;
        }

        // `--selftest-ui <out.png>`: prove the live window tree renders.
        int selftest = Array.FindIndex(e.Args, x => x.Equals("--selftest-ui", StringComparison.OrdinalIgnoreCase));
        if (selftest >= 0 && selftest + 1 < e.Args.Length)
        {
            int result;
            // Whatever UiSelfTest.Run returns becomes the process exit code. An exception gives 2,
            // so it can be told apart from the codes the test returns.
            try { result = UiSelfTest.Run(e.Args[selftest + 1]); }
            catch (Exception ex) { Log.Error("UI self-test failed", ex); result = 2; }
            Shutdown(result);
            return;
        }

        if (e.Args.Any(a => a.Equals("--disconnect-claude", StringComparison.OrdinalIgnoreCase)
                            || a.Equals("--connect-claude", StringComparison.OrdinalIgnoreCase)))
        {
            // When both switches are given, connect wins.
            bool connect = e.Args.Any(a => a.Equals("--connect-claude", StringComparison.OrdinalIgnoreCase));
            var cc = new ClaudeCodeConnector();
            // Only a disconnect is skipped when BelongsToTheStoreCopy is true. A connect always
            // goes ahead.
            if (!connect && cc.BelongsToTheStoreCopy())
            {
                Log.Info("The Claude Code hooks belong to the Store copy: left alone");
                Shutdown(0);
                return;
            }
            var r = connect ? cc.Connect() : cc.Disconnect();

            Log.Info((connect ? "Connect" : "Disconnect") + " Claude Code: " + r.Message);
            // The result's Ok decides the exit code: 0 on success, 1 on failure.
            Shutdown(r.Ok ? 0 : 1);
            return;
        }

        if (e.Args.Any(a => a.Equals("--quit", StringComparison.OrdinalIgnoreCase)))
        {
            // OpenExisting throws when no instance is running. The empty catch makes "--quit" with
            // nothing to stop a quiet no-op, and this process exits either way.
            try { EventWaitHandle.OpenExisting(QuitSignalName).Set(); } catch { }
            Shutdown();
            return;
        }

        // isFirstInstance is false when another process already created the mutex under this name.
        // That process keeps running, and this one only passes on a signal.
        _singleInstance = new Mutex(true, MutexName, out bool isFirstInstance);
        if (!isFirstInstance)
        {
            // `--background` (auto-start) shouldn't surprise the user by opening
            // Settings every time they log in; a plain launch does.
            if (e.Args.Any(a => a.Equals("--background", StringComparison.OrdinalIgnoreCase)))
            {
                Shutdown();
                return;
            }

            // A second launch forwards "--notebook" as the notebook signal. Anything else asks the
            // running instance to open Settings.
            string signal = e.Args.Any(a => a.Equals("--notebook", StringComparison.OrdinalIgnoreCase))
                ? NotebookSignalName : ShowSignalName;
            try { EventWaitHandle.OpenExisting(signal).Set(); } catch { }
            Shutdown();
            return;
        }

        // AutoReset means each Set wakes the listener exactly once. A launch that arrives before
        // the listener starts waiting is still handled when the wait begins.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowSignalName);
        _quitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, QuitSignalName);
        _notebookSignal = new EventWaitHandle(false, EventResetMode.AutoReset, NotebookSignalName);
        new Thread(() =>
        {
            while (true)
            {
                // WaitAny returns the index in array order: 0 is show, 1 is quit, 2 is notebook.
                // Only the quit signal leaves the loop.
                int which = WaitHandle.WaitAny([_showSignal, _quitSignal, _notebookSignal]);
                if (which == 0)
                    Dispatcher.BeginInvoke(() => OpenSettings(SettingsTab.Pals));
                else if (which == 2)
                    Dispatcher.BeginInvoke(() => OpenNotebook());
                else break;
            }
            // Quit touches windows, so it is marshalled to the UI thread. IsBackground lets the
            // process exit without this thread ending first.
            Dispatcher.BeginInvoke(Quit);
        })
        { IsBackground = true, Name = "DeskPals signal listener" }.Start();

        // UI-thread exceptions are logged and swallowed in OnUnhandledException. Exceptions on
        // other threads are only logged.
        DispatcherUnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException +=
            (_, args) => Log.Error("Unhandled exception", args.ExceptionObject as Exception);
        Log.Info("Starting The Desk Pals " + TrayHost.VersionText);

        LicenseService.Load();
        _settings = SettingsStore.Load();
        new MusicPlayer(_settings);
        // The pals are made visible again at every launch, even if they were hidden at the last
        // exit.
        if (!_settings.Current.PalsVisible)
            _settings.Update(x => x.PalsVisible = true);
        _sessions = new SessionHub(Dispatcher, null);
        _services = new Services(_settings, _sessions, new ClaudeCodeConnector());
        _pets = new PetManager(_settings, _sessions)
        {
            NotesProvider = () => _services?.Notes   // every pal can file a side note
        };
        // A reminder added through a note is passed on to the pets with its due time.
        _services.NoteReminders.Added += due => _pets?.ReminderSet(due);
        _tray = new TrayHost(_settings, _pets);
        _tray.OpenSettings += OpenSettings;
        _tray.QuitRequested += Quit;
        _tray.NoteRequested += () => OpenNote();
        _tray.TasksRequested += OpenTasks;
        // The notes folder is created before Explorer opens it, so a fresh data folder doesn't
        // give an error.
        _tray.TodayNoteRequested += () => OpenInNotepad(_services.Notes.TodayFile());
        _tray.NotesFolderRequested += () =>
        {
            Directory.CreateDirectory(_services.NotesFolder);
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + _services.NotesFolder + "\"") { UseShellExecute = true });
        };
        // Navigation requests from any tool window go through OnNavigate, which records the
        // requesting window's bounds for the swap.
        PixelWindow.Navigate += OnNavigate;
        Locks.TourRequested += () => OpenIntro(tour: true);
        // ApplicationIdle runs after pending layout and render work, so SyncVisitors reads the
        // host's final ActualWidth and ActualHeight.
        Previews.Visitors.Changed += () => Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.ApplicationIdle, new Action(SyncVisitors));
        _pets.VisitorClicked += name =>
        {
            // Clicks are ignored while there is no host window, or when its content isn't a
            // FrameworkElement.
            if (Visitors.Host?.Content is not FrameworkElement panel) return;
            if (Visitors.Host.WindowState == WindowState.Minimized)
                Visitors.Host.WindowState = WindowState.Normal;
            Visitors.Host.Activate();
            FeatureCard.Show(panel, "pal." + name);
        };
        // An edition change swaps every preview-capable tool open at that moment.
        Edition.Changed += () => Dispatcher.BeginInvoke(SwapPreviews);
        _tray.PetHouseRequested += OpenPetHouse;
        _tray.NotebookRequested += () => OpenNotebook();
        _pets.NotebookRequested += () => OpenNotebook();
        _tray.IntroRequested += () => OpenIntro();
        _tray.RemindersRequested += OpenReminders;
        _pets.RemindersRequested += OpenReminders;
        _pets.MusicRequested += OpenMusic;
        _pets.MemoriesRequested += OpenMemories;
        _tray.MusicRequested += OpenMusic;
        _pets.DiffRequested += OpenDiff;
        _pets.PetHouseRequested += OpenPetHouse;
        _pets.OpenSettingsRequested += () => OpenSettings(SettingsTab.Pals);
        _pets.NoteRequested += rect => OpenNote(rect);
        _pets.TasksRequested += OpenTasks;
        _hotkeys = new HotkeyService();
        _hotkeys.Add(System.Windows.Input.Key.N, () => OpenNote(), "note");
        _hotkeys.Add(System.Windows.Input.Key.T, OpenTasks, "tasks");
        _hotkeys.Add(System.Windows.Input.Key.B, () => OpenNotebook(), "notebook");
        _hotkeys.Add(System.Windows.Input.Key.F, () => _pets?.ToggleFocus(), "focus");
        // The hotkeys are enabled to match the setting, and every settings change applies it
        // again, so toggling it takes effect without a restart.
        _hotkeys.SetEnabled(_settings.Current.Hotkeys);
        _settings.Changed += () => _hotkeys?.SetEnabled(_settings.Current.Hotkeys);
        // Pets and sessions start only after every handler above is attached, so no early event
        // finds a handler missing.
        _pets.Start();
        MemoryTrim.Schedule();
        _sessions.Start();

        // The intro greets newcomers on their first launch; `--welcome` shows it again.
        bool onboarding = e.Args.Any(a => a.Equals("--welcome", StringComparison.OrdinalIgnoreCase));
        // WelcomeShown is saved before the intro opens, so the intro opens by itself on one launch
        // only. "--welcome" can still show it again later.
        if (!_settings.Current.WelcomeShown || onboarding)
        {
            if (!_settings.Current.WelcomeShown)
                _settings.Update(s => s.WelcomeShown = true);
            OpenIntro();
        }

        // `--notebook`: the first launch opens straight to the Notebook.
        if (e.Args.Any(a => a.Equals("--notebook", StringComparison.OrdinalIgnoreCase)))
            OpenNotebook();
    }

    /// <summary>
    /// Gives the pets the wanted visitors and the host's screen rectangle. The area is null when
    /// there is no host, or when it is minimized or maximized.
    /// </summary>
    private void SyncVisitors()
    {
        if (_pets is not { } pets) return;
        var wanted = Visitors.Wanted;
        var host = Visitors.Host;
        Rect? area = host is null || host.WindowState != WindowState.Normal
            ? null
            : new Rect(host.Left, host.Top, host.ActualWidth, host.ActualHeight);
        pets.SetVisitors(wanted, area);
    }

    /// <summary>
    /// Only one note window exists at a time. A second request activates it, and nearPal is ignored
    /// because placement happens only when the window is created.
    /// </summary>
    private void OpenNote(Rect? nearPal = null)
    {
        if (_services is null) return;
        if (_noteWindow is not null) { _noteWindow.Activate(); return; }
        var window = new NoteWindow(_services.Notes, _services.NoteReminders);
        if (nearPal is { } rect) window.PlaceAbove(rect);
        // The notebook opens at the page for the category last used in the note. A category with
        // no page here passes null, and the current page is left as it is.
        window.NotebookRequested += () => OpenNotebook(window.LastCategory switch
        {
            NoteCategory.Task => NotebookPage.Tasks,
            NoteCategory.SideNote => NotebookPage.SideNotes,
            NoteCategory.Password => NotebookPage.Passwords,
            NoteCategory.Daily => NotebookPage.Today,
            _ => null
        });
        window.RemindMoreRequested += text => _pets?.ShowReminderBox(text);
        window.Saved += result => _pets?.NerdSays(
            result.Count == 0 ? "Nothing to save."
                              : "Saved to " + result.Label + ".",
            BubbleKind.Success, 5);
        // Clearing the field on close lets the next request build a new window.
        window.Closed += (_, _) => _noteWindow = null;
        _noteWindow = window;
        window.Show();
    }

    private void OpenTasks()
    {
        if (_services is null) return;
        OpenNotebook(NotebookPage.Tasks);
    }

    // The app's own notes open in the system editor instead of a viewer of our own.
    private static void OpenInNotepad(string file) =>
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("notepad.exe", "\"" + file + "\"") { UseShellExecute = true });

    /// <summary>
    /// The note window and the visitors host are not in this list, so they stay open when a tool
    /// opens or swaps.
    /// </summary>
    private void CloseOthers(Window? keep)
    {
        foreach (var w in new Window?[] { _settingsWindow, _petHouse, _notebook, _music, _memories, _reminders, _diff, _intro })
            if (w is not null && w != keep) w.Close();
    }

    /// <summary>
    /// Only a new notebook goes through Present and a possible swap. An existing one is restored,
    /// switched to the page and activated.
    /// </summary>
    private void OpenNotebook(NotebookPage? page = null)
    {
        if (_services is null) return;
        if (_notebook is null)
        {
            _notebook = new NotebookWindow(_services);
            _notebook.NewNoteRequested += () => OpenNote();
            _notebook.RemindRequested += text => _pets?.ShowReminderBox(text);
            _notebook.Closed += (_, _) => _notebook = null;
            Present(_notebook);
        }
        if (page is { } p) _notebook.ShowPage(p);
        if (_notebook.WindowState == WindowState.Minimized) _notebook.WindowState = WindowState.Normal;
        _notebook.Activate();
    }

    // Tools take the size the last one had, opened where it was.
    private void Place(Window w)
    {
        Rect b = _carry ?? new Rect(0, 0, w.Width, w.Height);
        Point anchor = _carry is { } c
            ? new Point(c.Left + c.Width / 2, c.Top + c.Height / 2)
            : new Point(SystemParameters.WorkArea.Left + SystemParameters.WorkArea.Width / 2,
                        SystemParameters.WorkArea.Top + SystemParameters.WorkArea.Height / 2);
        // The work area is that of the monitor under the carried rectangle's centre, or under the
        // primary work area's centre when nothing is carried.
        Rect work = Monitors.WorkAreaAt(anchor);
        double width = Math.Min(Math.Max(Math.Max(b.Width, w.Width), w.MinWidth), work.Width);
        double height = Math.Min(Math.Max(Math.Max(b.Height, w.Height), w.MinHeight), work.Height);
        w.Width = width; w.Height = height;
        if (_carry is { } r)
        {
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            // The Math.Max keeps Clamp's upper bound from falling below its lower one, which would
            // make Clamp throw. With a work area of 0..1920, width = 1000 and a carried Left of 1500,
            // the window lands at 920.
            w.Left = Math.Clamp(r.Left, work.Left, Math.Max(work.Left, work.Right - width));
            w.Top = Math.Clamp(r.Top, work.Top, Math.Max(work.Top, work.Bottom - height));
        }
    }

    /// <summary>
    /// A swap needs both a carried rectangle and some other visible PixelWindow. Opening from the
    /// tray has no carry, so that tool is placed, shown and the rest are closed.
    /// </summary>
    private void Present(Window w)
    {
        // No other tool showing means nothing to swap: open it directly.
        bool swapping = _carry is not null && Windows.OfType<PixelWindow>().Any(o => o != w && o.IsVisible);
        if (!swapping)
        {
            Place(w);
            w.Show();
            CloseOthers(w);
            return;
        }

        // Composed off-screen and moved into place once built, then the
        // tool it replaces is closed.
        Place(w);
        double x = w.Left, y = w.Top;
        bool max = _carryMax;
        _swapping = true;
        // The flag is set only around Show and cleared right after. The maximize itself is applied
        // in the deferred step, once the window has been moved into place.
        PixelWindow.DeferMaximize = true;
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.ShowActivated = false;
        // The window is shown far to the left of any screen, and Top is kept at zero or below the
        // top edge, so it is built without appearing where the old tool still sits.
        w.Left = -20000;
        w.Top = Math.Max(0, y);
        w.Show();
        PixelWindow.DeferMaximize = false;
        // ContextIdle runs after the new window's layout and rendering. The finally clears
        // _swapping even if the move or a Close throws.
        w.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
        {
            try
            {
                w.Left = x;
                w.Top = y;
                if (max) w.WindowState = WindowState.Maximized;
                w.Activate();
                CloseOthers(w);
            }
            finally { _swapping = false; }
        });
    }

    // Opening another tool while one is showing swaps in place instead of
    // stacking. The size it had follows it, and the new one opens where the
    // old one sat.
    private void OnNavigate(NavTarget target)
    {
        // The source is the active tool window, or else any visible one. With neither, _carry is
        // null and the target opens without a swap.
        var from = Windows.OfType<PixelWindow>().FirstOrDefault(w => w.IsActive)
                   ?? Windows.OfType<PixelWindow>().FirstOrDefault(w => w.IsVisible);
        if (_swapping) return;
        _carryMax = from is not null && from.WindowState == WindowState.Maximized;
        // RestoreBounds gives the normal-state rectangle of a maximized or minimized window, so
        // the next tool takes its un-maximized size.
        _carry = from is null ? null
            : (from.WindowState == WindowState.Normal
                ? new Rect(from.Left, from.Top, from.Width, from.Height)
                : from.RestoreBounds);
        try
        {
            switch (target)
            {
                case NavTarget.PetHouse: OpenPetHouse(); break;
                case NavTarget.Notebook: OpenNotebook(); break;
                case NavTarget.Music: OpenMusic(); break;
                case NavTarget.Memories: OpenMemories(); break;
                case NavTarget.Reminders: OpenReminders(); break;
                case NavTarget.Diff: OpenDiff(); break;
                default: OpenSettings(SettingsTab.Pals); break;
            }
        }
        finally { _carry = null; }
    }

    private void OpenIntro(bool tour = false)
    {
        // Settings steps behind when the guide takes over the screen.
        CloseOthers(_intro);
        // An intro that is already open is only activated. A tour request starts the tour in it
        // first.
        if (_intro is not null)
        {
            if (tour) _intro.StartTour();
            _intro.Activate();
            return;
        }
        var w = _intro = new IntroWindow();
        // The identity check stops a window that closes late from clearing a newer intro in the
        // field.
        w.Closed += (_, _) => { if (_intro == w) _intro = null; };
        w.PetHouseRequested += OpenPetHouse;
        w.SettingsRequested += () => OpenSettings(SettingsTab.Claude);
        if (tour) w.StartTour();
        w.Show();
    }

    // An edition change swaps every open tool that shows the other edition's content.
    private void SwapPreviews()
    {
        // Only these four tools have preview versions, so Settings, the pet house and the notebook
        // are never swapped.
        Swap(_music, () => _music = null, OpenMusic, () => _music);
        Swap(_memories, () => _memories = null, OpenMemories, () => _memories);
        Swap(_reminders, () => _reminders = null, OpenReminders, () => _reminders);
        Swap(_diff, () => _diff = null, OpenDiff, () => _diff);
    }

    // Only a tool whose content really belongs to the other edition.
    private void Swap(PixelWindow? old, Action forget, Action open, Func<PixelWindow?> current)
    {
        // A tool is swapped only when its preview state no longer fits the edition. For example,
        // IsPreview true with IsFull true means the full edition now applies, so the window is
        // replaced.
        if (old is null || old.IsPreview != Edition.IsFull) return;
        // The new one opens where the old one sat.
        _carry = old.WindowState == WindowState.Normal
            ? new Rect(old.Left, old.Top, old.Width, old.Height)
            : old.RestoreBounds;
        _carryMax = old.WindowState == WindowState.Maximized;
        // Owned windows are released first, so closing the old tool doesn't
        // take them down with it.
        var owned = old.OwnedWindows.Cast<Window>().ToList();
        foreach (var o in owned) o.Owner = null;
        // With the field cleared, open builds a new window instead of activating the old one.
        // CloseOthers also no longer sees the old tool, so it stays until its deferred Close.
        forget();
        try { open(); } finally { _carry = null; }
        // Closing at ContextIdle lets the new tool finish showing first. The old window closes
        // after its replacement is in place.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, old.Close);
        foreach (var o in owned) { o.Owner = current(); o.Activate(); }
    }

    private void OpenMusic()
    {
        if (_services is null) return;
        if (_music is null)
        {
            // The preview flag is fixed when the window is created. An edition change replaces the
            // window through Swap rather than updating it.
            var w = _music = new MusicWindow(_services, "peach", preview: !Edition.IsFull);
            w.Closed += (_, _) => { if (_music == w) _music = null; };
            Present(w);
        }
        if (_music.WindowState == WindowState.Minimized) _music.WindowState = WindowState.Normal;
        _music.Activate();
    }

    private void OpenMemories()
    {
        if (_services is null) return;
        if (_memories is null)
        {
            var w = _memories = new MemoriesWindow(_services, preview: !Edition.IsFull);
            w.Closed += (_, _) => { if (_memories == w) _memories = null; };
            Present(w);
        }
        if (_memories.WindowState == WindowState.Minimized) _memories.WindowState = WindowState.Normal;
        _memories.Activate();
    }

    private void OpenReminders()
    {
        if (_services is null || _pets is null) return;
        if (_reminders is null)
        {
            var w = _reminders = new RemindersWindow(_services, _pets, preview: !Edition.IsFull);
            w.Closed += (_, _) => { if (_reminders == w) _reminders = null; };
            Present(w);
        }
        if (_reminders.WindowState == WindowState.Minimized) _reminders.WindowState = WindowState.Normal;
        _reminders.Activate();
    }

    /// <summary>
    /// Unlike the other tools, the diff window needs no services, so it opens even before they
    /// exist.
    /// </summary>
    private void OpenDiff()
    {
        if (_diff is null)
        {
            var w = _diff = new DiffWindow(preview: !Edition.IsFull);
            w.Closed += (_, _) => { if (_diff == w) _diff = null; };
            Present(w);
        }
        if (_diff.WindowState == WindowState.Minimized) _diff.WindowState = WindowState.Normal;
        _diff.Activate();
    }

    private void OpenPetHouse()
    {
        if (_services is null || _pets is null) return;
        if (_petHouse is null)
        {
            _petHouse = new PetHouseWindow(_services, _pets);
            _petHouse.Closed += (_, _) => _petHouse = null;
            Present(_petHouse);
        }
        if (_petHouse.WindowState == WindowState.Minimized) _petHouse.WindowState = WindowState.Normal;
        _petHouse.Activate();
    }

    private void OpenSettings(SettingsTab tab)
    {
        if (_services is null) return;
        if (_settingsWindow is null)
        {
            // Quitting from Settings takes the same Quit path as the tray.
            _settingsWindow = new SettingsWindow(_services);
            _settingsWindow.QuitRequested += Quit;
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
            Present(_settingsWindow);
        }
        // The tab is selected on every call, so a request for a given tab switches an open
        // Settings window to it.
        _settingsWindow.SelectTab(tab);
        if (_settingsWindow.WindowState == WindowState.Minimized)
            _settingsWindow.WindowState = WindowState.Normal;
        _settingsWindow.Activate();
    }

    /// <summary>
    /// Tray, pets and sessions are disposed before the windows close. Shutdown then closes any
    /// remaining windows and calls OnExit.
    /// </summary>
    private void Quit()
    {
        Log.Info("Quitting");
        _tray?.Dispose();
        _pets?.Dispose();
        _sessions?.Dispose();
        _settingsWindow?.Close();
        _petHouse?.Close();
        _reminders?.Close();
        _diff?.Close();
        _intro?.Close();
        _notebook?.Close();
        _hotkeys?.Dispose();
        _noteWindow?.Close();
        Shutdown();
    }

    private void OnUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Keep the app alive; a broken tooltip must not take the desk pals down.
        Log.Error("Unhandled UI exception", e.Exception);
        // Setting Handled keeps the dispatcher running after the error is logged.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _pets?.Dispose();
        _sessions?.Dispose();
        // Closing the mutex handle frees the name, so a launch after this exit becomes the first
        // instance.
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}
