/*
 * Builds the Epic part of a game library import. It pages through the user's owned Epic library,
 * orders and filters the entries, then returns one fully built GameData per call.
 * FetchGameListAsync must run first: it loads the local install map and playtime, fills the
 * library list, and produces the ordered, title-deduplicated queue of app names. GetNextGameAsync
 * walks that queue with a shared cursor. Each item goes through ProcessGameAsync, which downloads
 * art into a per-title folder, merges descriptions and metadata from Epic's catalog, Steam, IGDB
 * and other resolvers, measures the install folder, and builds the record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Epic;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Works as a two-phase, stateful iterator: one listing pass, then repeated next-item pulls,
    /// with the position kept in fields between pulls.
    /// </summary>
    public class EpicGameProvider : IPlatformGameProvider
    {
        /// <summary>
        /// Used only to create new game IDs when a record is built.
        /// </summary>
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// Shared by every Epic, Steam, IGDB and SteamGridDB request in this class, and its
        /// 60-second timeout applies to each of them. DefaultRequestHeaders persist between calls,
        /// so each request path clears them before adding its own.
        /// </summary>
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Keyed by Epic app name and rebuilt from EpicHelper at the start of each listing pass.
        /// Membership here alone decides installed versus not installed, the install path, and the
        /// PLAY or INSTALL action.
        /// </summary>
        private Dictionary<string, (string InstallPath, string ExecutablePath)> _epicInstallationMap = new();
        private HashSet<string> _allOwnedAppNames = new(); // ALL owned games
        /// <summary>
        /// Holds the parsed records from the library pages. Later lookups find an item by exact app
        /// name with FirstOrDefault, so if two records share an app name, the first one parsed is
        /// used.
        /// </summary>
        private List<EpicLibraryItem> _allLibraryItems = new(); // Full library data from Epic
        /// <summary>
        /// The work queue walked by _currentIndex. It is first rebuilt as installed names followed
        /// by the rest, then replaced by a filtered, title-deduplicated copy that keeps that order.
        /// </summary>
        private List<string> _orderedAppNames = new(); // Installed first, then remaining
        /// <summary>
        /// App names already imported in a resumed run, compared case-insensitively once loaded
        /// from the resume state; GetNextGameAsync skips them.
        /// </summary>
        private HashSet<string> _alreadyAddedIds = new();
        /// <summary>
        /// Position of the next unread entry in _orderedAppNames. Each listing pass resets it to 0,
        /// and it advances before a name is examined, so a name that fails or is skipped is not
        /// visited again.
        /// </summary>
        private int _currentIndex = 0;
        /// <summary>
        /// Titles already returned by GetNextGameAsync, compared case-insensitively. Unlike the
        /// local set in FetchGameListAsync, it lives across calls, so two queue entries whose
        /// titles match only after catalog enrichment still yield one game.
        /// </summary>
        private HashSet<string> _processedTitles = new(StringComparer.OrdinalIgnoreCase); // Track processed game titles for deduplication
        /// <summary>
        /// Minutes played per Epic artifact, looked up by app name in LookupPlaytimeMinutes. It
        /// stays an empty map if the playtime fetch fails.
        /// </summary>
        private IReadOnlyDictionary<string, int> _playtimeByArtifact = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only the first page uses this URL as is; later pages append the cursor returned in
        /// responseMetadata.
        /// </summary>
        private const string LibraryItemsUrl = "https://library-service.live.use1a.on.epicgames.com/library/api/public/items?includeMetadata=true&platform=Windows";
        /// <summary>
        /// FetchCatalogMetadataAsync appends the namespace and catalog item id to this prefix to
        /// form a bulk item lookup.
        /// </summary>
        private const string CatalogUrl = "https://catalog-public-service-prod06.ol.epicgames.com/catalog/api/shared/namespace/";
        /// <summary>
        /// Both values are read through properties on every use, so the key store is consulted each
        /// time an IGDB token is requested.
        /// </summary>
        private static string TwitchClientId => ApiKeyStore.IgdbClientId;
        private static string TwitchClientSecret => ApiKeyStore.IgdbClientSecret;

        public string PlatformName => "Epic";
        /// <summary>
        /// Progress callback raised with localized step text for the cover-art and details stages
        /// of ProcessGameAsync; when null, nothing is notified.
        /// </summary>
        public Action<string>? OnStep { get; set; }
        public PlatformCredentials Credentials { get; }

        /// <summary>
        /// Counts queue entries not yet visited, minus the resumed ids. Example: 10 queued names,
        /// the index at 3 and 2 resumed ids give 10 − 3 − 2 = 5. The floor at zero keeps the result
        /// from going negative when the subtraction overshoots.
        /// </summary>
        public int RemainingCount => Math.Max(0, _orderedAppNames.Count - _currentIndex - _alreadyAddedIds.Count);
        /// <summary>
        /// Stays true until the cursor passes the last queue entry, even if every remaining entry
        /// would be skipped. A caller can therefore still get null from GetNextGameAsync while this
        /// reads true.
        /// </summary>
        public bool HasMore => _currentIndex < _orderedAppNames.Count;
        /// <summary>
        /// Exposes the current queue in order as (name, id) pairs. The name slot is always empty,
        /// and the id is the Epic app name, with null replaced by an empty string.
        /// </summary>
        public IReadOnlyList<(string Name, string Id)> FetchedIdentities
        {
            get
            {
                var result = new List<(string, string)>(_orderedAppNames.Count);
                foreach (var appName in _orderedAppNames)
                    result.Add(("", appName ?? ""));
                return result;
            }
        }

        /// <summary>
        /// Both arguments are required. The credentials supply the access token and account id for
        /// Epic calls, and the profile fields copied onto each record.
        /// </summary>
        public EpicGameProvider(MainWindow mainWindow, PlatformCredentials credentials)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        }

        /// <summary>
        /// Runs the listing phase and must complete before GetNextGameAsync is used. It reads the
        /// install map and playtime, pages through the library, puts installed games first, drops
        /// non-games and repeated titles, applies any resume state and resets the cursor.
        /// TotalGames is the size of the filtered queue, so dropped entries are not counted.
        /// </summary>
        public async Task<PlatformGameList> FetchGameListAsync(PlatformResumeState? resumeState)
        {
            // Loaded before the ordering step below, which uses it to move installed games to the
            // front.
            _epicInstallationMap = EpicHelper.BuildEpicInstallationMap();
            // Loading playtime up front lets each record built later read minutes from memory. A
            // failure here leaves the map empty instead of stopping the listing.
            await LoadEpicPlaytimeMapAsync(Credentials.AccountId, Credentials.AccessToken);

            // Fetch ALL library items from Epic's library service API with pagination
            string? cursor = null;
            bool hasMore = true;

            // Each pass fetches one page. The loop ends when a page request fails, a page lacks
            // "records", or no non-empty nextCursor is returned.
            while (hasMore)
            {
                string url = LibraryItemsUrl;
                if (!string.IsNullOrEmpty(cursor))
                {
                    url += $"&cursor={cursor}";
                }

                // Headers are reset before each page because other calls on this shared client
                // clear or replace them; without this, the page request could go out without the
                // bearer token.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"bearer {Credentials.AccessToken}");

                var response = await _httpClient.GetAsync(url);
                // A failed page stops paging but keeps the records already gathered, so an error
                // midway yields a partial library instead of an exception.
                if (!response.IsSuccessStatusCode)
                {
                    break;
                }

                string responseContent = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(responseContent);
                var root = doc.RootElement;

                if (!root.TryGetProperty("records", out var recordsElement))
                {
                    break;
                }

                // Parse records and append to full library
                foreach (var record in recordsElement.EnumerateArray())
                {
                    // Track all owned game app names (for counting)
                    if (record.TryGetProperty("appName", out var appNameEl))
                    {
                        // A missing or null appName becomes an empty string and is not added to
                        // the owned set.
                        var appName = appNameEl.GetString() ?? "";
                        if (!string.IsNullOrEmpty(appName))
                        {
                            _allOwnedAppNames.Add(appName);
                        }
                    }

                    // Store for later processing
                    var item = ParseLibraryRecord(record);
                    // ParseLibraryRecord returns null for records without an app name, so only
                    // entries that can be looked up by name are stored.
                    if (item != null && !string.IsNullOrEmpty(item.AppName))
                    {
                        _allLibraryItems.Add(item);
                    }
                }

                // Check for next cursor
                if (root.TryGetProperty("responseMetadata", out var metadataElement))
                {
                    // Example: a page whose metadata holds nextCursor "abc" sets the cursor to
                    // "abc", and the next request appends it. A missing, null or empty nextCursor
                    // ends paging.
                    if (metadataElement.TryGetProperty("nextCursor", out var cursorElement))
                    {
                        cursor = cursorElement.GetString();
                        hasMore = !string.IsNullOrEmpty(cursor);
                    }
                    else
                    {
                        hasMore = false;
                    }
                }
                else
                {
                    hasMore = false;
                }
            }

            // Order games: installed first, then remaining owned games
            var installedAppNames = new List<string>();
            var remainingAppNames = new List<string>();

            // This iterates a HashSet, so the order within each group is whatever the set yields,
            // not the service's record order. Only the installed-before-remaining split is
            // guaranteed.
            foreach (var appName in _allOwnedAppNames)
            {
                if (_epicInstallationMap.ContainsKey(appName))
                    installedAppNames.Add(appName);
                else
                    remainingAppNames.Add(appName);
            }

            // Rebuilt in place here; the filter pass below then replaces it with a new list.
            _orderedAppNames.Clear();
            _orderedAppNames.AddRange(installedAppNames);
            _orderedAppNames.AddRange(remainingAppNames);

            // Dedup by TITLE, not just appName: Epic can emit multiple library
            // records with different appNames but the same displayed title.
            // Also filters non-games (DLC/editions/bundles/mods) and editor/
            // engine entries by content type and title.
            var distinct = new List<string>(_orderedAppNames.Count);
            // Local to this pass, so deduplication here is independent of _processedTitles, which
            // is used while pulling games.
            var seenTitles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var appName in _orderedAppNames)
            {
                // An owned name with no stored item is dropped from the queue entirely.
                var item = _allLibraryItems.FirstOrDefault(i => i.AppName == appName);
                if (item == null) continue;

                // Items from the web library rarely carry title/catalog metadata —
                // enrich from the catalog before the game test.
                if (string.IsNullOrEmpty(item.Title) || item.Title == item.AppName)
                {
                    // Enrichment changes the shared item in place. When it fills in a title here,
                    // GetNextGameAsync later sees that title and skips its own catalog call for
                    // the same item.
                    try { await FetchCatalogMetadataAsync(item, Credentials.AccessToken); }
                    catch { /* catalog is best-effort; item may be skipped below */ }
                }

                // Keeps an entry when the categories marked it as a game or it has any title at
                // all; only an untitled non-game is dropped here.
                if (!item.IsGame && string.IsNullOrEmpty(item.Title))
                {
                    continue;
                }

                // The content type is "dlc" when category paths showed an add-on; IsNonGameByName
                // applies its own test to the title.
                if (ProcessIgnoreList.IsNonGameContentType(item.StoreContentType) ||
                    ProcessIgnoreList.IsNonGameByName(item.Title))
                {
                    continue;
                }

                // Falls back to the app name when there is no title. Example: two records with app
                // names "A1" and "B2", both titled "Foo", keep only the first in queue order. The
                // comparison ignores case, so "FOO" also counts as a repeat.
                var titleForDedup = !string.IsNullOrEmpty(item.Title) ? item.Title : item.AppName;
                if (string.IsNullOrEmpty(titleForDedup) || !seenTitles.Add(titleForDedup))
                {
                    continue;
                }
                distinct.Add(appName);
            }
            // From here on the queue holds only entries that passed the filters, which is what
            // TotalGames below reports.
            _orderedAppNames = distinct;

            int alreadyAdded = 0;
            // Resume data is read only when the state says a run is in progress; otherwise
            // AlreadyAdded reports 0.
            if (resumeState != null && resumeState.IsInProgress)
            {
                // Copied into a case-insensitive set so a stored id that differs only in case
                // still matches an app name.
                _alreadyAddedIds = new HashSet<string>(resumeState.AddedGameIds, StringComparer.OrdinalIgnoreCase);
                alreadyAdded = resumeState.AddedCount;
            }

            // Starts again at the head of the rebuilt queue; earlier progress is represented only
            // through the resumed ids.
            _currentIndex = 0;

            return new PlatformGameList
            {
                TotalGames = _orderedAppNames.Count,
                AlreadyAdded = alreadyAdded
            };
        }

        /// <summary>
        /// Pulls the next importable game, or null once the queue is exhausted. Each pass advances
        /// the cursor first, then skips resumed ids, missing items, non-games and titles already
        /// returned, and builds the record through ProcessGameAsync. Any exception for an entry,
        /// including network failures, is caught and that entry is passed over, so one bad title
        /// cannot end the run.
        /// </summary>
        public async Task<GameAddResult?> GetNextGameAsync()
        {
            while (_currentIndex < _orderedAppNames.Count)
            {
                // The post-increment reads the current slot and moves the cursor before any await,
                // so an entry that throws or is skipped is not visited again.
                var idx = _currentIndex++;
                var appName = _orderedAppNames[idx];

                if (_alreadyAddedIds.Contains(appName))
                    continue;

                try
                {
                    // Find the library item for this game
                    var item = _allLibraryItems.FirstOrDefault(i => i.AppName == appName);
                    if (item == null)
                        continue;

                    // Fetch additional catalog metadata if missing
                    if (string.IsNullOrEmpty(item.Title) || item.Title == item.AppName)
                    {
                        // This call is not wrapped on its own, unlike in the listing pass. Its
                        // exceptions are caught inside FetchCatalogMetadataAsync, and anything
                        // that escapes lands in the outer catch and skips the entry.
                        await FetchCatalogMetadataAsync(item, Credentials.AccessToken);
                    }

                    // Filter out non-game entries using title or category
                    if (!item.IsGame && string.IsNullOrEmpty(item.Title))
                    {
                        // Same filters as the listing pass. They are applied again because catalog
                        // enrichment here can change the item's categories or title between the
                        // two passes.
                        continue;
                    }

                    // Extra safety: skip catalog DLC/non-base entries even
                    // if IsGame flipped true via category path.
                    if (ProcessIgnoreList.IsNonGameContentType(item.StoreContentType) ||
                        ProcessIgnoreList.IsNonGameByName(item.Title))
                    {
                        continue;
                    }

                    // Deduplicate games by title
                    var titleForDedup = !string.IsNullOrEmpty(item.Title) ? item.Title : item.AppName;
                    if (!string.IsNullOrEmpty(titleForDedup))
                    {
                        // Add returns false for a title already returned in this or an earlier
                        // call, which turns a repeat into a skip.
                        if (!_processedTitles.Add(titleForDedup))
                        {
                            continue;
                        }
                    }

                    // A null result means neither title nor app name was usable; the entry is
                    // skipped and the loop moves to the next name.
                    var gameData = await ProcessGameAsync(item);
                    if (gameData == null)
                        continue;

                    bool isInstalled = _epicInstallationMap.ContainsKey(appName);

                    // PlatformGameId is the app name, the same form of id that the resumed-id set
                    // is compared against.
                    return new GameAddResult
                    {
                        GameData = gameData,
                        IsInstalled = isInstalled,
                        PlatformGameId = appName,
                        WasSkipped = false
                    };
                }
                catch (Exception)
                {
                    // Skip failed games and continue
                    continue;
                }
            }

            // Reached only after the cursor passes the last entry. Later calls return null at once
            // until a new listing pass resets the cursor.
            return null;
        }

        /// <summary>
        /// Builds one GameData for a library item. Art is gathered first into a folder named after
        /// the title; then descriptions, release date and store details are merged. Epic values
        /// take priority for developer, publisher and genre. Resolver values fill those gaps and
        /// are used whenever present for score, price, website, controller support and modes.
        /// Install state, path and folder size come from the install map. Returns null only when
        /// neither title nor app name is set.
        /// </summary>
        private async Task<GameData?> ProcessGameAsync(EpicLibraryItem item)
        {
            string? gameTitle = !string.IsNullOrEmpty(item.Title) ? item.Title : item.AppName;

            if (string.IsNullOrEmpty(gameTitle))
                return null;

            // Splitting on invalid file-name characters and joining with underscores turns "Foo:
            // Bar" into "Foo_ Bar" on Windows; the trim removes only outer whitespace.
            string safeGameName = string.Join("_", gameTitle.Split(Path.GetInvalidFileNameChars())).Trim();
            // All images for a title share this folder, so two titles that sanitize to the same
            // name also share files and the existing-file checks below.
            string imageFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeGameName);
            // Created up front because the downloads and file probes below write to and read from
            // it; CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(imageFolder);

            // =============================================
            // 2. COVER ART
            // =============================================
            string coverStep = string.Format(Helpers.Localization.LocalizationManager.Tr("WAITING FOR COVER ART FOR {0}"), gameTitle);
            // Raised before any download so the caller can show this step while network calls run;
            // the same text is also recorded as a crash breadcrumb.
            OnStep?.Invoke(coverStep);
            CrashLogger.Breadcrumb(coverStep);

            // Download Epic imagery (portrait, wide, background, logo)
            bool hasPortrait = false;
            bool hasBackground = false;
            bool hasLogo = false;

            // Portrait art tries the tall catalog image first and the thumbnail only if that
            // fails; both are saved under the base name "portrait".
            if (!string.IsNullOrEmpty(item.PortraitImageUrl))
            {
                hasPortrait = await TryDownloadImageAsync(item.PortraitImageUrl, imageFolder, "portrait", requirePng: false);
            }
            if (!hasPortrait && !string.IsNullOrEmpty(item.ThumbnailUrl))
            {
                hasPortrait = await TryDownloadImageAsync(item.ThumbnailUrl, imageFolder, "portrait", requirePng: false);
            }
            // Wide catalog art is stored as "background", not "wide"; the header lookup below
            // searches for "wide" files.
            if (!string.IsNullOrEmpty(item.WideImageUrl))
            {
                hasBackground = await TryDownloadImageAsync(item.WideImageUrl, imageFolder, "background", requirePng: false);
            }
            // Logos must be PNG because the UI layers them as transparent overlays, so a logo URL
            // serving another image type is refused rather than saved.
            if (!string.IsNullOrEmpty(item.LogoImageUrl))
            {
                hasLogo = await TryDownloadImageAsync(item.LogoImageUrl, imageFolder, "logo", requirePng: true);
            }

            // Try Multi-source fetch (covers both images and metadata)
            if (!hasPortrait || !hasBackground || !hasLogo)
            {
                // Called with the title only, and its return value is ignored, so this step does
                // not change the has-flags used below.
                await GameImageFetcher.FetchAsync(gameTitle);
            }

            // Fallback to Steam CDN for cover art if still missing
            if (!hasPortrait)
            {
                // Steam capsule art is a fallback for the portrait only; missing background and
                // logo art are not filled here.
                hasPortrait = await TryFetchCoverFromSteamAsync(gameTitle, imageFolder);
            }

            // Fallback to SteamGridDB for cover art if still missing
            if (!hasPortrait)
            {
                // Reached only when Epic art and both Steam capsules failed to produce a portrait.
                hasPortrait = await TryFetchCoverFromSteamGridDbAsync(gameTitle, imageFolder);
            }

            // Search for images with extensions
            string[] imgExts = { ".png", ".jpg", ".webp" };
            // Checks extensions in the fixed order png, jpg, webp and returns the first existing
            // file, so a .png wins over a .jpg with the same base name.
            string? FindExistingFile(string baseName)
            {
                foreach (var ext in imgExts)
                {
                    string path = Path.Combine(imageFolder, baseName + ext);
                    if (File.Exists(path)) return path;
                }
                return null;
            }

            // These paths come from what is on disk, not from the download flags, so files already
            // in the folder are used even when this run's downloads failed.
            string? coverImagePath = FindExistingFile("portrait");
            string? headerImagePath = FindExistingFile("wide");
            string? backgroundImagePath = FindExistingFile("background");
            string? logoImagePath = FindExistingFile("logo");

            // Generate row thumbnail from best available source.
            string? rowThumbnailPath = null;
            // Thumbnail source preference is cover, then background, then header. Example: with no
            // portrait file but a background.jpg present, the background becomes the source.
            string? thumbnailSource = coverImagePath;
            if (string.IsNullOrEmpty(thumbnailSource) || !File.Exists(thumbnailSource))
                thumbnailSource = backgroundImagePath;
            if (string.IsNullOrEmpty(thumbnailSource) || !File.Exists(thumbnailSource))
                thumbnailSource = headerImagePath;

            // Thumbnail failures are swallowed, and the record then carries a null
            // RowThumbnailPath.
            if (!string.IsNullOrEmpty(thumbnailSource) && File.Exists(thumbnailSource))
            {
                try
                {
                    rowThumbnailPath = ImageStorageService.GenerateAndSaveRowThumbnail(thumbnailSource, gameTitle);
                }
                catch { }
            }

            // If no dedicated logo image, generate a fallback logo that contains the game title
            // Overlay game name directly on the background for a professional look
            if (logoImagePath == null && backgroundImagePath != null)
            {
                // Runs only when no logo file exists and a background does. The logo is generated
                // from the background and the title text; any error leaves the logo path null,
                // which becomes an empty string in the record.
                try
                {
                    logoImagePath = GenerateFallbackLogo(backgroundImagePath, gameTitle, imageFolder);
                }
                catch { }
            }

            // Apply fallback if header still missing
            if (string.IsNullOrEmpty(headerImagePath))
            {
                // The header falls back to a packed resource image, so the record's header path is
                // never empty.
                headerImagePath = "pack://application:,,,/img/placeholder_wide.png";
            }

            // =============================================
            // 3. DETAILS & DESCRIPTION
            // =============================================
            string detailsStep = string.Format(Helpers.Localization.LocalizationManager.Tr("FETCHING DETAILS FOR {0}"), gameTitle);
            // Second progress stage, raised before the description and metadata lookups.
            OnStep?.Invoke(detailsStep);
            CrashLogger.Breadcrumb(detailsStep);

            // Get description from multiple sources
            string description = await FetchBestDescriptionAsync(gameTitle, item);

            // Get release date via the fallback service
            var (fallbackReleaseDate, fallbackReleaseYear) = await ReleaseDateFallbackService.FetchReleaseDateWithFallbackAsync(gameTitle);
            // An empty result and the literal "N/A" from the fallback service are treated the
            // same: both leave releaseDate as "N/A" so the resolver below can fill it.
            string releaseDate = !string.IsNullOrEmpty(fallbackReleaseDate) && fallbackReleaseDate != "N/A" ? fallbackReleaseDate : "N/A";
            // A null year becomes empty, which lets the regex step below extract one from the
            // resolver's date.
            string releaseYear = fallbackReleaseYear ?? "";

            // Get developer and publisher from Epic catalog
            string developer = !string.IsNullOrEmpty(item.Developer) ? item.Developer : "N/A";
            string publisher = !string.IsNullOrEmpty(item.Publisher) ? item.Publisher : "N/A";

            // Get genre
            string genre = !string.IsNullOrEmpty(item.Genre) ? item.Genre : "N/A";

            // Initialize Steam metadata variables
            string metacriticScore = "N/A";
            string gamePrice = "N/A";
            string gameWebsite = "N/A";
            string controllerSupport = "";
            string gameMode = "N/A";
            bool playsTogether = false;
            string gameModes = "";
            string newsHeadline = "";
            string newsLink = "";
            string latestNewsDescription = "";
            string latestArticleHeadline = "";
            string latestArticleLink = "";
            string latestArticleDescription = "";
            DateTime newsDate = default;
            DateTime latestArticleDate = default;

            // Epic items carry an Epic-assigned app-id rather than a Steam id,
            // so the metadata is resolved by name here.
            var steamDetails = await EvmeRen.Helpers.GameMetadataResolver.FetchAsync(gameTitle);

            // A null result leaves every field at its N/A or empty default.
            if (steamDetails != null)
            {
                // Fill in missing data from Steam if Epic data is insufficient
                if (developer == "N/A" && !string.IsNullOrEmpty(steamDetails.Developer))
                    developer = steamDetails.Developer;

                if (publisher == "N/A" && !string.IsNullOrEmpty(steamDetails.Publisher))
                    publisher = steamDetails.Publisher;

                if (genre == "N/A" && !string.IsNullOrEmpty(steamDetails.Genre))
                    genre = steamDetails.Genre;

                // The resolver's release date is used only when the fallback service produced
                // none.
                if ((string.IsNullOrEmpty(releaseDate) || releaseDate == "N/A") && !string.IsNullOrEmpty(steamDetails.ReleaseDate))
                {
                    releaseDate = steamDetails.ReleaseDate;
                    if (string.IsNullOrEmpty(releaseYear))
                    {
                        // Takes the first standalone four-digit group: "Mar 5, 2019" gives "2019".
                        // A date without such a group leaves the year empty.
                        var yearMatch = System.Text.RegularExpressions.Regex.Match(steamDetails.ReleaseDate, @"\b(\d{4})\b");
                        if (yearMatch.Success) releaseYear = yearMatch.Groups[1].Value;
                    }
                }

                // Always use Steam Metacritic if available
                if (!string.IsNullOrEmpty(steamDetails.MetacriticScore))
                    metacriticScore = steamDetails.MetacriticScore;

                // Always use Steam price if available
                if (!string.IsNullOrEmpty(steamDetails.GamePrice))
                    gamePrice = steamDetails.GamePrice;

                // Always use Steam website if available
                if (!string.IsNullOrEmpty(steamDetails.GameWebsite))
                    gameWebsite = steamDetails.GameWebsite;

                // Always use Steam controller support if available
                if (!string.IsNullOrEmpty(steamDetails.ControllerSupport))
                    controllerSupport = steamDetails.ControllerSupport;

                // Always use Steam player mode if available
                if (!string.IsNullOrEmpty(steamDetails.GameMode))
                    gameMode = steamDetails.GameMode;

                // Always use Steam plays together flag if available
                if (steamDetails.SupportsPlayingTogether)
                    playsTogether = true;

                // Blank or whitespace-only mode lists are ignored, while the single-mode field
                // above rejects only empty strings.
                if (!string.IsNullOrWhiteSpace(steamDetails.GameModes))
                    gameModes = steamDetails.GameModes;

                // Grab News/Article data
                newsHeadline = steamDetails.NewsHeadline;
                // News and article fields are copied as they are, without any emptiness check.
                newsLink = steamDetails.NewsLink;
                latestNewsDescription = steamDetails.LatestNewsDescription;
                latestArticleHeadline = steamDetails.LatestArticleHeadline;
                latestArticleLink = steamDetails.LatestArticleLink;
                latestArticleDescription = steamDetails.LatestArticleDescription;
                newsDate = steamDetails.NewsDate;
                latestArticleDate = steamDetails.LatestArticleDate;
            }

            // Check if installed
            bool isInstalled = _epicInstallationMap.ContainsKey(item.AppName);
            // Status and Action both come from this one lookup, so a record reads either INSTALLED
            // with PLAY or NOT INSTALLED with INSTALL.
            string status = isInstalled ? "INSTALLED" : "NOT INSTALLED";
            // Games that are not installed get an empty path, which skips the size calculation
            // below.
            string gamePath = isInstalled ? GetEpicGameInstallPath(item.AppName) : "";

            // Calculate SizeInGB from installation folder
            string sizeInGB = "";
            if (isInstalled && !string.IsNullOrEmpty(gamePath) && gamePath != "N/A")
            {
                try
                {
                    var dirInfo = new DirectoryInfo(gamePath);
                    if (dirInfo.Exists)
                    {
                        // Walks every file under the install folder recursively and sums their
                        // lengths, so each installed game costs a full directory scan. Any access
                        // error leaves the size empty through the catch.
                        long totalBytes = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                        double sizeGb = totalBytes / (1024.0 * 1024.0 * 1024.0);
                        // The divisors are 1024-based. Example: 3,221,225,472 bytes is 3.00 GiB
                        // and shows "3.00 GB"; 524,288,000 bytes is about 0.49 GiB, so it shows
                        // "500 MB" instead.
                        sizeInGB = sizeGb >= 1.0 ? $"{sizeGb:F2} GB" : $"{totalBytes / (1024.0 * 1024.0):F0} MB";
                    }
                }
                catch { }
            }

            // A missing cover becomes a packed placeholder, and the one background file feeds both
            // background fields. Executable and uninstaller paths stay empty. The install date and
            // time use local time, while the added timestamp is UTC.
            var gameData = new GameData
            {
                ID = _mainWindow.GenerateGameId(),
                Name = gameTitle,
                AppId = item.AppName,
                EpicNamespace = item.Namespace ?? string.Empty,
                EpicCatalogItemId = item.CatalogItemId ?? string.Empty,
                StoreContentType = item.StoreContentType ?? string.Empty,
                Platform = PlatformName,
                Status = status,
                CoverImagePath = coverImagePath ?? "pack://application:,,,/img/placeholder_portrait.png",
                RowThumbnailPath = rowThumbnailPath,
                HeaderImagePath = headerImagePath ?? "",
                CustomBackgroundImagePath = backgroundImagePath ?? "",
                BackgroundImagePath = backgroundImagePath ?? "",
                Developer = developer,
                Publisher = publisher,
                Genre = genre,
                ReleaseDate = releaseDate,
                ReleaseYear = releaseYear,
                LogoImagePath = logoImagePath ?? string.Empty,
                MetacriticScore = metacriticScore,
                GamePrice = gamePrice,
                GameWebsite = gameWebsite,
                LongDescription = description,
                Description = description,
                ControllerSupport = controllerSupport,
                GameMode = gameMode,
                SupportsPlayingTogether = playsTogether,
                GameModes = gameModes,
                NewsHeadline = newsHeadline,
                NewsLink = newsLink,
                LatestNewsDescription = latestNewsDescription,
                LatestArticleHeadline = latestArticleHeadline,
                LatestArticleLink = latestArticleLink,
                LatestArticleDescription = latestArticleDescription,
                NewsDate = newsDate,
                LatestArticleDate = latestArticleDate,
                ExecutablePath = "",
                UninstallerPath = "",
                DateInstalled = DateTime.Now.ToString("MM/dd/yyyy"),
                AddedTimestampUtc = DateTime.UtcNow,
                TimeInstalled = TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.Local).ToString("HH:mm"),
                CompletionTime = "",
                Path = gamePath,
                SizeInGB = sizeInGB,
                Action = isInstalled ? "PLAY" : "INSTALL",
                PlatformUsername = Credentials.ProfileName,
                PlatformCountry = Credentials.CountryCode,
                PlatformFlag = Credentials.CountryFlagUrl,
                PlatformMemberSince = Credentials.MemberSince,
                PlatformAvatar = !string.IsNullOrEmpty(Credentials.AvatarUrl) ? Credentials.AvatarUrl : "pack://application:,,,/img/epicgameslogo2.png",
                EpicUserId = Credentials.AccountId,
                PlaytimeMinutes = LookupPlaytimeMinutes(item.AppName)
            };

            return gameData;
        }

        /// <summary>
        /// Maps one library record to an item. Identity fields come from the record root. Title,
        /// texts, credits, release date, categories, Windows availability and key images come from
        /// an embedded catalogItem; without it, only the identity fields are set. Returns null when
        /// the app name is empty.
        /// </summary>
        private EpicLibraryItem? ParseLibraryRecord(JsonElement record)
        {
            var item = new EpicLibraryItem();

            if (record.TryGetProperty("appName", out var appNameEl))
                item.AppName = appNameEl.GetString() ?? "";

            if (record.TryGetProperty("catalogItemId", out var catalogItemIdEl))
                item.CatalogItemId = catalogItemIdEl.GetString() ?? "";

            if (record.TryGetProperty("namespace", out var namespaceEl))
                item.Namespace = namespaceEl.GetString() ?? "";

            // Parse catalog item metadata if available
            if (record.TryGetProperty("catalogItem", out var catalogItemEl))
            {
                // A null title falls back to the app name, which later counts as no real title and
                // triggers catalog enrichment.
                if (catalogItemEl.TryGetProperty("title", out var titleEl))
                    item.Title = titleEl.GetString() ?? item.AppName;

                if (catalogItemEl.TryGetProperty("description", out var descEl))
                    item.Description = descEl.GetString() ?? "";

                if (catalogItemEl.TryGetProperty("longDescription", out var longDescEl))
                    item.LongDescription = longDescEl.GetString() ?? "";

                if (catalogItemEl.TryGetProperty("developer", out var devEl))
                    item.Developer = devEl.GetString() ?? "";

                if (catalogItemEl.TryGetProperty("publisher", out var pubEl))
                    item.Publisher = pubEl.GetString() ?? "";

                // Parse releaseDate field (MM/dd/yyyy format)
                if (catalogItemEl.TryGetProperty("releaseDate", out var releaseDateEl))
                {
                    var releaseDateStr = releaseDateEl.GetString();
                    // Normalizes any string DateTime.TryParse accepts under the current culture to
                    // MM/dd/yyyy; unparsable text leaves ReleaseDate unset.
                    if (!string.IsNullOrEmpty(releaseDateStr) && DateTime.TryParse(releaseDateStr, out var date))
                        item.ReleaseDate = date.ToString("MM/dd/yyyy");
                }

                // Parse categories to determine if it's a game or DLC
                if (catalogItemEl.TryGetProperty("categories", out var categoriesEl))
                {
                    // Both flags are collected over all categories before a verdict is made,
                    // because one item can list base and add-on paths together.
                    bool hasBaseCategory = false;
                    bool hasAddonCategory = false;
                    foreach (var cat in categoriesEl.EnumerateArray())
                    {
                        if (cat.TryGetProperty("path", out var pathEl))
                        {
                            var path = pathEl.GetString() ?? "";
                            // Base paths must match exactly; a path such as "games/edition" alone
                            // does not count.
                            if (path == "games" || path == "applications" || path == "games/edition/base")
                            {
                                hasBaseCategory = true;
                            }
                            // Add-on detection is looser: any path starting with "addons" or
                            // containing "extras", in any case. Example: categories "games" and
                            // "addons/durable" set StoreContentType to "dlc" and leave IsGame
                            // false.
                            if (path.StartsWith("addons", StringComparison.OrdinalIgnoreCase) ||
                                path.IndexOf("digitalextras", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                path.IndexOf("extras", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                hasAddonCategory = true;
                            }
                        }
                    }

                    // An add-on path wins over a base path. An item with neither keeps IsGame
                    // false and gets no content type.
                    if (hasAddonCategory)
                    {
                        item.StoreContentType = "dlc";
                    }
                    else if (hasBaseCategory)
                    {
                        item.IsGame = true;
                    }
                }

                // Check whether a Windows release is available
                if (catalogItemEl.TryGetProperty("releaseInfo", out var releasesEl))
                {
                    // Stops at the first release listing the exact string "Windows"; other casings
                    // do not match.
                    foreach (var release in releasesEl.EnumerateArray())
                    {
                        if (release.TryGetProperty("platform", out var platformsEl))
                        {
                            foreach (var platform in platformsEl.EnumerateArray())
                            {
                                if (platform.GetString() == "Windows")
                                {
                                    item.IsWindows = true;
                                    break;
                                }
                            }
                        }
                        if (item.IsWindows) break;
                    }
                }

                // Parse keyImages for cover art, backgrounds, and logos
                ParseKeyImages(catalogItemEl, item);
            }

            // Uses the same empty-name rule as the caller's check, so an entry without an app name
            // never reaches the queue.
            return string.IsNullOrEmpty(item.AppName) ? null : item;
        }

        /// <summary>
        /// Fills up to four image URL slots from catalog keyImages. The first image of a matching
        /// type wins, and slots already filled are never overwritten, so catalog data cannot
        /// replace URLs taken from the library record.
        /// </summary>
        private static void ParseKeyImages(JsonElement catalogItem, EpicLibraryItem item)
        {
            if (!catalogItem.TryGetProperty("keyImages", out var keyImagesEl))
                return;

            foreach (var img in keyImagesEl.EnumerateArray())
            {
                if (!img.TryGetProperty("type", out var typeEl))
                    continue;

                var type = typeEl.GetString() ?? "";

                // Either tall type fills the portrait slot, whichever comes first in the array.
                if ((type == "DieselGameBoxTall" || type == "OfferImageTall") && string.IsNullOrEmpty(item.PortraitImageUrl))
                {
                    if (img.TryGetProperty("url", out var urlEl)) item.PortraitImageUrl = urlEl.GetString() ?? "";
                }
                else if ((type == "DieselGameBox" || type == "OfferImageWide") && string.IsNullOrEmpty(item.WideImageUrl))
                {
                    if (img.TryGetProperty("url", out var urlEl)) item.WideImageUrl = urlEl.GetString() ?? "";
                }
                else if (type == "DieselStoreFrontWide" && string.IsNullOrEmpty(item.WideImageUrl))
                {
                    // Fills the same wide slot as the two types above, so among the three types
                    // the first in array order wins.
                    if (img.TryGetProperty("url", out var urlEl)) item.WideImageUrl = urlEl.GetString() ?? "";
                }
                else if (type == "Thumbnail" && string.IsNullOrEmpty(item.ThumbnailUrl))
                {
                    if (img.TryGetProperty("url", out var urlEl)) item.ThumbnailUrl = urlEl.GetString() ?? "";
                }
                else if (type == "DieselGameBoxLogo" && string.IsNullOrEmpty(item.LogoImageUrl))
                {
                    // Logo URLs come only from this one type.
                    if (img.TryGetProperty("url", out var urlEl)) item.LogoImageUrl = urlEl.GetString() ?? "";
                }
            }
        }

        /// <summary>
        /// Enriches an item in place from the catalog's bulk item lookup and does nothing unless
        /// both namespace and catalog item id are set. Title and long description are overwritten
        /// when present; description, developer, publisher and release date are filled only when
        /// empty. Categories can set IsGame or mark DLC, and images fill empty slots. Every
        /// exception, including JSON parse errors, is swallowed.
        /// </summary>
        private async Task FetchCatalogMetadataAsync(EpicLibraryItem item, string accessToken)
        {
            if (string.IsNullOrEmpty(item.Namespace) || string.IsNullOrEmpty(item.CatalogItemId))
                return;

            try
            {
                // Country and locale are fixed to US and en-US, so titles and descriptions arrive
                // in that locale whatever the user's settings.
                string catalogApiUrl = $"{CatalogUrl}{item.Namespace}/bulk/items?id={item.CatalogItemId}&country=US&locale=en-US&includeMainGameDetails=true";
                // Same header reset as in library paging, for the same shared-client reason.
                _httpClient.DefaultRequestHeaders.Clear();
                _httpClient.DefaultRequestHeaders.Add("Authorization", $"bearer {accessToken}");

                var catResponse = await _httpClient.GetAsync(catalogApiUrl);
                if (catResponse.IsSuccessStatusCode)
                {
                    string catJson = await catResponse.Content.ReadAsStringAsync();
                    using var catDoc = JsonDocument.Parse(catJson);
                    // The response is an object keyed by catalog item id; a body without that key
                    // leaves the item untouched.
                    if (catDoc.RootElement.TryGetProperty(item.CatalogItemId, out var catItem))
                    {
                        // Title
                        if (catItem.TryGetProperty("title", out var titleEl))
                            item.Title = titleEl.GetString() ?? item.AppName;

                        // Description
                        if (string.IsNullOrEmpty(item.Description))
                            if (catItem.TryGetProperty("description", out var descEl))
                                item.Description = descEl.GetString() ?? "";

                        // Overwrites any long description already on the item, unlike the
                        // neighbouring fields, which are filled only when empty.
                        if (catItem.TryGetProperty("longDescription", out var longDescEl))
                            item.LongDescription = longDescEl.GetString() ?? "";

                        // Developer
                        if (string.IsNullOrEmpty(item.Developer))
                            if (catItem.TryGetProperty("developer", out var devEl))
                                item.Developer = devEl.GetString() ?? "";

                        // Publisher
                        if (string.IsNullOrEmpty(item.Publisher))
                            if (catItem.TryGetProperty("publisher", out var pubEl))
                                item.Publisher = pubEl.GetString() ?? "";

                        // ReleaseDate
                        if (string.IsNullOrEmpty(item.ReleaseDate))
                        {
                            // Same MM/dd/yyyy normalization as in ParseLibraryRecord.
                            if (catItem.TryGetProperty("releaseDate", out var relDateEl))
                            {
                                string? relDateStr = relDateEl.GetString();
                                if (!string.IsNullOrEmpty(relDateStr) && DateTime.TryParse(relDateStr, out var relDate))
                                    item.ReleaseDate = relDate.ToString("MM/dd/yyyy");
                            }
                        }

                        // Categories (for game filtering AND content-type extraction)
                        if (catItem.TryGetProperty("categories", out var catsEl))
                        {
                            // These flags only set values and never clear them. An item the
                            // library record marked as a game keeps IsGame true even when this
                            // pass marks it DLC, which is why both callers also test
                            // StoreContentType.
                            bool hasBase = false;
                            bool hasAddon = false;
                            foreach (var cat in catsEl.EnumerateArray())
                            {
                                if (cat.TryGetProperty("path", out var pEl))
                                {
                                    var p = pEl.GetString() ?? "";
                                    if (p == "games" || p == "applications" || p == "games/edition/base")
                                        hasBase = true;
                                    if (p.StartsWith("addons", StringComparison.OrdinalIgnoreCase) ||
                                        p.IndexOf("digitalextras", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        p.IndexOf("extras", StringComparison.OrdinalIgnoreCase) >= 0)
                                        hasAddon = true;
                                }
                            }
                            // Epic DLC items carry both `games` parent chains AND
                            // `addons/...` paths, so resolve to one verdict: an
                            // addon path is authoritative.
                            if (hasAddon) item.StoreContentType = "dlc";
                            else if (hasBase) item.IsGame = true;
                        }

                        // Parse keyImages from catalog if they are missing
                        ParseKeyImages(catItem, item);
                    }
                }
            }
            catch (Exception)
            {
                // Continue silently
            }
        }

        /// <summary>
        /// Makes sure one image exists at folder/baseName with a suitable extension and reports
        /// success. An existing file with any of the three extensions is reused as the target.
        /// Otherwise a HEAD probe picks the extension, and the cached downloader decides whether to
        /// write.
        /// </summary>
        private async Task<bool> TryDownloadImageAsync(string url, string folder, string baseName, bool requirePng)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            try
            {
                // Keep the wallpaper choices (portrait/wide/background) in the
                // formats Epic and Steam actually serve. PNG is still required for logos
                // because the UI uses logo images as transparent title/logo overlays.
                string? filePath = FindExistingImagePath(folder, baseName);
                // Reusing the existing path keeps one file per base name instead of, for example,
                // portrait.jpg next to portrait.png.
                if (filePath == null)
                {
                    // A null extension means the server reported a non-image type, or a non-PNG
                    // type where PNG is required; nothing is downloaded then.
                    string? ext = await ProbeImageExtensionAsync(url, requirePng).ConfigureAwait(false);
                    if (ext == null) return false;
                    filePath = Path.Combine(folder, baseName + ext);
                }

                var result = await CachedImageDownloader.EnsureAsync(url, filePath, "epic-art").ConfigureAwait(false);
                // Written, Unchanged and the enum's default value all count as success, so an
                // up-to-date file counts the same as a fresh download. Any other result, or an
                // exception, gives false.
                return result == default(CachedImageDownloader.ImageFetchResult)
                    || result == CachedImageDownloader.ImageFetchResult.Unchanged
                    || result == CachedImageDownloader.ImageFetchResult.Written;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same png, jpg, webp order as FindExistingFile in ProcessGameAsync.
        /// </summary>
        private static string? FindExistingImagePath(string folder, string baseName)
        {
            string[] exts = { ".png", ".jpg", ".webp" };
            foreach (var ext in exts)
            {
                string path = Path.Combine(folder, baseName + ext);
                if (File.Exists(path)) return path;
            }
            return null;
        }

        /// <summary>
        /// Picks a local extension from a HEAD request's Content-Type. Example: image/webp gives
        /// ".webp", image/jpeg or image/gif gives ".jpg", and text/html gives null; with
        /// requirePng, image/jpeg gives null. If the HEAD is rejected, has no type or throws, it
        /// guesses ".png" for logos and ".jpg" otherwise instead of failing.
        /// </summary>
        private async Task<string?> ProbeImageExtensionAsync(string url, bool requirePng)
        {
            string fallbackExt = requirePng ? ".png" : ".jpg";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, url);
                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                if (!response.IsSuccessStatusCode) return fallbackExt;

                string? contentType = response.Content.Headers.ContentType?.MediaType;
                if (string.IsNullOrEmpty(contentType)) return fallbackExt;
                // The prefix check is case-sensitive, and only the exact lowercase values
                // "image/png" and "image/webp" map to their own extensions.
                if (!contentType.StartsWith("image/")) return null;

                string ext = contentType switch
                {
                    "image/png" => ".png",
                    "image/webp" => ".webp",
                    _ => ".jpg"
                };
                if (requirePng && ext != ".png") return null;
                return ext;
            }
            catch
            {
                return fallbackExt;
            }
        }

        /// <summary>
        /// Gathers up to three descriptions: Epic's long or short text, Steam's description for the
        /// first store-search hit, and IGDB's summary for the first search hit. Each remote source
        /// falls back to empty on any failure. After HTML is stripped, the longest text wins, and
        /// ties keep the earlier source in the order Epic, Steam, IGDB. Example: lengths 120, 900
        /// and 300 pick Steam; if all are empty, it returns "No description available.".
        /// </summary>
        private async Task<string> FetchBestDescriptionAsync(string gameTitle, EpicLibraryItem item)
        {
            string epicDescription = !string.IsNullOrEmpty(item.LongDescription) ? item.LongDescription : item.Description;
            string steamDescription = "";
            string igdbDescription = "";

            // Fetch Steam description
            try
            {
                // Searches by title and takes the first result, so whichever game ranks first
                // supplies the description.
                string searchUrl = $"https://store.steampowered.com/api/storesearch/?term={Uri.EscapeDataString(gameTitle)}&l=english&cc=US";
                // Cleared so the Epic bearer token set earlier on the shared client is not sent to
                // Steam.
                _httpClient.DefaultRequestHeaders.Clear();
                var searchResponse = await _httpClient.GetAsync(searchUrl);
                if (searchResponse.IsSuccessStatusCode)
                {
                    string searchJson = await searchResponse.Content.ReadAsStringAsync();
                    using var searchDoc = JsonDocument.Parse(searchJson);
                    var root = searchDoc.RootElement;
                    if (root.TryGetProperty("items", out var items) && items.GetArrayLength() > 0)
                    {
                        var firstMatch = items.EnumerateArray().First();
                        var steamAppId = firstMatch.GetProperty("id").GetInt32();

                        // Short pause between the search and details requests to the same store
                        // API.
                        await Task.Delay(100);

                        string detailsUrl = $"http://store.steampowered.com/api/appdetails?appids={steamAppId}&l=english&cc=us";
                        var detailsResponse = await _httpClient.GetAsync(detailsUrl);
                        if (detailsResponse.IsSuccessStatusCode)
                        {
                            string detailsJson = await detailsResponse.Content.ReadAsStringAsync();
                            using var detailsDoc = JsonDocument.Parse(detailsJson);
                            var detailsRoot = detailsDoc.RootElement;

                            // The details response is an object keyed by the app id as a string,
                            // with a success flag that gates the data block.
                            if (detailsRoot.TryGetProperty(steamAppId.ToString(), out var appEl))
                            {
                                if (appEl.TryGetProperty("success", out var successEl) && successEl.GetBoolean())
                                {
                                    if (appEl.TryGetProperty("data", out var dataEl))
                                    {
                                        if (dataEl.TryGetProperty("detailed_description", out var detailedEl))
                                            steamDescription = detailedEl.GetString() ?? "";
                                        // The short description is used only when the detailed one
                                        // is missing or empty.
                                        if (string.IsNullOrEmpty(steamDescription) && dataEl.TryGetProperty("short_description", out var shortEl))
                                            steamDescription = shortEl.GetString() ?? "";
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Fetch IGDB description
            try
            {
                _httpClient.DefaultRequestHeaders.Clear();
                // A new client-credentials token is requested on every call, so each game's
                // description lookup adds a round trip to Twitch.
                var tokenResponse = await _httpClient.PostAsync($"https://id.twitch.tv/oauth2/token?client_id={TwitchClientId}&client_secret={TwitchClientSecret}&grant_type=client_credentials", null);
                if (tokenResponse.IsSuccessStatusCode)
                {
                    string tokenJson = await tokenResponse.Content.ReadAsStringAsync();
                    using var tokenDoc = JsonDocument.Parse(tokenJson);
                    var tokenRoot = tokenDoc.RootElement;
                    if (tokenRoot.TryGetProperty("access_token", out var tokenEl))
                    {
                        string token = tokenEl.GetString() ?? "";
                        if (!string.IsNullOrEmpty(token))
                        {
                            using var req = new HttpRequestMessage(HttpMethod.Post, "https://api.igdb.com/v4/games");
                            req.Headers.Add("Client-ID", TwitchClientId);
                            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                            // Asks IGDB for the summary field of at most one game matching the
                            // title.
                            req.Content = new StringContent($@"search ""{gameTitle}""; fields summary; limit 1;", Encoding.UTF8, "text/plain");
                            var igdbResponse = await _httpClient.SendAsync(req);
                            if (igdbResponse.IsSuccessStatusCode)
                            {
                                string igdbJson = await igdbResponse.Content.ReadAsStringAsync();
                                using var igdbDoc = JsonDocument.Parse(igdbJson);
                                var igdbRoot = igdbDoc.RootElement;
                                // An empty result array yields a default element whose kind is
                                // Undefined, which the next check treats as no match.
                                var firstGame = igdbRoot.EnumerateArray().FirstOrDefault();
                                if (firstGame.ValueKind != JsonValueKind.Undefined && firstGame.TryGetProperty("summary", out var summaryEl))
                                    igdbDescription = summaryEl.GetString() ?? "";
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Strip HTML tags from all descriptions before comparison/use
            epicDescription = Helpers.UtilityHelpers.StripHtmlTags(epicDescription);
            // Stripping happens before lengths are compared, so HTML tags do not count toward a
            // store description's length.
            steamDescription = Helpers.UtilityHelpers.StripHtmlTags(steamDescription);
            igdbDescription = Helpers.UtilityHelpers.StripHtmlTags(igdbDescription);

            string bestDescription = epicDescription;
            if (steamDescription.Length > bestDescription.Length) bestDescription = steamDescription;
            if (igdbDescription.Length > bestDescription.Length) bestDescription = igdbDescription;

            return !string.IsNullOrEmpty(bestDescription) ? bestDescription : "No description available.";
        }

        /// <summary>
        /// Returns "N/A" for names not in the install map; ProcessGameAsync calls it only for
        /// installed names.
        /// </summary>
        private string GetEpicGameInstallPath(string appName)
        {
            if (_epicInstallationMap.TryGetValue(appName, out var info))
            {
                return info.InstallPath;
            }
            return "N/A";
        }

        /// <summary>
        /// Loads minutes for all artifacts in one call. A non-Ok result or an exception leaves the
        /// previous map in place.
        /// </summary>
        private async Task LoadEpicPlaytimeMapAsync(string accountId, string accessToken)
        {
            try
            {
                var result = await new EpicPlaytimeClient().FetchAllMinutesAsync(accountId, accessToken);
                if (result.Ok)
                    _playtimeByArtifact = result.MinutesByArtifact;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unknown names, empty names, and zero or negative minutes all come back as 0.
        /// </summary>
        private double LookupPlaytimeMinutes(string appName)
        {
            if (!string.IsNullOrEmpty(appName) && _playtimeByArtifact.TryGetValue(appName, out var minutes) && minutes > 0)
                return minutes;
            return 0;
        }

        /// <summary>
        /// Delegates to the imaging helper; exceptions propagate to the caller's try block.
        /// </summary>
        private string? GenerateFallbackLogo(string backgroundPath, string gameName, string imgFolder)
            => Helpers.Imaging.FallbackLogoGenerator.Generate(backgroundPath, gameName, imgFolder);

        /// <summary>
        /// Looks up the title in Steam's store search and tries two portrait capsule URLs for the
        /// first hit, stopping at the first one that downloads. Returns false when there is no hit,
        /// the search fails, or anything throws.
        /// </summary>
        private async Task<bool> TryFetchCoverFromSteamAsync(string gameTitle, string imageFolder)
        {
            try
            {
                string searchUrl = $"https://store.steampowered.com/api/storesearch/?term={Uri.EscapeDataString(gameTitle)}&l=english&cc=US";
                _httpClient.DefaultRequestHeaders.Clear();
                var searchResponse = await _httpClient.GetAsync(searchUrl);
                if (!searchResponse.IsSuccessStatusCode) return false;

                string searchJson = await searchResponse.Content.ReadAsStringAsync();
                using var searchDoc = JsonDocument.Parse(searchJson);
                var root = searchDoc.RootElement;
                if (!root.TryGetProperty("items", out var items) || items.GetArrayLength() == 0)
                    return false;

                var firstMatch = items.EnumerateArray().First();
                var steamAppId = firstMatch.GetProperty("id").GetInt32();

                // Try vertical library capsule first (600x900 - portrait cover art format)
                string portraitUrl = $"https://steamcdn-a.akamaihd.net/steam/apps/{steamAppId}/library_600x900_2x.jpg";
                // The 2x capsule is tried first; the plain 600x900 capsule is the second try.
                if (await TryDownloadImageAsync(portraitUrl, imageFolder, "portrait", requirePng: false))
                    return true;

                // Try standard library portrait capsule
                string capsuleUrl = $"https://cdn.akamai.steamstatic.com/steam/apps/{steamAppId}/library_600x900.jpg";
                if (await TryDownloadImageAsync(capsuleUrl, imageFolder, "portrait", requirePng: false))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Finds the first SteamGridDB autocomplete match for the title, lists its 600x900 grids,
        /// and downloads the first grid URL that succeeds as "portrait". Any failed request or
        /// empty result ends with false.
        /// </summary>
        private async Task<bool> TryFetchCoverFromSteamGridDbAsync(string gameTitle, string imageFolder)
        {
            try
            {
                // The key is sent as a bearer token on both requests and is set per request, not
                // on the shared client's defaults.
                string sgdbApiKey = ApiKeyStore.SteamGridDbApiKey;
                string searchUrl = $"https://www.steamgriddb.com/api/v2/search/autocomplete/{Uri.EscapeDataString(gameTitle)}";

                using var searchRequest = new HttpRequestMessage(HttpMethod.Get, searchUrl);
                searchRequest.Headers.Add("Authorization", $"Bearer {sgdbApiKey}");

                var searchResponse = await _httpClient.SendAsync(searchRequest);
                if (!searchResponse.IsSuccessStatusCode) return false;

                string searchJson = await searchResponse.Content.ReadAsStringAsync();
                using var searchDoc = JsonDocument.Parse(searchJson);
                var root = searchDoc.RootElement;
                if (!root.TryGetProperty("data", out var data) || data.GetArrayLength() == 0)
                    return false;

                var firstMatch = data.EnumerateArray().First();
                // Only the top autocomplete match is used; later matches are not tried.
                var sgdbGameId = firstMatch.GetProperty("id").GetInt32();

                // Search for vertical portrait covers (600x900 - 2:3 aspect ratio)
                string gridsUrl = $"https://www.steamgriddb.com/api/v2/grids/game/{sgdbGameId}?dimensions=600x900";

                using var gridsRequest = new HttpRequestMessage(HttpMethod.Get, gridsUrl);
                gridsRequest.Headers.Add("Authorization", $"Bearer {sgdbApiKey}");

                var gridsResponse = await _httpClient.SendAsync(gridsRequest);
                if (!gridsResponse.IsSuccessStatusCode) return false;

                string gridsJson = await gridsResponse.Content.ReadAsStringAsync();
                using var gridsDoc = JsonDocument.Parse(gridsJson);
                var gridsRoot = gridsDoc.RootElement;
                if (!gridsRoot.TryGetProperty("data", out var gridsData) || gridsData.GetArrayLength() == 0)
                    return false;

                // Download any of the search results and let HTTP Content-Type decide the local extension.
                foreach (var grid in gridsData.EnumerateArray())
                {
                    if (grid.TryGetProperty("url", out var urlEl))
                    {
                        string? gridUrl = urlEl.GetString();
                        if (!string.IsNullOrEmpty(gridUrl))
                        {
                            // Grids are tried in the order returned; when a download fails, for
                            // example because its HEAD reports a non-image type, the next grid is
                            // tried.
                            if (await TryDownloadImageAsync(gridUrl, imageFolder, "portrait", requirePng: false))
                                return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }

    }
}
