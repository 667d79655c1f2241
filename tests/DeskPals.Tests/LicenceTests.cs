/*
 * Tests licence activation, the licence record kept across restarts, deactivation, and which pals
 * the free edition allows. Serve loads the licence state fresh and routes every request through a
 * stub server that records the method and address, whether an Authorization header was sent, and
 * the JSON body, then answers as the test says. Each test resets TestHandler in a finally block,
 * so no stub outlives its test.
 */
using System.Text.Json;
using DeskPals.App.Licensing;
using DeskPals.App.Pals;
using DeskPals.App.Previews;
using DeskPals.App.Util;

namespace DeskPals.Tests;

[Collection("data folder")]
public class LicenceTests
{
    /// <summary>
    /// A successful activation answer, with an install id of 777 and secret-looking fields that
    /// must never reach the saved record.
    /// </summary>
    private const string Good = """{"plugin_id":"YOUR_PRODUCT_ID","license_plan_id":"YOUR_PLAN_ID","install_id":777,"install_secret_key":"sk_SECRET2","install_api_token":"TOKEN-SECRET3"}""";

    /// <summary>Starts the app's licence on a fresh folder and hands it a server that answers as told.</summary>
    private static List<(string Uri, bool Authorised, JsonElement Body)> Serve(Func<(int Status, string Body)> answer)
    {
        LicenseService.Load();
        var asked = new List<(string, bool, JsonElement)>();
        LicenseService.TestHandler = () => new StubServer((r, body) =>
        {
            // The body is parsed as JSON, so each request the service sends is checked to carry a
            // JSON body.
            asked.Add((r.Method.Method + " " + r.RequestUri, r.Headers.Authorization != null, JsonDocument.Parse(body).RootElement.Clone()));
            return answer();
        });
        return asked;
    }

    /// <summary>
    /// Each refusal must give a message holding the listed phrase. The last case answers 200 with a
    /// different plugin id and must still be refused.
    /// </summary>
    [Theory]
    [InlineData(404, """{"error":{"type":"InvalidLicenseKey","message":"Invalid license key.","code":"invalid_license_key","http":404}}""", "not found")]
    [InlineData(400, """{"error":{"type":"LicenseExpired","message":"Your license has expired.","code":"license_expired","http":400}}""", "expired")]
    [InlineData(402, """{"error":{"type":"LicenseUtilized","message":"Your license quota of 3 has been reached.","code":"license_utilized","http":402}}""", "3 PCs")]
    [InlineData(502, "<html>Bad gateway</html>", "reach")]
    [InlineData(200, """{"plugin_id":"99999","license_plan_id":"YOUR_PLAN_ID","install_id":5}""", "another product")]
    public async Task A_refused_key_leaves_the_free_edition_and_stores_nothing(int status, string answer, string said)
    {
        using var data = new TempData();
        try
        {
            var asked = Serve(() => (status, answer));
            var (ok, message) = await LicenseService.ActivateAsync(" SOME-KEY ");

            Assert.False(ok);
            Assert.Contains(said, message);
            // Exactly one request is made, with no retry after a refusal.
            Assert.Single(asked);
            Assert.False(Edition.IsFull);
            Assert.Null(LicenseService.Current);
            Assert.False(File.Exists(data.PathOf("license.json")));
        }
        finally { LicenseService.TestHandler = null; }
    }

