using System.Text.Json;
using DeskPals.App.Licensing;
using DeskPals.App.Util;

namespace DeskPals.App.Settings;

/// <summary>
/// The live settings and their file. Every change goes through Update, which writes the whole
/// file at once and then tells everyone who listens.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _file;

    private SettingsStore(string file, AppSettings current)
    {
        _file = file;
        Current = current;
    }

    public AppSettings Current { get; }

    /// <summary>Raised on the caller's thread right after each Update.</summary>
    public event Action? Changed;

    /// <summary>Reads the settings file. A missing or unreadable file gives the defaults.</summary>
    public static SettingsStore Load()
    {
        var file = AppPaths.SettingsFile;
        AppSettings? read = null;
        try
        {
            if (File.Exists(file)) read = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file));
        }
        catch (Exception ex) { Log.Error("Could not read settings; using the defaults", ex); }
        var s = read ?? new AppSettings();
        // The file's dictionaries come back case-sensitive; pal names are not.
        s.PetNames = new(s.PetNames, StringComparer.OrdinalIgnoreCase);
        s.DoubleClickActions = new(s.DoubleClickActions, StringComparer.OrdinalIgnoreCase);
        s.ClickUrls = new(s.ClickUrls, StringComparer.OrdinalIgnoreCase);
        var store = new SettingsStore(file, s);
        store.Normalize();
        return store;
    }

    public void Update(Action<AppSettings> change)
    {
        change(Current);
        Normalize();
        Save();
        Changed?.Invoke();
    }

    /// <summary>The free edition keeps only its free pals on the desk, whatever the file says.
    /// Each is kept under the catalog's name, so "nerd" or a former name matches its pal.</summary>
    private void Normalize()
    {
        Current.EnabledPals.RemoveAll(p => !Edition.PalIsFree(p));
        for (var i = 0; i < Current.EnabledPals.Count; i++)
            Current.EnabledPals[i] = Pals.PalCatalog.Find(Current.EnabledPals[i])?.Name ?? Current.EnabledPals[i];
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // Written beside the file and moved over it, so a crash mid-write keeps the old one.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, Json));
            File.Move(tmp, _file, overwrite: true);
        }
        catch (Exception ex) { Log.Error("Could not save settings", ex); }
    }
}
