/*
 * Builds game entries for the Valdemex platform by merging the locally installed games with the
 * owned-games library cache, then turning each entry into a fully populated GameData record.
 * FetchGameListAsync must run first. It fills the shared list, resets the cursor, loads any resume
 * state and, when a ticket is present, fetches playtime stats by space id. After that,
 * GetNextGameAsync is called repeatedly. It walks the list, skips ids that were already added, and
 * hands each remaining game to ProcessGameAsync. ProcessGameAsync resolves a display title,
 * collects art into a per-title image folder, and gathers descriptions, dates and store metadata
 * from several web sources, treating every source as optional.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Stateful provider: one instance holds the merged game list, the cursor and the stats map
    /// between the list fetch and the per-game calls, so it serves one add session at a time.
    /// </summary>
    public class ValdemexGameProvider : IPlatformGameProvider
    {
        private readonly MainWindow _mainWindow;
        /// <summary>
        /// One client per provider with a 60-second timeout. Several methods clear its
        /// DefaultRequestHeaders before a Steam request, so per-request headers are set on
        /// HttpRequestMessage objects instead of on the client.
        /// </summary>
        private readonly HttpClient _httpClient;

        /// <summary>
        /// Used as the client id for the Twitch token request and again as the IGDB Client-ID
        /// header, so both calls depend on the same stored key.
        /// </summary>
        internal static string TwitchClientId => EvmeRen.Helpers.ApiKeyStore.IgdbClientId;
        internal static string TwitchClientSecret => EvmeRen.Helpers.ApiKeyStore.IgdbClientSecret;

        public string PlatformName => "Valdemex";

        /// <summary>
        /// Progress callback that receives the localized "waiting for cover art" and "fetching
        /// details" texts for each game; it may be left null.
        /// </summary>
        public Action<string>? OnStep { get; set; }

        public PlatformCredentials Credentials { get; }
        /// <summary>
        /// Subtracts the whole already-added set from what is left past the cursor, clamped at
        /// zero. Example: 20 games, cursor at 5 and 3 already-added ids gives 20 - 5 - 3 = 12.
        /// </summary>
        public int RemainingCount => Math.Max(0, _ownedGames.Count - _currentIndex - _alreadyAddedIds.Count);
        /// <summary>
        /// True while the cursor has not passed the end of the list, including entries that
        /// GetNextGameAsync will later skip as already added.
        /// </summary>
        public bool HasMore => _currentIndex < _ownedGames.Count;

        public IReadOnlyList<(string Name, string Id)> FetchedIdentities
        {
            get
            {
                // Builds a fresh snapshot on each read with the same order as the merged list. A
                // null name or id becomes an empty string, so the count always equals the number
                // of merged entries.
                var s = new List<(string Title, string Id)>(_ownedGames.Count);
                foreach (var g in _ownedGames) s.Add((g.Name ?? "", g.RenvitoId ?? ""));
                return s;
            }
        }

        /// <summary>
        /// Merged list in processing order: installed games first, then owned games that are not
        /// installed. It is replaced wholesale by FetchGameListAsync.
        /// </summary>
        private List<Models.ValdemexOwnedGame> _ownedGames = new();
        /// <summary>
        /// Ids skipped by GetNextGameAsync, compared without regard to case. It is only replaced
        /// when a resume state is in progress; otherwise it keeps its current contents.
        /// </summary>
        private HashSet<string> _alreadyAddedIds = new();
        /// <summary>
        /// Index of the next entry GetNextGameAsync will look at. It is advanced before the game is
        /// processed, so a game that fails is not retried.
        /// </summary>
        private int _currentIndex;

        /// <summary>
        /// Playtime stats keyed by space id, read in ProcessGameAsync. It stays empty, or keeps its
        /// previous contents, when there is no ticket or the stats request fails.
        /// </summary>
        private Dictionary<string, EvmeRen.Services.Platform.Valdemex.ValdemexPlaytimeFetcher.VallaraGameStats> _statsBySpaceId = new(StringComparer.OrdinalIgnoreCase);

        public ValdemexGameProvider(MainWindow mainWindow, PlatformCredentials credentials)
        {
            _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
            Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
            // Null checks fail fast here, so later code can dereference _mainWindow and
            // Credentials without guards.
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        }

        /// <summary>
        /// Produces the ordered game list and the counts for the progress UI. It must complete
        /// before GetNextGameAsync, because it sets the list, the cursor and the skip set that
        /// method relies on.
        /// </summary>
        public async Task<PlatformGameList> FetchGameListAsync(PlatformResumeState resumeState)
        {
            // Installed games are indexed by id, ignoring case. The first entry for an id wins and
            // later duplicates are dropped, which keeps TryGetValue below unambiguous.
            var installed = EvmeRen.Helpers.ValdemexHelper.GetInstalledGames() ?? new List<Models.ValdemexInstalledGame>();
            var installedById = new Dictionary<string, Models.ValdemexInstalledGame>(StringComparer.OrdinalIgnoreCase);
            foreach (var ig in installed)
            {
                if (ig != null && !string.IsNullOrEmpty(ig.RenvitoId) && !installedById.ContainsKey(ig.RenvitoId))
                    installedById[ig.RenvitoId] = ig;
            }

            var owned = EvmeRen.Helpers.ValdemexLibraryCacheReader.GetOwnedGames() ?? new List<Models.ValdemexOwnedGame>();
            var merged = new List<Models.ValdemexOwnedGame>();
            var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // With an empty library cache, the installed games alone form the list, each marked
            // installed and de-duplicated through seenIds.
            if (owned.Count == 0)
            {
                foreach (var ig in installed)
                {
                    if (ig == null || string.IsNullOrEmpty(ig.RenvitoId) || !seenIds.Add(ig.RenvitoId)) continue;
                    merged.Add(new Models.ValdemexOwnedGame
                    {
                        RenvitoId = ig.RenvitoId,
                        Name = ig.DisplayName ?? "",
                        IsInstalled = true,
                        InstallDir = ig.InstallDir ?? "",
                        PrimaryExePath = ig.PrimaryExePath ?? ""
                    });
                }
            }
            else
            {
                // Owned games are split by whether an installed entry matches their id. Matched
                // games take the install directory and executable path from the installed record,
                // mutating the owned objects in place.
                var installedOwned = new List<Models.ValdemexOwnedGame>();
                var uninstalledOwned = new List<Models.ValdemexOwnedGame>();
                foreach (var og in owned)
                {
                    if (og == null || string.IsNullOrEmpty(og.RenvitoId) || !seenIds.Add(og.RenvitoId)) continue;

                    if (installedById.TryGetValue(og.RenvitoId, out var match) && match != null)
                    {
                        og.IsInstalled = true;
                        og.InstallDir = match.InstallDir ?? "";
                        og.PrimaryExePath = match.PrimaryExePath ?? "";
                        installedOwned.Add(og);
                    }
                    else
                    {
                        og.IsInstalled = false;
                        uninstalledOwned.Add(og);
                    }
                }

                // Installed games that the library cache does not list are still added. They go
                // after the matched installed games but ahead of every uninstalled one.
                foreach (var ig in installed)
                {
                    if (ig == null || string.IsNullOrEmpty(ig.RenvitoId) || seenIds.Contains(ig.RenvitoId)) continue;
                    // Guards against an id that appears twice in the installed list. The first
                    // occurrence claims it in seenIds, so the second is skipped.
                    if (!seenIds.Add(ig.RenvitoId)) continue;
                    installedOwned.Add(new Models.ValdemexOwnedGame
                    {
                        RenvitoId = ig.RenvitoId,
                        Name = ig.DisplayName ?? "",
                        IsInstalled = true,
                        InstallDir = ig.InstallDir ?? "",
                        PrimaryExePath = ig.PrimaryExePath ?? ""
                    });
                }

                // Final order is matched-installed, then installed-only, then uninstalled.
                // GetNextGameAsync follows this order, so playable games are added first.
                merged.AddRange(installedOwned);
                merged.AddRange(uninstalledOwned);
            }

            _ownedGames = merged;

            var alreadyAdded = 0;
            // Resume only applies to an unfinished run. The saved ids feed the skip set and the
            // saved count is reported back unchanged.
            if (resumeState != null && resumeState.IsInProgress)
            {
                _alreadyAddedIds = new HashSet<string>(resumeState.AddedGameIds, StringComparer.OrdinalIgnoreCase);
                alreadyAdded = resumeState.AddedCount;
            }

            // The cursor restarts at zero even on resume; already-added games are skipped by id
            // rather than by position.
            _currentIndex = 0;

            // Stats need the session ticket, and are only requested for games that carry a
            // non-blank space id; games without one simply get zero playtime later.
            if (!string.IsNullOrWhiteSpace(Credentials.Ticket))
            {
                var spaceIds = _ownedGames.Where(g => g != null && !string.IsNullOrWhiteSpace(g.SpaceId))
                                           .Select(g => g.SpaceId).ToList();
                if (spaceIds.Count > 0)
                {
                    try
                    {
                        // A failure here is swallowed, so the list fetch still succeeds and each
                        // game just ends up with zero playtime.
                        _statsBySpaceId = await EvmeRen.Services.Platform.Valdemex.ValdemexPlaytimeFetcher
                            .FetchAsync(Credentials.Ticket, Credentials.SessionId, spaceIds)
                            .ConfigureAwait(false);
                    }
                    catch { /* playtime is best-effort */ }
                }
            }

            // TotalGames counts every merged entry, including ones that will be skipped as already
            // added.
            return new PlatformGameList
            {
                TotalGames = _ownedGames.Count,
                AlreadyAdded = alreadyAdded
            };
        }

        /// <summary>
        /// Returns the next game that produced data, or null once the list is exhausted. Callers
        /// loop until null.
        /// </summary>
        public async Task<GameAddResult?> GetNextGameAsync()
        {
            while (_currentIndex < _ownedGames.Count)
            {
                // Advancing before the await means the same index is never handed out twice, even
                // when processing throws.
                var idx = _currentIndex++;
                var game = _ownedGames[idx];

                // Null entries, entries without an id and ids in the skip set are passed over
                // without any network work.
                if (game == null || string.IsNullOrEmpty(game.RenvitoId) || _alreadyAddedIds.Contains(game.RenvitoId))
                    continue;

                try
                {
                    var gameData = await ProcessGameAsync(game);
                    // A null result means no usable title could be derived; the loop moves on to
                    // the next entry.
                    if (gameData == null) continue;

                    return new GameAddResult
                    {
                        GameData = gameData,
                        IsInstalled = game.IsInstalled,
                        PlatformGameId = game.RenvitoId,
                        WasSkipped = false
                    };
                }
                catch (Exception ex)
                {
                    // A failure for one game is logged as a breadcrumb and skipped, so one bad
                    // entry cannot stop the whole run.
                    EvmeRen.Helpers.CrashLogger.Breadcrumb($"ValdemexGameProvider.GetNextGameAsync: failed to add '{game?.Name}' (renviTo id '{game?.RenvitoId}'): {ex.Message}");
                    continue;
                }
            }

            // Reached only after the cursor passes the end of the list.
            return null;
        }

        /// <summary>
        /// Resolves a title, gathers art, description, dates and store metadata, and assembles a
        /// GameData. It returns null only when neither a name nor an install directory gives a
        /// title. Every network step has its own catch and fallback value.
        /// </summary>
        private async Task<GameData?> ProcessGameAsync(Models.ValdemexOwnedGame game)
        {
            // Title source order: the trimmed owned name, then the last segment of the install
            // directory, then empty.
            var baseName = !string.IsNullOrWhiteSpace(game.Name)
                ? game.Name.Trim()
                : !string.IsNullOrWhiteSpace(game.InstallDir)
                    ? new DirectoryInfo(game.InstallDir).Name
                    : "";

            // An empty base name cannot be searched or turned into a folder name, so the game is
            // dropped.
            if (string.IsNullOrWhiteSpace(baseName)) return null;

            var folderName = baseName;

            // Read only when the directory exists on disk; any IO error leaves it empty, which
            // disables the check further down.
            var installFolderName = string.Empty;
            try
            {
                if (!string.IsNullOrWhiteSpace(game.InstallDir) && Directory.Exists(game.InstallDir))
                    installFolderName = new DirectoryInfo(game.InstallDir).Name?.Trim() ?? string.Empty;
            }
            catch { installFolderName = string.Empty; }

            var gameTitle = folderName;
            try
            {
                // The Steam store name replaces the base name only when the search finds a
                // plausible match; otherwise the base name stays.
                var canonical = await TryFetchCanonicalTitleFromSteamAsync(folderName);
                if (!string.IsNullOrWhiteSpace(canonical))
                    gameTitle = canonical.Trim();
            }
            catch { }

            // If the on-disk folder name is not plausibly the same title as the resolved one, the
            // folder name wins. This keeps a loose store match from renaming an installed game.
            if (installFolderName.Length > 0 &&
                !EvmeRen.Helpers.StoreTitleMatch.IsPlausibleSameTitle(installFolderName, gameTitle))
            {
                gameTitle = installFolderName;
            }

            // Characters invalid in file names become underscores; for example "Game: Part 2"
            // becomes "Game_ Part 2". If the result is blank, the base name is sanitized the same
            // way instead.
            var safeGameName = string.Join("_", gameTitle.Split(Path.GetInvalidFileNameChars())).Trim();
            if (string.IsNullOrWhiteSpace(safeGameName))
                safeGameName = string.Join("_", folderName.Split(Path.GetInvalidFileNameChars())).Trim();

            // Art lives under the application directory in data/img/<safe name>. Two games whose
            // titles sanitize to the same name share one folder and its images.
            var imageFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeGameName);
            Directory.CreateDirectory(imageFolder);

            var coverStep = string.Format(LocalizationManager.Tr("WAITING FOR COVER ART FOR {0}"), gameTitle);
            OnStep?.Invoke(coverStep);
            CrashLogger.Breadcrumb(coverStep);

            var hasPortrait = false;
            // The general image fetcher runs first. The folder is then checked for a portrait
            // file, and the Steam and SteamGridDB fallbacks only run when none is found.
            try { await GameImageFetcher.FetchAsync(gameTitle); } catch { }

            // Cover fallback chain: a portrait already in the folder counts as found; otherwise
            // Steam library art is tried, then SteamGridDB grids.
            if (FindImagePath(imageFolder, "portrait") == null)
            {
                try { hasPortrait = await TryFetchCoverFromSteamAsync(gameTitle, imageFolder); } catch { }
            }
            else
            {
                hasPortrait = true;
            }

            // The folder is checked again, so a portrait written by an earlier step stops the
            // SteamGridDB request even when the Steam call returned false.
            if (!hasPortrait && FindImagePath(imageFolder, "portrait") == null)
            {
                try { await TryFetchCoverFromSteamGridDbAsync(gameTitle, imageFolder); } catch { }
            }

            var coverImagePath = FindImagePath(imageFolder, "portrait");
            var headerImagePath = FindImagePath(imageFolder, "wide");
            var backgroundImagePath = FindImagePath(imageFolder, "background");
            var logoImagePath = FindImagePath(imageFolder, "logo");

            string? rowThumbnailPath = null;
            // Thumbnail source priority is cover, then background, then header, each taken only if
            // the file still exists.
            var thumbnailSource = coverImagePath;
            if (string.IsNullOrEmpty(thumbnailSource) || !File.Exists(thumbnailSource))
                thumbnailSource = backgroundImagePath;
            if (string.IsNullOrEmpty(thumbnailSource) || !File.Exists(thumbnailSource))
                thumbnailSource = headerImagePath;
            if (!string.IsNullOrEmpty(thumbnailSource) && File.Exists(thumbnailSource))
            {
                try
                {
                    rowThumbnailPath = EvmeRen.Services.Platform.ImageStorageService.GenerateAndSaveRowThumbnail(thumbnailSource, gameTitle);
                }
                catch { }
            }

            // A logo is generated from the background only when no logo file exists and a
            // background does.
            if (logoImagePath == null && backgroundImagePath != null)
            {
                try { logoImagePath = GenerateFallbackLogo(backgroundImagePath, gameTitle, imageFolder); } catch { }
            }

            // Header falls back to a packaged placeholder image, so the HeaderImagePath assigned
            // below is never empty.
            if (string.IsNullOrEmpty(headerImagePath))
                headerImagePath = "pack://application:,,,/img/placeholder_wide.png";

            var detailsStep = string.Format(LocalizationManager.Tr("FETCHING DETAILS FOR {0}"), gameTitle);
            OnStep?.Invoke(detailsStep);
            CrashLogger.Breadcrumb(detailsStep);
            string bestDescription;
            // FetchBestDescriptionAsync already returns a default text on its own; this catch
            // covers anything that escapes it.
            try { bestDescription = await FetchBestDescriptionAsync(gameTitle); }
            catch { bestDescription = "No description available."; }

            // "N/A" and an empty year mark the release date as unknown. The metadata step below
            // tests for exactly these values before filling them in.
            var releaseDate = "N/A";
            var releaseYear = "";
            try
            {
                var (fallbackReleaseDate, fallbackReleaseYear) =
                    await EvmeRen.Services.Platform.ReleaseDateFallbackService.FetchReleaseDateWithFallbackAsync(gameTitle, "", "");
                // An "N/A" from the fallback service is kept as "N/A", so the store metadata below
                // still gets a chance to supply a date.
                releaseDate = !string.IsNullOrEmpty(fallbackReleaseDate) && fallbackReleaseDate != "N/A" ? fallbackReleaseDate : "N/A";
                releaseYear = !string.IsNullOrEmpty(fallbackReleaseYear) ? fallbackReleaseYear : "";
            }
            catch { }

            var developer = "N/A";
            var publisher = "N/A";
            var genre = "N/A";
            var metacriticScore = "N/A";
            var gamePrice = "N/A";
            var gameWebsite = "N/A";
            var controllerSupport = "";
            var gameMode = "N/A";
            var playsTogether = false;
            var gameModes = "";
            var newsHeadline = "";
            var newsLink = "";
            var latestNewsDescription = "";
            var latestArticleHeadline = "";
            var latestArticleLink = "";
            var latestArticleDescription = "";
            var newsDate = DateTime.MinValue;
            var latestArticleDate = DateTime.MinValue;
            try
            {
                var steamDetails = await GameMetadataResolver.FetchAsync(gameTitle);
                if (steamDetails != null)
                {
                    if (!string.IsNullOrEmpty(steamDetails.Developer))
                        developer = steamDetails.Developer;
                    if (!string.IsNullOrEmpty(steamDetails.Publisher))
                        publisher = steamDetails.Publisher;
                    if (!string.IsNullOrEmpty(steamDetails.Genre))
                        genre = steamDetails.Genre;
                    // The metadata release date is used only when the fallback service gave none.
                    if ((string.IsNullOrEmpty(releaseDate) || releaseDate == "N/A") &&
                        !string.IsNullOrEmpty(steamDetails.ReleaseDate))
                    {
                        releaseDate = steamDetails.ReleaseDate;
                        if (string.IsNullOrEmpty(releaseYear))
                        {
                            // Extracts a standalone four-digit year from the date text; for
                            // example "14 Mar, 2019" gives "2019". With no match the year stays
                            // empty.
                            var yearMatch = System.Text.RegularExpressions.Regex.Match(steamDetails.ReleaseDate, @"\b(\d{4})\b");
                            if (yearMatch.Success) releaseYear = yearMatch.Groups[1].Value;
                        }
                    }
                    if (!string.IsNullOrEmpty(steamDetails.MetacriticScore))
                        metacriticScore = steamDetails.MetacriticScore;
                    if (!string.IsNullOrEmpty(steamDetails.GamePrice))
                        gamePrice = steamDetails.GamePrice;
                    if (!string.IsNullOrEmpty(steamDetails.GameWebsite))
                        gameWebsite = steamDetails.GameWebsite;
                    if (!string.IsNullOrEmpty(steamDetails.ControllerSupport))
                        controllerSupport = steamDetails.ControllerSupport;
                    if (!string.IsNullOrEmpty(steamDetails.GameMode))
                        gameMode = steamDetails.GameMode;
                    if (steamDetails.SupportsPlayingTogether)
                        playsTogether = true;
                    if (!string.IsNullOrWhiteSpace(steamDetails.GameModes))
                        gameModes = steamDetails.GameModes;
                    // News and article fields are copied as returned, without the empty checks
                    // used for the other fields, so they may be null or empty.
                    newsHeadline = steamDetails.NewsHeadline;
                    newsLink = steamDetails.NewsLink;
                    latestNewsDescription = steamDetails.LatestNewsDescription;
                    latestArticleHeadline = steamDetails.LatestArticleHeadline;
                    latestArticleLink = steamDetails.LatestArticleLink;
                    latestArticleDescription = steamDetails.LatestArticleDescription;
                    newsDate = steamDetails.NewsDate;
                    latestArticleDate = steamDetails.LatestArticleDate;
                }
            }
            catch { }

            // Uninstalled games get empty path and executable and the INSTALL action; installed
            // ones get PLAY.
            var isInstalled = game.IsInstalled;
            var gamePath = isInstalled ? (game.InstallDir ?? "") : "";
            var executablePath = isInstalled ? (game.PrimaryExePath ?? "") : "";
            var status = isInstalled ? "INSTALLED" : "NOT INSTALLED";
            var action = isInstalled ? "PLAY" : "INSTALL";

            var sizeInGB = "";
            if (isInstalled && !string.IsNullOrEmpty(gamePath))
            {
                try
                {
                    var dirInfo = new DirectoryInfo(gamePath);
                    if (dirInfo.Exists)
                    {
                        // Sums every file under the install directory recursively. A permission or
                        // IO error anywhere aborts the sum and leaves the size empty.
                        long totalBytes = dirInfo.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
                        double sizeGb = totalBytes / (1024.0 * 1024.0 * 1024.0);
                        // Sizes of at least 1 GiB show two decimals in GB, smaller ones whole MB.
                        // For example 3,221,225,472 bytes gives "3.00 GB" and 536,870,912 bytes
                        // gives "512 MB".
                        sizeInGB = sizeGb >= 1.0 ? $"{sizeGb:F2} GB" : $"{totalBytes / (1024.0 * 1024.0):F0} MB";
                    }
                }
                catch { }
            }

            // Playtime is looked up by space id; games without one, or with no stats entry, report
            // zero minutes.
            var vallaraSpaceId = game.SpaceId ?? "";
            var vallaraPlaytimeMinutes = 0;
            if (!string.IsNullOrWhiteSpace(vallaraSpaceId) &&
                _statsBySpaceId.TryGetValue(vallaraSpaceId, out var vallaraStats))
            {
                vallaraPlaytimeMinutes = vallaraStats.PlaytimeMinutes;
            }

            // GameData.AppId holds the platform id, which is also returned as PlatformGameId.
            // Missing art paths are replaced by packaged placeholders or empty strings, and the
            // install date and time are filled only for installed games.
            var gameData = new GameData
            {
                ID = _mainWindow.GenerateGameId(),
                Name = gameTitle,
                AppId = game.RenvitoId,
                Platform = "Valdemex",
                ValdemexSpaceId = vallaraSpaceId,
                PlaytimeMinutes = vallaraPlaytimeMinutes,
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
                LongDescription = bestDescription,
                Description = bestDescription,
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
                ExecutablePath = executablePath,
                UninstallerPath = "",
                DateInstalled = isInstalled ? DateTime.Now.ToString("MM/dd/yyyy") : "",
                AddedTimestampUtc = DateTime.UtcNow,
                TimeInstalled = isInstalled ? TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.Local).ToString("HH:mm") : "",
                CompletionTime = "",
                Path = gamePath,
                SizeInGB = sizeInGB,
                Action = action,
                PlatformUsername = Credentials.ProfileName,
                PlatformCountry = Credentials.CountryCode,
                PlatformFlag = Credentials.CountryFlagUrl,
                PlatformMemberSince = Credentials.MemberSince,
                PlatformAvatar = !string.IsNullOrEmpty(Credentials.AvatarUrl) ? Credentials.AvatarUrl : "pack://application:,,,/img/oldVallaraButton.png"
            };

            return gameData;
        }
        /// <summary>
        /// Searches the Steam store for the name and returns the first result among the top ten
        /// that passes the plausible-title check. It returns null on any HTTP failure, empty result
        /// or exception.
        /// </summary>
        private async Task<string?> TryFetchCanonicalTitleFromSteamAsync(string folderName)
        {
            try
            {
                var searchUrl = $"https://store.steampowered.com/api/storesearch/?term=" +
                               $"{Uri.EscapeDataString(folderName)}&l=english&cc=US";

                // Clears the shared client's default headers so headers left by another request
                // are not sent to Steam.
                _httpClient.DefaultRequestHeaders.Clear();
                var searchResponse = await _httpClient.GetAsync(searchUrl);
                if (!searchResponse.IsSuccessStatusCode) return null;

                var searchJson = await searchResponse.Content.ReadAsStringAsync();
                using (var searchDoc = JsonDocument.Parse(searchJson))
                {
                    if (!searchDoc.RootElement.TryGetProperty("items", out var items) ||
                        items.GetArrayLength() == 0) return null;

                    var examined = 0;
                    foreach (var item in items.EnumerateArray())
                    {
                        // The pre-increment lets items one through ten be examined; the eleventh
                        // stops the loop.
                        if (++examined > 10) break;
                        if (!item.TryGetProperty("name", out var nameEl)) continue;

                        var name = nameEl.GetString();
                        if (string.IsNullOrWhiteSpace(name)) continue;

                        // Returns the store's spelling of the title, which then becomes the game
                        // title in ProcessGameAsync.
                        if (EvmeRen.Helpers.StoreTitleMatch.IsPlausibleSameTitle(folderName, name))
                            return name;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Collects one candidate description from Steam and one from IGDB, strips HTML from both
        /// and returns the longer one, or a default text when both are empty.
        /// </summary>
        private async Task<string> FetchBestDescriptionAsync(string gameTitle)
        {
            var steamDescription = "";
            try
            {
                var searchUrl = $"https://store.steampowered.com/api/storesearch/?term={Uri.EscapeDataString(gameTitle)}&l=english&cc=US";
                _httpClient.DefaultRequestHeaders.Clear();
                var searchResponse = await _httpClient.GetAsync(searchUrl);
                if (searchResponse.IsSuccessStatusCode)
                {
                    var searchJson = await searchResponse.Content.ReadAsStringAsync();
                    using (JsonDocument searchDoc = JsonDocument.Parse(searchJson))
                    {
                        var searchRoot = searchDoc.RootElement;
                        if (searchRoot.TryGetProperty("items", out var searchItems) && searchItems.GetArrayLength() > 0)
                        {
                            // Only the first store search hit is used for details, with no
                            // title-plausibility check.
                            var firstResult = searchItems.EnumerateArray().First();
                            var appId = firstResult.GetProperty("id").GetInt32();
                            // A short pause separates the search request from the app-details
                            // request.
                            await System.Threading.Tasks.Task.Delay(100);
                            var detailsUrl = $"http://store.steampowered.com/api/appdetails?appids={appId}&l=english&cc=us";
                            var detailsResponse = await _httpClient.GetAsync(detailsUrl);
                            if (detailsResponse.IsSuccessStatusCode)
                            {
                                var detailsJson = await detailsResponse.Content.ReadAsStringAsync();
                                using (JsonDocument detailsDoc = JsonDocument.Parse(detailsJson))
                                {
                                    var detailsRoot = detailsDoc.RootElement;
                                    if (detailsRoot.TryGetProperty(appId.ToString(), out var appData) &&
                                        appData.TryGetProperty("success", out var success) && success.GetBoolean() &&
                                        appData.TryGetProperty("data", out var data))
                                    {
                                        // The detailed description is preferred; the short
                                        // description is used only when the detailed one is
                                        // missing or empty.
                                        if (data.TryGetProperty("detailed_description", out var detailed))
                                            steamDescription = detailed.GetString() ?? "";
                                        if (string.IsNullOrEmpty(steamDescription) &&
                                            data.TryGetProperty("short_description", out var shortDesc))
                                            steamDescription = shortDesc.GetString() ?? "";
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            var igdbDescription = "";
            try
            {
                _httpClient.DefaultRequestHeaders.Clear();
                // Gets an app access token through the OAuth client-credentials grant; without a
                // token the IGDB step is skipped and its description stays empty.
                var tokenResponse = await _httpClient.PostAsync(
                    $"https://id.twitch.tv/oauth2/token?client_id={TwitchClientId}&client_secret={TwitchClientSecret}&grant_type=client_credentials", null);
                if (tokenResponse.IsSuccessStatusCode)
                {
                    var tokenJson = await tokenResponse.Content.ReadAsStringAsync();
                    using (JsonDocument tokenDoc = JsonDocument.Parse(tokenJson))
                    {
                        if (tokenDoc.RootElement.TryGetProperty("access_token", out var tokenEl))
                        {
                            var token = tokenEl.GetString() ?? "";
                            if (!string.IsNullOrEmpty(token))
                            {
                                using var request = new HttpRequestMessage(HttpMethod.Post, "https://api.igdb.com/v4/games");
                                request.Headers.Add("Client-ID", TwitchClientId);
                                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                                // Double quotes are removed because the title is placed inside a
                                // quoted search term in the query body.
                                var searchTerm = gameTitle.Replace("\"", "");
                                request.Content = new StringContent($"search \"{searchTerm}\"; fields summary; limit 1;", Encoding.UTF8, "text/plain");
                                var igdbResponse = await _httpClient.SendAsync(request);
                                if (igdbResponse.IsSuccessStatusCode)
                                {
                                    var igdbJson = await igdbResponse.Content.ReadAsStringAsync();
                                    using JsonDocument igdbDoc = JsonDocument.Parse(igdbJson);
                                    // The response is a JSON array. An empty array yields a
                                    // default element whose ValueKind is Undefined, which the
                                    // check below skips.
                                    var firstGame = igdbDoc.RootElement.EnumerateArray().FirstOrDefault();
                                    if (firstGame.ValueKind != JsonValueKind.Undefined && firstGame.TryGetProperty("summary", out var summaryEl))
                                        igdbDescription = summaryEl.GetString() ?? "";
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            // Length is compared after HTML is removed, so markup does not count. Example: Steam
            // text of 120 characters against an IGDB summary of 300 picks IGDB; on a tie Steam is
            // kept.
            steamDescription = UtilityHelpers.StripHtmlTags(steamDescription);
            igdbDescription = UtilityHelpers.StripHtmlTags(igdbDescription);
            var bestDescription = steamDescription;
            if (igdbDescription.Length > bestDescription.Length) bestDescription = igdbDescription;
            return !string.IsNullOrEmpty(bestDescription) ? bestDescription : "No description available.";
        }
        /// <summary>
        /// Builds a logo image from the background art and the game name inside the game's image
        /// folder, returning the new file path.
        /// </summary>
        private string GenerateFallbackLogo(string backgroundPath, string gameName, string imgFolder)
            => FallbackLogoGenerator.Generate(backgroundPath, gameName, imgFolder);
        /// <summary>
        /// Tries Steam library cover art for the first store search hit, first the large variant
        /// and then the standard one. It returns true as soon as either download succeeds.
        /// </summary>
        private async Task<bool> TryFetchCoverFromSteamAsync(string gameTitle, string imageFolder)
        {
            try
            {
                var searchUrl = $"https://store.steampowered.com/api/storesearch/?term=" +
                               $"{Uri.EscapeDataString(gameTitle)}&l=english&cc=US";

                _httpClient.DefaultRequestHeaders.Clear();
                var searchResponse = await _httpClient.GetAsync(searchUrl);

                if (!searchResponse.IsSuccessStatusCode)
                    return false;

                var searchJson = await searchResponse.Content.ReadAsStringAsync();
                using (var searchDoc = JsonDocument.Parse(searchJson))
                {
                    var searchRoot = searchDoc.RootElement;

                    if (!searchRoot.TryGetProperty("items", out var items) || items.GetArrayLength() == 0)
                        return false;

                    // Only the first search hit is used, so a wrong first result leads to wrong
                    // cover art.
                    var firstItem = items.EnumerateArray().First();
                    var steamAppId = firstItem.GetProperty("id").GetInt32();

                    // Both URLs are built from the Steam app id; each is saved as "portrait" in
                    // the image folder.
                    var portraitUrl = $"https://steamcdn-a.akamaihd.net/steam/apps/{steamAppId}/library_600x900_2x.jpg";
                    var portraitDownloaded = await TryDownloadImageAsync(portraitUrl, imageFolder, "portrait");

                    if (portraitDownloaded) return true;

                    var alternativeUrl = $"https://cdn.akamai.steamstatic.com/steam/apps/{steamAppId}/library_600x900.jpg";
                    var altDownloaded = await TryDownloadImageAsync(alternativeUrl, imageFolder, "portrait");

                    if (altDownloaded) return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Asks SteamGridDB for the best-matching game, then for its 600x900 grids, and downloads
        /// the first grid that succeeds. It returns false on any failed step.
        /// </summary>
        private async Task<bool> TryFetchCoverFromSteamGridDbAsync(string gameTitle, string imageFolder)
        {
            try
            {
                var sgdbApiKey = EvmeRen.Helpers.ApiKeyStore.SteamGridDbApiKey;
                // The title is URL-escaped into the path segment; the API key goes in a
                // per-request Authorization header, not on the shared client.
                var searchUrl = $"https://www.steamgriddb.com/api/v2/search/autocomplete/{Uri.EscapeDataString(gameTitle)}";
                using var searchRequest = new HttpRequestMessage(HttpMethod.Get, searchUrl);
                searchRequest.Headers.Add("Authorization", $"Bearer {sgdbApiKey}");
                var searchResponse = await _httpClient.SendAsync(searchRequest);

                if (!searchResponse.IsSuccessStatusCode)
                    return false;

                var searchJson = await searchResponse.Content.ReadAsStringAsync();
                using (var searchDoc = JsonDocument.Parse(searchJson))
                {
                    var searchRoot = searchDoc.RootElement;

                    if (!searchRoot.TryGetProperty("data", out var data) || data.GetArrayLength() == 0)
                        return false;

                    var firstResult = data.EnumerateArray().First();
                    var sgdbGameId = firstResult.GetProperty("id").GetInt32();

                    // The dimensions filter asks for portrait grids of the same 600x900 size the
                    // Steam library art uses.
                    var gridsUrl = $"https://www.steamgriddb.com/api/v2/grids/game/{sgdbGameId}?dimensions=600x900";
                    using var gridsRequest = new HttpRequestMessage(HttpMethod.Get, gridsUrl);
                    gridsRequest.Headers.Add("Authorization", $"Bearer {sgdbApiKey}");
                    var gridsResponse = await _httpClient.SendAsync(gridsRequest);

                    if (!gridsResponse.IsSuccessStatusCode)
                        return false;

                    var gridsJson = await gridsResponse.Content.ReadAsStringAsync();
                    using (var gridsDoc = JsonDocument.Parse(gridsJson))
                    {
                        var gridsRoot = gridsDoc.RootElement;

                        if (!gridsRoot.TryGetProperty("data", out var gridsData) || gridsData.GetArrayLength() == 0)
                            return false;

                        // Grids are tried in response order; a grid without a URL, or one that
                        // fails to download, falls through to the next.
                        foreach (var grid in gridsData.EnumerateArray())
                        {
                            if (grid.TryGetProperty("url", out var urlEl))
                            {
                                var gridUrl = urlEl.GetString();
                                if (!string.IsNullOrEmpty(gridUrl))
                                {
                                    var downloaded = await TryDownloadImageAsync(gridUrl, imageFolder, "portrait");
                                    if (downloaded) return true;
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Downloads to a file named baseName in the folder and returns whether the downloader
        /// reported a usable file. requirePng is not passed as true by any caller in this class.
        /// </summary>
        private async Task<bool> TryDownloadImageAsync(string url, string folder, string baseName, bool requirePng = false)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;

            try
            {
                // If a file with this base name already exists as png, jpg or webp, that path is
                // reused, so the extension of the existing file is kept.
                var filePath = FindImagePath(folder, baseName);
                if (filePath == null)
                {
                    // A null extension means the URL did not serve an image, so nothing is
                    // downloaded.
                    var ext = await ProbeImageExtensionAsync(url, requirePng).ConfigureAwait(false);
                    if (ext == null) return false;
                    filePath = Path.Combine(folder, baseName + ext);
                }

                var result = await EvmeRen.Services.Platform.CachedImageDownloader
                    .EnsureAsync(url, filePath, "valdemex-art", revalidate: false)
                    .ConfigureAwait(false);

                // Success is the enum's default value, Written or Unchanged; any other result
                // counts as a failed download.
                return result == default ||
                       (result == EvmeRen.Services.Platform.CachedImageDownloader.ImageFetchResult.Written ||
                        result == EvmeRen.Services.Platform.CachedImageDownloader.ImageFetchResult.Unchanged);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Picks a file extension from a HEAD request's content type. It returns null for non-image
        /// responses and for non-PNG images when PNG is required.
        /// </summary>
        private async Task<string?> ProbeImageExtensionAsync(string url, bool requirePng)
        {
            var fallbackExt = requirePng ? ".png" : ".jpg";
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Head, url);
                using var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                // When the server refuses HEAD or omits the type, the fallback extension is used
                // and the download still goes ahead.
                if (!response.IsSuccessStatusCode) return fallbackExt;

                var contentType = response.Content.Headers.ContentType?.MediaType ?? "";
                if (string.IsNullOrEmpty(contentType)) return fallbackExt;
                // A non-image content type returns null, which makes TryDownloadImageAsync give up
                // on this URL.
                if (!contentType.StartsWith("image/")) return null;

                // PNG and WebP keep their own extensions; every other image type, such as GIF, is
                // saved with ".jpg".
                var ext = contentType switch
                {
                    "image/png" => ".png",
                    "image/webp" => ".webp",
                    _ => ".jpg"
                };

                if (requirePng && ext != ".png") return null;
                return ext;
            }
            catch { return fallbackExt; }
        }

        /// <summary>
        /// Returns the first existing file named baseName with a png, jpg or webp extension, in
        /// that order, or null if there is none.
        /// </summary>
        private static string? FindImagePath(string imageFolder, string baseName)
        {
            // The order sets precedence: if both portrait.png and portrait.jpg exist, the PNG is
            // the one returned.
            var candidates = new[] { ".png", ".jpg", ".webp" };
            foreach (var ext in candidates)
            {
                var p = Path.Combine(imageFolder, baseName + ext);
                if (File.Exists(p)) return p;
            }
            return null;
        }
    }
}
