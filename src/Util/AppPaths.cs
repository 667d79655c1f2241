namespace DeskPals.App.Util;

/// <summary>
/// Where the app keeps its files. DESKPALS_DATA_DIR, when set, moves every one of them into that
/// folder, so a test or a developer run never touches the real ones.
/// </summary>
public static class AppPaths
{
    private static string? Override =>
        Environment.GetEnvironmentVariable("DESKPALS_DATA_DIR") is { Length: > 0 } dir ? dir : null;

    private static string Special(Environment.SpecialFolder folder, string name) =>
        Path.Combine(Environment.GetFolderPath(folder), name);

    /// <summary>Settings, sessions and the classic build's inbox.</summary>
    public static string DataDir => Override ?? Special(Environment.SpecialFolder.LocalApplicationData, "DeskPals");

    /// <summary>
    /// Outside the Store package's own storage, seen by both builds and by the hook command, and
    /// left behind by an uninstall: the Store inbox, license.json and device.uid.
    /// </summary>
    public static string SharedDir => Override ?? Special(Environment.SpecialFolder.UserProfile, ".deskpals");

    /// <summary>A folder of its own: "Delete my data" empties it.</summary>
    public static string LogDir => Path.Combine(DataDir, "logs");

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    /// <summary>Pip's journal: memories.json and the memories folder.</summary>
    public static string MemoryRoot => Override ?? (Package.IsStore
        ? Special(Environment.SpecialFolder.MyDocuments, "Desk Pals Journal")
        : Special(Environment.SpecialFolder.ApplicationData, "DeskPals"));

    /// <summary>The notes folder used while the settings name none.</summary>
    public static string NotesDir => Override is { } dir
        ? Path.Combine(dir, "notes")
        : Special(Environment.SpecialFolder.MyDocuments, "Desk Pals Notes");
}
