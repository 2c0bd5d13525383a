using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Riot;

namespace EvmeRen.Services.GameAdding;

/// <summary>
/// The Riot games installed on this PC, read from the Riot Client's own records. Riot has no
/// library API, so the list holds only installed titles (one row per product; the live
/// patchline wins over test patchlines).
/// </summary>
public class RiotGameProvider : IPlatformGameProvider
{
    private readonly MainWindow _mainWindow;
    private List<RiotLocalGame> _games = new List<RiotLocalGame>();
    private HashSet<string> _alreadyAddedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private int _currentIndex;

    public string PlatformName => "Riot";
    public Action<string>? OnStep { get; set; }
    public PlatformCredentials Credentials { get; }

    public int RemainingCount => Math.Max(0, _games.Count - _currentIndex - _alreadyAddedIds.Count);

    public bool HasMore => _currentIndex < _games.Count;

    public IReadOnlyList<(string Name, string Id)> FetchedIdentities
        => _games.Select(g => (g.Name ?? "", g.ProductId ?? "")).ToList();

    public RiotGameProvider(MainWindow mainWindow, PlatformCredentials credentials)
    {
        _mainWindow = mainWindow ?? throw new ArgumentNullException(nameof(mainWindow));
        Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
    }

    public Task<PlatformGameList> FetchGameListAsync(PlatformResumeState? resumeState)
    {
        _games = SelectGames(RiotLocalLibraryReader.GetGames());
        _currentIndex = 0;
        int alreadyAdded = 0;
        if (resumeState != null && resumeState.IsInProgress)
        {
            _alreadyAddedIds = new HashSet<string>(resumeState.AddedGameIds, StringComparer.OrdinalIgnoreCase);
            alreadyAdded = resumeState.AddedCount;
        }
        return Task.FromResult(new PlatformGameList { TotalGames = _games.Count, AlreadyAdded = alreadyAdded });
    }

