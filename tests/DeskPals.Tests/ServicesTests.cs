/*
 * Checks that Services builds its note store from the settings' notes folder and follows later
 * changes to it, returning to the default notes directory when the folder is cleared.
 */
using DeskPals.App;
using DeskPals.App.Notes;
using DeskPals.App.Sessions;
using DeskPals.App.Settings;
using DeskPals.App.Util;

namespace DeskPals.Tests;

[Collection("data folder")]
public class ServicesTests
{
    [Fact]
    public void Notes_follow_a_changed_notes_folder_and_return_to_the_default()
    {
        using var data = new TempData();
        var store = SettingsStore.Load();
        // The session hub is never touched by the notes.
        var services = new Services(store, null!, new ClaudeCodeConnector(data.PathOf("claude.json")));
        Assert.Equal(AppPaths.NotesDir, services.Notes.Root);

        var chosen = data.PathOf("My notes");
        // Only the settings change; the next Add writes Tasks.md in the chosen folder without
        // Services being built again.
        store.Update(s => s.NotesFolder = chosen);
        services.Notes.Add(NoteCategory.Task, "buy milk");
        Assert.True(File.Exists(Path.Combine(chosen, "Tasks.md")));

        store.Update(s => s.NotesFolder = "");
        Assert.Equal(AppPaths.NotesDir, services.Notes.Root);
    }
}
