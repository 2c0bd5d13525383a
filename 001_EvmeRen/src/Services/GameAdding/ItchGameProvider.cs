using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Itch;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// itch.io implementation of <see cref="IPlatformGameProvider"/>.
    ///
    /// Installed and owned-but-not-installed games come from two separate
    /// sources:
    ///
    /// 1. INSTALLED: the local itch receipts, read via
    ///    <see cref="ItchInstalledGamesReader"/>. Pure disk I/O.
    ///
    /// 2. OWNED: the person's full library, from itch's
    ///    GET /profile/owned-keys endpoint, paginated (page increments until an
    ///    empty or short page). See https://itch.io/docs/api/serverside/profile-owned-keys.
    ///
    /// Both halves share one de-dupe set, so a game that is both installed and
    /// owned appears once, as installed.
    ///
    /// The release date comes from itch's published_at first, then from the
    /// app's release-date fallback chain keyed by the game title, then from
    /// Steam's store details. Playtime is always 0 for itch.io games.
    /// </summary>
    public class ItchGameProvider : IPlatformGameProvider
    {
        // itch.io's endpoint for everything a person owns. Bearer only, no API key.
        private const string OwnedKeysUrl = "https://api.itch.io/profile/owned-keys";

        // One queued row for GetNextGameAsync. Either an installed game (from the
        // receipts) or an owned game pulled from /profile/owned-keys. Carries the
        // published date, description, classification and cover so a GameData
        // can be built without a second itch round-trip per row.
        private sealed class ItchEntry
        {
            /// <summary>
            /// Always positive in the queue; entries with a missing or non-positive id are dropped
            /// before they are added.
            /// </summary>
            public long GameId { get; init; }
            public string Title { get; init; }
            public bool IsInstalled { get; init; }
            public string InstallFolder { get; init; } = "";
            public string CoverUrl { get; init; }
            public string PageUrl { get; init; }
            public string PublishedAt { get; init; }
            public string ShortText { get; init; }
            /// <summary>itch.io classification: game | tool | assets | game_mod | physical_game | soundtrack | other | ...</summary>
            public string Classification { get; init; }
        }

        private readonly MainWindow _mainWindow;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Order matters: installed entries come first, so the de-dupe in FetchGameListAsync keeps
        /// the installed copy of a game.
        /// </summary>
        private List<ItchEntry> _gameQueue = new();
        private int _currentIndex = 0;

        // The itch game IDs already added according to the resume state.
        // Populated in FetchGameListAsync and consulted in GetNextGameAsync -
        // an ID-based skip, not a name match.
        private HashSet<string> _alreadyAddedIds = new();

        public string PlatformName => "Itch";
        public PlatformCredentials Credentials { get; }

        public Action<string> OnStep { get; set; }

        /// <summary>
        /// Subtracts the whole resume set rather than only the skipped ids still ahead, so this is
        /// an estimate clamped at zero, e.g. 10 queued, index 4, 3 resumed gives 3.
        /// </summary>
        public int RemainingCount => Math.Max(0, _gameQueue.Count - _currentIndex - _alreadyAddedIds.Count);
        /// <summary>
        /// True while queue rows remain, even if every remaining row will be skipped;
        /// GetNextGameAsync can then still return null.
        /// </summary>
        public bool HasMore => _currentIndex < _gameQueue.Count;

        /// <summary>
        /// Title + itch game ID for every installed and owned game in this
        /// provider's queue.
        /// </summary>
        public IReadOnlyList<(string Name, string Id)> FetchedIdentities
        {
            get
            {
                var list = new List<(string Title, string GameId)>(_gameQueue.Count);
                foreach (var e in _gameQueue) list.Add((e.Title ?? "", e.GameId.ToString()));
                return list;
            }
        }

        public ItchGameProvider(MainWindow mainWindow, PlatformCredentials credentials)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            // One client per provider with a 30 s timeout; a timed-out page ends pagination rather
            // than failing the fetch.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        }

        public async Task<PlatformGameList> FetchGameListAsync(PlatformResumeState resumeState)
        {
            // Track every itch game_id already pushed into the queue
            // (installed first, owned second), because /profile/owned-keys
            // also returns games that are installed.
            var seenIds = new HashSet<long>();

            // === Phase 1: INSTALLED (local receipts) ==========================
            var installedEntries = new List<ItchEntry>();
            try
            {
                foreach (var inst in ItchInstalledGamesReader.ReadInstalled())
                {
                    // Add is the duplicate check: a second receipt for the same game id returns
                    // false and is skipped.
                    if (inst.GameId <= 0 || !seenIds.Add(inst.GameId)) continue;
                    installedEntries.Add(new ItchEntry
                    {
                        GameId = inst.GameId,
                        Title = inst.Title,
                        IsInstalled = true,
                        InstallFolder = inst.InstallFolder,
                        CoverUrl = null, // no cover URL known locally
                        PageUrl = inst.Url,
                        PublishedAt = inst.PublishedAt,
                        ShortText = inst.ShortText,
                        Classification = inst.Classification
                    });
                }
            }
            catch { /* a single bad receipt must not sink the whole provider */ }

            // === Phase 2: OWNED (itch's owned-keys API, paginated) ============
            // Every game the user owns. A game with several keys appears as
            // several rows with the same game_id - dedupe by gameId.
            var ownedEntries = new List<ItchEntry>();
            try
            {
                int page = 1;
                while (true)
                {
                    // Pages are 1-based; the loop moves to the next page only after a full page.
                    var url = $"{OwnedKeysUrl}?page={page}";
                    using var req = new HttpRequestMessage(HttpMethod.Get, url);
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Credentials.AccessToken);
                    HttpResponseMessage resp;
                    // A send failure keeps every page gathered so far instead of discarding the
                    // owned list.
                    try { resp = await _httpClient.SendAsync(req); }
                    catch { break; /* network failure mid-paginate: keep what we have */ }
                    // A non-success status, such as an expired token, also stops paging; earlier
                    // pages are kept.
                    if (!resp.IsSuccessStatusCode) break;

                    string body = await resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(body);
                    var root = doc.RootElement;
                    // A missing or non-integer per_page gives 0, which turns off the short-page
                    // test so only an empty page ends the loop.
                    int perPage = root.TryGetProperty("per_page", out var pp) && pp.TryGetInt32(out var ppv) ? ppv : 0;
                    int countThisPage = 0;

                    if (root.TryGetProperty("owned_keys", out var keys) && keys.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var key in keys.EnumerateArray())
                        {
                            // Counted before the game checks, so rows without a usable game still
                            // count toward the page length and a full page is not mistaken for the
                            // last.
                            countThisPage++;
                            // Each owned_key has a single nested `game` object.
                            if (!key.TryGetProperty("game", out var game) || game.ValueKind != JsonValueKind.Object) continue;
                            long gameId = 0;
                            if (game.TryGetProperty("id", out var idEl))
                            {
                                // The id may arrive as a JSON number or as a numeric string;
                                // anything else leaves gameId at 0 and the row is skipped.
                                if (idEl.ValueKind == JsonValueKind.Number) idEl.TryGetInt64(out gameId);
                                else if (idEl.ValueKind == JsonValueKind.String && long.TryParse(idEl.GetString(), out long gp)) gameId = gp;
                            }
                            // Also drops later keys for the same game, so a game owned through
                            // several keys is queued once.
                            if (gameId <= 0 || !seenIds.Add(gameId)) continue; // already added from installed phase
                            // GetString throws on a non-string value; the outer catch then ends
                            // the owned phase, keeping only the rows added so far.
                            string title = game.TryGetProperty("title", out var t) ? t.GetString() : null;
                            string cover = game.TryGetProperty("cover_url", out var c) ? c.GetString() : null;
                            string pageUrl = game.TryGetProperty("url", out var u) ? u.GetString() : null;
                            string publishedAt = game.TryGetProperty("published_at", out var pa) ? pa.GetString() : null;
                            string shortText = game.TryGetProperty("short_text", out var stx) ? stx.GetString() : null;
                            string classification = game.TryGetProperty("classification", out var cls) ? cls.GetString() : null;
                            ownedEntries.Add(new ItchEntry
                            {
                                GameId = gameId,
                                Title = title,
                                IsInstalled = false,
                                InstallFolder = "",
                                CoverUrl = cover,
                                PageUrl = pageUrl,
                                PublishedAt = publishedAt,
                                ShortText = shortText,
                                Classification = classification
                            });
                        }
                    }
                    // An empty page, or a page shorter than per_page when that
                    // is known, means pagination has reached the end.
                    if (countThisPage == 0 || (perPage > 0 && countThisPage < perPage)) break;
                    // Caps the loop at 200 pages, so a server that never returns a short page
                    // cannot loop forever.
                    if (++page > 200) break; // safety cap on the number of pages
                }
            }
            catch { }
            // === Phase 3: MERGE CANONICAL LIST ================================
            _gameQueue.Clear();
            // Installed rows go first, so both the queue order and the de-dupe winner are the
            // installed copy.
            _gameQueue.AddRange(installedEntries);
            _gameQueue.AddRange(ownedEntries);

            // Games already added in an import still in progress are skipped.
            int alreadyAdded = 0;
            // Skipped ids are only loaded for an import still in progress; otherwise the previous
            // set is kept as it was.
            if (resumeState != null && resumeState.IsInProgress)
            {
                // Compared as strings, matching entry.GameId.ToString() in GetNextGameAsync.
                _alreadyAddedIds = new HashSet<string>(resumeState.AddedGameIds, StringComparer.OrdinalIgnoreCase);
                alreadyAdded = resumeState.AddedCount;
            }

            _currentIndex = 0;
            return new PlatformGameList
            {
                TotalGames = _gameQueue.Count,
                AlreadyAdded = alreadyAdded
            };
        }
        public async Task<GameAddResult> GetNextGameAsync()
        {
            while (_currentIndex < _gameQueue.Count)
            {
                // The index moves forward before any work, so a row that is skipped or throws is
                // never retried.
                int idx = _currentIndex++;
                var entry = _gameQueue[idx];
                // Already added (ID match) - skip it.
                if (_alreadyAddedIds.Contains(entry.GameId.ToString())) continue;

                try
                {
                    // A blank title becomes a localized placeholder, which also names the image
                    // folder and drives every title-keyed lookup below.
                    string gameName = !string.IsNullOrWhiteSpace(entry.Title) ? entry.Title : LocalizationManager.Tr("Untitled itch.io game");

                    // Skip non-game records by classification, and by name as a
                    // second check.
                    if (ProcessIgnoreList.IsNonGameContentType(entry.Classification) || ProcessIgnoreList.IsNonGameByName(gameName))
                    {
                        // Non-game rows are dropped silently: nothing is returned for them and the
                        // loop goes on to the next row.
                        continue;
                    }
                    string fetchStep = string.Format(LocalizationManager.Tr("FETCHING {0}"), gameName);
                    OnStep?.Invoke(fetchStep);
                    CrashLogger.Breadcrumb(fetchStep);

                    // itch's own published date wins; the app's release-date
                    // fallback chain, keyed by the game name, fills the gaps.
                    string itchReleaseDate = FormatItchDate(entry.PublishedAt);
                    // Year and full date are parsed on their own, so each can fall back
                    // independently.
                    string itchReleaseYear = ExtractItchYear(entry.PublishedAt);
                    string itchDeveloper = DeveloperFromItchUrl(entry.PageUrl);
                    string itchDescription = (entry.ShortText ?? string.Empty).Trim();
                    string itchGenre = PrettyClassification(entry.Classification);

                    var (fallbackReleaseDate, fallbackReleaseYear) =
                        await ReleaseDateFallbackService.FetchReleaseDateWithFallbackAsync(gameName, appId: "");
                    // "N/A" from the fallback is treated as missing, so the final value is a real
                    // date or exactly "N/A".
                    string releaseDate = !string.IsNullOrEmpty(itchReleaseDate)
                        ? itchReleaseDate
                        : (!string.IsNullOrEmpty(fallbackReleaseDate) && fallbackReleaseDate != "N/A"
                            ? fallbackReleaseDate
                            : "N/A");
                    string releaseYear = !string.IsNullOrEmpty(itchReleaseYear)
                        ? itchReleaseYear
                        : (!string.IsNullOrEmpty(fallbackReleaseYear) ? fallbackReleaseYear : "");

                    // == Structured metadata from Steam, looked up by title ======
                    var steamDetails = await GameMetadataResolver.FetchAsync(gameName);

                    // Fetch artwork by title. If the fetch fails, the
                    // placeholders set further down stay in place.
                    OnStep?.Invoke(string.Format(LocalizationManager.Tr("WAITING FOR COVER ART FOR {0}"), gameName));
                    CrashLogger.Breadcrumb(string.Format(LocalizationManager.Tr("WAITING FOR COVER ART FOR {0}"), gameName));
                    // Artwork is written to disk by title; the paths below are found by probing
                    // the folder afterwards rather than from a return value.
                    await GameImageFetcher.FetchAsync(gameName);

                    // Prefer a local portrait cover, fall back to the itch.io
                    // remote cover_url only if no portrait exists.
                    string safeName = string.Join("_", gameName.Split(Path.GetInvalidFileNameChars())).Trim();
                    string imgFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeName);
                    // Extension order is the priority: the first of .jpg, .png and .webp found
                    // wins, except that logos try .png first.
                    string localPortrait = FindImagePath(imgFolder, "portrait", new[] { ".jpg", ".png", ".webp" });
                    string localWide = FindImagePath(imgFolder, "wide", new[] { ".jpg", ".png", ".webp" });
                    string localBackground = FindImagePath(imgFolder, "background", new[] { ".jpg", ".png", ".webp" });
                    string localLogo = FindImagePath(imgFolder, "logo", new[] { ".png", ".jpg", ".webp" });
                    // No store logo? Render the game name on the background
                    // artwork instead.
                    if (localLogo == null && localBackground != null)
                    {
                        try { localLogo = Helpers.Imaging.FallbackLogoGenerator.Generate(localBackground, gameName, imgFolder); }
                        catch { /* fallback failure must never block tile creation */ }
                    }

                    // RowThumbnailPath: small thumbnail for GameListView rows.
                    // Try portrait first, then fall back to background, wide, or logo.
                    string? rowThumbnailPath = null;
                    string thumbnailSource = localPortrait;
                    // Fallback order for the row thumbnail is portrait, then background, then
                    // wide, then logo; each must exist on disk.
                    if (string.IsNullOrEmpty(thumbnailSource) || !System.IO.File.Exists(thumbnailSource))
                        thumbnailSource = localBackground;
                    if (string.IsNullOrEmpty(thumbnailSource) || !System.IO.File.Exists(thumbnailSource))
                        thumbnailSource = localWide;
                    if (string.IsNullOrEmpty(thumbnailSource) || !System.IO.File.Exists(thumbnailSource))
                        thumbnailSource = localLogo;
                    if (!string.IsNullOrEmpty(thumbnailSource) && System.IO.File.Exists(thumbnailSource))
                    {
                        try { rowThumbnailPath = Services.Platform.ImageStorageService.GenerateAndSaveRowThumbnail(thumbnailSource, gameName); }
                        catch { /* row thumbnail failure must never block tile creation */ }
                    }

                    bool isInstalled = entry.IsInstalled;
                    string status = isInstalled ? "INSTALLED" : "NOT INSTALLED";
                    // For installed games the receipt's install folder is used;
                    // owned-but-not-installed games have none.
                    string path = (isInstalled && !string.IsNullOrEmpty(entry.InstallFolder)) ? entry.InstallFolder : "N/A";
                    // Size is measured only for an installed game with a known folder; owned-only
                    // games keep "N/A".
                    string sizeInGB = (isInstalled && path != "N/A") ? GetFolderSize(path) : "N/A";

                    var gameData = new GameData
                    {
                        ID = _mainWindow.GenerateGameId(),
                        Name = gameName,
                        Status = status,
                        Action = isInstalled ? "PLAY" : "INSTALL",
                        CoverImagePath = localPortrait ?? entry.CoverUrl ?? "",
                        HeaderImagePath = localWide ?? "",
                        CustomBackgroundImagePath = localBackground ?? "",
                        BackgroundImagePath = localBackground ?? "",
                        LogoImagePath = localLogo ?? "",
                        RowThumbnailPath = rowThumbnailPath,
                        ReleaseDate = releaseDate,
                        ReleaseYear = releaseYear,
                        DateInstalled = DateTime.Now.ToString("MM/dd/yyyy"),
                        AddedTimestampUtc = DateTime.UtcNow,
                        TimeInstalled = TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.Local).ToString("HH:mm"),
                        Platform = "itch",
                        Path = path,
                        SizeInGB = sizeInGB,
                        Developer = itchDeveloper, // developer taken from the page URL host
                        Description = itchDescription,
                        Genre = itchGenre,
                        AppId = entry.GameId.ToString(),
                        StoreContentType = (entry.Classification ?? string.Empty).Trim().ToLowerInvariant(),
                        ItchUserId = Credentials.UserId,
                        ItchGamePageUrl = entry.PageUrl ?? string.Empty,
                        PlatformUsername = Credentials.ProfileName,
                        PlatformAvatar = Credentials.AvatarUrl,
                        // itch.io games don't have traditional achievements
                        TotalAchievements = 0,
                        UnlockedAchievements = 0,
                        // itch.io provides no playtime
                        PlaytimeMinutes = 0
                    };

                    // == Merge Steam's structured fields where itch has none =====
                    if (steamDetails != null)
                    {
                        // Steam fields only fill gaps; the itch-derived developer stays whenever
                        // the page URL gave one.
                        if (string.IsNullOrEmpty(gameData.Developer)) gameData.Developer = steamDetails.Developer;
                        if (string.IsNullOrEmpty(gameData.Publisher)) gameData.Publisher = steamDetails.Publisher;
                        // Genre: combine the itch classification with Steam's
                        // genres; keep the classification when Steam has none.
                        gameData.Genre = MergeGenre(gameData.Genre, steamDetails.Genre);
                        // "N/A" counts as empty here, so a Steam score can replace it.
                        if (string.IsNullOrEmpty(gameData.MetacriticScore) || gameData.MetacriticScore == "N/A") gameData.MetacriticScore = steamDetails.MetacriticScore;
                        // ReleaseDate: fill only if itch and the release-date
                        // fallback chain both missed.
                        if ((string.IsNullOrEmpty(gameData.ReleaseDate) || gameData.ReleaseDate == "N/A") && !string.IsNullOrEmpty(steamDetails.ReleaseDate))
                            gameData.ReleaseDate = steamDetails.ReleaseDate;
                        if (string.IsNullOrEmpty(gameData.GamePrice)) gameData.GamePrice = steamDetails.GamePrice;
                        if (string.IsNullOrEmpty(gameData.GameWebsite)) gameData.GameWebsite = steamDetails.GameWebsite;
                        if (string.IsNullOrEmpty(gameData.ControllerSupport)) gameData.ControllerSupport = steamDetails.ControllerSupport;
                        if (IsEmptyOrNa(gameData.GameMode)) gameData.GameMode = steamDetails.GameMode;
                        // Can only switch this on; a false from Steam never clears it.
                        if (steamDetails.SupportsPlayingTogether) gameData.SupportsPlayingTogether = true;
                        if (string.IsNullOrWhiteSpace(gameData.GameModes) && !string.IsNullOrWhiteSpace(steamDetails.GameModes)) gameData.GameModes = steamDetails.GameModes;
                    }

                    // No local cover: use the placeholder portrait.
                    if (string.IsNullOrEmpty(gameData.CoverImagePath) || gameData.CoverImagePath.StartsWith("http"))
                    {
                        // An http cover is replaced only when no local portrait exists, which is
                        // always the case here because a local portrait would be a file path.
                        if (string.IsNullOrEmpty(localPortrait))
                        {
                            gameData.CoverImagePath = "pack://application:,,,/img/placeholder_portrait.png";
                            gameData.CustomCoverImagePath = "pack://application:,,,/img/placeholder_portrait.png";
                        }
                    }

                    if (string.IsNullOrEmpty(gameData.HeaderImagePath)) gameData.HeaderImagePath = "pack://application:,,,/img/placeholder_wide.png";

                    return new GameAddResult
                    {
                        GameData = gameData,
                        IsInstalled = isInstalled,
                        PlatformGameId = entry.GameId.ToString(),
                        WasSkipped = false
                    };
                }
                catch (Exception)
                {
                    // Any failure for one game skips that row and moves on, so one bad entry never
                    // ends the import.
                    continue; // Skip this entry on any error
                }
            }
            // Null, not an exception, tells the caller there are no more games to add.
            return null; // Queue exhausted
        }

        /// <summary>
        /// Converts itch.io's ISO 8601 `published_at` (e.g.
        /// "2013-01-23T16:00:20+00:00") to an MM/dd/yyyy invariant-culture
        /// date string. Empty when it is missing or cannot be parsed.
        /// </summary>
        private static string FormatItchDate(string publishedAtIso)
        {
            if (string.IsNullOrWhiteSpace(publishedAtIso)) return string.Empty;
            // Without a zone the value is read as UTC, and a zoned value is converted to UTC, so
            // the calendar day does not depend on the machine's time zone.
            if (DateTime.TryParse(
                    publishedAtIso,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var dt))
                return dt.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            return string.Empty;
        }

        /// <summary>
        /// Extracts just the calendar year from itch.io's `published_at`
        /// ISO string for the `ReleaseYear` field. Empty when it is missing
        /// or cannot be parsed.
        /// </summary>
        private static string ExtractItchYear(string publishedAtIso)
        {
            if (string.IsNullOrWhiteSpace(publishedAtIso)) return string.Empty;
            if (DateTime.TryParse(
                    publishedAtIso,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var dt))
                return dt.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return string.Empty;
        }

        /// <summary>
        /// Derives a developer slug from the itch.io page URL host, which is
        /// typically "{dev}.itch.io". Empty when the URL has no such
        /// subdomain (or it is "www").
        /// </summary>
        private static string DeveloperFromItchUrl(string pageUrl)
        {
            if (string.IsNullOrWhiteSpace(pageUrl)) return string.Empty;
            try
            {
                var host = new Uri(pageUrl).Host;
                if (host.EndsWith(".itch.io", StringComparison.OrdinalIgnoreCase))
                {
                    var sub = host.Substring(0, host.Length - ".itch.io".Length);
                    if (!string.IsNullOrWhiteSpace(sub) &&
                        !string.Equals(sub, "www", StringComparison.OrdinalIgnoreCase))
                        return sub;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Prettifies itch.io's lowercase snake `classification` value for
        /// display, e.g. "game" -> "Game", "physical_game" -> "Physical Game".
        /// </summary>
        private static string PrettyClassification(string classification)
        {
            if (string.IsNullOrWhiteSpace(classification)) return string.Empty;
            // RemoveEmptyEntries guarantees s[0] exists, e.g. "game__mod" gives "Game Mod".
            var parts = classification.Trim().Split(new[] { '_', ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                var s = parts[i];
                parts[i] = char.ToUpperInvariant(s[0]) + (s.Length > 1 ? s.Substring(1).ToLowerInvariant() : string.Empty);
            }
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Combines the itch.io classification base ("Game", "Tool", "Assets")
        /// with Steam's genres into one tag, e.g.
        /// "Game - Platformer, Indie, Adventure". When Steam has no genres the
        /// itch classification is kept as-is. When Steam already lists the
        /// base (e.g. itch "game" + Steam "Game, Indie"), Steam's genres are
        /// used alone to avoid duplication.
        /// </summary>
        private static string MergeGenre(string itchBase, string steamGenres)
        {
            var b = (itchBase ?? string.Empty).Trim();
            var s = (steamGenres ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(s)) return b;
            if (string.IsNullOrEmpty(b)) return s;
            // Case-insensitive: base="game" vs steam="Game, Indie"
            foreach (var t in s.Split(','))
                if (string.Equals(t.Trim(), b, StringComparison.OrdinalIgnoreCase)) return s;
            return b + " - " + s;
        }

        /// <summary>
        /// Looks in the image folder for a base name (e.g. "portrait") with
        /// each extension in turn - returns the first full path found on disk,
        /// or null when nothing exists.
        /// </summary>
        private static string FindImagePath(string imgFolder, string baseName, string[] extensions)
        {
            foreach (var ext in extensions)
            {
                var candidate = Path.Combine(imgFolder, baseName + ext);
                if (File.Exists(candidate)) return candidate;
            }
            return null;
        }

        private static string GetFolderSize(string folderPath)
        {
            try
            {
                if (!System.IO.Directory.Exists(folderPath)) return "N/A";
                var dirInfo = new DirectoryInfo(folderPath);
                long totalBytes = 0L;
                // Walks every subfolder; an access error anywhere ends the whole walk and returns
                // "N/A" instead of a partial size.
                foreach (var file in dirInfo.EnumerateFiles("*", SearchOption.AllDirectories))
                    totalBytes += file.Length;
                double sizeInGB = totalBytes / (1024.0 * 1024.0 * 1024.0);
                // Binary gigabytes to two decimals, e.g. 1610612736 bytes gives "1.50 GB",
                // formatted with the current culture.
                return $"{sizeInGB:F2} GB";
            }
            catch { return "N/A"; }
        }

        private static bool IsEmptyOrNa(string value) =>
            string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);
    }
}
