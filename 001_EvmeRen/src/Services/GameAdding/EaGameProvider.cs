/*
 * Lists the EA account's owned games, adds playtime, then hands them out one at a time as GameData
 * records built from cover art, metadata and local install detection. FetchGameListAsync must run
 * first: it checks or refreshes the token, fills the queue and loads resume state.
 * GetNextGameAsync then walks the queue with _currentIndex and skips offer IDs already added. A
 * rotated access token is kept in _activeAccessToken and pushed back to the window's credentials
 * on the UI thread. Most outside failures are swallowed, so a failed call leaves fewer games or
 * default fields instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Ea;
using EvmeRen.ViewModels;

namespace EvmeRen.Services.GameAdding;

public class EaGameProvider : IPlatformGameProvider
{
    private readonly MainWindow _mainWindow;
    /// <summary>
    /// This shared client is used only for playtime; token probing, refresh and the owned-games
    /// call each create their own client.
    /// </summary>
    private readonly EaJunoClient _juno = new EaJunoClient();
    private readonly EaInstallDetector _installDetector = new EaInstallDetector();

    /// <summary>
    /// FetchGameListAsync replaces the whole queue. _currentIndex is the next position
    /// GetNextGameAsync reads, and it only moves forward.
    /// </summary>
    private List<EaEntry> _gameQueue = new List<EaEntry>();

    private int _currentIndex;
    /// <summary>
    /// Makes the install scan run at most once per provider, when the first game is built.
    /// </summary>
    private bool _installScanDone;

    /// <summary>
    /// OfferId is the key for dedupe and resume, ProductId holds the game slug used to match
    /// playtime, and DisplayName is rewritten to a fallback title when empty.
    /// </summary>
    private sealed class EaEntry
    {
        public string OfferId { get; init; } = "";
        public string ProductId { get; init; } = "";
        public string DisplayName { get; set; } = "";
        public int PlaytimeMinutes { get; set; }
    }

    /// <summary>
    /// Offer IDs taken from resume state, compared case-insensitively; set only when a resumed run
    /// is in progress.
    /// </summary>
    private HashSet<string> _alreadyAddedIds = new HashSet<string>();
    private string _activeAccessToken = "";

    public string PlatformName { get => "EA"; }
    public Action<string>? OnStep { get; set; }
    public PlatformCredentials Credentials { get; }

    public int RemainingCount
    {
        // Subtracts every added ID whether it lies before or after _currentIndex, then clamps at
        // zero. Example: 10 queued, index 3 and 4 added gives 10 - 3 - 4 = 3.
        get => Math.Max(0, _gameQueue.Count - _currentIndex - _alreadyAddedIds.Count);
    }

    /// <summary>
    /// Stays true while unread positions remain, even if all of them are already-added entries that
    /// GetNextGameAsync will skip.
    /// </summary>
    public bool HasMore { get => _currentIndex < _gameQueue.Count; }

    public IReadOnlyList<(string Name, string Id)> FetchedIdentities
    {
        get
        {
            // Built anew on each read, in queue order. A name stays empty until
            // CreateGameDataFromEntitlementAsync writes back a fallback title.
            var items = new List<(string, string)>(_gameQueue.Count);
            foreach (var entry in _gameQueue)
                items.Add((entry.DisplayName ?? "", entry.OfferId));
            return items;
        }
    }

    public EaGameProvider(MainWindow mainWindow, PlatformCredentials credentials)
    {
        _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
        Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
        // Starting token. EnsureValidTokenAsync may replace it later while Credentials keeps the
        // original values.
        _activeAccessToken = credentials.AccessToken ?? "";
    }

    /// <summary>
    /// Probes the current token, and only when it is empty or rejected trades the stored refresh
    /// token for a new one. With no refresh token, an empty refreshed token or any exception, it
    /// returns quietly and the old token stays in place.
    /// </summary>
    private async Task EnsureValidTokenAsync()
    {
        try
        {
            var juno = new EaJunoClient();
            bool tokenOk = !string.IsNullOrEmpty(_activeAccessToken)
                && await juno.ProbeTokenValidAsync(_activeAccessToken);
            if (tokenOk) return;

            string refreshToken = Credentials.RefreshToken ?? "";
            if (string.IsNullOrEmpty(refreshToken)) return;
            var refreshed = await juno.RefreshTokenAsync(refreshToken);
            if (refreshed == null || string.IsNullOrEmpty(refreshed.AccessToken)) return;
            _activeAccessToken = refreshed.AccessToken;
            // The new token is already in use here even if saving it fails inside
            // PersistRotatedToken.
            PersistRotatedToken(refreshed.AccessToken, refreshed.RefreshToken);
        }
        catch { }
    }

    /// <summary>
    /// Runs through the WPF dispatcher because it replaces the AuthViewModel's credentials object.
    /// Without a current Application it does nothing, and errors on either side of the dispatch are
    /// swallowed.
    /// </summary>
    private void PersistRotatedToken(string newAccessToken, string? newRefreshToken)
    {
        try
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.Invoke(() =>
            {
                try
                {
                    var authVm = _mainWindow.AuthViewModel;
                    var creds = authVm.EaCredentials;
                    // If no EA credentials are loaded in the view model, nothing is written.
                    if (creds == null) return;
                    // A new object is assigned instead of changing creds. The refresh token falls
                    // back to the old one when the server sent none, and the profile fields are
                    // copied with nulls turned into empty strings.
                    authVm.EaCredentials = new PlatformCredentials
                    {
                        Platform = "EA",
                        AccessToken = newAccessToken,
                        RefreshToken = !string.IsNullOrEmpty(newRefreshToken)
                                       ? newRefreshToken
                                       : (creds.RefreshToken ?? ""),
                        AccountId = creds.AccountId ?? "",
                        UserId = creds.UserId ?? "",
                        PersonaId = creds.PersonaId ?? "",
                        ProfileName = creds.ProfileName ?? "",
                        CountryCode = creds.CountryCode ?? "",
                        CountryFlagUrl = creds.CountryFlagUrl ?? "",
                        MemberSince = creds.MemberSince ?? "",
                        AvatarUrl = creds.AvatarUrl ?? "",
                    };
                    PlatformCredentialStore.Save(authVm);
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// Drops entries without an offer ID and removes duplicates by offer ID, ignoring case.
    /// Example: owned items "ABC" and "abc" yield one entry.
    /// </summary>
    public async Task<PlatformGameList> FetchGameListAsync(PlatformResumeState? resumeState)
    {
        await EnsureValidTokenAsync();

        var entries = new List<EaEntry>();
        var seenOffers = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            // Without a token no owned games are requested, so the queue ends up empty and
            // TotalGames is 0.
            if (!string.IsNullOrEmpty(_activeAccessToken))
            {
                var juno = new EaJunoClient();
                var owned = await juno.GetOwnedGamesAsync(_activeAccessToken);
                foreach (var g in owned)
                {
                    if (string.IsNullOrEmpty(g.OfferId) || !seenOffers.Add(g.OfferId)) continue;
                    entries.Add(new EaEntry { OfferId = g.OfferId, ProductId = g.GameSlug ?? "", DisplayName = g.Name ?? "" });
                }
            }
        }
        catch { }

        // Per-game playtime (minutes). Skipped for already-added titles.
        // Entries sharing a slug share one figure.
        try
        {
            if (!string.IsNullOrEmpty(_activeAccessToken) && entries.Count > 0)
            {
                // Resume IDs count only when the saved run is in progress; otherwise playtime is
                // fetched for every entry that has a slug.
                var alreadyInLibrary = resumeState != null && resumeState.IsInProgress
                    ? new HashSet<string>(resumeState.AddedGameIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                var toFetch = new List<EaEntry>(entries.Count);
                var slugs = new List<string>(entries.Count);
                foreach (var e in entries)
                {
                    if (alreadyInLibrary.Contains(e.OfferId)) continue;
                    // Entries without a slug cannot be matched in the playtime reply, so they keep
                    // 0 minutes.
                    if (string.IsNullOrWhiteSpace(e.ProductId)) continue;
                    toFetch.Add(e);
                    slugs.Add(e.ProductId);
                }

                if (slugs.Count > 0)
                {
                    var playtimes = await _juno.GetPlaytimeAsync(_activeAccessToken, slugs);
                    if (playtimes != null && playtimes.Count > 0)
                    {
                        var minutesBySlug = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                        foreach (var p in playtimes)
                        {
                            // Keeps the largest positive figure per slug and ignores zero or
                            // negative rows. Example: rows of 30 and 45 minutes for one slug give
                            // 45.
                            if (string.IsNullOrWhiteSpace(p.GameSlug) || p.Minutes <= 0) continue;
                            minutesBySlug[p.GameSlug] = Math.Max(
                                minutesBySlug.TryGetValue(p.GameSlug, out int existing) ? existing : 0,
                                p.Minutes);
                        }
                        foreach (var e in toFetch)
                        {
                            if (minutesBySlug.TryGetValue(e.ProductId, out int mins) && mins > 0)
                                e.PlaytimeMinutes = mins;
                        }
                    }
                }
            }
        }
        catch { }

        // The queue and index are reset even if both fetch steps failed, so calling this again
        // restarts from the first entry.
        _gameQueue = entries;
        _currentIndex = 0;

        int alreadyAdded = 0;
        if (resumeState != null && resumeState.IsInProgress)
        {
            _alreadyAddedIds = new HashSet<string>(resumeState.AddedGameIds, StringComparer.OrdinalIgnoreCase);
            alreadyAdded = resumeState.AddedCount;
        }

        return new PlatformGameList { TotalGames = _gameQueue.Count, AlreadyAdded = alreadyAdded };
    }

    /// <summary>
    /// Moves _currentIndex forward before working on an entry, so an entry that is skipped, yields
    /// null or throws is not retried. Returns null only once the queue is used up.
    /// </summary>
    public async Task<GameAddResult?> GetNextGameAsync()
    {
        while (_currentIndex < _gameQueue.Count)
        {
            int idx = _currentIndex++;
            var entry = _gameQueue[idx];
            if (_alreadyAddedIds.Contains(entry.OfferId))
                continue;

            try
            {
                var gameData = await CreateGameDataFromEntitlementAsync(entry);
                if (gameData == null) { continue; }

                // The installed flag is read back from the status string that
                // CreateGameDataFromEntitlementAsync sets.
                bool isInstalled = string.Equals(gameData.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);
                return new GameAddResult { GameData = gameData, IsInstalled = isInstalled, PlatformGameId = entry.OfferId, WasSkipped = false };
            }
            catch (Exception) { continue; }
        }
        return null;
    }

    /// <summary>
    /// Builds one record in stages: cover art download, local image lookup, metadata, release date
    /// and install detection. Each stage is reported through OnStep and a crash breadcrumb.
    /// Developer, publisher and genre stay "N/A" unless the metadata lookup supplies them.
    /// </summary>
    private async Task<GameData?> CreateGameDataFromEntitlementAsync(EaEntry entry)
    {
        string gameTitle = entry.DisplayName;
        string? supercatDescription = null;
        string? supercatDeveloper = null;
        string? supercatPublisher = null;
        string? supercatGenre = null;
        string? supercatReleaseDate = null;

        if (string.IsNullOrEmpty(gameTitle)) gameTitle = LocalizationManager.Tr("Untitled EA game");
        // Written back so that FetchedIdentities shows the fallback title too.
        entry.DisplayName = gameTitle;

        string searchTitle = CleanTitleForSearch(gameTitle);
        string fetchStep = string.Format(LocalizationManager.Tr("FETCHING {0}"), gameTitle);
        OnStep?.Invoke(fetchStep);
        CrashLogger.Breadcrumb(fetchStep);

        // Every character that is invalid in a file name becomes a split point joined by "_". The
        // folder is created before the fetch and searched after it.
        string safeGameName = string.Join("_", searchTitle.Split(Path.GetInvalidFileNameChars())).Trim();
        string imgFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "img", safeGameName);
        Directory.CreateDirectory(imgFolder);

        string coverStep = string.Format(LocalizationManager.Tr("WAITING FOR COVER ART FOR {0}"), gameTitle);
        OnStep?.Invoke(coverStep);
        CrashLogger.Breadcrumb(coverStep);
        // A failed fetch is ignored, and the lookups below then fall back to placeholders or empty
        // paths.
        try { await GameImageFetcher.FetchAsync(searchTitle); } catch { }

        string? localPortrait = FindImagePath(imgFolder, "portrait", new[] { ".jpg", ".png", ".webp" });
        string? localWide = FindImagePath(imgFolder, "wide", new[] { ".jpg", ".png", ".webp" });
        string? localBackground = FindImagePath(imgFolder, "background", new[] { ".jpg", ".png", ".webp" });
        // The logo lookup checks .png first, unlike the other images, which check .jpg first.
        string? localLogo = FindImagePath(imgFolder, "logo", new[] { ".png", ".jpg", ".webp" });

        // A logo is generated from the background only when there is no logo file but a background
        // exists; if generation fails, the logo stays empty.
        if (localLogo == null && localBackground != null)
        {
            try { localLogo = GenerateFallbackLogo(localBackground, gameTitle, imgFolder); } catch { }
        }

        string? rowThumbnailPath = null;
        // The thumbnail source prefers portrait, then background, then wide, and the file must
        // still exist on disk.
        string? thumbSource = localPortrait ?? localBackground ?? localWide;
        if (!string.IsNullOrEmpty(thumbSource) && System.IO.File.Exists(thumbSource))
        {
            try { rowThumbnailPath = ImageStorageService.GenerateAndSaveRowThumbnail(thumbSource, gameTitle); } catch { }
        }

        string detailsStep = string.Format(LocalizationManager.Tr("FETCHING DETAILS FOR {0}"), gameTitle);
        OnStep?.Invoke(detailsStep);
        CrashLogger.Breadcrumb(detailsStep);

        string developer = supercatDeveloper != null && !string.IsNullOrEmpty(supercatDeveloper) ? supercatDeveloper : "N/A";
        string publisher = supercatPublisher != null && !string.IsNullOrEmpty(supercatPublisher) ? supercatPublisher : "N/A";
        string genre = supercatGenre != null && !string.IsNullOrEmpty(supercatGenre) ? supercatGenre : "N/A";
        string description = supercatDescription ?? "";
        string metacriticScore = "N/A", gamePrice = "N/A", gameWebsite = "N/A", controllerSupport = "", gameMode = "N/A";
        bool playsTogether = false;
        string gameModes = "", newsHeadline = "", newsLink = "", latestNewsDescription = "", latestArticleHeadline = "", latestArticleLink = "", latestArticleDescription = "";
        DateTime newsDate = default, latestArticleDate = default;

        // Developer, publisher, genre and description are filled only while still unset, and the
        // other fields only from non-empty values. News fields are copied as given whenever
        // details come back.
        var steamDetails = await EvmeRen.Helpers.GameMetadataResolver.FetchAsync(searchTitle);
        if (steamDetails != null)
        {
            if (developer == "N/A" && !string.IsNullOrEmpty(steamDetails.Developer)) developer = steamDetails.Developer;
            if (publisher == "N/A" && !string.IsNullOrEmpty(steamDetails.Publisher)) publisher = steamDetails.Publisher;
            if (genre == "N/A" && !string.IsNullOrEmpty(steamDetails.Genre)) genre = steamDetails.Genre;
            if (string.IsNullOrWhiteSpace(description) && !string.IsNullOrWhiteSpace(steamDetails.Description)) description = steamDetails.Description;
            if (!string.IsNullOrEmpty(steamDetails.MetacriticScore)) metacriticScore = steamDetails.MetacriticScore;
            if (!string.IsNullOrEmpty(steamDetails.GamePrice)) gamePrice = steamDetails.GamePrice;
            if (!string.IsNullOrEmpty(steamDetails.GameWebsite)) gameWebsite = steamDetails.GameWebsite;
            if (!string.IsNullOrEmpty(steamDetails.ControllerSupport)) controllerSupport = steamDetails.ControllerSupport;
            if (!string.IsNullOrEmpty(steamDetails.GameMode)) gameMode = steamDetails.GameMode;
            if (steamDetails.SupportsPlayingTogether) playsTogether = true;
            if (!string.IsNullOrWhiteSpace(steamDetails.GameModes)) gameModes = steamDetails.GameModes;
            newsHeadline = steamDetails.NewsHeadline;
            newsLink = steamDetails.NewsLink;
            latestNewsDescription = steamDetails.LatestNewsDescription;
            latestArticleHeadline = steamDetails.LatestArticleHeadline;
            latestArticleLink = steamDetails.LatestArticleLink;
            latestArticleDescription = steamDetails.LatestArticleDescription;
            newsDate = steamDetails.NewsDate;
            latestArticleDate = steamDetails.LatestArticleDate;
        }

        string releaseDate = supercatReleaseDate != null ? supercatReleaseDate : "";
        string releaseYear = "";
        
        if (!string.IsNullOrEmpty(releaseDate))
        {
            if (DateTime.TryParse(releaseDate, out DateTime rd))
            {
                releaseDate = rd.ToString("MM/dd/yyyy");
                releaseYear = rd.Year.ToString();
            }
        }

        var (fbDate, _) = await ReleaseDateFallbackService.FetchReleaseDateWithFallbackAsync(searchTitle, "", "EA");
        // When EarlierOf returns a date, that string wins and the year is cleared so it is worked
        // out again from it below.
        var bestDate = ReleaseDateFallbackService.EarlierOf(releaseDate, fbDate);
        if (!string.IsNullOrEmpty(bestDate)) { releaseDate = bestDate; releaseYear = ""; }

        if (string.IsNullOrEmpty(releaseYear) && !string.IsNullOrEmpty(releaseDate))
        {
            // Takes the first whole-word year from 1900 to 2099. Example: "03/15/2012" gives
            // "2012".
            var ym = System.Text.RegularExpressions.Regex.Match(releaseDate, @"\b(19|20)\d{2}\b");
            if (ym.Success) releaseYear = ym.Value;
        }

        if (string.IsNullOrEmpty(releaseDate)) releaseDate = "N/A";
        if (string.IsNullOrEmpty(releaseYear)) releaseYear = "";
        if (string.IsNullOrEmpty(description)) description = "No description available.";

        // The install is matched by display title, not by offer ID, against the single scan done
        // for this provider.
        EnsureInstallScan();
        var eaInstall = _installDetector.FindByName(gameTitle);
        bool isInstalled = eaInstall != null;
        string status = isInstalled ? "INSTALLED" : "NOT INSTALLED";
        string eaInstallPath = eaInstall?.InstallPath ?? "";
        // Folder size is measured only for installed games; otherwise it stays empty.
        string eaSizeInGB = isInstalled ? GetFolderSize(eaInstallPath) : "";

        double eaPlaytimeMinutes = entry.PlaytimeMinutes;

        // The ID comes from the window. Pack-URI placeholders stand in for a missing portrait or
        // wide image, and the avatar falls back to a bundled EA image.
        GameData gameData = new GameData
        {
            ID = _mainWindow.GenerateGameId(), Name = gameTitle, AppId = entry.OfferId, Platform = "EA",
            Status = status, Action = isInstalled ? "PLAY" : "INSTALL",
            CoverImagePath = localPortrait ?? "pack://application:,,,/img/placeholder_portrait.png", 
            RowThumbnailPath = rowThumbnailPath,
            HeaderImagePath = localWide ?? "pack://application:,,,/img/placeholder_wide.png", 
            CustomBackgroundImagePath = localBackground ?? "",
            BackgroundImagePath = localBackground ?? "", LogoImagePath = localLogo ?? string.Empty,
            Developer = developer, Publisher = publisher, Genre = genre, ReleaseDate = releaseDate, ReleaseYear = releaseYear,
            LongDescription = description, Description = description, MetacriticScore = metacriticScore,
            GamePrice = gamePrice, GameWebsite = gameWebsite, ControllerSupport = controllerSupport, GameMode = gameMode,
            SupportsPlayingTogether = playsTogether, GameModes = gameModes, NewsHeadline = newsHeadline,
            NewsLink = newsLink, LatestNewsDescription = latestNewsDescription, LatestArticleHeadline = latestArticleHeadline,
            LatestArticleLink = latestArticleLink, LatestArticleDescription = latestArticleDescription,
            NewsDate = newsDate, LatestArticleDate = latestArticleDate, ExecutablePath = "", UninstallerPath = "",
            DateInstalled = DateTime.Now.ToString("MM/dd/yyyy"), AddedTimestampUtc = DateTime.UtcNow,
            TimeInstalled = TimeZoneInfo.ConvertTime(DateTime.Now, TimeZoneInfo.Local).ToString("HH:mm"), CompletionTime = "", 
            Path = eaInstallPath, SizeInGB = eaSizeInGB,
            PlatformUsername = Credentials.ProfileName, PlatformCountry = Credentials.CountryCode,
            PlatformFlag = Credentials.CountryFlagUrl, PlatformMemberSince = Credentials.MemberSince,
            PlatformAvatar = !string.IsNullOrEmpty(Credentials.AvatarUrl) ? Credentials.AvatarUrl : "pack://application:,,,/img/EAgold.png",
            EaUserId = Credentials.UserId,
            EaGameSlug = entry.ProductId,
            PlaytimeMinutes = eaPlaytimeMinutes
        };
        return gameData;
    }

    /// <summary>
    /// Tries the extensions in the given order and returns the first file that exists, or null.
    /// </summary>
    private static string? FindImagePath(string imgFolder, string baseName, string[] extensions)
    {
        foreach (var ext in extensions)
        {
            string path = Path.Combine(imgFolder, baseName + ext);
            if (System.IO.File.Exists(path)) return path;
        }
        return null;
    }

    private string GenerateFallbackLogo(string backgroundPath, string gameName, string imgFolder)
        => EvmeRen.Helpers.Imaging.FallbackLogoGenerator.Generate(backgroundPath, gameName, imgFolder);

    private static string CleanTitleForSearch(string name)
    {
        // Removes ™, ® and ©, collapses whitespace runs to one space and trims. If that leaves
        // nothing, the original name is returned. Example: "Game™  Two" becomes "Game Two".
        if (string.IsNullOrWhiteSpace(name)) return name ?? "";
        string cleaned = name.Replace("™", "").Replace("®", "").Replace("©", "");
        cleaned = System.Text.RegularExpressions.Regex.Replace(cleaned, @"\s+", " ").Trim();
        return string.IsNullOrEmpty(cleaned) ? name : cleaned;
    }

    private void EnsureInstallScan()
    {
        if (_installScanDone) return;
        // The flag is set before scanning, so a scan that throws is not tried again.
        _installScanDone = true;
        try { _installDetector.Scan(); } catch { }
    }

    private static string GetFolderSize(string folderPath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return "";
            var dir = new DirectoryInfo(folderPath);
            long totalBytes = 0;
            // Adds up every file in all subfolders; any IO error, such as denied access, returns
            // an empty string.
            foreach (var file in dir.EnumerateFiles("*", SearchOption.AllDirectories)) totalBytes += file.Length;
            // Divides by 1024³ bytes. Example: 5368709120 bytes gives "5.00 GB".
            double totalGB = totalBytes / 1073741824.0;
            return $"{totalGB:F2} GB";
        }
        catch { return ""; }
    }
}