    /// <summary>One entry per product id, the "live" patchline first; entries without a product or folder are dropped.</summary>
    internal static List<RiotLocalGame> SelectGames(IEnumerable<RiotLocalGame>? games)
        => (games ?? Enumerable.Empty<RiotLocalGame>())
            .Where(g => g != null && !string.IsNullOrWhiteSpace(g.ProductId) && !string.IsNullOrWhiteSpace(g.InstallPath))
            .OrderBy(g => string.Equals(g.Patchline, "live", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .GroupBy(g => g.ProductId, StringComparer.OrdinalIgnoreCase)
            .Select(grp => grp.First())
            .ToList();

    public async Task<GameAddResult?> GetNextGameAsync()
    {
        while (_currentIndex < _games.Count)
        {
            var game = _games[_currentIndex++];
            if (_alreadyAddedIds.Contains(game.ProductId)) continue;
            try
            {
                var gameData = await CreateGameDataAsync(game).ConfigureAwait(false);
                return new GameAddResult { GameData = gameData, IsInstalled = true, PlatformGameId = game.ProductId, WasSkipped = false };
            }
            catch { continue; }
        }
        return null;
    }

    private async Task<GameData> CreateGameDataAsync(RiotLocalGame game)
    {
        string gameTitle = game.Name;
        string coverStep = string.Format(LocalizationManager.Tr("WAITING FOR COVER ART FOR {0}"), gameTitle);
        OnStep?.Invoke(coverStep);
        CrashLogger.Breadcrumb(coverStep);
        try { await GameImageFetcher.FetchAsync(gameTitle).ConfigureAwait(false); } catch { }

        var (portrait, wide, background, logo, rowThumbnail) = LocalGameArt.Collect(gameTitle);

        string detailsStep = string.Format(LocalizationManager.Tr("FETCHING DETAILS FOR {0}"), gameTitle);
        OnStep?.Invoke(detailsStep);
        CrashLogger.Breadcrumb(detailsStep);

        string releaseDate = "N/A", releaseYear = "";
        try
        {
            var (date, year) = await ReleaseDateFallbackService.FetchReleaseDateWithFallbackAsync(gameTitle, "", "").ConfigureAwait(false);
            if (!string.IsNullOrEmpty(date) && date != "N/A") releaseDate = date;
            if (!string.IsNullOrEmpty(year)) releaseYear = year;
        }
        catch { }

        var gameData = new GameData
        {
            ID = _mainWindow.GenerateGameId(),
            Name = gameTitle,
            AppId = game.ProductId,
            Platform = "Riot",
            RiotProductId = game.ProductId,
            RiotPatchline = game.Patchline,
            Status = "INSTALLED",
            Action = "PLAY",
            Path = game.InstallPath,
            SizeInGB = FolderSize(game.InstallPath),
            CoverImagePath = portrait ?? "pack://application:,,,/img/placeholder_portrait.png",
            RowThumbnailPath = rowThumbnail,
            HeaderImagePath = wide ?? "pack://application:,,,/img/placeholder_wide.png",
            CustomBackgroundImagePath = background ?? "",
            BackgroundImagePath = background ?? "",
            LogoImagePath = logo ?? string.Empty,
            Developer = "Riot Games",
            Publisher = "Riot Games",
            Genre = "N/A",
            ReleaseDate = releaseDate,
            ReleaseYear = releaseYear,
            Description = "No description available.",
            LongDescription = "No description available.",
            MetacriticScore = "N/A",
            GamePrice = "N/A",
            GameWebsite = "N/A",
            ControllerSupport = "",
            GameMode = "N/A",
            ExecutablePath = "",
            UninstallerPath = "",
            DateInstalled = DateTime.Now.ToString("MM/dd/yyyy"),
            TimeInstalled = DateTime.Now.ToString("HH:mm"),
            AddedTimestampUtc = DateTime.UtcNow,
            CompletionTime = "",
            PlatformUsername = RiotAccountIdentity.ResolveDisplayName(Credentials.ProfileName),
            PlatformCountry = Credentials.CountryCode,
            PlatformFlag = Credentials.CountryFlagUrl,
            PlatformMemberSince = Credentials.MemberSince,
            PlatformAvatar = !string.IsNullOrEmpty(Credentials.AvatarUrl) ? Credentials.AvatarUrl : "pack://application:,,,/img/riotbutton.png",
        };

        var details = await GameMetadataResolver.FetchAsync(gameTitle).ConfigureAwait(false);
        if (details != null)
        {
            if (!string.IsNullOrWhiteSpace(details.Description)) { gameData.Description = details.Description; gameData.LongDescription = details.Description; }
            if (!string.IsNullOrEmpty(details.Genre)) gameData.Genre = details.Genre;
            if (gameData.ReleaseDate == "N/A" && !string.IsNullOrEmpty(details.ReleaseDate))
            {
                gameData.ReleaseDate = details.ReleaseDate;
                gameData.ReleaseYear = UtilityHelpers.ExtractYearFromFormattedDate(details.ReleaseDate);
            }
            if (!string.IsNullOrEmpty(details.MetacriticScore)) gameData.MetacriticScore = details.MetacriticScore;
            if (!string.IsNullOrEmpty(details.GameWebsite)) gameData.GameWebsite = details.GameWebsite;
            if (!string.IsNullOrEmpty(details.ControllerSupport)) gameData.ControllerSupport = details.ControllerSupport;
            if (!string.IsNullOrEmpty(details.GameMode)) gameData.GameMode = details.GameMode;
            gameData.SupportsPlayingTogether = details.SupportsPlayingTogether;
            gameData.GameModes = details.GameModes;
        }
        return gameData;
    }

    private static string FolderSize(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return "";
            long bytes = new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
            return $"{bytes / 1073741824.0:F2} GB";
        }
        catch { return ""; }
    }
}
