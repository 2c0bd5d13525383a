/*
 * Searches the web for games matching a typed title by querying IGDB and the Steam, GOG and Epic
 * store searches in parallel under one shared timeout, then merging their hits into at most
 * maxResults entries. IGDB hits are taken first and carry full metadata, while store hits only
 * fill the slots that remain. Every candidate passes Accept, which drops excluded titles, titles
 * already taken from an earlier source (compared by normalized title) and weak matches. Covers are
 * downloaded once into data/img/jpg under a hash-based file name. A failing source is skipped, and
 * an exception escaping the merge returns an empty list.
 */
using System.Net.Http;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.GameAdding.Search;

namespace EvmeRen.Services.Completion;

/// <summary>
/// Unified completion-tab game search: IGDB metadata + store catalogs
/// (Steam, GOG, Epic) cached as thumbnails under data/img/jpg.
/// </summary>
public sealed class CompletedWebGameSearchService
{
    /// <summary>
    /// One result row; hits from a store fill only Title, ThumbnailPath and SourceName and leave
    /// the other properties at their empty defaults.
    /// </summary>
    public sealed class WebGameHit
    {
        public string Title { get; init; } = "";
        public string Developer { get; init; } = "";
        public string Publisher { get; init; } = "";
        public string Genre { get; init; } = "";
        public string Description { get; init; } = "";
        public DateTime? ReleaseDate { get; init; }
        public string ThumbnailPath { get; init; } = "";
        public string SourceName { get; init; } = "";
        public IReadOnlyList<string> Platforms { get; init; } = Array.Empty<string>();
    }

