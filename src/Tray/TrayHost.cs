using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using DeskPals.App.Pets;
using DeskPals.App.Settings;
using DeskPals.App.Ui;
using static DeskPals.App.Pets.PetManager;

namespace DeskPals.App.Tray;

/// <summary>
/// The icon by the clock and its menu: the way to every tool, and to Quit, when no window is open.
/// </summary>
public sealed class TrayHost : IDisposable
{
    private readonly SettingsStore _settings;
    private readonly PetManager _pets;
    private readonly System.Windows.Forms.NotifyIcon _icon;
    private bool _disposed;

    /// <summary>The app's version as people see it, for example "1.2.0".</summary>
    public static string VersionText => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    public TrayHost(SettingsStore settings, PetManager pets)
    {
        _settings = settings;
        _pets = pets;
        using var ico = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/DeskPals.ico")).Stream;
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = new System.Drawing.Icon(ico),
            Text = "The Desk Pals",
            Visible = true,
        };
        // Built afresh on every click, so the switches in it show the current state.
        _icon.MouseUp += (_, _) => PixelMenu.Open(BuildMenu());
    }

    public event Action<SettingsTab>? OpenSettings;
    public event Action? QuitRequested;
    public event Action? NoteRequested;
    public event Action? TasksRequested;
    public event Action? TodayNoteRequested;
    public event Action? NotesFolderRequested;
    public event Action? PetHouseRequested;
    public event Action? NotebookRequested;
    public event Action? IntroRequested;
    public event Action? RemindersRequested;
    public event Action? MusicRequested;

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        menu.Items.Add(new MenuItem { Header = "The Desk Pals " + VersionText, IsEnabled = false, FontWeight = FontWeights.SemiBold });
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Quick note…", () => NoteRequested?.Invoke()));
        menu.Items.Add(Item("Notebook…", () => NotebookRequested?.Invoke()));
        menu.Items.Add(Item("Tasks…", () => TasksRequested?.Invoke()));
        menu.Items.Add(Item("Today's note in Notepad", () => TodayNoteRequested?.Invoke()));
        menu.Items.Add(Item("Open the notes folder", () => NotesFolderRequested?.Invoke()));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Reminders…", () => RemindersRequested?.Invoke()));
        menu.Items.Add(Item("Music…", () => MusicRequested?.Invoke()));
        menu.Items.Add(Item("Pet house…", () => PetHouseRequested?.Invoke()));
        menu.Items.Add(new Separator());
        // CallBack shows hidden pals, and drops visible ones back on the floor.
        menu.Items.Add(Item(_settings.Current.PalsVisible ? "Call the pals back" : "Show the pals", _pets.CallBack));
        if (_settings.Current.PalsVisible)
            menu.Items.Add(Item("Hide all pals", () => _settings.Update(s => s.PalsVisible = false)));
        menu.Items.Add(Item(_pets.FocusMode ? "Leave focus mode" : "Focus mode: pals into the basket", _pets.ToggleFocus));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Settings…", () => OpenSettings?.Invoke(SettingsTab.Pals)));
        menu.Items.Add(Item("Claude Code…", () => OpenSettings?.Invoke(SettingsTab.Claude)));
        menu.Items.Add(Item("Welcome tour…", () => IntroRequested?.Invoke()));
        menu.Items.Add(Item("About", () => OpenSettings?.Invoke(SettingsTab.About)));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Quit", () => QuitRequested?.Invoke()));
        return menu;
    }

    /// <summary>Takes the icon away. App calls this on Quit and again on exit, so a second call does nothing.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _icon.Visible = false;
        _icon.Dispose();
    }
}