    [Fact]
    public async Task An_accepted_key_is_kept_across_a_restart_asked_for_once_and_freed_on_removal()
    {
        using var data = new TempData();
        try
        {
            var answer = (200, Good);
            var asked = Serve(() => answer);

            // A successful activation sends one POST with no Authorization header, whose body
            // holds only the key, a title and a 32-character uid.
            Assert.True((await LicenseService.ActivateAsync("TEST-KEY-1234")).Ok);
            var (uri, authorised, body) = Assert.Single(asked);
            Assert.Equal("POST https://api.freemius.com/v1/products/YOUR_PRODUCT_ID/licenses/activate.json", uri);
            Assert.False(authorised);
            Assert.Equal(["license_key", "title", "uid"], body.EnumerateObject().Select(p => p.Name).Order());
            Assert.Equal("TEST-KEY-1234", body.GetProperty("license_key").GetString());
            Assert.Equal(32, body.GetProperty("uid").GetString()!.Length);
            // The title sent to the server never includes this PC's name.
            Assert.DoesNotContain(Environment.MachineName, body.GetProperty("title").GetString()!, StringComparison.OrdinalIgnoreCase);
            var kept = File.ReadAllText(data.PathOf("license.json"));
            Assert.DoesNotContain("SECRET", kept);
            Assert.DoesNotContain("sk_", kept);

            // Turning the edition off and then loading stands in for a restart: the saved record
            // alone must bring back the full edition and the install id 777.
            Edition.Set(false);
            LicenseService.Load();
            Assert.True(Edition.IsFull);
            Assert.Equal(("TEST-KEY-1234", "777"), (LicenseService.Current?.Key, LicenseService.Current?.InstanceId));
            // Activating the key already held succeeds without another request, which is why asked
            // still holds one entry.
            Assert.True((await LicenseService.ActivateAsync("TEST-KEY-1234")).Ok);
            Assert.Single(asked);

            // Offline, the key stays; once the server frees it, the free edition is back.
            answer = (503, "");
            // A 503 on deactivation keeps the licence and the full edition, so an offline PC does
            // not lose its key.
            Assert.False((await LicenseService.DeactivateAsync()).Ok);
            Assert.True(Edition.IsFull);
            answer = (200, Good);
            Assert.True((await LicenseService.DeactivateAsync()).Ok);
            // The removal request names install 777 and sends the same uid as the activation.
            var removal = asked[^1].Body;
            Assert.EndsWith("/licenses/deactivate.json", asked[^1].Uri);
            Assert.Equal(777, removal.GetProperty("install_id").GetInt64());
            Assert.Equal(body.GetProperty("uid").GetString(), removal.GetProperty("uid").GetString());
            Assert.False(Edition.IsFull);
            Assert.False(File.Exists(data.PathOf("license.json")));
            LicenseService.Load();
            Assert.Null(LicenseService.Current);
        }
        finally { LicenseService.TestHandler = null; }
    }

    [Fact]
    public void A_key_already_active_on_an_install_counts_and_a_broken_record_does_not()
    {
        using var data = new TempData();
        LicenseService.Load();
        using var held = JsonDocument.Parse("""{"error":{"type":"LicenseActivated","message":"License is already activated on install 12345.","code":"license_activated","http":400}}""");
        // A LicenseActivated refusal still counts as success, and the install id is taken from the
        // message, so here it is 12345.
        Assert.True(LicenseService.Accept(held.RootElement, "HELD-KEY").Ok);
        Assert.Equal("12345", LicenseService.Current?.InstanceId);

        // The last is whole but was not made on this PC: it carries no proof.
        foreach (var broken in new[] { "{ not json", """{"Key":"HELD-KEY","InstanceId":""}""", """{"Key":"HELD-KEY","InstanceId":"12345"}""" })
        {
            File.WriteAllText(data.PathOf("license.json"), broken);
            LicenseService.Load();
            Assert.False(Edition.IsFull);
            Assert.Null(LicenseService.Current);
        }
    }

    [Fact]
    public void The_free_edition_keeps_Nerd_and_Trolly_by_any_name_and_every_locked_pal_has_a_card()
    {
        using var data = new TempData();
        var locked = PalCatalog.All.Where(p => !Edition.PalIsFree(p.Name)).Select(p => p.Name).ToList();

        // The names are matched without regard to case, so "trolly" counts, and "Knoccs" is
        // accepted as well.
        Assert.True(Edition.PalIsFree("trolly") && Edition.PalIsFree("Knoccs") && Edition.PalIsFree("Nerd"));
        // Exactly two pals are free, and every other pal is locked.
        Assert.Equal(PalCatalog.All.Count - 2, locked.Count);
        Assert.All(locked, name => Assert.Equal(name, Features.Get("pal." + name).Place));
        // An unknown card id falls back to the memories card.
        Assert.Equal("memories", Features.Get("no such card").Id);
        // Once unlocked, every pal in the catalogue is free.
        data.Unlock();
        Assert.All(PalCatalog.All, p => Assert.True(Edition.PalIsFree(p.Name)));
    }
}
