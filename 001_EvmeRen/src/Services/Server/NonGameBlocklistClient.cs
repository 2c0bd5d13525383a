/*
 * Keeps a server-supplied list of non-game entries in ProcessIgnoreList, fetching it over HTTP and
 * keeping an encrypted copy on disk. RefreshAsync downloads a JSON manifest and builds entries
 * from its entries array. It installs them with ProcessIgnoreList.SetServerBlocklist and then
 * writes the same list to the cache file through SaveCache. LoadCached reads that file back,
 * decrypts it and installs it, so a blocklist can be in place before any refresh succeeds.
 * LoadCached and SaveCache swallow failures with a breadcrumb, and RefreshAsync reports failures
 * in its ManifestResult.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;
namespace EvmeRen.Services.Server;
public sealed class NonGameBlocklistClient
{
    /// <summary>
    /// A single static client shared by every instance; its 20-second timeout surfaces as an
    /// exception that RefreshAsync turns into a "network:" error.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Recomputed on each access, so loading and saving both use whatever folder SettingsService
    /// reports at that moment.
    /// </summary>
    private static string CachePath => Path.Combine(SettingsService.GetDataFolderPath(), "NGM6P.sysdat");
    /// <summary>
    /// Returns the count ProcessIgnoreList holds after installing, or 0 when the file is absent,
    /// decrypts to blank text, holds null or an empty array, or a step throws.
    /// </summary>
    public static int LoadCached()
    {
        try
        {
            if (!File.Exists(CachePath)) return 0;
            string raw = File.ReadAllText(CachePath);
            string json = EncryptionService.DecryptString(raw);
            if (string.IsNullOrWhiteSpace(json)) return 0;
            var list = JsonSerializer.Deserialize<System.Collections.Generic.List<NonGameBlocklistEntry>>(json);
            // An empty cached list is never installed, so it cannot clear a blocklist that is
            // already set.
            if (list is null || list.Count == 0) return 0;
            ProcessIgnoreList.SetServerBlocklist(list);
            return ProcessIgnoreList.ServerBlocklistCount;
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("NonGameBlocklistClient.LoadCached (suppressed): " + ex.Message);
            return 0;
        }
    }
    /// <summary>
    /// Encrypts the JSON with EncryptionService, the exact format LoadCached reverses; a failure
    /// only leaves a breadcrumb and does not undo the in-memory list.
    /// </summary>
    private static void SaveCache(System.Collections.Generic.List<NonGameBlocklistEntry> list)
    {
        try
        {
            string? dir = Path.GetDirectoryName(CachePath);
            // File.WriteAllText does not create missing folders, so the data folder is created
            // first.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            string json = System.Text.Json.JsonSerializer.Serialize(list);
            string enc = EncryptionService.EncryptString(json);
            File.WriteAllText(CachePath, enc);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("NonGameBlocklistClient.SaveCache (suppressed): " + ex.Message);
        }
    }
    /// <summary>
    /// On failure Ok is false with zero version and count, and Error is "http:" plus the status
    /// number (a 503 gives "http:503"), "server_error" when ok is not literally true, or "network:"
    /// plus the exception type name.
    /// </summary>
    public async Task<ManifestResult> RefreshAsync(CancellationToken ct = default)
    {
        try
        {
            using HttpResponseMessage resp = await Http.GetAsync("https://service.example/api/nongame/manifest", ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return new ManifestResult(false, 0, 0, "http:" + ((int)resp.StatusCode));
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using JsonDocument doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True)
                return new ManifestResult(false, 0, 0, "server_error");
            // Version falls back to 0 when it is missing or not a number; GetInt64 throws
            // FormatException for fractions or out-of-range values, which ends as
            // "network:FormatException".
            long version = root.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetInt64() : 0;
            var list = new System.Collections.Generic.List<NonGameBlocklistEntry>();
            // A missing or non-array entries field leaves the list empty, and that empty list is
            // still installed and cached here.
            if (root.TryGetProperty("entries", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    // The JSON key product fills NormProduct and company fills NormCompany; any
                    // absent field becomes an empty string.
                    var entry = new NonGameBlocklistEntry
                    {
                        Kind = Str(el, "kind"),
                        Platform = Str(el, "platform"),
                        AppId = Str(el, "appId"),
                        NormProduct = Str(el, "product"),
                        NormCompany = Str(el, "company"),
                        Title = Str(el, "title")
                    };
                    list.Add(entry);
                }
            }
            // Installed before caching, so a failed save still leaves the fresh list in use.
            ProcessIgnoreList.SetServerBlocklist(list);
            SaveCache(list);
            return new ManifestResult(true, version, ProcessIgnoreList.ServerBlocklistCount, null);
        }
        catch (Exception ex)
        {
            return new ManifestResult(false, 0, 0, "network:" + ex.GetType().Name);
        }
    }
    /// <summary>
    /// Returns an empty string for a missing property and for any non-string value such as a number
    /// or null.
    /// </summary>
    private static string Str(JsonElement el, string name)
        => el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? string.Empty) : string.Empty;
    public sealed record ManifestResult(bool Ok, long Version, int Count, string? Error);
}
