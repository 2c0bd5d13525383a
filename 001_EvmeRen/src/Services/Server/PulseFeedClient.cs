using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Core;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Server
{
    /// <summary>
    /// Fetches Pulse's news feed, free games, deals, prices, top sellers and game news from the
    /// server with the shared bearer, and keeps an encrypted disk copy of the last good feed.
    /// </summary>
    public sealed class PulseFeedClient
    {
        private readonly ServerAuthBridge _auth;

        private const int PriceAttempts = 3;

        private const string FeedUrl = "https://service.example/api/pulse/feed";
        private const string RefreshUrl = "https://service.example/api/pulse/refresh";
        private const string FreeUrl = "https://service.example/api/pulse/free";
        private const string DealsUrl = "https://service.example/api/pulse/deals";
        private const string PricesUrlBase = "https://service.example/api/pulse/prices";
        private const string TopSellersUrl = "https://service.example/api/pulse/topsellers";
        private const string GameNewsUrl = "https://service.example/api/pulse/gamenews";
        private const string CacheFileName = "WP2FD.sysdat";
        private const int PulseGameNewsMaxLimit = 10;

        /// <summary>The most recently constructed client.</summary>
        public static PulseFeedClient? Current { get; private set; }

        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        public PulseFeedClient(ServerAuthBridge auth)
        {
            _auth = auth;
            // Each construction replaces Current, so Current always points at the newest instance,
            // not necessarily the only one.
            Current = this;
        }

        /// <summary>
        /// The cached copy of the last feed this client saw, loaded by <see cref="WarmAsync"/>
        /// and replaced by every successful <see cref="RefreshAsync"/>. Null only before any
        /// feed has ever been served.
        /// </summary>
        public PulseFeedSnapshot? Snapshot { get; private set; }

        /// <summary>
        /// True while <see cref="Snapshot"/> is the disk copy because the live fetch failed.
        /// </summary>
        public bool IsShowingSavedCopy { get; private set; }

        /// <summary>Raised after every refresh that yields a snapshot, so clients update.</summary>
        public event EventHandler? SnapshotChanged;

        private static string CachePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), CacheFileName);

        private static int CacheMinutes =>
            PulseConfig.GetInt("pulse.feed.cache.minutes", 3, 1, 120);

        /// <summary>True when <see cref="Snapshot"/> is older than the owner's cache window.</summary>
        public bool IsStale => Snapshot == null ||
            (DateTime.UtcNow - Snapshot.ReceivedUtc) > TimeSpan.FromMinutes(CacheMinutes);

        /// <summary>
        /// Restore the last good feed from disk so a cold start (no live client yet, or EvmeRen
        /// offline) has something to look at. Best-effort and silent - a bad cache file just
        /// leaves Snapshot null and the live fetch proceeds as if there were no cache.
        /// </summary>
        public async Task WarmAsync()
        {
            try
            {
                LoadCache();
                if (Snapshot is not null) SnapshotChanged?.Invoke(this, EventArgs.Empty);
                // Loading from disk and raising SnapshotChanged comes before the network call, so
                // the saved copy shows while the live fetch is still pending. If LoadCache found
                // nothing, Snapshot stays null until RefreshAsync succeeds.
                await RefreshAsync().ConfigureAwait(true);
            }
            catch { /* never surface a Pulse feed failure */ }
        }

        public async Task RefreshAsync()
        {
            // A zero timeout means a caller that arrives while a fetch is running returns at once
            // rather than queueing. It gets no result of its own and relies on SnapshotChanged
            // from the fetch already in flight.
            if (!await _gate.WaitAsync(0).ConfigureAwait(true)) return;   // a fetch is already in flight
            try
            {
                string? token = _auth?.AccessToken;
                if (string.IsNullOrEmpty(token))
                {
                    // A missing token counts as a failed fetch. The flag is true only when there
                    // is an older snapshot to fall back on.
                    IsShowingSavedCopy = Snapshot is not null;
                    return;
                }

                using var req = new HttpRequestMessage(HttpMethod.Get, FeedUrl);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req).ConfigureAwait(true);
                if (!resp.IsSuccessStatusCode)
                {
                    IsShowingSavedCopy = Snapshot is not null;
                    return;
                }
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                var parsed = Parse(body);
                if (parsed == null)
                {
                    IsShowingSavedCopy = Snapshot is not null;
                    return;
                }
                // The time is stamped on receipt, not taken from the body, so IsStale measures
                // from when this client got the feed.
                parsed.ReceivedUtc = DateTime.UtcNow;
                Snapshot = parsed;
                IsShowingSavedCopy = false;   // the live feed is answering again
                // SaveCache runs after Snapshot is set, and its failures are swallowed inside it.
                // A disk problem therefore never undoes a good live refresh.
                SaveCache(body);
                SnapshotChanged?.Invoke(this, EventArgs.Empty);
            }
            catch
            {
                // a feed outage must never break the page
                IsShowingSavedCopy = Snapshot is not null;
            }
            finally { _gate.Release(); }
        }

        /// <summary>
        /// Fetch a wider slate of latest stories than the merged feed carries.
        /// </summary>
        public async Task<IReadOnlyList<PulseWireStory>> GetMoreStoriesAsync(int limit = 60)
        {
            var empty = new List<PulseWireStory>();
            try
            {
                string? token = _auth?.AccessToken;
                if (string.IsNullOrEmpty(token)) return empty;

                // The limit is sent as given, with no clamping.
                string url = FeedUrl + "?latestLimit=" + limit.ToString(CultureInfo.InvariantCulture);
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req).ConfigureAwait(true);
                if (!resp.IsSuccessStatusCode) return empty;

                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                using var doc = JsonDocument.Parse(body);
                // A missing "latest" property and any failure both come back as an empty list, so
                // callers cannot tell an outage from an empty slate.
                if (!doc.RootElement.TryGetProperty("latest", out var items)) return empty;

                string raw = items.GetRawText();
                return JsonSerializer.Deserialize<List<PulseWireStory>>(raw,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? empty;
            }
            catch
            {
                return empty;
            }
        }

        /// <summary>
        /// Asks the server for a feed recount.
        /// </summary>
        public async Task RequestServerRefreshAsync()
        {
            try
            {
                string? token = _auth?.AccessToken;
                if (string.IsNullOrEmpty(token)) return;
                using var req = new HttpRequestMessage(HttpMethod.Post, RefreshUrl);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req).ConfigureAwait(true);
                // The body is deliberately ignored.
            }
            catch { }
        }

        /// <summary>
        /// The complete list of free games Pulse currently knows about.
        /// </summary>
        public async Task<IReadOnlyList<PulseFreeGame>> GetAllFreeGamesAsync()
        {
            var empty = new List<PulseFreeGame>();
            try
            {
                string? token = _auth?.AccessToken;
                if (string.IsNullOrEmpty(token)) return empty;

                using var req = new HttpRequestMessage(HttpMethod.Get, FreeUrl);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req).ConfigureAwait(true);
                if (!resp.IsSuccessStatusCode) return empty;

                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("freeGames", out var items)) return empty;

                string raw = items.GetRawText();
                return JsonSerializer.Deserialize<List<PulseFreeGame>>(raw,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? empty;
            }
            catch
            {
                return empty;
            }
        }

        /// <summary>
        /// The current list of deals, up to <paramref name="limit"/> rows.
        /// </summary>
        public async Task<IReadOnlyList<PulseDeal>> GetAllDealsAsync(int limit = 60)
        {
            var empty = new List<PulseDeal>();
            try
            {
                string? token = _auth?.AccessToken;
                if (string.IsNullOrEmpty(token)) return empty;

                // The limit is formatted with the invariant culture so the query string never
                // depends on local number formatting.
                string url = DealsUrl + "?limit=" + limit.ToString(CultureInfo.InvariantCulture);
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req).ConfigureAwait(true);
                if (!resp.IsSuccessStatusCode) return empty;

                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                using var doc = JsonDocument.Parse(body);
                if (!doc.RootElement.TryGetProperty("deals", out var items)) return empty;

                string raw = items.GetRawText();
                return JsonSerializer.Deserialize<List<PulseDeal>>(raw,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? empty;
            }
            catch
            {
                return empty;
            }
        }

        /// <summary>
        /// Resolved current-price quotes for the selected library game. Null when no answer arrived
        /// within the budget; an empty list when the server answered without prices.
        /// </summary>
        public async Task<IReadOnlyList<PulsePriceQuote>?> GetPricesAsync(string? title, string? steamAppId)
        {
            string url = PricesUrl(title, steamAppId);
            // Empty means neither a Steam app id nor a title was usable, so no request is sent.
            if (url.Length == 0) return null;

            int transientLeft = PriceAttempts;
            int throttles = 0;
            bool renewed = false;
            var spent = Stopwatch.StartNew();

            for (; ; )
            {
                // Every attempt is clamped to what the WHOLE probe has left.
                TimeSpan timeout = transientLeft == PriceAttempts ? PriceFirstAttempt : PriceRetryAttempt;
                // Elapsed includes earlier attempts and backoff waits. For example, a 25s first
                // timeout plus a 2s backoff leaves 18 of the 45s.
                TimeSpan left = PriceTotalBudget - spent.Elapsed;
                // Worked case for three timeouts: 25s attempt, 2s wait, 12s attempt, 2s wait. At
                // 41s, 4s are left, which is more than 3, so a third attempt runs clamped to 4s.
                if (left <= PriceMinimumAttempt) return null;
                if (timeout > left) timeout = left;

                (IReadOnlyList<PulsePriceQuote>? quotes, PriceFetchOutcome outcome, TimeSpan retryAfter) =
                    await TryPricesOnceAsync(url, timeout).ConfigureAwait(true);

                if (outcome == PriceFetchOutcome.Answered) return quotes;

                if (outcome == PriceFetchOutcome.Unauthorized)
                {
                    // The bearer was refused: renew once, then retry on the fresh bearer. Once only,
                    // so a token that still won't take cannot loop.
                    if (renewed || _auth == null) return null;
                    renewed = true;
                    // A false result from the renewal ends the probe. The renewed flag stops a
                    // second renewal attempt.
                    if (await _auth.RefreshAsync().ConfigureAwait(true)) continue;
                    return null;
                }

                TimeSpan wait;
                if (outcome == PriceFetchOutcome.Throttled)
                {
                    // A 429 does not count against the transient retries the way a drop does, because
                    // the edge named its own recovery window. It is spaced out and honoured for as
                    // long as the total budget allows, instead of being re-hit inside the same second.
                    throttles++;
                    // The wait grows with each throttle and is then capped. With no Retry-After
                    // header (8s), the waits run 8s, 16s, then 20s.
                    wait = TimeSpan.FromTicks(retryAfter.Ticks * throttles);
                    if (wait > PriceThrottleBackoffMax) wait = PriceThrottleBackoffMax;
                }
                else
                {
                    // Only transient failures use up the retry count. With PriceAttempts at 3, the
                    // third transient failure returns null, so there are at most three such
                    // attempts.
                    transientLeft--;
                    if (transientLeft <= 0) return null;
                    wait = PriceRetryBackoff;
                }

                // The delay takes no cancellation token. Any exception from it is ignored and the
                // loop goes on to the next budget check.
                try { await Task.Delay(wait).ConfigureAwait(true); }
                catch { }
            }
        }

        /// <summary>
        /// How long one Pulse price fetch may spend across its attempts, backoffs and throttle
        /// waits.
        /// </summary>
        public static TimeSpan PriceFetchBudget => PriceTotalBudget;

        private enum PriceFetchOutcome
        {
            Answered,       // the edge replied with a price list
            Unauthorized,   // the bearer was refused, so renewing it may recover
            Throttled,      // 429: the edge named a recovery window and the probe waits it out
            Transient,      // timeout, error status or a dropped reply
        }

        private async Task<(IReadOnlyList<PulsePriceQuote>? Quotes, PriceFetchOutcome Outcome, TimeSpan RetryAfter)>
            TryPricesOnceAsync(string url, TimeSpan timeout)
        {
            try
            {
                string? token = _auth?.AccessToken;
                // A missing token is reported as Unauthorized so the caller gets its one chance to
                // renew the bearer before giving up.
                if (string.IsNullOrEmpty(token)) return (null, PriceFetchOutcome.Unauthorized, TimeSpan.Zero);

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                // This per-attempt timeout, not PriceHttp's 75s timeout, is what normally limits
                // an attempt, because the budget never grants more than 45s.
                using var cts = new CancellationTokenSource(timeout);
                using var resp = await PriceHttp.SendAsync(req, cts.Token).ConfigureAwait(true);
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    return (null, PriceFetchOutcome.Unauthorized, TimeSpan.Zero);
                if (resp.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    // The edge names a window; honour it (capped so a header can never park the
                    // probe for minutes) instead of guessing where the throttle resets.
                    TimeSpan? named = resp.Headers.RetryAfter?.Delta;
                    TimeSpan wait = named ?? PriceThrottleBackoff;
                    // Retry-After is clamped to between 1s and 20s. A zero or past delta cannot
                    // cause an immediate re-hit, and a large one cannot take up the whole budget.
                    if (wait < TimeSpan.FromSeconds(1)) wait = TimeSpan.FromSeconds(1);
                    if (wait > PriceThrottleBackoffMax) wait = PriceThrottleBackoffMax;
                    return (null, PriceFetchOutcome.Throttled, wait);
                }
                if (!resp.IsSuccessStatusCode)
                    return (null, PriceFetchOutcome.Transient, TimeSpan.Zero);

                // Reading the body shares the attempt's cancellation token, so a slow body also
                // counts against the attempt timeout.
                string body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(true);
                using var doc = JsonDocument.Parse(body);
                // A successful status without a "prices" property counts as transient, so it is
                // retried rather than reported as an empty answer.
                if (!doc.RootElement.TryGetProperty("prices", out var items))
                    return (null, PriceFetchOutcome.Transient, TimeSpan.Zero);
                string raw = items.GetRawText();
                var quotes = JsonSerializer.Deserialize<List<PulsePriceQuote>>(raw,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new List<PulsePriceQuote>();
                return (quotes, PriceFetchOutcome.Answered, TimeSpan.Zero);
            }
            catch
            {
                // A timeout or dropped connection is worth a retry.
                return (null, PriceFetchOutcome.Transient, TimeSpan.Zero);
            }
        }
        private static string PricesUrl(string? title, string? steamAppId)
        {
            try
            {
                var parts = new List<string>(2);
                // The app id comes first in the query when both values are present. Either value
                // alone is enough to build a URL.
                if (!string.IsNullOrWhiteSpace(steamAppId))
                    parts.Add("steamAppId=" + Uri.EscapeDataString(steamAppId!));
                if (!string.IsNullOrWhiteSpace(title))
                    parts.Add("title=" + Uri.EscapeDataString(title!));
                if (parts.Count == 0) return string.Empty;
                return PricesUrlBase + "?" + string.Join("&", parts);
            }
            catch
            {
                return string.Empty;
            }
        }

        private static PulseFeedSnapshot? Parse(string body)
        {
            try
            {
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // The feed is rejected unless "ok" is the JSON literal true. A string "true", 1,
                // or a missing property all yield null.
                if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                    return null;
                return JsonSerializer.Deserialize<PulseFeedSnapshot>(body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The last top-sellers response fetched by <see cref="GetTopSellersAsync"/>.
        /// </summary>
        public PulseTopSellersResponse? TopSellersSnapshot { get; private set; }

        public async Task<PulseTopSellersResponse?> GetTopSellersAsync()
        {
            try
            {
                string? token = _auth?.AccessToken;
                if (string.IsNullOrEmpty(token)) return null;

                using var req = new HttpRequestMessage(HttpMethod.Get, TopSellersUrl);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req).ConfigureAwait(true);
                if (!resp.IsSuccessStatusCode) return null;

                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                using var doc = JsonDocument.Parse(body);
                var root = doc.RootElement;
                // Same rule as Parse: only a literal true "ok" is accepted. A rejected response
                // leaves TopSellersSnapshot unchanged.
                if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                    return null;

                var parsed = JsonSerializer.Deserialize<PulseTopSellersResponse>(body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (parsed == null) return null;
                TopSellersSnapshot = parsed;
                return parsed;
            }
            catch
            {
                return null;
            }
        }
        public async Task<IReadOnlyList<PulseServerGameNewsItem>?> GetGameNewsAsync(
            string title, int limit, CancellationToken ct)
        {
            try
            {
                // A blank title returns null before the token check, so no request is built.
                if (string.IsNullOrWhiteSpace(title)) return null;
                string? token = _auth?.AccessToken;
                if (string.IsNullOrEmpty(token)) return null;

                // Limits are clamped to 1..10. For example, 0 becomes 1 and 25 becomes 10.
                int clampedLimit = limit < 1 ? 1 : limit > PulseGameNewsMaxLimit ? PulseGameNewsMaxLimit : limit;
                string url = GameNewsUrl + "?title=" + Uri.EscapeDataString(title)
                           + "&limit=" + clampedLimit.ToString(CultureInfo.InvariantCulture);

                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await Http.SendAsync(req, ct).ConfigureAwait(true);
                if (!resp.IsSuccessStatusCode) return null;

                string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(true);
                using var doc = JsonDocument.Parse(body);
                // A response without "stories" returns null, but a JSON null under "stories"
                // returns an empty list.
                if (!doc.RootElement.TryGetProperty("stories", out var items)) return null;

                string raw = items.GetRawText();
                return JsonSerializer.Deserialize<List<PulseServerGameNewsItem>>(raw,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new List<PulseServerGameNewsItem>();
            }
            catch
            {
                return null;
            }
        }

        private void LoadCache()
        {
            try
            {
                string path = CachePath;
                if (!File.Exists(path)) return;
                string protectedText = File.ReadAllText(path);
                // An empty or whitespace-only file is treated as no cache and leaves Snapshot
                // null.
                if (string.IsNullOrWhiteSpace(protectedText)) return;
                string? body = EncryptionService.DecryptString(protectedText);
                if (string.IsNullOrWhiteSpace(body)) return;
                var parsed = Parse(body);
                if (parsed == null) return;
                // The cache holds the raw server body, not the stamped snapshot. So ReceivedUtc is
                // usually unset after loading, and the file's write time stands in for it. Without
                // this, IsStale would measure age from DateTime.MinValue.
                if (parsed.ReceivedUtc == default)
                    parsed.ReceivedUtc = File.GetLastWriteTimeUtc(path);
                Snapshot = parsed;
                // A snapshot loaded from disk is marked as the saved copy until a live refresh
                // clears the flag.
                IsShowingSavedCopy = true;
            }
            catch { }
        }

        private static void SaveCache(string json)
        {
            try
            {
                string path = CachePath;
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, EncryptionService.EncryptString(json));
                // File.Replace needs an existing destination, so the first save moves the temp
                // file into place instead. Writing to a temp file first keeps a crash mid-write
                // from leaving a half-written cache behind.
                if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
            }
            catch
            {
                // Runs only when encryption, writing or the swap threw. It removes the leftover
                // temp file so the next save starts clean. The previous cache file is left as it
                // was.
                try { if (File.Exists(CachePath + ".tmp")) File.Delete(CachePath + ".tmp"); } catch { }
            }
        }

        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
        /// <summary>
        /// This client is separate from Http so price calls can run longer than the 20s general
        /// timeout.
        /// </summary>
        private static readonly HttpClient PriceHttp = new() { Timeout = TimeSpan.FromSeconds(75) };

        // One Pulse price fetch is allowed to spend PriceTotalBudget in total; each attempt is
        // clamped to what is left of it.
        private static readonly TimeSpan PriceFirstAttempt = TimeSpan.FromSeconds(25);
        private static readonly TimeSpan PriceRetryAttempt = TimeSpan.FromSeconds(12);
        private static readonly TimeSpan PriceRetryBackoff = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan PriceThrottleBackoff = TimeSpan.FromSeconds(8);
        private static readonly TimeSpan PriceThrottleBackoffMax = TimeSpan.FromSeconds(20);
        private static readonly TimeSpan PriceTotalBudget = TimeSpan.FromSeconds(45);

        // With this much budget or less remaining, an attempt refuses to start.
        private static readonly TimeSpan PriceMinimumAttempt = TimeSpan.FromSeconds(3);
    }
}
