using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DeskPals.App.Util;

namespace DeskPals.App.Licensing;

/// <summary>
/// This PC's licence key. Freemius is asked once when a key is activated and once when it is
/// removed; at start only the stored record is read.
/// </summary>
public static class LicenseService
{
    private const string Api = "https://api.freemius.com/v1/products/" + Edition.ProductId + "/licenses/";
    private const string Unreachable = "Could not reach the licence server. Check your internet connection and try again.";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string RecordFile => Path.Combine(AppPaths.SharedDir, "license.json");
    private static string UidFile => Path.Combine(AppPaths.SharedDir, "device.uid");

    /// <summary>The active record, or null in the free edition.</summary>
    public static LicenseRecord? Current { get; private set; }

    /// <summary>A test hands in its own server here, so no request leaves the machine.</summary>
    internal static Func<HttpMessageHandler>? TestHandler { get; set; }

    /// <summary>Reads the stored record, with no network: a whole record made on this PC gives the full edition, anything else the free one.</summary>
    public static void Load()
    {
        LicenseRecord? record = null;
        try
        {
            if (File.Exists(RecordFile)) record = JsonSerializer.Deserialize<LicenseRecord>(File.ReadAllText(RecordFile));
        }
        catch (Exception ex) { Log.Error("Could not read the licence; this is the free edition", ex); }
        // The proof ties the record to this PC's code, so a copied or hand-written file unlocks nothing.
        Current = record is { Key.Length: > 0, InstanceId.Length: > 0 } && record.Proof == ProofOf(record, KeptUid()) ? record : null;
        Edition.Set(Current is not null);
    }

    /// <summary>Forgets the key on this PC (device.uid stays) and returns to the free edition. No network.</summary>
    public static void Clear()
    {
        try { File.Delete(RecordFile); }
        catch (Exception ex) { Log.Error("Could not delete the licence file", ex); }
        Current = null;
        Edition.Set(false);
    }

    /// <summary>Asks Freemius to activate the key on this PC. Never throws.</summary>
    public static async Task<(bool Ok, string Message)> ActivateAsync(string key)
    {
        key = key.Trim();
        if (key.Length == 0) return (false, "Paste your licence key first.");
        // The key this PC already holds needs no second place on the server.
        if (Current?.Key == key) return (true, "This key is already active on this PC.");
        var (ok, answer) = await PostAsync("activate.json", new { uid = Uid(), license_key = key, title = "PC " + Convert.ToHexString(RandomNumberGenerator.GetBytes(3)) });
        if (answer is not { } body || (!ok && !body.TryGetProperty("error", out _))) return (false, Unreachable);
        return Accept(body, key);
    }

    /// <summary>Asks Freemius to free this PC's place, then forgets the key. On failure the key stays.</summary>
    public static async Task<(bool Ok, string Message)> DeactivateAsync()
    {
        if (Current is not { } record)
        {
            Clear();
            return (true, "This PC holds no key.");
        }
        var (ok, answer) = await PostAsync("deactivate.json",
            new { uid = Uid(), install_id = long.TryParse(record.InstanceId, out var id) ? id : 0, license_key = record.Key });
        if (answer is not { } body) return (false, Unreachable);
        if (body.TryGetProperty("error", out var error) || !ok)
            return (false, Text(error, "message") ?? "The key could not be removed. Please try again.");
        Clear();
        return (true, "The key is removed from this PC. You can use it on another one now.");
    }

    /// <summary>
    /// Judges one Freemius answer: a success body for this product and plan, or the error that
    /// says the key is already active, unlocks and is stored; any other error refuses.
    /// </summary>
    public static (bool Ok, string Message) Accept(JsonElement answer, string key)
    {
        string? install;
        if (answer.TryGetProperty("error", out var error))
        {
            var said = Text(error, "message");
            switch (Text(error, "code"))
            {
                case "license_activated":
                    // Freemius names the install that already holds the key: "... on install 12345."
                    install = Regex.Match(said ?? "", @"\d+") is { Success: true } m ? m.Value : null;
                    break;
                case "license_utilized":
                    return (false, "This key is already in use on 3 PCs. Remove it from one of them first, then try again.");
                case "invalid_license_key":
                    return (false, "That key was not found. Check it against the email with your key.");
                case "license_expired":
                    return (false, "This key has expired.");
                default:
                    return (false, said ?? "The key could not be activated.");
            }
        }
        else
        {
            if (Text(answer, "plugin_id") != Edition.ProductId || Text(answer, "license_plan_id") != Edition.PlanId)
                return (false, "This key is for another product.");
            install = Text(answer, "install_id");
        }
        if (string.IsNullOrEmpty(install)) return (false, "The licence server's answer named no install. Please try again.");

        // Only the key and the install number are kept; the answer's secret keys and token are not.
        var record = new LicenseRecord { ActivatedUtc = DateTime.UtcNow, Key = key, InstanceId = install };
        record.Proof = ProofOf(record, Uid());
        try
        {
            Directory.CreateDirectory(AppPaths.SharedDir);
            // Written beside the file and moved over it, so a crash mid-write keeps the old one.
            File.WriteAllText(RecordFile + ".tmp", JsonSerializer.Serialize(record, Json));
            File.Move(RecordFile + ".tmp", RecordFile, overwrite: true);
        }
        catch (Exception ex)
        {
            Log.Error("Could not store the licence", ex);
            return (false, "The key is good, but this PC could not store it: " + ex.Message);
        }
        Current = record;
        Edition.Set(true);
        return (true, "Thank you! Every pal and every page is open now.");
    }

    /// <summary>POSTs JSON to the licence API; the answer is null unless it is a JSON object.</summary>
    private static async Task<(bool Ok, JsonElement? Answer)> PostAsync(string action, object body)
    {
        try
        {
            using var client = new HttpClient(TestHandler?.Invoke() ?? new HttpClientHandler()) { Timeout = TimeSpan.FromSeconds(20) };
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await client.PostAsync(Api + action, content);
            using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return answer.RootElement.ValueKind == JsonValueKind.Object
                ? (response.IsSuccessStatusCode, answer.RootElement.Clone())
                : (false, null);
        }
        catch (Exception ex)
        {
            Log.Error("Licence server: " + action, ex);
            return (false, null);
        }
    }

    /// <summary>A random code made once for this PC, kept in device.uid, so removing uses the one activating did.</summary>
    private static string Uid()
    {
        if (KeptUid() is { } kept) return kept;
        var uid = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        try
        {
            Directory.CreateDirectory(AppPaths.SharedDir);
            File.WriteAllText(UidFile, uid);
        }
        catch (Exception ex) { Log.Error("Could not write device.uid", ex); }
        return uid;
    }

    private static string? KeptUid()
    {
        try
        {
            if (File.Exists(UidFile) && File.ReadAllText(UidFile).Trim() is { Length: 32 } kept) return kept;
        }
        catch (Exception ex) { Log.Error("Could not read device.uid", ex); }
        return null;
    }

    /// <summary>A hash of the key, the install number and this PC's code.</summary>
    private static string ProofOf(LicenseRecord record, string? uid) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(record.Key + "|" + record.InstanceId + "|" + uid)));

    /// <summary>A property as text, whether the server sent a string or a number.</summary>
    private static string? Text(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v)
            ? v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number => v.GetRawText(), _ => null }
            : null;
}