    /// <summary>
    /// Default cap on merged results; IGDB is asked for four more than the cap so that some can be
    /// dropped by Accept and the cap can still be reached.
    /// </summary>
    private const int MaxResults = 8;
    private static readonly TimeSpan SearchTimeout = TimeSpan.FromSeconds(12);
    /// <summary>
    /// One static client shared by the store searches and the cover downloads; its own Timeout
    /// equals SearchTimeout.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient { Timeout = SearchTimeout };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("EvmeRen/1.0");
        return http;
    }

    public async Task<IReadOnlyList<WebGameHit>> SearchAsync(
        string query,
        IReadOnlyCollection<string>? excludeTitles,
        CancellationToken ct,
        int maxResults = MaxResults)
    {
        var empty = Array.Empty<WebGameHit>();
        try
        {
            var title = (query ?? "").Trim();
            // Queries shorter than three characters after trimming return nothing without any
            // network call; for example " ab " becomes "ab", which has length 2.
            if (title.Length < 3) return empty;

            // The linked token cancels when the caller cancels or after 12 seconds, and it also
            // bounds the cover downloads below.
            using var timeoutCts = new CancellationTokenSource(SearchTimeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timeoutCts.Token);
            var token = linked.Token;

            var igdbTask = SafeIgdbAsync(title, maxResults, token);
            var steamTask = SafeStoreAsync(new SteamStoreSearchService(Http).SearchAsync, title, token);
            var gogTask = SafeStoreAsync(new GogStoreSearchService(Http).SearchAsync, title, token);
            var epicTask = SafeStoreAsync(new EpicStoreSearchService(Http).SearchAsync, title, token);
            // WhenAll is awaited only to wait for all four tasks. Each Safe wrapper already turns
            // its own exception into null, and Result reads each task separately, so swallowing an
            // exception here loses no results.
            try { await Task.WhenAll(igdbTask, steamTask, gogTask, epicTask).ConfigureAwait(false); } catch { }

            // Excluded titles are normalized the same way as hit names, so "  HALO: Reach "
            // excludes a hit named "Halo Reach", because both become "halo reach".
            var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (excludeTitles != null)
            {
                foreach (var t in excludeTitles)
                    if (!string.IsNullOrWhiteSpace(t))
                        skip.Add(Normalize(t));
            }

            var merged = new List<WebGameHit>();
            // Shared by IGDB and store hits, so a title that IGDB already supplied is not repeated
            // from a store.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var igdb in Result(igdbTask) ?? new List<IgdbGameSearchClient.IgdbGame>())
            {
                if (!Accept(igdb.Name, title, skip, seen)) continue;

                DateTime? releaseDate = null;
                // A year of 0 or 1 is treated as unknown; the empty catch also turns years the
                // DateTime constructor rejects, such as those above 9999, into no date.
                if (igdb.Year > 1)
                {
                    try { releaseDate = new DateTime(igdb.Year, 1, 1); } catch { }
                }

                // Covers are fetched one at a time inside the loop, so each download adds to the
                // total time, which is still limited by the shared token.
                merged.Add(new WebGameHit
                {
                    Title = igdb.Name,
                    Developer = igdb.Developer,
                    Publisher = igdb.Publisher,
                    Genre = igdb.Genre,
                    Description = igdb.Description,
                    ReleaseDate = releaseDate,
                    ThumbnailPath = await CacheCoverAsync(igdb.CoverUrl, igdb.Name, token).ConfigureAwait(false),
                    SourceName = "IGDB",
                    Platforms = igdb.Platforms
                });
                if (merged.Count >= maxResults) break;
            }

            if (merged.Count < maxResults)
            {
                // Store hits come in Steam, GOG, Epic order, so when two stores list the same
                // normalized title the earlier store wins.
                foreach (var hit in Concat(Result(steamTask), Result(gogTask), Result(epicTask)))
                {
                    if (!Accept(hit.Name, title, skip, seen)) continue;

                    merged.Add(new WebGameHit
                    {
                        Title = hit.Name.Trim(),
                        ThumbnailPath = await CacheCoverAsync(hit.ThumbnailUrl, hit.Name, token).ConfigureAwait(false),
                        SourceName = StoreName(hit.Storefront)
                    });
                    if (merged.Count >= maxResults) break;
                }
            }

            // Exact normalized matches come first, then prefix matches, then the rest. The sort is
            // stable, so ties keep merge order with IGDB ahead of the stores. For the query
            // "portal", "Portal" comes before "Portal 2", which comes before "Bridge Portal".
            var wanted = Normalize(title);
            return merged
                .OrderByDescending(m => string.Equals(Normalize(m.Title), wanted, StringComparison.Ordinal))
                .ThenByDescending(m => Normalize(m.Title).StartsWith(wanted, StringComparison.Ordinal))
                .ToList();
        }
        catch
        {
            return empty;
        }
    }

    private static async Task<List<IgdbGameSearchClient.IgdbGame>?> SafeIgdbAsync(
        string title, int maxResults, CancellationToken ct)
    {
        try
        {
            var client = new IgdbGameSearchClient();
            var hits = await client.SearchAsync(title, maxResults + 4, ct).ConfigureAwait(false);
            return hits?.ToList();
        }
        catch
        {
            return null;
        }
    }

    private static async Task<List<GameSearchHit>?> SafeStoreAsync(
        Func<string, CancellationToken, Task<IReadOnlyList<GameSearchHit>>> search,
        string title,
        CancellationToken ct)
    {
        try
        {
            var hits = await search(title, ct).ConfigureAwait(false);
            return hits?.ToList();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The key is added to seen before the relevance test, so a second hit with the same normalized
    /// name is rejected even if the first was rejected only for low relevance. A substring match on
    /// normalized text is accepted at once; otherwise FuzzyMatch decides with threshold 0.72.
    /// </summary>
    private static bool Accept(string name, string query, HashSet<string> skip, HashSet<string> seen)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var key = Normalize(name);
        if (key.Length == 0) return false;
        if (skip.Contains(key)) return false;
        if (!seen.Add(key)) return false;
        var wanted = Normalize(query);
        // A query made only of punctuation normalizes to empty and accepts nothing.
        if (wanted.Length == 0) return false;
        if (key.Contains(wanted, StringComparison.Ordinal)) return true;
        return FuzzyMatch.IsStrongMatch(query, name, 0.72);
    }

    private static string StoreName(GameStorefront storefront) => storefront switch
    {
        GameStorefront.Steam => "Steam",
        GameStorefront.Epic => "Epic",
        GameStorefront.Gog => "GOG",
        _ => "Store"
    };

    /// <summary>
    /// Null lists from failed sources and null entries inside the lists are both skipped.
    /// </summary>
    private static IEnumerable<GameSearchHit> Concat(params List<GameSearchHit>?[] lists)
    {
        foreach (var list in lists)
        {
            if (list == null) continue;
            foreach (var h in list)
                if (h != null) yield return h;
        }
    }

    /// <summary>
    /// Only a successfully completed task yields its value; faulted, cancelled or unfinished tasks
    /// give null.
    /// </summary>
    private static T? Result<T>(Task<T?> task) where T : class
    {
        try { return task.IsCompletedSuccessfully ? task.Result : null; }
        catch { return null; }
    }

    /// <summary>
    /// Lowercases letters and digits, drops every other non-space character, collapses runs of
    /// whitespace to one space and trims. For example, "  Half-Life: 2 " becomes "halflife 2".
    /// </summary>
    private static string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var sb = new System.Text.StringBuilder(raw.Length);
        var prevSpace = true;
        foreach (var ch in raw)
        {
            if (char.IsWhiteSpace(ch))
            {
                if (!prevSpace)
                {
                    sb.Append(' ');
                    prevSpace = true;
                }
                continue;
            }
            if (!char.IsLetterOrDigit(ch)) continue;
            sb.Append(char.ToLowerInvariant(ch));
            prevSpace = false;
        }
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Returns the full path of the cached file, or "" when the URL is blank or not http(s), when
    /// the download fails or when it is too small.
    /// </summary>
    private static async Task<string> CacheCoverAsync(string? url, string? title, CancellationToken ct)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return "";

            var folder = System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "img", "jpg");
            System.IO.Directory.CreateDirectory(folder);
            // The file name depends only on the URL, so a URL seen before reuses its file without
            // downloading it again.
            var file = System.IO.Path.Combine(folder, "web_" + StableKey(url) + ".jpg");
            if (System.IO.File.Exists(file)) return file;

            var bytes = await Http.GetByteArrayAsync(url, ct).ConfigureAwait(false);
            // Responses under 512 bytes are not written and yield no thumbnail.
            if (bytes == null || bytes.Length < 512) return "";
            await System.IO.File.WriteAllBytesAsync(file, bytes, ct).ConfigureAwait(false);
            return file;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Uses the first 8 bytes of the SHA-1 hash as 16 lowercase hex characters. The fallback,
    /// string.GetHashCode, is randomized per process on .NET Core, so names from the fallback do
    /// not carry over between runs.
    /// </summary>
    private static string StableKey(string value)
    {
        try
        {
            var hash = System.Security.Cryptography.SHA1.HashData(
                System.Text.Encoding.UTF8.GetBytes(value));
            return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
        }
        catch
        {
            return Math.Abs(value.GetHashCode())
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
