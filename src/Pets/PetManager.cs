using System.Diagnostics;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using DeskPals.App.Licensing;
using DeskPals.App.Notes;
using DeskPals.App.Pals;
using DeskPals.App.Sessions;
using DeskPals.App.Settings;
using DeskPals.App.Ui;
using DeskPals.App.Util;
using Microsoft.Win32;
using WpfApp = System.Windows.Application;
using WpfMessageBox = System.Windows.MessageBox;

namespace DeskPals.App.Pets;

/// <summary>
/// Owns the live pals: their windows, their walking timer and how they react when a
/// session changes. All windows live on the UI thread.
/// </summary>
public sealed class PetManager : IDisposable
{
    private readonly SettingsStore _settings;
    private readonly SessionHub _sessions;
    private readonly List<Slot> _slots = [];
    private readonly List<Pet> _pets = [];
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly DispatcherTimer _timer;
    private readonly Random _rng = new();

    /// <summary>
    /// Replaced in Rebuild from the settings.
    /// </summary>
    private PetMetrics _metrics = new(4, true);
    private double _lastTick;
    /// <summary>
    /// The first topmost refresh comes 5 seconds after start, then every 10.
    /// </summary>
    private double _nextTopmost = 5;
    private ClipboardWatcher? _clip;
    private ClipKind? _heldKind;
    private ClipboardWindow? _peek;
    private BasketWindow? _basket;
    private bool _focus;
    private readonly Dictionary<Slot, double> _jumping = [];
    private readonly HashSet<Slot> _inBasket = [];
    private PasswordWatcher? _passwords;
    private FullscreenWatcher? _full;
    private FullscreenPromptWindow? _prompt;
    private bool _suspended;
    private MusicDetector? _music;
    private bool _videoSound;
    private AmbientRemarks? _ambient;
    private readonly HashSet<string> _noNinja = [];
    private IReadOnlyList<Rect>? _screens;
    private DateTime _screensAt;
    private HoopWindow? _hoop;
    private bool _dragging;
    private double _hoopHoldUntil;
    private bool _shown = true;
    private int _rate = 16;
    private TrashWindow? _trash;
    private RadialMenuWindow? _ring;
    private SystemWatcher? _watcher;
    private DispatcherTimer? _jobs;
    private DateTime _focusEnd;
    private bool _focusByTimer;
    private ReminderWindow? _reminderBox;
    private AlarmWindow? _alarmBox;
    private readonly List<(ReminderAlertWindow Win, string Pal)> _alerts = [];
    private RecordingSign? _voiceSign;
    private RecordingSign? _screenSign;
    private readonly VoiceRecorder _voice = new();
    private DispatcherTimer? _voiceTick;
    private DispatcherTimer? _screenTick;
    private MusicDetector? _mic;
    private DateTime _screenAsked;
    private DateTime _screenLast;
    private DateTime _screenPressed;
    private TimeSpan _screenSoFar;
    private Taskbar? _taskbar;
    private IReadOnlyList<Rect>? _floors;
    private readonly List<Slot> _visitors = [];
    private List<string> _invited = [];
    private Rect? _invitedNear;

    public const int MaxSessionPets = 6;

    public PetManager(SettingsStore settings, SessionHub sessions)
    {
        _settings = settings;
        _sessions = sessions;

        // Render priority, so pal movement is not held behind lower-priority work.
        _timer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _timer.Tick += OnTick;
    }

    public event Action? OpenSettingsRequested;
    public event Action<Rect>? NoteRequested;
    public event Action? TasksRequested;
    public event Action? PetHouseRequested;
    public event Action? NotebookRequested;

    public IReadOnlyList<Pet> Pets => _pets;
    public event Action? PetsChanged;

    /// <summary>Visible pal count.</summary>
    internal int VisibleWindows => _slots.Count(s => s.Window.IsVisible);

    public bool Visible => _settings.Current.PalsVisible;

    // ---- Lifecycle -----------------------------------------------------

    public void Start()
    {
        Rebuild(greet: true);
        _settings.Changed += OnSettingsChanged;
        _sessions.Changed += OnSessionChanged;
        SystemEvents.DisplaySettingsChanged += OnDisplayChanged;

        // Set just before starting, so the first step is not measured from construction.
        _lastTick = _clock.Elapsed.TotalSeconds;
        _timer.Start();
        StartWatchingTaskbar();
        _watcher = new SystemWatcher(() => _settings.Current.BooWatchesPc && Visible);
        _watcher.Remark += text => WpfApp.Current?.Dispatcher.BeginInvoke(new Action(() => BooSays(text)));
        _watcher.Start();
        _music = new MusicDetector(() => _settings.Current.DanceToMusic && Visible, false);
        _music.Changed += playing =>
        {
            // Sound taken for a video does not make the pals dance.
            _videoSound = playing && _ambient?.OnSoundStarted() == true;
            foreach (var slot in _slots) slot.Pet.Dancing = playing && !_videoSound && !_focus;
        };
        _music.Start();
        _ambient = new AmbientRemarks(() =>
            _settings.Current.AmbientRemarks && Visible && !_suspended && !_focus,
            () => _settings.Current.AmbientRemarks);
        _ambient.Remark += (text, popcorn) =>
            WpfApp.Current?.Dispatcher.BeginInvoke(new Action(() => AmbientSay(text, popcorn)));
        _ambient.Start();

        _full = new FullscreenWatcher(() => _settings.Current.FullscreenPrompt);
        _full.Entered += screen =>
        {
            if (Visible && !_suspended && _prompt is null) ShowFullscreenPrompt(screen);
        };
        _full.Left += RestoreFromFullscreen;
        _full.Start();

        _passwords = new PasswordWatcher(() => _settings.Current.ShutEyesForPasswords && Visible && !_suspended);
        _passwords.Changed += shut =>
            WpfApp.Current?.Dispatcher.BeginInvoke(new Action(() => OnPasswordChanged(shut)));
        _passwords.Start();

        _clip = new ClipboardWatcher(
            () => _settings.Current.BunHoldsClipboard && Visible && !_suspended && _passwords?.InPassword != true);
        _clip.Copied += kind =>
        {
            _heldKind = kind;
            ApplyHeld();
        };
        _clip.Start();
        StartJobs();
        UpdateHoop();
    }

    private void ApplyHeld()
    {
        // With the setting off, Bun holds nothing, even if something was copied.
        var held = _settings.Current.BunHoldsClipboard ? _heldKind : null;
        foreach (var slot in _slots.Where(s => s.Pet.Session is null && s.Pet.Pal.Name == "Bun"))
            slot.Window.SetHeld(held);
    }

    private void ShowHeld(PetWindow window)
    {
        if (_heldKind is not { } kind) return;
        // A note already open is brought forward instead of opening a second one.
        if (_peek is { IsVisible: true }) { _peek.Activate(); return; }
        _peek = new ClipboardWindow(kind);
        // Putting it down clears what Bun holds.
        _peek.PutDown += () => { _heldKind = null; ApplyHeld(); };
        _peek.Show();
        Native.Raise(_peek);
    }

    // ---- Focus mode (pals into the basket) ------------------------------

    public bool FocusMode => _focus;
    /// <summary>How many pals are in the basket right now, for a test to wait on.</summary>
    internal int FocusInside => _inBasket.Count;

    public event Action? FocusChanged;

    public void ToggleFocus()
    {
        if (_focus) LeaveFocus();
        else EnterFocus();
    }

    private void EnterFocus()
    {
        // Focus mode does not start while the pals are hidden.
        if (_focus || !Visible) return;
        _focus = true;
        UpdateHoop();
        SeeToVisitors(false);
        _ring?.Close();
        // The basket goes on the first floor.
        _basket = new BasketWindow(Floors()[0]);
        _basket.Clicked += LeaveFocus;
        _basket.Show();
        foreach (var slot in _slots)
        {
            slot.Pet.Dancing = false;
            slot.Bubble?.Hide();
            slot.Pet.FocusTargetX = FocusStandingX();
        }
        FocusChanged?.Invoke();
    }

    /// <summary>Where a pal stands before jumping into the basket.</summary>
    private double FocusStandingX()
    {
        var width = _metrics.WinW;
        var basketX = _basket?.CenterX ?? 0;
        // Left edge for a window whose centre stands 72 px left of the basket's centre. FocusStep
        // launches from there once within 12 px.
        return basketX - width / 2 - 72;
    }

    /// <summary>
    /// One slot's trip: walk to the basket, jump in once there, then stay hidden inside.
    /// Returns true once the pal is in the basket.
    /// </summary>
    private bool FocusStep(Slot slot, double now)
    {
        if (_inBasket.Contains(slot)) return true;
        var pet = slot.Pet;
        if (_jumping.TryGetValue(slot, out var since))
        {
            // The jump is given 0.4 s in the air. Only after that is the pal hidden and drawn
            // inside the basket.
            if (now - since < 0.4) return false;
            _jumping.Remove(slot);
            _inBasket.Add(slot);
            slot.Window.Hide();
            slot.Bubble?.Hide();
            _basket?.PalEntered(SpriteFactory.Get(pet.Pal)[Pose.Idle]);
            return true;
        }
        if (_basket is not null && pet.FocusTargetX is { } target &&
            !pet.Airborne && !pet.Dragging && Math.Abs(pet.X - target) < 12)
        {
            // Right amount of upward thrust for the height of the rim above the feet.
            var feet = pet.X + _metrics.WinW / 2;
            pet.FocusTargetX = null;
            // The sideways speed covers the gap in 0.4 s, the same 0.4 s FocusStep waits before
            // counting the jump as done. Standing at FocusStandingX leaves the centre 72 px short
            // of the basket, so 72 / 0.4 = 180 px/s.
            pet.Throw((_basket.CenterX - feet) / 0.4, -520, false);
            _jumping[slot] = now;
        }
        return false;
    }

    private void LeaveFocus()
    {
        if (!_focus) return;
        // Leaving focus by hand also cancels the focus timer, so it never fires into a normal
        // session.
        if (_focusByTimer)
        {
            _focusByTimer = false;
            _focusEnd = default;
        }
        _focus = false;
        UpdateHoop();
        SeeToVisitors(false);
        var basket = _basket;
        // Copied before clearing, for the staggered exit below.
        var out_ = _inBasket.ToList();
        _inBasket.Clear();
        _jumping.Clear();

        foreach (var slot in _slots)
        {
            slot.Pet.FocusTargetX = null;
        }
        FocusChanged?.Invoke();

        if (basket is null) return;
        // Each pal jumps out a third of a second after the one before.
        for (var i = 0; i < out_.Count; i++)
        {
            var slot = out_[i];
            // Pal i comes out at 0.3 × i + 0.1 s: 0.1, 0.4, 0.7 and so on.
            After(0.3 * i + 0.1, () =>
            {
                // The pal may have been removed during the wait.
                if (!_slots.Contains(slot)) return;
                slot.Pet.Place(basket.CenterX - _metrics.WinW / 2, basket.RimY - _metrics.WinH - 8);
                // Thrown up and to the left at a random 150 to 430 px/s sideways.
                slot.Pet.Throw(-(150 + _rng.NextDouble() * 280), -760, false);
                slot.Window.Left = slot.Pet.X;
                slot.Window.Top = slot.Pet.Y;
                slot.Window.Show();
            });
        }
        // Once the last pal is out, nobody is left inside to peep.
        After(0.3 * out_.Count, basket.Emptied);
        // The basket stays 1.5 s after the last pal's exit before closing. For three pals it
        // closes at 2.5 s.
        After(0.3 * out_.Count + 1.6, () =>
        {
            basket.Close();
            // If focus mode was entered again meanwhile, _basket is a new basket and is left
            // alone.
            if (_basket == basket) _basket = null;
        });
        _basket = basket;
    }

    private static void After(double seconds, Action act)
    {
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        t.Tick += (_, _) => { t.Stop(); act(); };
        t.Start();
    }

    private void OnPasswordChanged(bool shut)
    {
        foreach (var slot in _slots) slot.Pet.EyesShut = shut;
        if (shut && !_focus && _slots.Count > 0)
        {
            // One random pal speaks for everyone.
            var covering = _slots[_rng.Next(_slots.Count)];
            Say(covering, _rng.Next(2) == 0 ? "Eyes shut! I'm not looking." : "La la la... I can't see a thing.",
                BubbleKind.Info, 3.0, null);
        }
    }

