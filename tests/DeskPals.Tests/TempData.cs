using DeskPals.App.Licensing;
using DeskPals.App.Util;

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

    /// <summary>
    /// Reaches the full edition the one way the app allows: a key that the licence server, here the
    /// test's own StubServer, accepts.
    /// </summary>
    public void Unlock()
    {
        LicenseService.TestHandler = () => new StubServer((_, _) =>
            (200, $$"""{"plugin_id":"{{Edition.ProductId}}","license_plan_id":"{{Edition.PlanId}}","install_id":1}"""));
        try { Assert.True(LicenseService.ActivateAsync("TEST-KEY").Result.Ok); }
        finally { LicenseService.TestHandler = null; }
    }

    public void Dispose()
    {
        LicenseService.Clear();
        Environment.SetEnvironmentVariable("DESKPALS_DATA_DIR", null);
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

[CollectionDefinition("data folder", DisableParallelization = true)]
public sealed class DataFolderCollection;
