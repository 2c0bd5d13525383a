/*
 * Looks up metadata for a game title by querying the Steam, GOG and Epic store searches, IGDB and
 * SteamGridDB at the same time under one shared time budget, then merges their answers into a
 * single GameData. Each source is wrapped so that a failure or timeout yields null instead of
 * throwing. The store and IGDB results are ranked by how many fields they fill, and each merged
 * field takes the first non-blank value in that ranking. SteamGridDB contributes only a name. The
 * merged record then goes through enrichment, cover fetching, thumbnail creation and a
 * release-date fallback, each guarded so that its failure keeps the earlier values, and a
 * LookupResult is built from the outcome.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding.Search;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Completion;

public sealed class CompletionMetadataLookupService
{
    /// <summary>
    /// Titles shorter than this after trimming get an empty result without any network calls.
    /// </summary>
    private const int MinimumTitleLength = 3;
    /// <summary>
    /// Caps the whole lookup, linked with the caller's token. Each single request is also limited
    /// separately by the client's own 15-second timeout.
    /// </summary>
    private static readonly TimeSpan OverallTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// One static client is reused by every lookup and handed to each store search service, so
    /// connections are shared instead of opened per call.
    /// </summary>
    private static readonly HttpClient SharedHttp = CreateHttpClient();

    private static HttpClient CreateHttpClient()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("EvmeRen/1.0");
        return http;
    }

    /// <summary>
    /// Flat copy of the merged fields for callers. All strings default to empty, so a default
    /// instance reads as "nothing found".
    /// </summary>
    public sealed class LookupResult
    {
        public bool   Found        { get; init; }
        public string MatchedTitle { get; init; } = "";
        public string Developer    { get; init; } = "";
        public string Publisher    { get; init; } = "";
        public string Genre        { get; init; } = "";
        public string Description  { get; init; } = "";
        public DateTime? ReleaseDate { get; init; }
        public string CoverImagePath { get; init; } = "";
        public GameData? EnrichedGame { get; init; }
    }

    /// <summary>
    /// A null title is treated as empty. A title of fewer than three characters returns Found =
    /// false at once.
    /// </summary>
    public async Task<LookupResult> LookupAsync(string gameTitle, CancellationToken ct)
    {
        var title = (gameTitle ?? string.Empty).Trim();
        if (title.Length < MinimumTitleLength) return new LookupResult();

        using var overall = new CancellationTokenSource(OverallTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, overall.Token);
        var token = linked.Token;

        var steam = new SteamStoreSearchService(SharedHttp);
        var epic = new EpicStoreSearchService(SharedHttp);
        var gog = new GogStoreSearchService(SharedHttp);

        // All five tasks start here before any is awaited, so the sources run concurrently rather
        // than one after another.
        var steamTask = FromStoreAsync(title, steam.SearchAsync, steam.FetchMetadataAsync, token);
        var gogTask = FromStoreAsync(title, gog.SearchAsync, gog.FetchMetadataAsync, token);
        var epicTask = FromStoreAsync(title, epic.SearchAsync, epic.FetchMetadataAsync, token);
        var igdbTask = FromIgdbAsync(title, token);
        var sgdbTask = FromSteamGridDbAsync(title, token);

        try
        {
            // WhenAll rethrows if any task faults or is cancelled. That exception is swallowed
            // because each task is read on its own through Safe below.
            await Task.WhenAll(steamTask, gogTask, epicTask, igdbTask, sgdbTask).ConfigureAwait(false);
        }
        catch
        {
            // intentional
        }

        // OrderByDescending is a stable sort, so sources with equal scores keep the order Steam,
        // GOG, Epic, IGDB. Failed sources drop out as null.
        var candidates = new[] { Safe(steamTask), Safe(gogTask), Safe(epicTask), Safe(igdbTask) }
            .Where(r => r != null)
            .Select(r => r!)
            .OrderByDescending(Completeness)
            .ToList();

        var sgdb = Safe(sgdbTask) ?? string.Empty;
        // A SteamGridDB name alone counts as found, even when no source returned details.
        var anyFound = candidates.Count > 0 || !string.IsNullOrWhiteSpace(sgdb);

        // The name comes from the most complete result that has one. If none has a name, it falls
        // back to the SteamGridDB name, and if that is also missing, to the trimmed input.
        var canonicalName = candidates.Select(s => s.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n))
                            ?? (string.IsNullOrWhiteSpace(sgdb) ? title : sgdb);
        canonicalName = canonicalName.Trim();
        if (canonicalName.Length == 0) canonicalName = title;

        var developerMerged = FirstNonEmpty(candidates.Select(s => s.Developer));
        var publisherMerged = FirstNonEmpty(candidates.Select(s => s.Publisher));
        var genreMerged     = FirstNonEmpty(candidates.Select(s => s.Genre));
        var descriptionMerged = FirstNonEmpty(candidates.Select(s => s.Description));

        // Prefers the first full date in ranking order. A year-only date (1 January) is used only
        // when no source has a full date.
        var releaseMerged = candidates
            .Where(s => s.ReleaseDate.HasValue && !IsYearOnly(s.ReleaseDate))
            .Select(s => s.ReleaseDate)
            .FirstOrDefault()
            ?? candidates.Select(s => s.ReleaseDate).FirstOrDefault(d => d.HasValue);

        // If the budget ran out and nothing matched, the result is empty. Otherwise the steps
        // below still run, because none of them takes the token.
        if (token.IsCancellationRequested && !anyFound)
            return new LookupResult();

        var game = new GameData
        {
            Name       = canonicalName,
            Platform   = "EvmeRen",
            Developer  = developerMerged,
            Publisher  = publisherMerged,
            Genre      = genreMerged
        };
        if (!string.IsNullOrWhiteSpace(descriptionMerged))
            game.LongDescription = descriptionMerged;
        if (releaseMerged.HasValue)
            game.ReleaseDate = releaseMerged.Value.ToString("yyyy-MM-dd");

        try
        {
            await CompletionMetadataEnsurer.EnsureAsync(game).ConfigureAwait(false);
        }
        catch { }

        // EnsureAsync may already have set a cover. The name-based image fetch runs only when it
        // did not.
        var coverPath = SafeTrim(game.CoverImagePath);
        if (string.IsNullOrWhiteSpace(coverPath))
        {
            try
            {
                await GameImageFetcher.FetchAsync(canonicalName).ConfigureAwait(false);
                var accepted = GameImageFetcher.GetExistingPortraitPath(canonicalName);
                if (!string.IsNullOrWhiteSpace(accepted))
                {
                    coverPath = accepted;
                    game.CoverImagePath = coverPath;
                }
            }
            catch { }
        }

        if (!string.IsNullOrWhiteSpace(coverPath))
        {
            try
            {
                // A relative cover path is made absolute before the thumbnail is generated. A
                // blank return leaves RowThumbnailPath unchanged.
                var thumb = ImageStorageService.GenerateAndSaveRowThumbnail(ResolveFull(coverPath), canonicalName);
                if (!string.IsNullOrWhiteSpace(thumb))
                    game.RowThumbnailPath = thumb;
            }
            catch { }
        }

        if (!releaseMerged.HasValue)
        {
            try
            {
                // This fallback only fills the returned ReleaseDate. Here game.ReleaseDate is set
                // only from the merged source date.
                if (LibraryGameToCompletedMapper.TryResolveReleaseDate(game, out var resolved))
                    releaseMerged = resolved;
            }
            catch { }
        }

        return new LookupResult
        {
            Found        = anyFound,
            MatchedTitle = canonicalName,
            Developer    = SafeTrim(game.Developer),
            Publisher    = SafeTrim(game.Publisher),
            Genre        = SafeTrim(game.Genre),
            Description  = SafeTrim(!string.IsNullOrEmpty(game.LongDescription) ? game.LongDescription : game.Description),
            ReleaseDate  = releaseMerged,
            CoverImagePath = coverPath,
            EnrichedGame   = game
        };
    }

    private static async Task<GameMetadataResult?> FromStoreAsync(
        string title,
        Func<string, CancellationToken, Task<System.Collections.Generic.IReadOnlyList<GameSearchHit>>> search,
        Func<string, CancellationToken, Task<GameMetadataResult>> fetchMetadata,
        CancellationToken ct)
    {
        try
        {
            var hits = await search(title, ct).ConfigureAwait(false);
            if (hits is null) return null;

            // Takes the first hit, in the order the store returned them, whose name strongly
            // matches the title at a threshold of 0.8. A match without an ExternalId is rejected
            // because metadata is fetched by that id.
            GameSearchHit? best = hits.FirstOrDefault(hit =>
                !string.IsNullOrWhiteSpace(hit?.Name) &&
                FuzzyMatch.IsStrongMatch(title, hit.Name, 0.8));
            if (best is null || string.IsNullOrWhiteSpace(best.ExternalId)) return null;

            var meta = await fetchMetadata(best.ExternalId, ct).ConfigureAwait(false);
            if (meta is null) return null;

            // Fills a blank metadata name from the search hit, so the name merge can still use
            // this source.
            if (string.IsNullOrWhiteSpace(meta.Name))
                meta.Name = best.Name;
            return meta;
        }
        catch { return null; }
    }

    private static async Task<GameMetadataResult?> FromIgdbAsync(string title, CancellationToken ct)
    {
        try
        {
            // Results are dropped unless IGDB reports success and its name also passes the same
            // 0.8 match against the title.
            var (ok, name, coverUrl, developer, publisher, genre, year, description) =
                await MetadataService.TryIdentifyIgdbGameAsync(title, ct).ConfigureAwait(false);
            if (!ok || string.IsNullOrWhiteSpace(name)) return null;
            if (!FuzzyMatch.IsStrongMatch(title, name, 0.8)) return null;

            DateTime? release = null;
            // A year of 1 or below means no date. For example, 2015 becomes 2015-01-01, which
            // IsYearOnly then treats as year-only. Years beyond what DateTime allows throw and are
            // turned into null.
            if (year > 1)
            {
                try { release = new DateTime(year, 1, 1); }
                catch { release = null; }
            }

            return new GameMetadataResult
            {
                Name        = name,
                Developer   = developer   ?? string.Empty,
                Publisher   = publisher   ?? string.Empty,
                Genre       = genre       ?? string.Empty,
                Description = description ?? string.Empty,
                ReleaseDate = release,
                CoverImageUrl = coverUrl
            };
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns only a matching name. It is skipped entirely when no API key is stored, and any HTTP
    /// or JSON failure gives null.
    /// </summary>
    private static async Task<string?> FromSteamGridDbAsync(string title, CancellationToken ct)
    {
        try
        {
            var key = ApiKeyStore.SteamGridDbApiKey;
            if (!ApiKeyStore.Has(key)) return null;

            using var req = new HttpRequestMessage(HttpMethod.Get,
                "https://www.steamgriddb.com/api/v2/search/autocomplete/" + Uri.EscapeDataString(title));
            req.Headers.Add("Authorization", $"Bearer {key}");

            using var resp = await SharedHttp.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;

            var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("data", out var data)) return null;
            if (data.ValueKind != JsonValueKind.Array) return null;

            // Entries without a name property are skipped, and the first entry whose name strongly
            // matches the title is returned.
            foreach (var item in data.EnumerateArray())
            {
                if (!item.TryGetProperty("name", out var n)) continue;
                var name = n.GetString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(name) &&
                    FuzzyMatch.IsStrongMatch(title, name, 0.8))
                    return name;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Scores how much useful data a result carries. For example, developer, publisher and genre (3
    /// each) plus a full date (3) give 12, and description and cover add 1 each for 14. A year-only
    /// date scores 2 instead of 3.
    /// </summary>
    private static int Completeness(GameMetadataResult result)
    {
        if (result == null) return 0;
        var score = 0;
        if (!string.IsNullOrWhiteSpace(result.Developer)) score += 3;
        if (!string.IsNullOrWhiteSpace(result.Publisher)) score += 3;
        if (!string.IsNullOrWhiteSpace(result.Genre)) score += 3;
        if (result.ReleaseDate.HasValue) score += IsYearOnly(result.ReleaseDate) ? 2 : 3;
        if (!string.IsNullOrWhiteSpace(result.Description)) score += 1;
        if (!string.IsNullOrWhiteSpace(result.CoverImageUrl)) score += 1;
        return score;
    }

    /// <summary>
    /// A real release on 1 January is indistinguishable here from a year-only value and is ranked
    /// as one.
    /// </summary>
    private static bool IsYearOnly(DateTime? date)
        => date.HasValue && date.Value.Month == 1 && date.Value.Day == 1;

    /// <summary>
    /// Reading Result only after IsCompletedSuccessfully means no blocking and no rethrow. Faulted,
    /// cancelled or still-running tasks give null.
    /// </summary>
    private static T? Safe<T>(Task<T?> task) where T : class
    {
        try { return task.IsCompletedSuccessfully ? task.Result : null; }
        catch { return null; }
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string when every value is blank.
    /// </summary>
    private static string FirstNonEmpty(IEnumerable<string> values)
    {
        foreach (var v in values)
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        return string.Empty;
    }

    private static string SafeTrim(string? value)
        => string.IsNullOrWhiteSpace(value) ? "" : value.Trim();

    /// <summary>
    /// Relative paths are resolved against the application base directory. If a Path call throws on
    /// a malformed path, the input is returned unchanged.
    /// </summary>
    private static string ResolveFull(string path)
    {
        try
        {
            return Path.IsPathRooted(path)
                ? path
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }
        catch { return path; }
    }
}
