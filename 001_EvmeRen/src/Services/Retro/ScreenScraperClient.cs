using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Retro;

/// <summary>
/// ScreenScraper.fr API client. The developer credential comes from remote
/// configuration; when a user session is available its ssid/sspassword is
/// attached to each request. Requests are serialized and spaced out.
/// </summary>
public sealed class ScreenScraperClient
{
    public const string DevIdConfigKey = "screenscraper.devid";
    public const string DevPasswordConfigKey = "screenscraper.devpassword";

    private const string ApiBase = "https://api.screenscraper.fr/api2/";
    private const string SoftName = "EvmeRen";

    /// <summary>
    /// One slot for both request methods, so calls from this instance run one at a time and the gap
    /// applies to all of them.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly IRemoteConfigProvider _config;
    private readonly Func<ScreenScraperSession?> _sessionProvider;

    private DateTime _lastRequestUtc = DateTime.MinValue;

    // ~1.2s minimum gap between requests; the sequential gate keeps bulk
    // lookups from flooding the API.
    private static readonly TimeSpan MinRequestGap = TimeSpan.FromMilliseconds(1200);

    /// <summary>
    /// Shared by all instances. A timeout surfaces as an OperationCanceledException, which the
    /// request methods rethrow instead of returning null.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(60)
    };

    static ScreenScraperClient()
    {
        try
        {
            // If the header value fails to parse, the exception is swallowed so type
            // initialization cannot fail.
            Http.DefaultRequestHeaders.UserAgent.ParseAdd("EvmeRen/1.0");
        }
        catch { }
    }

    public ScreenScraperClient(IRemoteConfigProvider config, Func<ScreenScraperSession?> sessionProvider)
    {
        _config = config;
        _sessionProvider = sessionProvider;
    }

    /// <summary>
    /// Read on every use, so a change in remote configuration applies to the next request.
    /// </summary>
    private string DevId => _config?.GetString(DevIdConfigKey, string.Empty) ?? string.Empty;
    private string DevPassword => _config?.GetString(DevPasswordConfigKey, string.Empty) ?? string.Empty;

    /// <summary>True only when a dev credential is configured.</summary>
    public bool IsConfigured => !string.IsNullOrWhiteSpace(DevId) && !string.IsNullOrWhiteSpace(DevPassword);

    private string BuildAuth()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("devid=").Append(Uri.EscapeDataString(DevId));
        sb.Append("&devpassword=").Append(Uri.EscapeDataString(DevPassword));
        sb.Append("&softname=").Append(Uri.EscapeDataString(SoftName));
        sb.Append("&output=json");

        ScreenScraperSession? session = null;
        try { session = _sessionProvider?.Invoke(); } catch { }
        // User credentials are appended only for a valid session. Otherwise requests carry the
        // developer credential alone.
        if (session != null && session.IsValid)
        {
            sb.Append("&ssid=").Append(Uri.EscapeDataString(session.Username));
            sb.Append("&sspassword=").Append(Uri.EscapeDataString(session.Password));
        }
        return sb.ToString();
    }

    private async Task<JsonDocument?> GetJsonAsync(string endpoint, string query, CancellationToken ct)
    {
        // Unconfigured calls return before taking the gate, so they spend no delay.
        if (!IsConfigured) return null;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Example: last request at 10.0s and now 10.5s, so the wait is 0.7s. MinValue makes
            // the first call wait zero.
            var since = DateTime.UtcNow - _lastRequestUtc;
            if (since < MinRequestGap)
                await Task.Delay(MinRequestGap - since, ct).ConfigureAwait(false);

            var url = $"{ApiBase}{endpoint}?{BuildAuth()}&{query}";
            using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
            _lastRequestUtc = DateTime.UtcNow;

            // Any non-2xx status is treated as a plain miss.
            if (!response.IsSuccessStatusCode) return null;

            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body)) return null;

            // A 2xx can still carry a plain-text refusal instead of JSON —
            // discard it rather than letting JsonDocument.Parse throw.
            var trimmed = body.TrimStart();
            if (trimmed.Length == 0 || trimmed[0] != '{') return null;

            // The caller owns the returned document and must dispose it. Leading whitespace is
            // accepted by the parser.
            return JsonDocument.Parse(body);
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
        finally
        {
            // Stamping again here makes failed and timed-out requests count toward the gap too.
            // This happens before Release, so the next waiter sees the new time.
            _lastRequestUtc = DateTime.UtcNow;
            _gate.Release();
        }
    }

    /// <summary>
    /// Verifies a username/password against ScreenScraper's endpoint
    /// (ssuserInfos.php). Returns the user's JSON element on success
    /// (contains niveau, maxthreads, maxdownloadspeed, maxrequestsperday),
    /// or null on any rejection.
    /// </summary>
    public async Task<JsonElement?> VerifyMemberAsync(string username, string password, CancellationToken ct)
    {
        if (!IsConfigured) return null;
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password)) return null;

        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var since = DateTime.UtcNow - _lastRequestUtc;
            if (since < MinRequestGap)
                await Task.Delay(MinRequestGap - since, ct).ConfigureAwait(false);

            // The supplied credentials are used, not the stored session, so new credentials can be
            // checked while another session is active.
            var url = $"{ApiBase}ssuserInfos.php?devid={Uri.EscapeDataString(DevId)}&devpassword={Uri.EscapeDataString(DevPassword)}&softname={Uri.EscapeDataString(SoftName)}&output=json" +
                      $"&ssid={Uri.EscapeDataString(username)}&sspassword={Uri.EscapeDataString(password)}";

            using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
            _lastRequestUtc = DateTime.UtcNow;
            if (!response.IsSuccessStatusCode) return null;

            var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(body) || body.TrimStart().Length == 0 || body.TrimStart()[0] != '{')
                return null;

            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("response", out var resp)) return null;
            if (!resp.TryGetProperty("ssuser", out var user)) return null;

            // A valid user object must carry a non-empty id.
            if (!user.TryGetProperty("id", out var idEl) || string.IsNullOrWhiteSpace(idEl.GetString()))
                return null;

            // Clone detaches the element from the document, which is disposed on return.
            return user.Clone();
        }
        catch (OperationCanceledException) { throw; }
        catch { return null; }
        finally
        {
            _lastRequestUtc = DateTime.UtcNow;
            _gate.Release();
        }
    }

    /// <summary>
    /// jeuInfos.php lookup by system id plus whichever ROM hashes
    /// (CRC32/MD5/SHA1), file name and size are available.
    /// Returns the jeu element or null on miss/error.
    /// </summary>
    public async Task<JsonElement?> LookupGameAsync(int systemId, string? crc32, string? md5, string? sha1,
        string? romFileName, long romSize, CancellationToken ct)
    {
        // systemeid is always sent. Other keys are sent only when present, and a size of 0 or less
        // is left out. Example: "systemeid=4&crc=ABCD1234&romtaille=524288".
        var query = new System.Text.StringBuilder();
        query.Append("systemeid=").Append(systemId);
        if (!string.IsNullOrWhiteSpace(crc32)) query.Append("&crc=").Append(Uri.EscapeDataString(crc32));
        if (!string.IsNullOrWhiteSpace(md5)) query.Append("&md5=").Append(Uri.EscapeDataString(md5));
        if (!string.IsNullOrWhiteSpace(sha1)) query.Append("&sha1=").Append(Uri.EscapeDataString(sha1));
        if (!string.IsNullOrWhiteSpace(romFileName)) query.Append("&romnom=").Append(Uri.EscapeDataString(romFileName));
        if (romSize > 0) query.Append("&romtaille=").Append(romSize);

        using var doc = await GetJsonAsync("jeuInfos.php", query.ToString(), ct).ConfigureAwait(false);
        if (doc is null) return null;
        if (!doc.RootElement.TryGetProperty("response", out var resp)) return null;
        if (!resp.TryGetProperty("jeu", out var jeu)) return null;

        // Cloned because the document is disposed when this method returns.
        return jeu.Clone();
    }

    /// <summary>
    /// Download a media asset to an exact destination path through
    /// CachedImageDownloader. Returns the path when the file is available.
    /// </summary>
    public async Task<string?> DownloadMediaAsync(string url, string destinationPath, CancellationToken ct, bool overwrite = false)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;

        var result = await CachedImageDownloader
            .EnsureAsync(url, destinationPath, "screenscraper", overwrite, ct, 256)
            .ConfigureAwait(false);

        // Only a fresh download, a cache hit or a refreshed stale file return the path. Every
        // other outcome returns null.
        return result == CachedImageDownloader.ImageFetchResult.Written
                  || result == CachedImageDownloader.ImageFetchResult.Skipped
                  || result == CachedImageDownloader.ImageFetchResult.Unchanged
            ? destinationPath
            : null;
    }
}
