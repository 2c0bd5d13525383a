using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Xbox;

namespace EvmeRen.Services.GameAdding;

/// <summary>
/// The games of an Xbox account: the title hub's history (PC and console titles) joined with the
/// legacy Xbox 360 history, one row per game and console. Minutes played come from the stats
/// service; a PC title counts as installed when its package (or name) is found on this PC.
/// </summary>
public class XboxGameProvider : IPlatformGameProvider
{
    private readonly MainWindow _mainWindow;
    private readonly XboxManager _xbox = new XboxManager();
    private readonly Xbox360HistoryClient _history360 = new Xbox360HistoryClient();
    private readonly XboxInstallDetector _installDetector = new XboxInstallDetector();

    private List<XboxTitleInfo> _titles = new List<XboxTitleInfo>();
    private Dictionary<string, int> _minutesByTitle = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    private HashSet<string> _alreadyAddedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private int _currentIndex;
    private bool _installScanDone;

    public string PlatformName => "Xbox";
    public Action<string>? OnStep { get; set; }
    public PlatformCredentials Credentials { get; }

    public int RemainingCount => Math.Max(0, _titles.Count - _currentIndex - _alreadyAddedIds.Count);

    public bool HasMore => _currentIndex < _titles.Count;

    public IReadOnlyList<(string Name, string Id)> FetchedIdentities
        => _titles.Select(t => (t.Name ?? "", t.TitleId ?? "")).ToList();

    public XboxGameProvider(MainWindow mainWindow, PlatformCredentials credentials)
    {
        _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
        Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
    }

    public async Task<PlatformGameList> FetchGameListAsync(PlatformResumeState? resumeState)
    {
        _titles = new List<XboxTitleInfo>();
        _currentIndex = 0;
        // The xuid (UserId), user hash and XSTS token are all needed for the XBL3.0 header.
        if (string.IsNullOrWhiteSpace(Credentials.UserId) || string.IsNullOrWhiteSpace(Credentials.XblUserHash)
            || string.IsNullOrWhiteSpace(Credentials.XstsToken))
            return new PlatformGameList { TotalGames = 0, AlreadyAdded = 0 };

        string xuid = Credentials.UserId.Trim();
        string authHeader = XboxAuthHelper.BuildAuthHeader(Credentials.XblUserHash, Credentials.XstsToken);
        OnStep?.Invoke(LocalizationManager.Tr("READING YOUR XBOX LIBRARY"));

        List<XboxTitleInfo> modern, legacy360;
        try { modern = await _xbox.FetchTitleHistoryAsync(xuid, authHeader).ConfigureAwait(false); }
        catch { modern = new List<XboxTitleInfo>(); }
        try { legacy360 = await _history360.GetXbox360TitlesAsync(xuid, authHeader).ConfigureAwait(false); }
        catch { legacy360 = new List<XboxTitleInfo>(); }

        _titles = SelectGames(modern, legacy360);

        try
        {
            _minutesByTitle = await _xbox.FetchMinutesPlayedAsync(xuid, authHeader, _titles.Select(t => t.TitleId)).ConfigureAwait(false);
        }
        catch { _minutesByTitle = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); }