    // ---- Fullscreen prompt ------------------------------------------------

    private void ShowFullscreenPrompt(Rect screen)
    {
        _prompt = new FullscreenPromptWindow(screen, SuspendForFullscreen);
        // Cleared on close, so the next fullscreen app can prompt again.
        _prompt.Closed += (_, _) => _prompt = null;
        _prompt.Show();
    }

    private void SuspendForFullscreen()
    {
        _suspended = true;
        foreach (var slot in _slots)
        {
            slot.Window.Hide();
            slot.Bubble?.Hide();
        }
        SeeToVisitors(false);
        UpdateHoop();
    }

    private void RestoreFromFullscreen()
    {
        _prompt?.Close();
        if (!_suspended) return;
        _suspended = false;
        // Only when PalsVisible is still on.
        if (Visible) foreach (var slot in _slots) if (!slot.Window.IsVisible && !_inBasket.Contains(slot)) slot.Window.Show();
        SeeToVisitors(false);
        UpdateHoop();
    }

    // Pals with a job of their own, who are left out of ambient remarks.
    private static bool HasOwnJob(string palName) => palName is "Nerd" or "Lily" or "Pip" or "Boo" or "Dot" or "Bumble" or "Nugget" or "Maple";

    /// <summary>What each pal says when he comes visiting.</summary>
    private static readonly Dictionary<string, string> VisitorHellos = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Nerd"] = "Tasks and notes, my favourite!",
        ["Pip"] = "Tweet! This is my journal. Poke anything!",
        ["Dot"] = "My decks! Click around.",
        ["Bumble"] = "Bzz! I look after reminders.",
        ["Nugget"] = "Cock-a-doodle! Alarms are my job.",
        ["Lily"] = "Ribbit. I keep your focus time.",
        ["Maple"] = "Two texts? Watch me.",
        ["Bun"] = "I'll hold what you copy.",
        ["Ember"] = "I can watch your Claude sessions too.",
        ["Mochi"] = "Yay! I cheer you on.",
        ["Boo"] = "I keep an eye on your PC.",
    };

    private static readonly string[] Greetings =
        ["Hello!", "Hi!", "Hola!", "Ola!", "Assalamu alaikum!", "Salam!", "Bonjour!",
         "Ciao!", "Namaste!", "Hej!", "Konnichiwa!"];

    /// <summary>
    /// A passing remark from a visible crew pal with no job of his own who is not busy.
    /// With popcorn he also sits down to watch for a while.
    /// </summary>
    private void AmbientSay(string text, bool popcorn)
    {
        // Crew pals with no job of their own, on screen and on the ground.
        var candidates = _slots.Where(s => s.Pet.Session is null && !HasOwnJob(s.Pet.Pal.Name)
            && s.Window.IsVisible && !s.Pet.Dragging && !s.Pet.Airborne).ToList();
        if (candidates.Count == 0) return;
        var pal = candidates[_rng.Next(candidates.Count)];
        Say(pal, text, BubbleKind.Info, 7, null);
        if (!popcorn) return;
        pal.Window.SetPopcorn(true);
        pal.Pet.Sit(9);
        // The popcorn goes away as he stands up after 9 s.
        After(9, () => pal.Window.SetPopcorn(false));
    }

    /// <summary>Brings the pals back when the app is running but the screen ate them.</summary>
    public void CallBack()
    {
        // When hidden, only the setting is flipped. ApplyVisibility then shows the pals and calls
        // this again.
        if (!Visible) { _settings.Update(s => s.PalsVisible = true); return; }
        var env = MakeEnvironment();
        foreach (var slot in _slots)
        {
            // Each pal is dropped at a fresh random spot on the floor.
            slot.Pet.Place(Spawn(env), env.MinY);
            slot.Window.Left = slot.Pet.X;
            slot.Window.Top = slot.Pet.Y;
        }
    }

    // ---- Settings changes ------------------------------------------------

    private void OnSettingsChanged()
    {
        var s = _settings.Current;

        // Both lists sorted, so the comparison ignores order.
        var wantedCrew = s.EnabledPals.OrderBy(x => x).ToList();
        var haveCrew = _slots.Where(x => x.Pet.Session is null).Select(x => x.Pet.Pal.Name).OrderBy(x => x).ToList();

        // A new scale or tag setting changes window sizes, so every pal is built again.
        if (s.Scale != _metrics.Scale || s.ShowNameTags != _metrics.ShowTag)
        {
            Rebuild(false);
        }
        else if (!wantedCrew.SequenceEqual(haveCrew))
        {
            // Pals switched off are carried away one after another; new ones arrive and greet.
            var removed = 0;
            // ToList, because Abduct takes slots out of _slots. Each departure starts 0.4 s after
            // the one before: 0, 0.4, 0.8.
            foreach (var slot in _slots.Where(x => x.Pet.Session is null && !wantedCrew.Contains(x.Pet.Pal.Name)).ToList())
                Abduct(slot, removed++ * 0.4);
            var arriving = false;
            foreach (var name in wantedCrew.Where(w => !haveCrew.Contains(w)))
            {
                var pal = PalCatalog.Find(name);
                if (pal is { }) { AddSlot(pal, null, greet: true); arriving = true; }
            }
            // A pal switched on while the pals are hidden brings them all back.
            if (arriving && !Visible)
                WpfApp.Current?.Dispatcher.BeginInvoke(new Action(() => _settings.Update(x => x.PalsVisible = true)));
        }

        foreach (var slot in _slots)
        {
            // A name removed from Settings sets CustomName back to null.
            var custom = s.PetNames.TryGetValue(slot.Pet.NameKey, out var n) ? n : null;
            if (custom != slot.Pet.CustomName)
            {
                slot.Pet.CustomName = custom;
                slot.Window.SetLabel(slot.Pet.Label);
            }
        }

        ApplyVisibility();
        SeeToVisitors(false);
        ApplyHeld();
        UpdateHoop();
    }

    // ---- Display changes -----------------------------------------------

    private void OnDisplayChanged(object? sender, EventArgs e)
    {
        // Let Windows finish moving things around before measuring.
        WpfApp.Current?.Dispatcher.BeginInvoke(new Action(CallBack));
    }

    // ---- Crew and session pets -------------------------------------------

    private void Rebuild(bool greet)
    {
        foreach (var slot in _slots) Close(slot);
        _slots.Clear();
        _pets.Clear();
        CloseVisitors();

        var s = _settings.Current;
        _metrics = new PetMetrics(s.Scale, s.ShowNameTags);

        foreach (var name in s.EnabledPals)
        {
            var pal = PalCatalog.Find(name);
            if (pal is not null) AddSlot(pal, null, greet: greet);
        }

        // At most MaxSessionPets sessions get a pal.
        foreach (var info in _sessions.Sessions.Take(MaxSessionPets).ToList())
            AddSlot(PalFor(info), info);

        SeeToVisitors(false);
    }

    /// <summary>The new pal steps in and says hi once he has settled down.</summary>
    private void Greet(Slot slot)
    {
        var hello = Greetings[_rng.Next(Greetings.Length)];
        After(1.2 + _rng.NextDouble() * 1.6, () =>
        {
            if (_slots.Contains(slot)) Say(slot, hello, BubbleKind.Info, 3.5, null);
        });
    }

    private Slot AddSlot(PalDef pal, SessionInfo? session, bool greet = false)
    {
        var env = MakeEnvironment();
        var pet = new Pet(pal, _rng) { Session = session };
        pet.Place(Spawn(env), env.MinY);

        var window = new PetWindow(pet, _metrics) { Left = pet.X, Top = pet.Y };
        var slot = new Slot { Pet = pet, Window = window };

        pet.Spoke += (_, text, seconds) => Say(slot, text, BubbleKind.Info, seconds, null);

        window.Clicked += _ => OnClicked(slot);
        window.ContextRequested += _ => ShowMenu(slot);
        window.DoubleClicked += _ => OnDoubleClicked(slot);
        window.HeldClicked += ShowHeld;

        window.DragStarted += w =>
        {
            _dragging = true;
            // Full rate while a pal is held, so dragging stays smooth.
            SetRate(16);
            ShowTrash(w);
            ShowHoop(w);
        };
        window.Dropped += (_, cursor) => DropOnTrash(slot, cursor);
        window.DragEnded += _ =>
        {
            SetRate(16);
            _dragging = false;
            // The moment just after the drop is when a throw lands, so keep looking
            // for a score for a little while after the hand lets go.
            _hoopHoldUntil = _clock.Elapsed.TotalSeconds + 0.6;
            HideTrash();
        };

        _slots.Add(slot);
        _pets.Add(pet);
        PetsChanged?.Invoke();

        // A new pal takes on the room's current state: music, shut eyes, focus, name and sitting.
        pet.Dancing = (_music?.Playing ?? false) && !_videoSound && !_focus;
        pet.EyesShut = _passwords?.InPassword ?? false;
        if (_focus) pet.FocusTargetX = FocusStandingX();
        pet.CustomName = _settings.Current.PetNames.TryGetValue(pet.NameKey, out var given) ? given : null;
        pet.Seated = session is null
            && _settings.Current.SeatedPals.Contains(pal.Name, StringComparer.OrdinalIgnoreCase);

        window.SetLabel(pet.Label);
        if (session is null && pal.Name == "Nerd") window.LiveTip = NerdTasksTip;
        window.Render(SpriteFactory.Get(pal)[Pose.Idle]);
        if (session is null && pal.Name == "Bun" && _settings.Current.BunHoldsClipboard)
            window.SetHeld(_heldKind);

        if (Visible) window.Show();
        if (session is null && pal.Name is "Bumble" or "Nugget"
            && _alerts.Any(x => x.Pal == pal.Name)) HopOntoLatestAlert(pal.Name);
        if (greet && session is null) Greet(slot);

        return slot;
    }

    /// <summary>
    /// Math.Max keeps the range at least 1 px wide, so an empty or inverted spawn range still gives
    /// SpawnMinX up to SpawnMinX + 1.
    /// </summary>
    private double Spawn(PetEnvironment env)
        => env.SpawnMinX + _rng.NextDouble() * Math.Max(1, env.SpawnMaxX - env.SpawnMinX);

    private IReadOnlyList<Rect> Screens()
    {
        // The work areas are measured again at most every 2 seconds.
        if (_screens is null || (DateTime.UtcNow - _screensAt).TotalSeconds > 2)
        {
            _screens = Monitors.WorkAreas();
            _screensAt = DateTime.UtcNow;
        }
        return _screens;
    }

    /// <summary>Testing seam: pins walking and hoops to one known monitor.</summary>
    internal Rect? WorkAreaOverride { get; set; }

    private PetEnvironment MakeEnvironment() => MakeEnvironment(Floors());

    /// <summary>The room the pals walk in, over the given floors.</summary>
    private PetEnvironment MakeEnvironment(IReadOnlyList<Rect> floors) => new()
    {
        Work = floors[0],
        Screens = floors,
        Metrics = _metrics,
        Pets = _pets,
    };

    // ---- Hoop ---------------------------------------------------------

    private bool HoopAllowed
        => _settings.Current.HoopEnabled && Visible && !_suspended && !_focus;

    private void UpdateHoop()
    {
        if (!HoopAllowed) CloseHoop();
    }

    private void CloseHoop()
    {
        _hoop?.Close();
        _hoop = null;
    }

    private void ShowHoop(PetWindow held)
    {
        if (!HoopAllowed || _hoop is not null) return;
        var cursor = Native.CursorInDips(held);
        var work = WorkAreaOverride ?? Monitors.WorkAreaAt(cursor);
        // "left" or "right" pins the hoop's side. Otherwise it goes on the half of the screen away
        // from the cursor.
        var rightSide = _settings.Current.HoopSide switch
        {
            "left" => false,
            "right" => true,
            _ => cursor.X < work.Left + work.Width / 2
        };
        _hoop = new HoopWindow(work, rightSide);
        _hoop.Show();
    }

    private void CheckHoop(Slot slot)
    {
        var pet = slot.Pet;
        var centreX = pet.X + _metrics.WinW / 2;
        // The ball point is half a sprite width above the window's bottom, on its centre line.
        var centreY = pet.Y + _metrics.WinH - _metrics.SpriteW / 2;
        var before = pet.LastCentreY;
        pet.LastCentreY = centreY;
        // A crossing needs two positions. The first tick only records one, and a pal scores at
        // most once per throw.
        if (pet.Scored || _hoop is null || before == double.MinValue) return;
        if (!HoopScoring.ThroughRim(before, centreY, centreX, _hoop.RimX, _hoop.RimY, pet.Vy)) return;

        pet.Scored = true;
        // Distance counted sideways from where he was thrown to the rim.
        var distance = Math.Abs(pet.LaunchX + _metrics.WinW / 2 - _hoop.RimX);
        var points = HoopScoring.Points(distance);
        // Under 300 px a score flashes its points but sets no best, mentions no points and makes
        // nobody giggle.
        var hit = distance >= HoopScoring.CheerDistance;
        var beatBest = hit && points > _settings.Current.HoopBest;
        _hoop.Flash(hit ? $"+{points}{(beatBest ? "  NEW BEST!" : "")}" : "+" + points);
        Say(slot, HoopScoring.Praise(distance) + (hit ? $" {points} points" : ""), BubbleKind.Success, 4.0, null);
        if (beatBest) _settings.Update(s => s.HoopBest = points);
        if (hit) foreach (var other in _slots) other.Pet.Giggle();
    }

    private void ShowTrash(PetWindow held)
    {
        if (_trash is not null) return;
        // The trash belongs to the screen the pal is being dragged across, not to
        // wherever the taskbar happens to be.
        var cursor = Native.CursorInDips(held);
        // The floor nearest the cursor.
        var floor = Floors().OrderBy(f => Monitors.Distance(f, cursor)).First();
        _trash = new TrashWindow(floor);
        _trash.Show();
    }

    private void HideTrash()
    {
        _trash?.Close();
        _trash = null;
    }

    /// <summary>
    /// A pal dropped on the trash goes away for good: a session pal's session is removed,
    /// a crew pal is switched off. Returns false when the drop missed the trash.
    /// </summary>
    private bool DropOnTrash(Slot slot, Point cursor)
    {
        if (_trash is null || !_trash.Contains(cursor)) return false;
        // No ninja for this one: he goes at once.
        var name = slot.Pet.NameKey;
        // The name goes into _noNinja before the update. The settings or session change then
        // reaches Abduct, which takes him at once with no ninja.
        _noNinja.Add(name);
        if (slot.Pet.Session is { } session)
        {
            // Removing the session raises SessionChange.Removed, which abducts the slot. By the
            // next line the slot may already be gone.
            _sessions.Remove(session.Id);
        }
        else
        {
            _settings.Update(s => s.EnabledPals.RemoveAll(n => n.Equals(slot.Pet.Pal.Name, StringComparison.OrdinalIgnoreCase)));
        }
        // Only if neither change handler took him already.
        if (_slots.Contains(slot)) RemoveNow(slot);
        // Clears the name if Abduct never consumed it, so a later removal of that pal still gets a
        // ninja.
        _noNinja.Remove(name);
        return true;
    }

    /// <summary>Takes a pal away at once, with no smoke.</summary>
    private void RemoveNow(Slot slot)
    {
        _slots.Remove(slot);
        _pets.Remove(slot.Pet);
        Close(slot);
        PetsChanged?.Invoke();
    }

    private void ApplyVisibility()
    {
        var show = Visible;
        // Runs only on a real change of PalsVisible. Other settings changes leave the pals alone.
        if (show == _shown) return;
        _shown = show;
        if (!show)
        {
            // A ninja carries each visible pal away in a puff of smoke, one after another.
            var ninjas = 0;
            foreach (var slot in _slots.Where(x => x.Window.IsVisible).ToList())
            {
                var captured = slot;
                // Dragging stops the tick from moving the window, so the ninja grabs him where he
                // stands.
                slot.Pet.Dragging = true;
                // The hide runs only if the pals are still meant to be hidden when the ninja
                // arrives. Otherwise a quick show-again would be undone.
                NinjaWindow.Take(BoundsOf(slot), SpriteFactory.Get(slot.Pet.Pal)[Pose.Laugh], _metrics.Scale,
                    () => { if (!_shown) { captured.Window.Hide(); captured.Bubble?.Hide(); } },
                    ninjas++ * 0.4,
                    done => captured.Window.Smoke(done));
            }
        }
        else
        {
            // Pending ninjas are cancelled before showing, so none hides a pal afterwards.
            NinjaWindow.CancelAll();
            foreach (var slot in _slots)
            {
                slot.Pet.Dragging = false;
                if (!slot.Window.IsVisible && !_inBasket.Contains(slot)) slot.Window.Show();
            }
            CallBack();
        }
    }

    private static Rect BoundsOf(Slot slot) => new(slot.Window.Left, slot.Window.Top, slot.Window.Width, slot.Window.Height);

    /// <summary>
    /// _noNinja.Remove both tests and consumes the name. A trashed pal is skipped only this once.
    /// </summary>
    private void Abduct(Slot slot, double delaySeconds)
    {
        // A pal dropped on the trash, or one already out of sight, goes without a ninja.
        if (_noNinja.Remove(slot.Pet.NameKey) || !slot.Window.IsVisible)
        {
            RemoveNow(slot);
            return;
        }
        // He leaves the lists at once, so counts, PetsChanged and the next tick see him gone. His
        // window stays up until the ninja's callback closes it.
        _slots.Remove(slot);
        _pets.Remove(slot.Pet);
        PetsChanged?.Invoke();
        slot.Pet.Dragging = true;
        NinjaWindow.Take(BoundsOf(slot), SpriteFactory.Get(slot.Pet.Pal)[Pose.Laugh], _metrics.Scale,
            () => Close(slot), delaySeconds, done => slot.Window.Smoke(done));
    }

    // ---- Session pets ----------------------------------------------------

    /// <summary>
    /// The pal a session wears: its saved pick when that one may be used, otherwise the
    /// usable session pal that is in the room least often. The choice is saved.
    /// </summary>
    private PalDef PalFor(SessionInfo info)
    {
        var picked = PalCatalog.Find(info.Pal);
        if (picked is { } && PalCatalog.IsSessionPal(picked.Name) && Edition.PalIsFree(picked.Name)) return picked;

        var used = _slots.Select(s => s.Pet.Pal.Name).ToList();
        // The free session pal least present in the room. On a tie, the catalog order decides.
        var pal = PalCatalog.All
            .Where(p => PalCatalog.IsSessionPal(p.Name) && Edition.PalIsFree(p.Name))
            .OrderBy(p => used.Count(u => u.Equals(p.Name, StringComparison.OrdinalIgnoreCase)))
            .First();
        // Saved, so the session keeps this pal from then on.
        info.Pal = pal.Name;
        _sessions.Save();
        return pal;
    }

    private Slot? SlotFor(string sessionId) => _slots.FirstOrDefault(s => s.Pet.Session?.Id == sessionId);

    private int SessionSlotCount => _slots.Count(s => s.Pet.Session is not null);

    private void OnSessionChanged(SessionInfo info, SessionChange change)
    {
        switch (change)
        {
            case SessionChange.Removed:
            {
                var gone = SlotFor(info.Id);
                if (gone is not null) Abduct(gone, 0);
                return;
            }
            case SessionChange.Restored:
                // Only fills a gap that opened up; nobody else is abducted for it.
                if (SlotFor(info.Id) is null && SessionSlotCount < MaxSessionPets)
                    AddSlot(PalFor(info), info);
                return;
        }

        var slot = SlotFor(info.Id);
        if (slot is null)
        {
            // With six session pals already out, a new session is neither shown nor announced.
            if (SessionSlotCount >= MaxSessionPets) return;
            slot = AddSlot(PalFor(info), info);
        }

        // A new phase resets the acknowledgement, so this fires once per visit.
        slot.Pet.Acknowledged = false;
        slot.Window.SetLabel(slot.Pet.Label);
        AnnounceState(slot, info);
    }

    private void AnnounceState(Slot slot, SessionInfo info)
    {
        switch (info.State)
        {
            case SessionState.Waiting:
            {
                var text = info.Kind switch
                {
                    WaitKind.Permission => "Needs your permission\nOpen this session and choose Allow or Deny.",
                    WaitKind.Question => "Has a question\nOpen this session and answer it.",
                    _ => "Waiting for you\nOpen this session and reply.",
                };
                Say(slot, text, BubbleKind.Attention, seconds: 7, announced: SessionState.Waiting);
                break;
            }

            case SessionState.Done:
                Say(slot, "Task finished!\nOpen this session to review the result, or send a follow-up.",
                    BubbleKind.Success, seconds: 7, announced: SessionState.Done);
                break;

            default:
                // Back to work: any note left over is no longer true.
                if (slot.Bubble is { IsVisible: true, Kind: BubbleKind.Attention or BubbleKind.Success })
                {
                    slot.AnnouncedState = null;
                    slot.Bubble.Dismiss();
                }
                break;
        }
    }

    private void OpenSession(Slot slot)
    {
        // Brings the session's window to the front.
        var focused = Native.Focus(slot.Pet.Session!.Hwnd);
        slot.Pet.Acknowledged = true;
        slot.Pet.Giggle();
        slot.AnnouncedState = null;
        if (slot.Bubble is { IsVisible: true, Kind: BubbleKind.Attention or BubbleKind.Success })
            slot.Bubble.Dismiss();

        Say(slot, focused ? "Opening the session..." : "I can't find that window.", BubbleKind.Info, 3.0, null);
    }

    /// <summary>
    /// Which side the name tag opens onto, so it does not cover a pal standing a little
    /// lower right beside him. Once a side is picked it only flips when the pal is well
    /// past the middle of his screen.
    /// </summary>
    private void UpdateTagSide(Slot slot, PetEnvironment env)
    {
        var pet = slot.Pet;
        var spriteW = _metrics.SpriteW;
        var crowded = false;
        foreach (var other in _pets)
        {
            if (ReferenceEquals(other, pet) || other.Dragging || other.Airborne) continue;
            // Only a pal overlapping sideways by more than a quarter sprite counts. With SpriteW
            // 64 that is less than 48 px apart.
            if (Math.Abs(other.X - pet.X) >= spriteW * 0.75) continue;
            var tagSpace = pet.Rest - other.Rest;
            // Crowded when the Rest difference lies strictly between 0.5 and 1.8 sprite widths.
            // With SpriteW 64 that is between 32 and 115.2.
            if (tagSpace > spriteW * 0.5 && tagSpace < spriteW * 1.8) { crowded = true; break; }
        }

        var side = slot.TagSide;
        // Side 0 is the default tag. It is used whenever nobody crowds him.
        if (!crowded) side = 0;
        else
        {
            var bounds = env.ScreenOf(pet);
            var centre = pet.X + _metrics.WinW / 2;
            var middle = bounds.Left + bounds.Width / 2;
            // Hysteresis: a fresh pick uses the middle of the screen. An existing pick flips only
            // when the centre is more than 60 px past it. With the middle at 960, it goes to 1
            // below 900 and to -1 above 1020, and keeps its side in between.
            side = side == 0 ? (centre < middle ? 1 : -1)
                : centre < middle - 60 ? 1
                : centre > middle + 60 ? -1 : side;
        }

        if (side != slot.TagSide)
        {
            slot.TagSide = side;
            slot.Window.SetTagSide(side);
        }
    }

    /// <summary>Drives a pal's click from outside the window.</summary>
    public void ClickPet(Pet pet)
    {
        var slot = _slots.FirstOrDefault(s => ReferenceEquals(s.Pet, pet));
        if (slot is not null) OnClicked(slot);
    }

    /// <summary>
    /// Sits a pal down or stands him up, for the pet house. Only crew pals have it remembered.
    /// </summary>
    public void SetSeated(Pet pet, bool seated)
    {
        pet.Seated = seated;
        if (pet.Session is not null) return;
        var name = pet.Pal.Name;
        _settings.Update(s =>
        {
            s.SeatedPals.RemoveAll(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (seated) s.SeatedPals.Add(name);
        });
    }

    private void OnClicked(Slot slot)
    {
        var now = _clock.Elapsed.TotalSeconds;
        if (slot.Pet.Session is not null)
        {
            OpenSession(slot);
            return;
        }

        if (slot.Pet.Pal.Name == "Pip")
        {
            ShowPipRing(slot);
            return;
        }

        if (OnJobClicked(slot)) return;

        // Holding the clipboard handles the click; the normal reaction waits.
        if (slot.Pet.Pal.Name == "Bun" && _settings.Current.BunHoldsClipboard && _heldKind is not null)
        {
            ShowHeld(slot.Window);
            return;
        }

        // A pal with an address in Settings opens it on a click.
        if (!PetActions.ClickIsBuiltIn(slot.Pet.Pal.Name)
            && _settings.Current.ClickUrls.TryGetValue(slot.Pet.Pal.Name, out var address)
            && PetActions.NormalizeUrl(address) is { } web)
        {
            slot.Pet.Giggle();
            try { Process.Start(new ProcessStartInfo(web) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Error("Could not open the pal's web page", ex); }
            return;
        }

        if (slot.Pet.Pal.Name == "Nerd")
        {
            slot.Pet.Giggle();
            NoteRequested?.Invoke(new Rect(slot.Window.Left, slot.Window.Top,
                slot.Window.Width, slot.Window.Height));
            return;
        }

        slot.Pet.Poke(now);
    }

    // ---- Right-click menu ------------------------------------------------

    private void ShowMenu(Slot slot) => PixelMenu.Open(MenuFor(slot));

    private ContextMenu MenuFor(Slot slot)
    {
        var pet = slot.Pet;
        var menu = new ContextMenu();
        var title = pet.Session is { } session
            ? pet.Pal.Name + " · " + session.Project
            : pet.Pal.Name + " · " + pet.Pal.Role.ToLowerInvariant();
        menu.Items.Add(SitItem(pet));
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = title, IsEnabled = false, FontWeight = FontWeights.SemiBold });
        menu.Items.Add(new Separator());

        if (pet.Session is not null)
        {
            menu.Items.Add(Item("Open this Claude session", () => OpenSession(slot)));
            menu.Items.Add(Item("Dismiss the notification", () =>
            {
                pet.Acknowledged = true;
                if (slot.Bubble is { IsVisible: true } bubble) bubble.Dismiss();
            }));
        }
        else if (pet.Pal.Name == "Nerd")
        {
            menu.Items.Add(Item("Notebook…", () => NotebookRequested?.Invoke()));
            menu.Items.Add(Item("Tasks…", () => TasksRequested?.Invoke()));
        }
        else
        {
            menu.Items.Add(Item("Say something", () => pet.Poke(_clock.Elapsed.TotalSeconds)));
            AddJobMenu(menu, slot);
            if (pet.Pal.Name == "Boo")
            {
                menu.Items.Add(Item("How is my PC doing?",
                    () => Say(slot, _watcher?.Report() ?? "I am still looking...", BubbleKind.Info, 8, null)));
                menu.Items.Add(Item("Open Task Manager", () => RunAction("taskmgr")));
            }
        }

        menu.Items.Add(Item("Hide " + pet.Label, () =>
        {
            if (pet.Session is { } own) { _sessions.Remove(own.Id); return; }
            _settings.Update(st => st.EnabledPals.RemoveAll(n => n.Equals(pet.Pal.Name, StringComparison.OrdinalIgnoreCase)));
        }));
        menu.Items.Add(Item("Hide all pals", () => _settings.Update(st => st.PalsVisible = false)));
        menu.Items.Add(AddPalMenu());
        menu.Items.Add(new Separator());
        menu.Items.Add(Item(_focus ? "Leave focus mode" : "Focus mode: pals into the basket", ToggleFocus));
        menu.Items.Add(Item("Pet house…", () => PetHouseRequested?.Invoke()));
        menu.Items.Add(Item("Settings…", () => OpenSettingsRequested?.Invoke()));
        return menu;
    }

    /// <summary>Every header in a pal's right-click menu, submenus included, for tests.</summary>
    internal List<string> MenuWords(Pet pet)
    {
        var words = new List<string>();
        var slot = _slots.FirstOrDefault(s => ReferenceEquals(s.Pet, pet));
        if (slot is not null) Collect(MenuFor(slot).Items);
        return words;

        void Collect(ItemCollection items)
        {
            foreach (var entry in items)
            {
                if (entry is not MenuItem item) continue;
                // Picture headers from the add-pal menu show up as "(picture)".
                words.Add(item.Header as string ?? "(picture)");
                Collect(item.Items);
            }
        }
    }

    private MenuItem AddPalMenu()
    {
        var missing = PalCatalog.CrewPals
            .Where(p => !_settings.Current.EnabledPals.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
            .ToList();
        var menu = new MenuItem { Header = "Add a pal" };
        if (missing.Count == 0)
        {
            menu.Header = "Add a pal (everyone is here)";
            menu.IsEnabled = false;
            return menu;
        }

        foreach (var pal in missing)
        {
            var icon = new Image
            {
                Source = SpriteFactory.Get(pal)[Pose.Idle],
                Width = 32,
                Height = 32,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.NearestNeighbor);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = pal.Name, FontWeight = FontWeights.Bold });
            text.Children.Add(new TextBlock { Text = pal.Role, FontSize = 12.5, Opacity = 0.7 });
            var name = pal.Name;
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(icon);
            row.Children.Add(text);
            var item = new MenuItem { Header = row };
            item.Click += (_, _) => _settings.Update(st =>
            {
                // Never added twice.
                if (!st.EnabledPals.Contains(name, StringComparer.OrdinalIgnoreCase)) st.EnabledPals.Add(name);
            });
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>Nerd's hover tip: today's tasks, open first, and how many older ones are still open.</summary>
    private string? NerdTasksTip()
    {
        var notes = NotesProvider?.Invoke();
        if (notes is null) return null;
        var today = DateOnly.FromDateTime(DateTime.Now);
        var all = notes.GetTasks();
        var todays = all.Where(t => t.Date == today).ToList();
        var open = todays.Where(t => !t.Done).ToList();
        var done = todays.Where(t => t.Done).ToList();
        // Open tasks from earlier days.
        var older = all.Count(t => !t.Done && t.Date < today);
        if (todays.Count == 0)
            return older > 0 ? $"No tasks today. {older} older still open." : "No tasks today. Click me to add one.";

        var tip = new StringBuilder($"Today: {open.Count} to do, {done.Count} done");
        // At most five open tasks are listed. With eight open, five show plus "+ 3 more".
        foreach (var task in open.Take(5)) tip.Append("\n• ").Append(task.Text);
        if (open.Count > 5) tip.Append($"\n+ {open.Count - 5} more");
        foreach (var task in done.Take(2)) tip.Append("\n✓ ").Append(task.Text);
        if (older > 0) tip.Append($"\n{older} older still open");
        return tip.ToString();
    }

    public Func<NoteStore>? NotesProvider { get; set; }

    private MenuItem SitItem(Pet pet)
    {
        var item = new MenuItem { Header = "Sit", IsCheckable = true, IsChecked = pet.Seated };
        item.Click += (_, _) =>
        {
            // A checkable item has already flipped IsChecked when Click runs.
            pet.Seated = item.IsChecked;
            if (pet.Session is not null) return;
            var name = pet.Pal.Name;
            _settings.Update(s =>
            {
                s.SeatedPals.RemoveAll(n => n.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (pet.Seated) s.SeatedPals.Add(name);
            });
        };
        return item;
    }

    internal static MenuItem Item(string header, Action click)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => click();
        return item;
    }

    /// <summary>Speaks for Nerd, if she is in the room.</summary>
    public void NerdSays(string text, BubbleKind kind = BubbleKind.Success, double seconds = 5)
    {
        var nerd = _slots.FirstOrDefault(s => s.Pet.Session is null && s.Pet.Pal.Name == "Nerd");
        if (nerd is not null) Say(nerd, text, kind, seconds, null);
    }

    /// <summary>Changes the tick interval only when the rate actually changes.</summary>
    private void SetRate(int milliseconds)
    {
        // The interval is written only when it differs.
        if (milliseconds == _rate) return;
        _rate = milliseconds;
        _timer.Interval = TimeSpan.FromMilliseconds(milliseconds);
    }

    // ---- Driving the room ------------------------------------------------

    private void OnTick(object? sender, EventArgs e)
    {
        var now = _clock.Elapsed.TotalSeconds;
        // On resume, lastTick is far in the past. Cap the step so nothing teleports.
        var dt = Math.Min(now - _lastTick, 0.1);
        _lastTick = now;
        // The trash lights up while the cursor is over it.
        if (_trash is not null) _trash.SetHot(_trash.Contains(Native.CursorInDips(_trash)));
        // Reached after the trash highlight, which keeps working while hidden. dt can be zero when
        // a taskbar tick comes right after a timer tick.
        if (!Visible || _suspended || dt <= 0) return;

        try
        {
            // Measured once per tick, not per pal.
            var floors = Floors();
            RideTaskbar(floors);
            var env = MakeEnvironment(floors);
            var moved = false;
            var thrown = false;
            var fullRate = _focus;
            var scaleNow = _metrics.Scale;
            // Crew slots come first, then visitors, in one index.
            for (var idx = 0; idx < _slots.Count + _visitors.Count; idx++)
            {
                var slot = idx < _slots.Count ? _slots[idx] : _visitors[idx - _slots.Count];
                // A pal who is in, or jumping into, the basket skips the rest of the tick.
                if (_focus && FocusStep(slot, now)) continue;
                var pet = slot.Pet;
                if (slot.Alert is not null) FollowAlert(slot, env);

                // Dot's speaker, and any speaker left behind, is looked after every tick.
                if (pet.Pal.Name == "Dot" || slot.Speaker is not null)
                    TendSpeaker(slot, env);

                pet.Tick(dt, env);

                // A pal thrown by the user may score on the hoop.
                if (pet.ThrownByUser && pet.Airborne)
                {
                    thrown = true;
                    if (_hoop is not null) CheckHoop(slot);
                }

                var changed = false;

                // Only redrawn when the pose or direction changes.
                if (pet.Pose != slot.LastPose || pet.Dir != slot.LastDir)
                {
                    slot.Window.Render(SpriteFactory.Get(pet.Pal)[pet.Pose]);
                    slot.LastPose = pet.Pose;
                    slot.LastDir = pet.Dir;
                    changed = true;
                }

                var cool = pet.Pose == Pose.Cool;
                // One shared LastFx limits effect refreshes to one every 0.12 s. An effect
                // switching on or off is applied at once, whatever the time.
                var due = now - slot.LastFx >= 0.12;
                if (cool || slot.SparklesOn)
            {
                if (due || cool != slot.SparklesOn)
                {
                    slot.Window.SetSparkles(cool, now);
                    slot.SparklesOn = cool;
                    slot.LastFx = now;
                }
            }

                var dancing = pet.Dancing || pet.DjMode;
                if (dancing || slot.MusicOn)
            {
                if (due || dancing != slot.MusicOn)
                {
                    slot.Window.SetMusic(dancing, now);
                    slot.MusicOn = dancing;
                    slot.LastFx = now;
                }
            }

                if (pet.Sleeping || slot.SleepOn)
            {
                if (due || pet.Sleeping != slot.SleepOn)
                {
                    slot.Window.SetSleeping(pet.Sleeping, now);
                    slot.SleepOn = pet.Sleeping;
                    slot.LastFx = now;
                }
            }

                if (pet.Airborne) fullRate = true;

                // The tag side is checked four times a second.
                if (_metrics.ShowTag && now - slot.LastTagCheck >= 0.25)
            {
                slot.LastTagCheck = now;
                UpdateTagSide(slot, env);
            }

                // Positions snap to the scale's pixel grid, and a window already
                // there is left alone.
                if (!pet.Dragging)
                {
                    // Snaps to whole multiples of the scale, so a pal never sits between his art
                    // pixels. With scale 4, X 101.3 rounds to 25 × 4 = 100.
                    var snappedLeft = Math.Round((pet.X + pet.Shake) / scaleNow) * scaleNow;
                    var snappedTop = Math.Round(pet.Y / scaleNow) * scaleNow;
                    // LastLeft/LastTop start as NaN, so the first tick always places the window.
                    // After that, a pal who stays on the same grid spot costs no window move.
                    if (snappedLeft != slot.LastLeft || snappedTop != slot.LastTop)
                    {
                        slot.Window.Left = snappedLeft;
                        slot.Window.Top = snappedTop;
                        slot.LastLeft = snappedLeft;
                        slot.LastTop = snappedTop;
                        changed = true;
                    }
                }

                // A visible bubble follows its pal.
                var bubble = slot.Bubble;
                if (bubble is { IsVisible: true })
            {
                var anchor = BubbleAnchor(slot);
                if (anchor != slot.LastBubbleRect) { bubble.Follow(anchor); slot.LastBubbleRect = anchor; }
            }
                else if (slot.Bubble is not null) slot.LastBubbleRect = default;

                if (changed) moved = true;
            }
            PlaceSigns();

            // 16 ms while anyone is in the air or focus mode runs. 33 ms while a drag, hoop or
            // trash is up or any window moved this tick. Otherwise 100 ms.
            SetRate(fullRate ? 16 : _dragging || _hoop is not null || _trash is not null || moved ? 33 : 100);

            // The hoop goes once no drag or throw is under way.
            if (_hoop is not null && !_dragging && !thrown && now > _hoopHoldUntil) CloseHoop();

            // Topmost windows can slip behind the taskbar, so every ten seconds they
            // are put back on top. The taskbar is looked at first.
            if (now >= _nextTopmost)
            {
                _taskbar?.Watch();
                _nextTopmost = now + 10;
                foreach (var slot in _slots.Concat(_visitors))
                {
                    slot.Window.Topmost = false;
                    // Switched off and on again, so the window is raised once more.
                    slot.Window.Topmost = true;
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Tick failed", ex);
        }
    }

    /// <summary>Runs an action a moment later, once the pal's own window is out of the way.</summary>
    private static void Later(Action act)
        => WpfApp.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background,
            new Func<System.Threading.Tasks.Task>(async () =>
            {
                await System.Threading.Tasks.Task.Delay(350);
                act();
            }));

    // ---- Pip: take, record and the window toolbar ----------------------

    private void ShowPipRing(Slot slot)
    {
        if (_ring is { IsVisible: true }) { _ring.Close(); return; }

        // Before Pip takes the focus: it is the app she wants to act on.
        var target = Native.ForegroundWindowOfAnotherApp();
        slot.Pet.Cool(14);
        Say(slot, "Say cheese!", BubbleKind.Info, 3, null);

        var actions = new List<(BitmapSource Icon, string Tip, string Face, Action Click)>
        {
            (RadialMenuWindow.Camera, "Screenshot: drag to choose an area (Windows Snipping)", "BlueBrush",
             () => Later(() => Native.Chord(new ushort[] { 0x5B, 0x10, 0x53 }))),
            (RadialMenuWindow.Record, ScreenRecording.Tip(ScreenRecording.UsesSnippingTool(Environment.OSVersion.Version)), "PinkBrush",
             () => RecordScreen(slot, target)),
            (_voice.Recording ? RadialMenuWindow.Stop : RadialMenuWindow.Mic,
             _voice.Recording ? "Stop recording and save" : "Voice recorder: record your voice",
             _voice.Recording ? "PinkBrush" : "MintBrush", () => ToggleVoice(slot)),
            (PixelIcons.For(NavTarget.Memories), "Memories: open Pip's photo journal", "LilacBrush",
             () => MemoriesRequested?.Invoke()),
        };
        // The ring is centred on the pal, just below his name tag when tags are shown.
        var anchor = slot.Window.Top + (_metrics.ShowTag ? _metrics.TagH : 0);
        _ring = new RadialMenuWindow(new Point(slot.Window.Left + slot.Window.Width / 2, anchor), actions);
        _ring.Show();
    }

    private void ShowWindowTools(Slot slot, long target)
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = "Window tools", IsEnabled = false, FontWeight = FontWeights.SemiBold });
        menu.Items.Add(new Separator());
        // Later lets the menu close first, and the target window gets the focus before the key is
        // sent.
        menu.Items.Add(Item("Full screen (F11)", () => Later(() => { Native.Focus(target); Native.Chord(new ushort[] { 0x7A }); })));
        menu.Items.Add(Item("Maximise", () => Native.WindowCommand(target, 3)));
        menu.Items.Add(Item("Restore size", () => Native.WindowCommand(target, 9)));
        menu.Items.Add(Item("Minimise", () => Native.WindowCommand(target, 6)));
        menu.Items.Add(Item("Snap to the left", () => { Native.Focus(target); Native.Chord(new ushort[] { 0x5B, 0x25 }); }));
        menu.Items.Add(Item("Snap to the right", () => { Native.Focus(target); Native.Chord(new ushort[] { 0x5B, 0x27 }); }));
        menu.Items.Add(Item("Keep on top (switch)",
            () => Say(slot, Native.ToggleTopmost(target) ? "Pinned on top!" : "No longer pinned.", BubbleKind.Info, 3, null)));
        menu.Items.Add(Item("Show the desktop", () => Native.Chord(new ushort[] { 0x5B, 0x44 })));
        PixelMenu.Open(menu);
    }

    private void BooSays(string text)
    {
        var boo = _slots.FirstOrDefault(s => s.Pet.Session is null && s.Pet.Pal.Name == "Boo");
        if (boo is null || !Visible) return;
        boo.Pet.Sick(7);
        Say(boo, text, BubbleKind.Attention, 9.0, null);
    }

    private void OnDoubleClicked(Slot slot)
    {
        if (slot.Pet.Session is not null)
        {
            // On a session pal it opens the session.
            OpenSession(slot);
            return;
        }
        var action = PetActions.Effective(_settings.Current.DoubleClickActions, slot.Pet.Pal.Name);
        // "none" falls back to the ordinary poke.
        if (action == "none")
        {
            slot.Pet.Poke(_clock.Elapsed.TotalSeconds);
            return;
        }
        slot.Pet.Giggle();
        RunAction(action);
    }

    private void RunAction(string id)
    {
        try
        {
            switch (id)
            {
                case "taskmgr": Process.Start(new ProcessStartInfo("taskmgr.exe") { UseShellExecute = true }); break;
                case "calc": Process.Start(new ProcessStartInfo("calc.exe") { UseShellExecute = true }); break;
                case "downloads": Process.Start(new ProcessStartInfo("explorer.exe", "shell:Downloads") { UseShellExecute = true }); break;
                case "notebook": NotebookRequested?.Invoke(); break;
                case "pethouse": PetHouseRequested?.Invoke(); break;
                case "settings": OpenSettingsRequested?.Invoke(); break;
                default:
                    // "app:" is followed by a path. It is opened only if that file or folder
                    // exists.
                    if (id.StartsWith("app:", StringComparison.Ordinal) &&
                        (File.Exists(id[4..]) || Directory.Exists(id[4..])))
                        Process.Start(new ProcessStartInfo(id[4..]) { UseShellExecute = true });
                    break;
            }
        }
        catch (Exception ex) { Log.Error("Shortcut action failed: " + id, ex); }
    }

    private void Say(Slot slot, string text, BubbleKind kind, double seconds, SessionState? announced)
    {
        // Silent while hidden, suspended or focusing. Notify records its notice first, so nothing
        // is lost from the list.
        if (!Visible || _suspended || _focus) return;   // no notifications while he is hidden or in focus mode

        // One bubble window per slot, made on first use and kept until the slot closes.
        if (slot.Bubble is null)
        {
            slot.Bubble = new BubbleWindow();
            slot.LastBubbleRect = default;
            slot.Bubble.Dismissed += _ => OnBubbleGone(slot);
        }

        // Set on every Say, so a later Info bubble clears a Waiting or Done mark.
        slot.AnnouncedState = announced;
        slot.Bubble.Say(text, kind, seconds);
        slot.Bubble.Follow(BubbleAnchor(slot));
    }

    /// <summary>
    /// A Done note that goes away while the session is still done counts as seen.
    /// </summary>
    private static void OnBubbleGone(Slot slot)
    {
        // A Done note that closes while the session is still done counts as seen. Otherwise the
        // mark is just dropped.
        if (slot.AnnouncedState == SessionState.Done && slot.Pet.Session is { State: SessionState.Done })
            slot.Pet.Acknowledged = true;
        slot.AnnouncedState = null;
    }

    // ---- Teardown ---------------------------------------------------------

    private static void Close(Slot slot)
    {
        // The speaker and bubble go before the pal's window.
        slot.Speaker?.Close();
        slot.Bubble?.Close();
        slot.Window.Close();
    }

    public void Dispose()
    {
        // The timer stops first, so no tick runs against windows being closed.
        _timer.Stop();
        _taskbar?.Dispose();
        CloseRecorders();
        _watcher?.Dispose();
        _music?.Dispose();
        _ambient?.Dispose();
        _passwords?.Dispose();
        _clip?.Dispose();
        _peek?.Close();
        StopJobs();
        _basket?.Close();
        _hoop?.Close();
        _full?.Dispose();
        _prompt?.Close();
        // SystemEvents is static and would keep this manager alive if not unhooked.
        _settings.Changed -= OnSettingsChanged;
        _sessions.Changed -= OnSessionChanged;
        SystemEvents.DisplaySettingsChanged -= OnDisplayChanged;
        foreach (var slot in _slots) Close(slot);
        _slots.Clear();
        _pets.Clear();
        CloseVisitors();
    }

    // ---- The odd jobs -------------------------------------------------

    public event Action? RemindersRequested;
    public event Action? DiffRequested;

    /// <summary>When the focus timer runs out, or null.</summary>
    public DateTime? FocusEnd => _focusEnd == default ? null : _focusEnd;

    private void StartJobs()
    {
        _jobs = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _jobs.Tick += (_, _) => CheckJobs();
        _jobs.Start();
        // Checked once at start, so reminders and alarms that fell due while the app was off are
        // shown at once.
        CheckJobs();
    }

    private void StopJobs()
    {
        _jobs?.Stop();
        _reminderBox?.Close();
        _alarmBox?.Close();
    }

    private Slot? Crew(string name) => _slots.FirstOrDefault(s => s.Pet.Session is null && s.Pet.Pal.Name == name);

    /// <summary>
    /// Whoever is there to speak for a job: the preferred crew pal, otherwise any visible
    /// crew pal.
    /// </summary>
    private Slot? Speaker(string preferred)
        => Crew(preferred) ?? _slots.FirstOrDefault(s => s.Pet.Session is null && s.Window.IsVisible);

    /// <summary>For Lily, Bumble, Dot, Nugget, Maple: the job, not the usual reaction.</summary>
    private bool OnJobClicked(Slot slot)
    {
        switch (slot.Pet.Pal.Name)
        {
            case "Lily": ShowLilyMenu(slot); return true;
            case "Bumble": ShowBumble(slot); return true;
            case "Dot": ShowMusicPopup(slot); return true;
            case "Nugget": ShowAlarmBox(); return true;
            case "Maple": slot.Pet.Giggle(); DiffRequested?.Invoke(); return true;
        }
        return false;
    }

    /// <summary>The job items in a crew pal's right-click menu.</summary>
    private void AddJobMenu(ContextMenu menu, Slot slot)
    {
        switch (slot.Pet.Pal.Name)
        {
            case "Lily":
                foreach (var minutes in new[] { 15, 25, 50 })
                    menu.Items.Add(Item($"Focus for {minutes} minutes", () => StartFocusTimer(minutes)));
                if (_focusEnd > DateTime.UtcNow) menu.Items.Add(Item("Stop the timer", StopFocusTimer));
                break;
            case "Bumble":
                menu.Items.Add(Item("Remind me…", () => ShowBumble(slot)));
                break;
            case "Dot":
                menu.Items.Add(Item("Music…", () => ShowMusicPopup(slot)));
                break;
            case "Pip":
                menu.Items.Add(Item("Memories…", () => MemoriesRequested?.Invoke()));
                menu.Items.Add(Item("Window tools…", () => ShowWindowTools(slot, Native.ForegroundWindowOfAnotherApp())));
                break;
            case "Nugget":
                menu.Items.Add(Item("Set an alarm…", ShowAlarmBox));
                break;
            case "Maple":
                menu.Items.Add(Item("Compare two texts…", () => DiffRequested?.Invoke()));
                break;
        }
        if (slot.Pet.Pal.Name is "Lily" or "Bumble" or "Nugget")
            menu.Items.Add(Item("Reminders and notifications…", () => RemindersRequested?.Invoke()));
    }

    /// <summary>Records a notice and, if a pal is around to say it, has him say it.</summary>
    private void Notify(Slot? speaker, string text, string kind, string @record)
    {
        // Recorded even when nobody is there to say it.
        RecordNotice(kind, record);
        if (speaker is null) return;
        speaker.Pet.Giggle();
        Say(speaker, text, BubbleKind.Attention, _settings.Current.StickyNotices ? 0 : 20, null);
    }

    /// <summary>The notice list, newest at the top, at most 40 entries.</summary>
    private void RecordNotice(string kind, string record)
        => _settings.Update(s =>
        {
            s.Notices.Insert(0, new Notice { When = DateTime.UtcNow, Kind = kind, Text = record });
            // Keeps the newest 40. With 41 entries, one is removed from index 40.
            if (s.Notices.Count > 40) s.Notices.RemoveRange(40, s.Notices.Count - 40);
        });

    // ---- Lily: the focus timer -----------------------------------------

    private void ShowLilyMenu(Slot slot)
    {
        var running = _focusEnd > DateTime.UtcNow;
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem
        {
            Header = running ? "Focus timer · " + JobLogic.Left(_focusEnd - DateTime.UtcNow) + " left" : "Focus timer",
            IsEnabled = false,
            FontWeight = FontWeights.SemiBold
        });
        menu.Items.Add(new Separator());
        foreach (var minutes in new[] { 15, 25, 50 })
            menu.Items.Add(Item($"Focus for {minutes} minutes", () => StartFocusTimer(minutes)));
        menu.Items.Add(Item("Another length…", () => RemindersRequested?.Invoke()));
        if (running) menu.Items.Add(Item("Stop the timer", StopFocusTimer));
        PixelMenu.Open(menu);
    }

    /// <summary>A plain focus session: minutes counted down, not tasks done.</summary>
    public void StartFocusTimer(int minutes)
    {
        // Clamped to between 1 and 240 minutes.
        minutes = Math.Clamp(minutes, 1, 240);
        _focusEnd = DateTime.UtcNow.AddMinutes(minutes);
        _focusByTimer = true;
        // The whole band goes into the basket with her.
        if (!_focus) EnterFocus(); else FocusChanged?.Invoke();
        var lily = Speaker("Lily");
        if (lily is not null && !_focus)
            Say(lily, $"Ribbit. Focus for {minutes} minutes.", BubbleKind.Success, 4.0, null);
    }

    public void StopFocusTimer()
    {
        // Whether a timer was set at all. This decides if Lily says it stopped.
        var running = _focusEnd != default;
        _focusEnd = default;
        // The band comes out of the basket only if the timer put it there.
        var wasTimer = _focusByTimer && _focus;
        _focusByTimer = false;
        if (wasTimer) LeaveFocus(); else FocusChanged?.Invoke();
        if (running)
        {
            var lily = Speaker("Lily");
            // When the timer was holding the band, they come out of the basket first.
            if (lily is not null) After(wasTimer ? 1.2 : 0.1, () => { if (_slots.Contains(lily)) Say(lily, "Timer stopped. Ribbit.", BubbleKind.Info, 3.0, null); });
        }
    }

    private void FocusDone()
    {
        _focusEnd = default;
        var wasTimer = _focusByTimer;
        _focusByTimer = false;
        // LeaveFocus has to come first: Say stays silent while _focus is set, so the notice could
        // not be spoken.
        if (wasTimer && _focus) LeaveFocus();   // the basket opens and they step out first
        var lily = Speaker("Lily");
        // Waits for the staggered exit from LeaveFocus (0.3 s per pal plus 0.1) and a little more.
        // For three pals that is 2.1 s. Lily is looked up again if she left meanwhile.
        After(wasTimer ? 0.3 * _slots.Count + 1.2 : 0.1,
            () => Notify(lily is not null && _slots.Contains(lily) ? lily : Speaker("Lily"), "Ribbit! Time's up. Stand, stretch, sip some water.", "Focus", "Focus timer finished."));
    }

    // ---- Bumble: reminders ----------------------------------------------

    private void ShowBumble(Slot slot)
        => ShowReminderBox(null);

    /// <summary>Bumble's box for setting a reminder, optionally prefilled with text.</summary>
    public void ShowReminderBox(string? text)
    {
        if (_reminderBox is { IsVisible: true }) { _reminderBox.Activate(); return; }
        _reminderBox = new ReminderWindow(_settings.Current.Reminders.ToList(), text);
        _reminderBox.Chosen += (words, span) => AddReminderIn(words, span);
        _reminderBox.SeeAll += () => RemindersRequested?.Invoke();
        // The reminder box closes before the alarm box opens.
        _reminderBox.AlarmRequested += () => { _reminderBox?.Close(); ShowAlarmBox(); };
        _reminderBox.Show();
    }

    public void ReminderSet(DateTime due)
    {
        var bumble = Speaker("Bumble");
        if (bumble is not null) Say(bumble, "Bzzz! I'll remind you at " + JobLogic.DueText(DateTime.Now, due, false) + ".", BubbleKind.Success, 5.0, null);
        AdaptJobsInterval();
    }

    /// <summary>A reminder <paramref name="minutes"/> from now, between one minute and a week.</summary>
    public void AddReminder(string text, int minutes)
        => AddReminderIn(text, TimeSpan.FromMinutes(Math.Clamp(minutes, 1, 10080)));

    /// <summary>Down to a second, up to a week out — so Bumble can do a 30-second tea timer.</summary>
    public void AddReminderIn(string text, TimeSpan span)
    {
        // Clamped to between 1 second and 7 days.
        if (span < TimeSpan.FromSeconds(1)) span = TimeSpan.FromSeconds(1);
        if (span > TimeSpan.FromDays(7)) span = TimeSpan.FromDays(7);
        var due = DateTime.UtcNow + span;
        _settings.Update(s => s.Reminders.Add(new Reminder { Due = due, Text = text.Trim() }));
        var bumble = Speaker("Bumble");
        if (bumble is not null) Say(bumble, "Bzzz! I'll buzz you in " + JobLogic.TimerText(span) + ".", BubbleKind.Success, 4.0, null);
        AdaptJobsInterval();
    }

    /// <summary>Checks every second once a reminder is under thirty seconds away, otherwise every five.</summary>
    private void AdaptJobsInterval()
    {
        if (_jobs is null) return;
        // Overdue reminders count too, since a negative gap is also under 30 s. The interval drops
        // to 1 s only while one is near or due.
        var wanted = TimeSpan.FromSeconds(_settings.Current.Reminders.Any(r => r.Due - DateTime.UtcNow < TimeSpan.FromSeconds(30)) ? 1 : 5);
        if (_jobs.Interval != wanted) _jobs.Interval = wanted;
    }

    // ---- Nugget: alarms --------------------------------------------------

    public void ShowAlarmBox()
    {
        if (_alarmBox is { IsVisible: true }) { _alarmBox.Activate(); return; }
        _alarmBox = new AlarmWindow(_settings.Current.Alarms.ToList());
        _alarmBox.Added += AddAlarm;
        _alarmBox.SeeAll += () => RemindersRequested?.Invoke();
        _alarmBox.TimerRequested += () => { _alarmBox?.Close(); ShowReminderBox(null); };
        _alarmBox.Show();
    }

    private void AddAlarm(Alarm alarm)
    {
        // At most eight alarms.
        if (_settings.Current.Alarms.Count >= 8) return;
        // A ninth alarm is dropped here, with nothing said.
        _settings.Update(s => s.Alarms.Add(alarm));
        var nugget = Speaker("Nugget");
        if (nugget is not null)
            Say(nugget, $"Cock-a-doodle-doo! Alarm set for {JobLogic.ClockText(alarm.Time)}, {JobLogic.DaysText(alarm.Days).ToLowerInvariant()}.", BubbleKind.Success, 5.0, null);
    }

    /// <summary>Removed at once, so nothing is announced twice.</summary>
    private void RemindersDue(List<Reminder> due)
    {
        // Removed by reference before any alert is shown. The 5-second check can then never see
        // the same reminder again.
        _settings.Update(s => s.Reminders.RemoveAll(r => due.Any(d => ReferenceEquals(d, r))));
        foreach (var job in due)
        {
            var text = job.Text.Length > 0 ? job.Text : "Time's up!";
            // More than two minutes past due counts as missed, which is the case for reminders
            // that fell due while the app was off.
            var late = DateTime.UtcNow - job.Due > TimeSpan.FromMinutes(2);
            RecordNotice(late ? "Missed" : "Reminder",
                         late ? "(Missed while the app was off) " + text : text);
            ShowReminderAlert(text, job.Due.ToLocalTime(), late);
        }
    }

    /// <summary>
    /// A note from either timekeeper, which can be snoozed or closed.
    /// <paramref name="snoozeText"/> is what the snoozed reminder says.
    /// </summary>
    private void ShowAlert(string pal, string heading, string when, string text, string snoozeText)
    {
        var win = new ReminderAlertWindow(heading, text, when);
        // A snoozed note comes back as a reminder carrying snoozeText.
        win.Snoozed += min => AddReminder(snoozeText, min);
        win.Closed += (_, _) =>
        {
            // Once a note closes, its pal moves to the next newest one.
            _alerts.RemoveAll(c => ReferenceEquals(c.Win, win));
            HopOntoLatestAlert(pal);
        };
        _alerts.Add((win, pal));
        // A pinned work area puts the first note in its middle, 160 px above centre.
        if (WorkAreaOverride is { } floor)
        {
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = floor.Left + (floor.Width - win.Width) / 2;
            win.Top = floor.Top + floor.Height / 2 - 160;
        }
        win.Show();
        // A second note would otherwise sit exactly on top of the first.
        var offset = 34 * (_alerts.Count - 1);
        // Each further open note moves 34 px right and down. The third sits 68 px off the first.
        // This runs after Show, so it shifts wherever the note first appeared.
        if (offset > 0) { win.Left += offset; win.Top += offset; }
        Crew(pal)?.Pet.Giggle();
        HopOntoLatestAlert(pal);
    }

    /// <summary>Bumble's note for a reminder that is due, or was missed.</summary>
    private void ShowReminderAlert(string text, DateTime dueLocal, bool late)
        => ShowAlert("Bumble", late ? "Missed reminder" : "Bzzz! Reminder",
            (late ? "It was due " : "Set for ") + dueLocal.ToString("t", System.Globalization.CultureInfo.CurrentCulture)
            + (dueLocal.Date == DateTime.Now.Date ? "." : dueLocal.ToString(" on ddd d MMM", System.Globalization.CultureInfo.CurrentCulture) + "."),
            text, text);

    /// <summary>
    /// Puts a timekeeper on his newest visible note: a hop up when there is a worthwhile
    /// one to make, otherwise straight onto it.
    /// </summary>
    private void HopOntoLatestAlert(string pal)
    {
        var slot = Crew(pal);
        if (slot is null) return;
        var pet = slot.Pet;
        // With no match, the default tuple has a null Win, and he is taken off any note.
        var win = _alerts.LastOrDefault(a => a.Pal == pal && a.Win.IsVisible).Win;
        slot.Alert = win;
        slot.Hopping = false;
        if (win is null) { pet.Platform = null; return; }

        var board = win.Bounds;
        var env = MakeEnvironment();
        var groundY = board.Top - env.Metrics.WinH;
        // He aims at a random spot within the middle half of the note (±25% of its width around
        // the centre), kept inside the walking range.
        var standX = Math.Clamp(
            board.Left + board.Width / 2 - env.Metrics.WinW / 2 + (_rng.NextDouble() - 0.5) * board.Width * 0.5,
            env.MinX, env.MaxX);
        // How far he must rise to stand on the note, plus a 40 px margin above its top. At 80 or
        // less the hop is not made.
        var climb = pet.Rest - groundY + 40;
        // The rise speed is the square root of 2 × 1875 × climb (2 × 2500 × 0.75 = 3750), so a
        // launch at this speed tops out about 40 px above the note under G. For example, a climb of
        // 240 gives √900000 ≈ 949 px/s. A climb over 600 pushes this past 1500, and that case is
        // placed instead.
        var speed = Math.Sqrt(2 * 2500 * 0.75 * Math.Max(climb, 1));
        const double G = PetPhysics.Gravity;
        // Held, already in the air, too small a rise (climb 80 or less) or too big a one (speed over
        // 1500, that is climb over 600): he is placed on the note, with no hop.
        if (pet.Dragging || pet.Airborne || climb <= 80 || speed > 1500)
        {
            // Held, already in the air, or not a hop worth making: put on the note at once.
            pet.Platform = board;
            pet.Place(standX, env.MinY);
            return;
        }
        pet.Platform = null;
        // Time to the top (speed / G) plus the time to fall the last 40 px onto the note. With speed
        // 949 that is 0.506 + √(80/1875) ≈ 0.506 + 0.207 ≈ 0.71 s. The sideways speed then covers
        // the gap in that time, scaled up by 1.07.
        var flight = speed / G + Math.Sqrt(2 * 40 / G);
        pet.Throw((standX - pet.X) / flight * 1.07, -speed, false);
        slot.Hopping = true;
        slot.HopX = standX;
        slot.HopDeadline = _clock.Elapsed.TotalSeconds + 2.5;
        SetRate(16);   // the fall wants to be watched close
        slot.Window.Topmost = false;
        // Off and on again raises him above the note.
        slot.Window.Topmost = true;   // above the note he has not landed on yet
    }

    private void FollowAlert(Slot slot, PetEnvironment env)
    {
        var pet = slot.Pet;
        var alert = slot.Alert;
        if (alert is null || !alert.IsVisible) { slot.Alert = null; slot.Hopping = false; pet.Platform = null; return; }
        var board = alert.Bounds;
        // While not hopping, the platform is reset to the window's bounds every tick.
        if (!slot.Hopping) { pet.Platform = board; return; }   // tracks the window as it moves
        // Falling with his feet above the note: it becomes his floor. Out of time: he is put on it.
        if (pet.Vy > 0 && pet.Y + env.Metrics.WinH < board.Top - 2)
        { pet.Platform = board; slot.Hopping = false; return; }
        // Vy > 0 means moving down the screen. After 2.5 s with no landing he is placed on the
        // note at HopX.
        if (_clock.Elapsed.TotalSeconds > slot.HopDeadline)
        {
            pet.Platform = board;
            slot.Hopping = false;
            pet.Place(slot.HopX, env.MinY);
        }
    }

    /// <summary>
    /// Puts a speaker under Dot while he DJs, and takes it away once he stops or is picked up.
    /// </summary>
    private void TendSpeaker(Slot slot, PetEnvironment env)
    {
        var pet = slot.Pet;
        if (pet.DjMode && !pet.Dragging && pet.Pal.Name == "Dot")
        {
            if (slot.Speaker is null)
            {
                var screen = env.ScreenOf(pet);
                var speaker = new SpeakerWindow(env.Metrics.Scale);
                var centre = pet.X + env.Metrics.WinW / 2;
                speaker.Left = centre - speaker.Width / 2;
                speaker.Top = screen.Bottom - speaker.Height;
                speaker.Show();
                slot.Speaker = speaker;
                pet.Platform = speaker.Bounds;
                // He jumps up onto it rather than appearing there.
                if (!pet.Airborne)
                {
                    const double G = PetPhysics.Gravity;
                    // Launch speed for a rise of the speaker's height plus 26 px under G = 1875.
                    // For example, a 40 px speaker gives √(3750 × 66) ≈ 497 px/s.
                    var rise = Math.Sqrt(2 * G * (speaker.Height + 26));
                    pet.Throw(0, -rise, false);
                }
            }
            return;
        }

        if (slot.Speaker is not null)
        {
            // Cleared only if he still stands on this speaker.
            if (pet.Platform is { } p && p == slot.Speaker.Bounds) pet.Platform = null;
            slot.Speaker.Close();
            slot.Speaker = null;
        }
    }

    private void ShowMusicPopup(Slot slot)
    {
        slot.Pet.Giggle();
        MusicPopup.ShowNear(BoundsOf(slot), () => MusicRequested?.Invoke());
    }

    public event Action? MusicRequested;
    public event Action? MemoriesRequested;

    private void CheckAlarms()
    {
        var now = DateTime.Now;
        // A copy, because the update below changes the stored list.
        foreach (var alarm in _settings.Current.Alarms.ToList())
        {
            var result = JobLogic.Check(alarm, now);
            if (result == AlarmCheck.Nothing) continue;
            // Stamped with today's date before it rings, so it never rings twice.
            var named = alarm.Label.Length > 0 ? " (" + alarm.Label + ")" : "";
            var clock = JobLogic.ClockText(alarm.Time);
            // The stamp goes on the stored alarm, found by Id, because the loop walks a copy.
            _settings.Update(s =>
            {
                var live = s.Alarms.FirstOrDefault(a => a.Id == alarm.Id);
                if (live is not null) live.LastRang = now.ToString("yyyy-MM-dd");
            });
            if (result == AlarmCheck.Ring)
                RingAlarm(false, "It's " + clock + named + ". Rise and shine, and have breakfast first.",
                    "Set for " + clock + ".", "Alarm " + clock + named);
            else
                RingAlarm(true, $"You missed your {clock} alarm{named}.",
                    "It was set for " + clock + "; the app was not running.",
                    $"Missed alarm {clock}{named} (the app was not running)");
        }
    }

    public void TestAlarm() => RingAlarm(false, "This is what your alarm sounds like.", "A test.", "Alarm test");

    private void RingAlarm(bool late, string text, string when, string record)
    {
        RecordNotice(late ? "Missed" : "Alarm", record);
        ShowAlert("Nugget",
            late ? "Missed alarm" : "Cock-a-doodle-doo! Alarm",
            when, text, record);
    }

    internal void CheckJobs()
    {
        // While suspended nothing fires. The focus timer, reminders and alarms wait until the
        // fullscreen app is left.
        if (_suspended) return;
        if (_focusEnd != default && DateTime.UtcNow >= _focusEnd) FocusDone();
        // Reminders and alarms wait until focus mode ends.
        if (_focus) return;
        var due = _settings.Current.Reminders.Where(r => r.Due <= DateTime.UtcNow).ToList();
        if (due.Count > 0) RemindersDue(due);
        if (_settings.Current.Alarms.Count > 0) CheckAlarms();
        AdaptJobsInterval();
    }

    private Slot? Pip => _slots.FirstOrDefault(s => s.Pet.Session is null && s.Pet.Pal.Name == "Pip");

    private void RecordScreen(Slot slot, long target)
    {
        // Recent Windows records through Snipping Tool; older Windows through Game Bar,
        // which records the foremost app, so that app is focused first.
        var snipping = ScreenRecording.UsesSnippingTool(Environment.OSVersion.Version);
        Later(() =>
        {
            if (!snipping) Native.Focus(target);
            else WatchForScreenRecording();
            Native.Chord(ScreenRecording.Keys(snipping));
            if (!snipping)
                Say(slot, "Asked Xbox Game Bar to start or stop recording this app. Videos go to Videos\\Captures. Nothing? Turn Game Bar on in Windows Settings > Gaming.", BubbleKind.Info, 9.0, null);
        });
    }

    /// <summary>
    /// Starts or stops the voice recorder. A saved recording is shown in Explorer.
    /// </summary>
    private void ToggleVoice(Slot? slot)
    {
        if (!_voice.Recording)
        {
            var refused = _voice.Start();
            if (refused is not null) { if (slot is not null) Say(slot, refused, BubbleKind.Info, 6, null); return; }
            slot?.Bubble?.Dismiss();
            ShowVoiceSign();
            return;
        }
        var file = _voice.Stop(out var why);
        HideVoiceSign();
        if (file is null) { if (slot is not null) Say(slot, "I could not save that. " + why, BubbleKind.Info, 6, null); return; }
        var silent = _voice.LastLoudness == WavLoudness.Result.Silent;
        if (slot is not null)
            Say(slot, silent
                ? "Saved, but I heard almost nothing. Check which microphone Windows uses: Settings > System > Sound."
                : "Saved to Documents\\Desk Pals Recordings.",
                silent ? BubbleKind.Attention : BubbleKind.Success, silent ? 10 : 6, null);
        // Showing the file in Explorer is extra. If it fails, the recording is still saved.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{file}\"") { UseShellExecute = true }); }
        catch { }
    }

    /// <summary>
    /// The voice recorder's sign, with its running time and the microphone level.
    /// </summary>
    private void ShowVoiceSign()
    {
        // A second detector, reading the microphone, for the sign's level meter. It is disposed in
        // HideVoiceSign.
        _mic = new MusicDetector(() => true, true);
        _voiceSign = new RecordingSign(RecordingKind.Voice);
        // Stopping from the sign speaks through Pip, or stays silent if she is not in the crew.
        _voiceSign.StopPressed += () => { if (_voice.Recording) ToggleVoice(Pip); };
        _voiceSign.PausePressed += () =>
        {
            if (_voiceSign is { } s && _voice.SetPaused(!_voice.Paused)) s.Show(_voice.Paused);
        };
        _voiceSign.Show();
        _voiceTick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _voiceTick.Tick += (_, _) =>
        {
            _voiceSign?.Update(_voice.Elapsed, _voice.Paused ? 0 : _mic?.ReadOnce() ?? 0);
            PlaceSigns();
        };
        _voiceTick.Start();
        PlaceSigns();
    }

    private void HideVoiceSign()
    {
        _voiceTick?.Stop(); _voiceTick = null;
        _voiceSign?.Close(); _voiceSign = null;
        _mic?.Dispose(); _mic = null;
        PlaceSigns();
    }

    /// <summary>
    /// Watches for Snipping Tool's recording to start, and shows a sign while it runs.
    /// </summary>
    private void WatchForScreenRecording()
    {
        if (_screenSign is not null) return;
        // Starts a second back, so a recording that began in the same second still counts.
        _screenAsked = DateTime.UtcNow.AddSeconds(-1);
        _screenTick?.Stop();
        _screenTick = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _screenTick.Tick += (_, _) =>
        {
            var live = ScreenCapturing.SnippingToolSince(_screenAsked);
            // The bar is asked about pausing only while the sign exists. Before that, paused is
            // null.
            bool? paused = _screenSign is { } s ? SnippingToolBar.IsPaused() : null;
            LookAtScreenRecording(live, paused, DateTime.UtcNow);
        };
        _screenTick.Start();
    }

    /// <summary>The decision half, split out so it can be tested with real times.</summary>
    private void LookAtScreenRecording(bool live, bool? saysPaused, DateTime now)
    {
        // A paused recording whose bar still answers is kept; otherwise no recording
        // ends the watch, or gives up three minutes after asking.
        if (!live && !(_screenSign?.Paused == true && saysPaused is not null))
        {
            // Until a recording shows up, the watch waits up to three minutes after the request,
            // then gives up.
            if (_screenSign is null && (now - _screenAsked).TotalMinutes <= 3) return;
            EndScreenWatch();
            return;
        }
        if (_screenSign is null)
        {
            _screenSoFar = TimeSpan.Zero;
            _screenLast = now;
            _screenSign = new RecordingSign(RecordingKind.Screen);
            _screenSign.StopPressed += StopScreenRecording;
            _screenSign.PausePressed += PauseScreenRecording;
            _screenSign.Show();
        }
        // The bar's own state wins, except just after the sign's pause button was pressed.
        if (saysPaused is { } nowPaused && nowPaused != _screenSign.Paused
            && (now - _screenPressed).TotalSeconds > 1.5) _screenSign.Show(nowPaused);
        // Time adds up only while not paused. The bar's own paused state overrides the sign,
        // except within 1.5 s of pressing the sign's pause button.
        if (!_screenSign.Paused) _screenSoFar += now - _screenLast;
        _screenLast = now;
        _screenSign.Update(_screenSoFar, 0);
        PlaceSigns();
    }

    private void EndScreenWatch()
    {
        _screenTick?.Stop(); _screenTick = null;
        _screenSign?.Close(); _screenSign = null;
        PlaceSigns();
    }

    private void PauseScreenRecording()
    {
        if (_screenSign is not { } sign) return;
        if (!SnippingToolBar.Press("PauseResumeButton")) { UseTheBar(); return; }
        _screenPressed = DateTime.UtcNow;
        sign.Show(!sign.Paused);
    }

    private void StopScreenRecording()
    {
        if (!SnippingToolBar.Press("StopButton")) UseTheBar();
    }

    private void UseTheBar()
    {
        if (Pip is { } pip) Say(pip, "I could not press it for you: use the buttons on the Snipping Tool bar.", BubbleKind.Attention, 8, null);
    }

    /// <summary>
    /// Stacks the recording signs above Pip, or near the bottom right of the work area
    /// when she is not to be seen.
    /// </summary>
    private void PlaceSigns()
    {
        if (_voiceSign is null && _screenSign is null) return;
        Rect anchor;
        if (Pip is { } pip && Visible && pip.Window.IsVisible)
            anchor = new Rect(pip.Window.Left, pip.Window.Top, pip.Window.Width, pip.Window.Height);
        else
        {
            var work = SystemParameters.WorkArea;
            // With Pip hidden, a thin anchor near the bottom right of the primary work area, 220
            // px in from the right edge.
            anchor = new Rect(work.Right - 220, work.Bottom, 100, 1);
        }
        foreach (var sign in new[] { _voiceSign, _screenSign })
        {
            if (sign is null) continue;
            sign.Follow(anchor);
            // The next sign uses this sign's top as its anchor, so the signs stack upward.
            anchor = new Rect(anchor.Left, sign.Top, anchor.Width, anchor.Height);   // the next one goes above it
        }
    }

    /// <summary>
    /// Where a pal's bubble should hang from right now. Pip's rides above whichever
    /// of her recording signs is higher; everyone else's is their own body.
    /// </summary>
    private Rect BubbleAnchor(Slot slot)
    {
        var own = new Rect(slot.Window.Left, slot.Window.Top, slot.Window.Width, slot.Window.Height);
        // Only Pip's bubble is lifted above her recording signs.
        if (!ReferenceEquals(slot, Pip)) return own;
        foreach (var sign in new[] { _voiceSign, _screenSign })
            if (sign is { IsVisible: true } && sign.Top < own.Top)
                own = new Rect(own.Left, sign.Top, own.Width, own.Height);
        return own;
    }

    private void CloseRecorders()
    {
        if (_voice.Recording) { _voice.Stop(out _); }
        HideVoiceSign();
        EndScreenWatch();
    }

    // ---- Taskbar riding (testing seams) ------------------------------------

    /// <summary>Replaces the taskbar reading, so tests do not touch the real one.</summary>
    internal Func<IReadOnlyList<Rect>?>? TaskbarOverride { get; set; }

    /// <summary>Runs one tick, for tests.</summary>
    internal void LookAtTaskbar() => OnTick(this, EventArgs.Empty);

    /// <summary>The floors the pals walk on: each work area, raised by the taskbars.</summary>
    private IReadOnlyList<Rect> Floors()
    {
        // A pinned work area stands in for every monitor as a one-item list.
        var work = WorkAreaOverride is { } fixedWork ? (IReadOnlyList<Rect>)[fixedWork] : Screens();

        // Only an override may stand in for the taskbar. A test that pins the work
        // area but has no taskbar to fake must not inherit the developer's real one.
        var bars = TaskbarOverride?.Invoke()
                   ?? (WorkAreaOverride is { } ? [] : Taskbar.Bars());
        return Taskbar.Raise(work, bars);
    }

    private void StartWatchingTaskbar()
    {
        _taskbar = new Taskbar();
        // A moved taskbar gets a tick at once.
        _taskbar.Moved += () => OnTick(this, EventArgs.Empty);
        _taskbar.Watch();
    }

    /// <summary>
    /// When a floor moves up or down, whoever stands on it comes along.
    /// </summary>
    private void RideTaskbar(IReadOnlyList<Rect> floors)
    {
        var before = _floors;
        _floors = floors;
        // No earlier reading, the same list, or a different number of floors: nothing is carried.
        // The new list is still kept as the reference for next time.
        if (before is null || ReferenceEquals(before, floors) || before.Count != floors.Count) return;
        for (var i = 0; i < floors.Count; i++)
        {
            var by = floors[i].Bottom - before[i].Bottom;
            // Skips a floor that barely moved (under 0.01). It also skips one whose left edge
            // shifted by more than half a pixel, since that is not treated as the same floor
            // rising or falling.
            if (Math.Abs(by) < 0.01 || Math.Abs(floors[i].Left - before[i].Left) > 0.5) continue;
            Ride(before, i, by);
        }
    }

    private void Ride(IReadOnlyList<Rect> before, int screen, double by)
    {
        var old = before[screen];
        // The old floor's area, with 80 px of slack below its bottom, decides whether the basket
        // or the trash stood on it.
        bool Here(double x, double y) => x >= old.Left && x <= old.Right && y >= old.Top && y <= old.Bottom + 80;

        var env = new PetEnvironment
        {
            Work = before[0], Screens = before, Metrics = _metrics, Pets = _pets,
        };

        foreach (var slot in _slots.Concat(_visitors))
        {
            var pet = slot.Pet;
            if (pet.Airborne || pet.Dragging || _inBasket.Contains(slot)) continue;
            // Only pals on the floor that moved.
            if (env.ScreenOf(pet) != old) continue;

            var speaker = slot.Speaker;
            if (speaker is not null)
            {
                // Dot's speaker moves with the floor, and his platform is reset to its new bounds
                // before he rides.
                speaker.Top += by;
                pet.Platform = speaker.Bounds;
            }
            else if (env.PlatformFor(pet) is not null) continue;

            pet.Ride(by);
        }

        if (_basket is { } b && Here(b.CenterX, b.RimY)) b.Top += by;
        if (_trash is { } t && Here(t.Left + t.Width / 2, t.Top + t.Height / 2)) t.Top += by;

        // A floor that moved up may have pushed the pals under the taskbar: put them back on top.
        if (by >= 0) return;
        // Reached only when the floor moved up (by < 0). The visible windows are put back on top
        // here.
        foreach (var slot in _slots.Concat(_visitors).Where(s => s.Window.IsVisible))
        {
            Native.StayOnTop(slot.Window);
            if (slot.Bubble is { IsVisible: true } bubble) Native.StayOnTop(bubble);
        }
        if (_basket is { IsVisible: true }) Native.StayOnTop(_basket);
    }

    // ---- Visitors ------------------------------------------------------

    public event Action<string>? VisitorClicked;

    internal IReadOnlyList<string> Visiting => _visitors.Select(v => v.Pet.Pal.Name).ToList();

    internal void ClickVisitorNamed(string name)
    {
        var visitor = _visitors.FirstOrDefault(v => v.Pet.Pal.Name == name);
        if (visitor is not null) ClickVisitor(visitor);
    }

    /// <summary>Invites pals who are not in the crew to visit, optionally near a given area.</summary>
    public void SetVisitors(IReadOnlyList<string> pals, Rect? near = null)
    {
        _invited = pals.ToList();
        _invitedNear = near;
        SeeToVisitors(true);
    }

    /// <summary>
    /// Brings the invited pals in and sends the rest home. Visitors stay away while the
    /// pals are hidden, suspended or in focus mode.
    /// </summary>
    private void SeeToVisitors(bool asked = false)
    {
        var allowed = Visible && !_suspended && !_focus;
        // Invited pals who are already in the crew are not added again as visitors.
        var wanted = allowed ? _invited.Where(n => Crew(n) is null).ToList() : new List<string>();
        foreach (var visitor in _visitors.Where(v => !wanted.Contains(v.Pet.Pal.Name, StringComparer.OrdinalIgnoreCase)).ToList())
            SendHome(visitor, allowed);

        var index = 0;
        foreach (var name in wanted)
        {
            if (_visitors.All(v => !v.Pet.Pal.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                && PalCatalog.Find(name) is { } pal)
                AddVisitor(pal, index++);
        }

        // Invited pals who are already in the crew say their hello from their own slot.
        if (asked && allowed)
            foreach (var name in _invited)
                if (Crew(name) is { } crew && VisitorHellos.TryGetValue(name, out var hello))
                    Say(crew, hello, BubbleKind.Info, 4, null);
    }

    private void AddVisitor(PalDef pal, int index)
    {
        var env = MakeEnvironment();
        var pet = new Pet(pal, _rng);
        var x = Spawn(env);
        if (_invitedNear is { } near)
        {
            var work = WorkAreaOverride ?? Monitors.WorkAreaAt(new Point(near.Left + near.Width / 2, near.Top + near.Height / 2));
            // Visitors line up from 55% across the given area, each one window plus 30 px to the
            // right, kept on that screen. For a 400-wide area at x 100 with WinW 80: 320, 430,
            // 540.
            x = Math.Clamp(near.Left + near.Width * 0.55 + index * (_metrics.WinW + 30),
                work.Left, Math.Max(work.Left, work.Right - _metrics.WinW));
        }
        pet.Place(x, env.MinY);

        var window = new PetWindow(pet, _metrics) { Left = pet.X, Top = pet.Y };
        var slot = new Slot { Pet = pet, Window = window };
        pet.Spoke += (_, text, seconds) => Say(slot, text, BubbleKind.Info, seconds, null);
        window.Clicked += _ => ClickVisitor(slot);
        window.DoubleClicked += _ => ClickVisitor(slot);
        window.ContextRequested += _ => ShowVisitorMenu(slot);
        window.DragStarted += _ =>
        {
            _dragging = true;
            SetRate(16);
        };
        window.DragEnded += _ =>
        {
            SetRate(16);
            _dragging = false;
        };

        _visitors.Add(slot);
        window.SetLabel(pal.Name);
        window.SetTip("Visiting: click to see what " + pal.Name + " does");
        window.Render(SpriteFactory.Get(pal)[Pose.Idle]);
        window.Show();
        if (VisitorHellos.TryGetValue(pal.Name, out var hello))
            After(1.3 + index * 0.7, () =>
            {
                if (_visitors.Contains(slot)) Say(slot, hello, BubbleKind.Info, 5, null);
            });
        SetRate(16);
    }

    private void SendHome(Slot slot, bool withSmoke)
    {
        _visitors.Remove(slot);
        if (!withSmoke || !slot.Window.IsVisible)
        {
            Close(slot);
            return;
        }
        slot.Bubble?.Hide();
        // Dragging keeps the tick from moving him while the smoke plays. The window closes when it
        // ends.
        slot.Pet.Dragging = true;
        slot.Window.Smoke(() => Close(slot));
    }

    private void CloseVisitors()
    {
        foreach (var visitor in _visitors) Close(visitor);
        _visitors.Clear();
    }

    private void ClickVisitor(Slot slot)
    {
        slot.Pet.Poke(_clock.Elapsed.TotalSeconds);
        Say(slot, "I'm only visiting. Unlock the full version and I'll get to work!", BubbleKind.Info, 4, null);
        VisitorClicked?.Invoke(slot.Pet.Pal.Name);
    }

    private void ShowVisitorMenu(Slot slot)
    {
        var name = slot.Pet.Pal.Name;
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = name + " · visiting", IsEnabled = false, FontWeight = FontWeights.SemiBold });
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("What does " + name + " do?", () => ClickVisitor(slot)));
        menu.Items.Add(Item("Get the full version…", Locks.OpenBuyPage));
        menu.Items.Add(Item("Send " + name + " away", () =>
        {
            // Removed from the invite list, or the next SeeToVisitors would bring him back.
            _invited.Remove(name);
            if (_visitors.Contains(slot)) SendHome(slot, true);
        }));
        PixelMenu.Open(menu);
    }

    // ---- Slot ------------------------------------------------------------

    /// <summary>One pal on screen: his body, his window and what was last drawn for him.</summary>
    private sealed class Slot
    {
        public required Pet Pet { get; init; }
        public required PetWindow Window { get; init; }
        public BubbleWindow? Bubble { get; set; }
        public Pose LastPose { get; set; }
        public Rect LastBubbleRect { get; set; }
        public SessionState? AnnouncedState { get; set; }
        public int LastDir { get; set; } = 1;
        /// <summary>
        /// NaN never equals a value, so the first tick always moves the window.
        /// </summary>
        public double LastLeft { get; set; } = double.NaN;
        public double LastTop { get; set; } = double.NaN;

        public bool SparklesOn;
        public bool MusicOn;
        public bool SleepOn;
        public int TagSide;
        public double LastTagCheck;
        public double LastFx;
        public ReminderAlertWindow? Alert;
        public bool Hopping;
        public SpeakerWindow? Speaker;
        public double HopDeadline;
        public double HopX;
    }
}
