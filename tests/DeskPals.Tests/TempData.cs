namespace DeskPals.Tests;

/// <summary>
/// A scratch data folder for one test: DESKPALS_DATA_DIR points at it until the test ends, and
/// it is deleted then. Tests that use it share one collection, so they never run at once.
/// </summary>
public sealed class TempData : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "deskpals-test-" + Guid.NewGuid().ToString("N"));

    public TempData()
    {
        Directory.CreateDirectory(Dir);
        Environment.SetEnvironmentVariable("DESKPALS_DATA_DIR", Dir);
    }

    public string PathOf(string name) => Path.Combine(Dir, name);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DESKPALS_DATA_DIR", null);
        DeskPals.App.Licensing.Edition.Set(false);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

[CollectionDefinition("data folder", DisableParallelization = true)]
public sealed class DataFolderCollection;
