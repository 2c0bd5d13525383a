/*
 * Finds YouTube videos for a game title, first through an IGDB games search and otherwise through
 * a YouTube search. The YouTube route is used when IGDB has no keys, no token, a failed response
 * or no usable videos. The shared Current instance keeps per-title cached videos,
 * per-title-and-kind alternative lists, and single-slot semaphores. The semaphores let one caller
 * fetch for a key while the others wait and then read what it stored. GetVideosAsync records
 * whether an empty result came from a failure, so that entry is refetched after FailureRetryAfter.
 * MergeFoundVideo adds single videos into the same per-title cache, and every IGDB request passes
 * through ThrottleAsync, which spaces requests across all titles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Pulse;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Twitch;

namespace EvmeRen.Services.Pulse
{
    public sealed class PulseGameVideoResolver
    {
        /// <summary>
        /// Caps both the fresh and the exclusion-based alternative searches at ten results per
        /// request.
        /// </summary>
        private const int MaxAlternatives = 10;

        /// <summary>
        /// Keyed by the trimmed title, a "|" and the kind name, compared case-insensitively, so
        /// "abc|Trailer" and "ABC|trailer" share one entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, IReadOnlyList<PulseGameVideo>> _alternativesCache =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One single-slot semaphore per alternatives key, shared by GetAlternativesAsync and
        /// GetDifferentAlternativesAsync, so a fresh search and an exclusion search for the same
        /// title and kind never overlap.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _alternativesGates =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// userInitiated skips both cache reads so the search always runs, but its result still
        /// overwrites the cached list. A cancelled wait or a failed search returns an empty list
        /// that is not cached, so the next call searches again.
        /// </summary>
        public async Task<IReadOnlyList<PulseGameVideo>> GetAlternativesAsync(
            string title, PulseVideoKind kind, CancellationToken ct, bool userInitiated = false)
        {
            title = (title ?? string.Empty).Trim();
            if (title.Length == 0) return Array.Empty<PulseGameVideo>();

            string key = title + "|" + kind;
            if (!userInitiated && _alternativesCache.TryGetValue(key, out var alreadyCached))
                return alreadyCached;

            var gate = _alternativesGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            try { await gate.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return Array.Empty<PulseGameVideo>(); }
            try
            {
                // Checked again after the gate, because a caller that waited behind another may
                // find the list that caller just stored.
                if (!userInitiated && _alternativesCache.TryGetValue(key, out var wonByAnotherCaller))
                    return wonByAnotherCaller;
                IReadOnlyList<PulseGameVideo> result;
                bool cacheable = true;
                try
                {
                    result = await YouTubeVideoSearch.FindManyForKindAsync(title, kind, MaxAlternatives, ct, userInitiated)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException) { result = Array.Empty<PulseGameVideo>(); cacheable = false; }
                catch { result = Array.Empty<PulseGameVideo>(); cacheable = false; }
                if (cacheable) _alternativesCache[key] = result;
                return result;
            }
            finally { gate.Release(); }
        }

        /// Fetches alternatives that aren't in the given list of already-shown
        /// video ids. The cache is not consulted; a non-empty result replaces the
        /// cached alternatives for this title and kind.
        public async Task<IReadOnlyList<PulseGameVideo>> GetDifferentAlternativesAsync(
            string title, PulseVideoKind kind, IReadOnlyCollection<string> excludeVideoIds, CancellationToken ct)
        {
            title = (title ?? string.Empty).Trim();
            if (title.Length == 0) return Array.Empty<PulseGameVideo>();

            string key = title + "|" + kind;
            var gate = _alternativesGates.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
            try { await gate.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return Array.Empty<PulseGameVideo>(); }
            try
            {
                IReadOnlyList<PulseGameVideo> result;
                try
                {
                    result = await YouTubeVideoSearch.FindDifferentForKindAsync(
                            title, kind, excludeVideoIds ?? Array.Empty<string>(), MaxAlternatives, ct)
                        .ConfigureAwait(false);
                }
                catch { return Array.Empty<PulseGameVideo>(); }
                // An empty exclusion result keeps the list cached before, so a search that found
                // nothing new doesn't erase it.
                if (result.Count > 0) _alternativesCache[key] = result;
                return result;
            }
            finally { gate.Release(); }
        }
        /// <summary>
        /// Per-title video lists, keyed by trimmed title with case-insensitive matching; written by
        /// GetVideosAsync and MergeFoundVideo and read by GetKnownKinds.
        /// </summary>
        private readonly ConcurrentDictionary<string, CachedVideos> _cache =
            new ConcurrentDictionary<string, CachedVideos>(StringComparer.OrdinalIgnoreCase);

        /// Serialises concurrent lookups for the same title - only the first thread pays the
        /// network cost; the rest wait on the gate and then hit the cache.
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _titleGates =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gates handed out by GetKindFillGate; separate from _titleGates, so holding one doesn't
        /// block a plain GetVideosAsync lookup for the same title.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _kindFillGates =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Current is the only instance, so every caller shares the same caches and gates.
        /// </summary>
        private PulseGameVideoResolver() { }

        public static PulseGameVideoResolver Current { get; } = new PulseGameVideoResolver();

        public async Task<IReadOnlyList<PulseGameVideo>> GetVideosAsync(PulseSearchResult game, CancellationToken ct)
            => await GetVideosAsync(game?.Title ?? string.Empty, ct);

        public async Task<IReadOnlyList<PulseGameVideo>> GetVideosAsync(string title, CancellationToken ct)
        {
            // Trim the title so stray whitespace doesn't split the cache for the same game.
            title = (title ?? string.Empty).Trim();
            if (title.Length == 0) return Array.Empty<PulseGameVideo>();
            // Fast path without the gate; a non-authoritative entry older than FailureRetryAfter
            // is not usable and falls through to a fresh fetch.
            if (_cache.TryGetValue(title, out var alreadyCached) && alreadyCached.IsUsable)
                return alreadyCached.Videos;

            // Serialise per-title: one network lookup runs, every concurrent caller shares the result.
            var gate = _titleGates.GetOrAdd(title, _ => new SemaphoreSlim(1, 1));
            try { await gate.WaitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return Array.Empty<PulseGameVideo>(); }
            try
            {
                // Re-checked under the gate so callers queued behind the first fetch reuse its
                // stored result instead of fetching again.
                if (_cache.TryGetValue(title, out var wonByAnotherCaller) && wonByAnotherCaller.IsUsable)
                    return wonByAnotherCaller.Videos;
                bool authoritative = true;
                bool cacheable = true;
                IReadOnlyList<PulseGameVideo> result;
                // Timeouts from the shared HttpClient surface as TaskCanceledException, which
                // derives from OperationCanceledException, so they take the uncached branch below.
                try
                {
                    result = await FetchAsync(title, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // A cancelled probe is not proof that the game has no video.
                    // Don't cache it; a later caller can retry immediately.
                    result = Array.Empty<PulseGameVideo>();
                    cacheable = false;
                }
                catch
                {
                    // Network/API failure is non-authoritative: the empty result is
                    // kept only until FailureRetryAfter has passed, then retried.
                    result = Array.Empty<PulseGameVideo>();
                    authoritative = false;
                }
                // An empty success is stored as authoritative and kept without expiry, while a
                // failure is served only for FailureRetryAfter. Example: a failure stored at time
                // T is returned at T+90 s and refetched at T+130 s.
                if (cacheable) _cache[title] = new CachedVideos(result, authoritative);
                return result;
            }
            finally { gate.Release(); }
        }

        /// <summary>
        /// Exceptions from the token, HTTP, JSON or YouTube steps are not caught here and reach
        /// GetVideosAsync as failures.
        /// </summary>
        private static async Task<IReadOnlyList<PulseGameVideo>> FetchAsync(string title, CancellationToken ct)
        {
            // No IGDB keys → straight to YouTube. Skip the doomed API round-trip.
            string clientId = ApiKeyStore.IgdbClientId;
            if (!ApiKeyStore.Has(clientId))
                return await FallbackToYouTubeAsync(title, ct).ConfigureAwait(false);

            string token = await TwitchAppToken.GetAsync(ct).ConfigureAwait(false);
            // Token unavailable (bad/absent keys, Twitch down) → same fallback.
            if (string.IsNullOrEmpty(token))
                return await FallbackToYouTubeAsync(title, ct).ConfigureAwait(false);

            // IGDB full-text search chokes on embedded quotes and escapes — neither is useful in a game title anyway.
            string cleaned = title.Replace("\"", " ").Replace("\\", " ").Trim();
            // A title that cleans down to under two characters, such as a lone quote mark, returns
            // empty without trying YouTube.
            if (cleaned.Length < 2) return Array.Empty<PulseGameVideo>();

            // Spacing is measured from when each caller leaves ThrottleAsync, just before its
            // send.
            await ThrottleAsync(ct).ConfigureAwait(false);

            using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.igdb.com/v4/games");
            req.Headers.Add("Authorization", "Bearer " + token);
            req.Headers.Add("Client-ID", clientId);
            req.Headers.Add("Accept", "application/json");
            // limit 1 takes only IGDB's top search match, so only that game's videos are
            // considered.
            req.Content = new StringContent(
                "search \"" + cleaned + "\"; fields videos.video_id,videos.name; limit 1;",
                Encoding.UTF8, "application/json");

            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                return await FallbackToYouTubeAsync(title, ct).ConfigureAwait(false);

            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return await FallbackToYouTubeAsync(title, ct).ConfigureAwait(false);

            var matchedGame = doc.RootElement[0];
            // A match without a videos array goes to the YouTube fallback, as an empty result
            // array does.
            if (!matchedGame.TryGetProperty("videos", out var videosEl) || videosEl.ValueKind != JsonValueKind.Array)
                return await FallbackToYouTubeAsync(title, ct).ConfigureAwait(false);

            var videos = new List<PulseGameVideo>();
            foreach (var v in videosEl.EnumerateArray())
            {
                if (v.ValueKind != JsonValueKind.Object) continue;
                // Entries lacking a non-blank video_id are skipped; a missing name classifies as
                // Trailer.
                string youTubeId = v.TryGetProperty("video_id", out var vid) ? (vid.GetString() ?? "") : "";
                if (string.IsNullOrWhiteSpace(youTubeId)) continue;
                string name = v.TryGetProperty("name", out var n) ? (n.GetString() ?? "") : "";
                videos.Add(new PulseGameVideo { YouTubeId = youTubeId.Trim(), Title = name.Trim(), Kind = ClassifyByName(name) });
            }

            if (videos.Count == 0)
                return await FallbackToYouTubeAsync(title, ct).ConfigureAwait(false);

            // Groups videos by kind in the numeric order of PulseVideoKind.
            videos.Sort((a, b) => a.Kind.CompareTo(b.Kind));
            return videos;
        }

        private static async Task<IReadOnlyList<PulseGameVideo>> FallbackToYouTubeAsync(string title, CancellationToken ct)
        {
            var found = await YouTubeVideoSearch.FindBestAsync(title, ct).ConfigureAwait(false);
            // No hit gives an empty list, which GetVideosAsync caches as authoritative.
            return found is null ? Array.Empty<PulseGameVideo>() : new[] { found };
        }

        internal static PulseVideoKind ClassifyByName(string name)
        {
            // Checks run in a fixed order and the first match wins: "Gameplay Review" classifies
            // as Gameplay, and a null name or one matching nothing is Trailer.
            var n = (name ?? string.Empty).ToLowerInvariant();
            if (n.Contains("gameplay") || n.Contains("in-game")) return PulseVideoKind.Gameplay;
            if (n.Contains("walkthrough") || n.Contains("let's play") || n.Contains("lets play") ||
                n.Contains("playthrough"))
                return PulseVideoKind.Walkthrough;
            if (n.Contains("review")) return PulseVideoKind.Review;
            if (n.Contains("speedrun") || n.Contains("speed run")) return PulseVideoKind.Speedrun;
            return PulseVideoKind.Trailer;
        }

        /// Progressively fills the Pulse kinds for a game, reporting each video
        /// through onFound as it is found.
        public Task CompleteKindsAsync(PulseSearchResult game,
            IProgress<PulseGameVideo> onFound, CancellationToken ct) =>
            CompleteKindsAsync(game?.Title ?? string.Empty, onFound, ct);

        public Task CompleteKindsAsync(string title,
            IProgress<PulseGameVideo> onFound, CancellationToken ct) =>
            PulseGameVideoKindFiller.RunAsync(this, title, onFound, ct);

        public IReadOnlyDictionary<PulseVideoKind, PulseGameVideo> GetKnownKinds(
            string title)
        {
            // Keeps the first video of each kind. The entry's age and authoritative flag are not
            // checked, and a blank or uncached title gives an empty map.
            var result = new Dictionary<PulseVideoKind, PulseGameVideo>();
            if (string.IsNullOrWhiteSpace(title)) return result;
            if (!_cache.TryGetValue(title.Trim(), out var cached)) return result;
            foreach (var video in cached.Videos)
                if (!result.ContainsKey(video.Kind)) result[video.Kind] = video;
            return result;
        }

        /// <summary>
        /// The key is used as passed, without trimming; the gate is created on first request and
        /// kept for the life of the instance.
        /// </summary>
        internal SemaphoreSlim GetKindFillGate(string title) =>
            _kindFillGates.GetOrAdd(title, _ => new SemaphoreSlim(1, 1));

        /// <summary>
        /// Adds a video only when no cached video has its kind, so a duplicate kind keeps the
        /// existing entry. The result is stored as authoritative, so merging into an entry left by
        /// a failed fetch also stops that entry from expiring.
        /// </summary>
        internal void MergeFoundVideo(string title, PulseGameVideo video)
        {
            if (video is null || string.IsNullOrWhiteSpace(title)) return;
            var key = title.Trim();
            _cache.AddOrUpdate(key,
                _ => new CachedVideos(new[] { video }, authoritative: true),
                (_, existing) =>
                {
                    if (existing.Videos.Count > 0 && existing.Videos.Any(v => v.Kind == video.Kind))
                        return existing;
                    var merged = new List<PulseGameVideo>(existing.Videos) { video };
                    return new CachedVideos(merged, authoritative: true);
                });
        }

        /// <summary>
        /// StoredUtc is stamped on construction, so each replacement entry restarts the retry
        /// window.
        /// </summary>
        private readonly struct CachedVideos
        {
            public CachedVideos(IReadOnlyList<PulseGameVideo> videos, bool authoritative)
            {
                Videos = videos;
                Authoritative = authoritative;
                StoredUtc = DateTime.UtcNow;
            }

            public IReadOnlyList<PulseGameVideo> Videos { get; }
            public bool Authoritative { get; }
            public DateTime StoredUtc { get; }
            /// <summary>
            /// Authoritative entries never expire; the rest are usable only within
            /// FailureRetryAfter of being stored.
            /// </summary>
            public bool IsUsable => Authoritative || DateTime.UtcNow - StoredUtc < FailureRetryAfter;
        }

        private static readonly TimeSpan FailureRetryAfter = TimeSpan.FromMinutes(2);

        // One shared client for every lookup.
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        // IGDB limits the request rate; queries are spaced at least 260 ms apart
        // so two callers never share a send instant.
        private static readonly SemaphoreSlim ThrottleGate = new(1, 1);
        private static readonly TimeSpan MinCallSpacing = TimeSpan.FromMilliseconds(260);
        /// <summary>
        /// Shared by all callers; MinValue makes the first call compute a negative wait and send at
        /// once.
        /// </summary>
        private static DateTime _lastCallUtc = DateTime.MinValue;

        private static async Task ThrottleAsync(CancellationToken ct)
        {
            await ThrottleGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Example: with the previous send at T, a caller arriving at T+100 ms waits 160
                // ms. The gate is held across the delay, so a third caller queues and measures its
                // wait from the updated time.
                var wait = (_lastCallUtc + MinCallSpacing) - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, ct).ConfigureAwait(false);
                _lastCallUtc = DateTime.UtcNow;
            }
            finally { ThrottleGate.Release(); }
        }
    }
}