        int alreadyAdded = 0;
        if (resumeState != null && resumeState.IsInProgress)
        {
            _alreadyAddedIds = new HashSet<string>(resumeState.AddedGameIds, StringComparer.OrdinalIgnoreCase);
            alreadyAdded = resumeState.AddedCount;
        }
        return new PlatformGameList { TotalGames = _titles.Count, AlreadyAdded = alreadyAdded };
    }

    /// <summary>
    /// The games of both histories: entries that are games (not apps, system components or
    /// launchers), with a title id, one per normalized name and console (an Xbox 360 title stays
    /// apart from its modern namesake). The modern history comes first, so its entry wins.
    /// </summary>
    internal static List<XboxTitleInfo> SelectGames(IEnumerable<XboxTitleInfo>? modern, IEnumerable<XboxTitleInfo>? legacy360)
    {
        var result = new List<XboxTitleInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in (modern ?? Enumerable.Empty<XboxTitleInfo>()).Concat(legacy360 ?? Enumerable.Empty<XboxTitleInfo>()))
        {
            if (t == null || string.IsNullOrWhiteSpace(t.TitleId) || !XboxHelper.IsActualGame(t)) continue;
            if (XboxRelatedPackages.IsSystemComponentApp(t.Name, t.Pfn) || XboxRelatedPackages.IsLauncherOnlyPackageFamily(t.Pfn)) continue;
            bool is360 = t.IsXbox360 || XboxEditionLabel.IsXbox360(t.Type)
                || string.Equals(t.Type, "360Game", StringComparison.OrdinalIgnoreCase);
            string key = XboxHelper.NormalizeTitle(t.Name) + ConsoleEditionGuard.NameKeySuffix("Xbox", is360 ? "Xbox 360" : "");
            if (!seen.Add(key)) continue;
            t.IsXbox360 = is360;
            result.Add(t);
        }
        return result;
    }

    public async Task<GameAddResult?> GetNextGameAsync()
    {
        while (_currentIndex < _titles.Count)
        {
            // The cursor moves first, so a title that throws is passed over, not retried.
            var title = _titles[_currentIndex++];
            if (_alreadyAddedIds.Contains(title.TitleId)) continue;
            try
            {
                var gameData = await CreateGameDataAsync(title).ConfigureAwait(false);
                return new GameAddResult
                {
                    GameData = gameData,
                    IsInstalled = string.Equals(gameData.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase),
                    PlatformGameId = title.TitleId,
                    WasSkipped = false
                };
            }
            catch { continue; }
        }
        return null;
    }

    private async Task<GameData> CreateGameDataAsync(XboxTitleInfo title)
    {
        string gameTitle = XboxHelper.NormalizeTitle(title.Name);
        if (string.IsNullOrEmpty(gameTitle)) gameTitle = title.Name;

        string coverStep = string.Format(LocalizationManager.Tr("WAITING FOR COVER ART FOR {0}"), gameTitle);
        OnStep?.Invoke(coverStep);
        CrashLogger.Breadcrumb(coverStep);
        // The title's own catalog art first; the shared fetcher fills the slots still empty.
        await SaveArtAsync(gameTitle, "portrait", title.BoxArtUrl ?? title.PosterUrl).ConfigureAwait(false);
        await SaveArtAsync(gameTitle, "background", title.HeroArtUrl ?? title.TitledHeroArtUrl).ConfigureAwait(false);
        await SaveArtAsync(gameTitle, "logo", title.LogoUrl).ConfigureAwait(false);
        try { await GameImageFetcher.FetchAsync(gameTitle).ConfigureAwait(false); } catch { }

        var (portrait, wide, background, logo, rowThumbnail) = LocalGameArt.Collect(gameTitle);

        string detailsStep = string.Format(LocalizationManager.Tr("FETCHING DETAILS FOR {0}"), gameTitle);
        OnStep?.Invoke(detailsStep);
        CrashLogger.Breadcrumb(detailsStep);

        string description = (title.Description ?? "").Trim();
        string developer = string.IsNullOrWhiteSpace(title.DeveloperName) ? "N/A" : title.DeveloperName!.Trim();
        string publisher = string.IsNullOrWhiteSpace(title.PublisherName) ? "N/A" : title.PublisherName!.Trim();
        string releaseDate = "N/A", releaseYear = "";
        if (DateTime.TryParse(title.ReleaseDate, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal, out var rd) && rd.Year > 1970)
        {
            releaseDate = rd.ToString("MM/dd/yyyy");
            releaseYear = rd.Year.ToString();
        }

        var details = await GameMetadataResolver.FetchAsync(gameTitle).ConfigureAwait(false);

        // Only a PC title can be installed here; an Xbox 360 title never is.
        XboxInstallInfo? install = null;
        if (!title.IsXbox360)
        {
            if (!_installScanDone)
            {
                _installScanDone = true;
                try { _installDetector.Scan(); } catch { }
            }
            install = _installDetector.FindByPfn(title.Pfn) ?? _installDetector.FindByName(gameTitle);
        }
        bool isInstalled = install != null && !string.IsNullOrWhiteSpace(install.InstallPath);
        string pfn = !string.IsNullOrWhiteSpace(title.Pfn) ? title.Pfn! : install?.PackageFamilyName ?? "";

        var game = new GameData
        {
            ID = _mainWindow.GenerateGameId(),
            Name = gameTitle,
            AppId = title.TitleId,
            Platform = "Xbox",
            IsXboxGame = true,
            PlatformEdition = title.IsXbox360 ? "Xbox 360" : "",
            PackageFamilyName = pfn,
            XboxAccountId = Credentials.UserId,
            Status = isInstalled ? "INSTALLED" : "NOT INSTALLED",
            Action = isInstalled ? "PLAY" : "INSTALL",
            Path = isInstalled ? install!.InstallPath : "",
            SizeInGB = isInstalled ? install!.SizeInGB : "",
            CoverImagePath = portrait ?? "pack://application:,,,/img/placeholder_portrait.png",
            RowThumbnailPath = rowThumbnail,
            HeaderImagePath = wide ?? "pack://application:,,,/img/placeholder_wide.png",
            CustomBackgroundImagePath = background ?? "",
            BackgroundImagePath = background ?? "",
            LogoImagePath = logo ?? string.Empty,
            Developer = developer,
            Publisher = publisher,
            Genre = "N/A",
            ReleaseDate = releaseDate,
            ReleaseYear = releaseYear,
            Description = description,
            LongDescription = description,
            MetacriticScore = "N/A",
            GamePrice = "N/A",
            GameWebsite = "N/A",
            ControllerSupport = "",
            GameMode = "N/A",
            TotalAchievements = title.TotalAchievementCount,
            UnlockedAchievements = title.UnlockedAchievementCount,
            AchievementsFetchedUtc = DateTime.UtcNow,
            PlaytimeMinutes = _minutesByTitle.TryGetValue(title.TitleId, out int minutes) ? minutes : 0,
            ExecutablePath = "",
            UninstallerPath = "",
            DateInstalled = DateTime.Now.ToString("MM/dd/yyyy"),
            TimeInstalled = DateTime.Now.ToString("HH:mm"),
            AddedTimestampUtc = DateTime.UtcNow,
            CompletionTime = "",
            PlatformUsername = Credentials.ProfileName,
            PlatformCountry = Credentials.CountryCode,
            PlatformFlag = Credentials.CountryFlagUrl,
            PlatformMemberSince = Credentials.MemberSince,
            PlatformAvatar = !string.IsNullOrEmpty(Credentials.AvatarUrl) ? Credentials.AvatarUrl : "pack://application:,,,/img/console_xbox.png",
        };

        if (details != null)
        {
            // The title hub's own facts stay; the store lookup fills what it left blank.
            if (game.Developer == "N/A" && !string.IsNullOrEmpty(details.Developer)) game.Developer = details.Developer;
            if (game.Publisher == "N/A" && !string.IsNullOrEmpty(details.Publisher)) game.Publisher = details.Publisher;
            if (!string.IsNullOrEmpty(details.Genre)) game.Genre = details.Genre;
            if (string.IsNullOrWhiteSpace(game.Description) && !string.IsNullOrWhiteSpace(details.Description))
            {
                game.Description = details.Description;
                game.LongDescription = details.Description;
            }
            if (game.ReleaseDate == "N/A" && !string.IsNullOrEmpty(details.ReleaseDate))
            {
                game.ReleaseDate = details.ReleaseDate;
                game.ReleaseYear = UtilityHelpers.ExtractYearFromFormattedDate(details.ReleaseDate);
            }
            if (!string.IsNullOrEmpty(details.MetacriticScore)) game.MetacriticScore = details.MetacriticScore;
            if (!string.IsNullOrEmpty(details.GamePrice)) game.GamePrice = details.GamePrice;
            if (!string.IsNullOrEmpty(details.GameWebsite)) game.GameWebsite = details.GameWebsite;
            if (!string.IsNullOrEmpty(details.ControllerSupport)) game.ControllerSupport = details.ControllerSupport;
            if (!string.IsNullOrEmpty(details.GameMode)) game.GameMode = details.GameMode;
            game.SupportsPlayingTogether = details.SupportsPlayingTogether;
            game.GameModes = details.GameModes;
            game.NewsHeadline = details.NewsHeadline; game.NewsLink = details.NewsLink;
            game.LatestNewsDescription = details.LatestNewsDescription; game.NewsDate = details.NewsDate;
            game.LatestArticleHeadline = details.LatestArticleHeadline; game.LatestArticleLink = details.LatestArticleLink;
            game.LatestArticleDescription = details.LatestArticleDescription; game.LatestArticleDate = details.LatestArticleDate;
        }
        if (string.IsNullOrWhiteSpace(game.Description))
        {
            game.Description = "No description available.";
            game.LongDescription = game.Description;
        }
        return game;
    }

    private static async Task SaveArtAsync(string gameTitle, string slot, string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        try { await GameImageFetcher.TrySaveCatalogArtAsync(gameTitle, slot, url!).ConfigureAwait(false); } catch { }
    }
}
