using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Server;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Fills in the store facts and art of installed and imported games: Steam store details and
    /// news by app id (or by title with an IGDB fallback for other stores), the Epic catalog when an
    /// Epic token is configured, then a row thumbnail and generated stand-in art where none came.
    /// What it learns is queued as contributions to the community catalog
    /// (<see cref="FlushPendingContributionsAsync"/>).
    /// </summary>
    public partial class InstalledGamesMetadataEnricher
    {
        /// <summary>Executable names that say nothing about the game they start.</summary>
        public static readonly HashSet<string> GenericExeNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "game", "launcher", "start", "play", "run", "main", "client", "app", "application", "bin",
            "win64", "win32", "x64", "x86", "binaries", "shipping", "release", "setup", "unitycrashhandler64",
        };

        private static readonly string[] PlaceholderDescriptions =
        {
            "No description available.", "No description available", "N/A", "Description not available.",
            "No description", "Loading...",
        };

        private readonly SteamManager _steam;
        private Func<(string Xuid, string AuthHeader)>? _xboxCredentials;
        private Func<string>? _epicToken;
        private readonly List<GameMetaRecord> _pendingContributions = new();
        private readonly object _pendingGate = new();

        public InstalledGamesMetadataEnricher(SteamManager steamManager)
        {
            _steam = steamManager ?? new SteamManager();
        }

        public void ConfigureXboxCredentials(Func<(string, string)> provider) => _xboxCredentials = provider;
        public void ConfigureEpicCredentials(Func<string> provider) => _epicToken = provider;

        /// <summary>Contributions queued by EnrichAsync and not flushed yet.</summary>
        public int PendingContributionCount { get { lock (_pendingGate) return _pendingContributions.Count; } }

        public static bool IsBlankOrPlaceholderDescription(string? text)
            => string.IsNullOrWhiteSpace(text) || PlaceholderDescriptions.Any(p => string.Equals(text.Trim(), p, StringComparison.OrdinalIgnoreCase));

        /// <summary>The stock placeholder thumbnail (or none at all).</summary>
        public static bool IsPlaceholderThumb(string? path)
            => string.IsNullOrWhiteSpace(path)
               || path.Contains("placeholder", StringComparison.OrdinalIgnoreCase)
               || path.StartsWith("pack://", StringComparison.OrdinalIgnoreCase);

        public static bool NeedsImageRepair(GameData game)
            => game != null && (!FileExists(game.CoverImagePath) || GeneratedGameArtService.IsGenerated(Absolute(game.CoverImagePath)));

        public static bool NeedsRowThumbnail(GameData game)
            => game != null && (IsPlaceholderThumb(game.RowThumbnailPath) || !FileExists(game.RowThumbnailPath));

        public static bool NeedsDescription(GameData game)
            => game != null && IsBlankOrPlaceholderDescription(game.LongDescription) && IsBlankOrPlaceholderDescription(game.Description);

        public static bool NeedsGenre(GameData game) => game != null && Blank(game.Genre);
        public static bool NeedsDeveloper(GameData game) => game != null && Blank(game.Developer);
        public static bool NeedsGameModes(GameData game) => game != null && Blank(game.GameModes) && Blank(game.GameMode);

        /// <summary>True when a text field the detail page shows is still empty.</summary>
        public static bool NeedsEnrichment(GameData game)
            => game != null && (NeedsDescription(game) || NeedsGenre(game) || NeedsDeveloper(game) || Blank(game.Publisher)
                                || Blank(game.ReleaseDate) || NeedsGameModes(game));

        /// <summary>Copies store details into the game's blank fields; the co-op flag only ever turns on.</summary>
        public static void ApplySteamDetails(GameData game, SteamMetadataHelper.SteamGameDetails details)
        {
            if (game == null || details == null) return;
            if (NeedsDescription(game) && !IsBlankOrPlaceholderDescription(details.Description))
            {
                game.Description = details.Description;
                if (IsBlankOrPlaceholderDescription(game.LongDescription)) game.LongDescription = details.Description;
            }
            if (Blank(game.Developer) && !Blank(details.Developer)) game.Developer = details.Developer;
            if (Blank(game.Publisher) && !Blank(details.Publisher)) game.Publisher = details.Publisher;
            if (Blank(game.Genre) && !Blank(details.Genre)) game.Genre = details.Genre;
            if (Blank(game.ReleaseDate) && !Blank(details.ReleaseDate))
            {
                game.ReleaseDate = details.ReleaseDate;
                game.ReleaseYear = UtilityHelpers.ExtractYearFromFormattedDate(details.ReleaseDate);
            }
            if (Blank(game.MetacriticScore) && !Blank(details.MetacriticScore)) game.MetacriticScore = details.MetacriticScore;
            if (Blank(game.ControllerSupport) && !Blank(details.ControllerSupport)) game.ControllerSupport = details.ControllerSupport;
            if (Blank(game.GameWebsite) && !Blank(details.GameWebsite)) game.GameWebsite = details.GameWebsite;
            if (Blank(game.GamePrice) && !Blank(details.GamePrice)) game.GamePrice = details.GamePrice;
            if (Blank(game.GameModes) && !Blank(details.GameModes)) game.GameModes = details.GameModes;
            if (Blank(game.GameMode) && !Blank(details.GameMode)) game.GameMode = details.GameMode;
            if (details.SupportsPlayingTogether) game.SupportsPlayingTogether = true;
        }

        /// <summary>
        /// Enriches one game; never throws. Marks the game as attempted whatever the outcome, so
        /// the library sweep does not retry it on every start.
        /// </summary>
        public async Task EnrichAsync(GameData game)
        {
            if (game == null || string.IsNullOrWhiteSpace(game.Name)) return;
            try
            {
                bool isSteam = game.IsSteamGame || string.Equals(game.Platform, "Steam", StringComparison.OrdinalIgnoreCase);
                if (isSteam && long.TryParse((game.AppId ?? string.Empty).Trim(), out _))
                {
                    await _steam.FetchSteamMetadataAsync(game.AppId.Trim(), game).ConfigureAwait(false);
                }
                else if (NeedsEnrichment(game))
                {
                    await TryEpicAsync(game).ConfigureAwait(false);
                    if (NeedsEnrichment(game))
                    {
                        var details = await GameMetadataResolver.FetchAsync(game.Name).ConfigureAwait(false);
                        if (details != null) ApplySteamDetails(game, details);
                    }
                }

                if (NeedsRowThumbnail(game) && FileExists(game.CoverImagePath))
                {
                    string? thumb = ImageStorageService.GenerateAndSaveRowThumbnail(Absolute(game.CoverImagePath), game.Name);
                    if (!string.IsNullOrWhiteSpace(thumb)) game.RowThumbnailPath = thumb;
                }
                if (NeedsImageRepair(game) || NeedsRowThumbnail(game))
                    GeneratedGameArtService.EnsureRequiredArt(game);

                QueueContribution(game);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("InstalledGamesMetadataEnricher.EnrichAsync (suppressed): " + ex.Message);
            }
            finally
            {
                game.MetadataEnrichmentAttempted = true;
            }
        }

        private async Task TryEpicAsync(GameData game)
        {
            if (!string.Equals(game.Platform, "Epic", StringComparison.OrdinalIgnoreCase)) return;
            string token = SafeInvoke(_epicToken) ?? string.Empty;
            var epic = await EpicCatalogMetadataFetcher.FetchAsync(game.EpicNamespace, game.EpicCatalogItemId, token).ConfigureAwait(false);
            if (epic == null) return;
            if (Blank(game.Developer) && !Blank(epic.Developer)) game.Developer = epic.Developer;
            if (Blank(game.Publisher) && !Blank(epic.Publisher)) game.Publisher = epic.Publisher;
            if (NeedsDescription(game) && !IsBlankOrPlaceholderDescription(epic.Description))
            {
                game.Description = epic.Description;
                game.LongDescription = epic.Description;
            }
            if (Blank(game.ReleaseDate) && !Blank(epic.ReleaseDate))
            {
                game.ReleaseDate = epic.ReleaseDate;
                game.ReleaseYear = epic.ReleaseYear;
            }
        }

        /// <summary>Queues what the game now knows for the community catalog (store games with an app id only).</summary>
        private void QueueContribution(GameData game)
        {
            if (string.IsNullOrWhiteSpace(game.Platform) || string.IsNullOrWhiteSpace(game.AppId)) return;
            if (string.Equals(game.Platform, "EvmeRen", StringComparison.OrdinalIgnoreCase)) return;
            DateTime? released = DateTime.TryParseExact(game.ReleaseDate, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var r) ? r : null;
            var record = new GameMetaRecord
            {
                Platform = game.Platform.Trim(),
                AppId = game.AppId.Trim(),
                Name = game.Name,
                Description = IsBlankOrPlaceholderDescription(game.LongDescription) ? NullIfBlank(game.Description) : game.LongDescription,
                Genres = NullIfBlank(game.Genre),
                Developer = NullIfBlank(game.Developer),
                Publisher = NullIfBlank(game.Publisher),
                ReleaseDateUtc = released,
                Source = "enricher",
                UpdatedUtc = DateTime.UtcNow,
            };
            lock (_pendingGate) _pendingContributions.Add(record);
        }

        /// <summary>Takes every queued contribution, leaving the queue empty.</summary>
        internal List<GameMetaRecord> TakePendingContributions()
        {
            lock (_pendingGate)
            {
                var taken = _pendingContributions.ToList();
                _pendingContributions.Clear();
                return taken;
            }
        }

        private static T? SafeInvoke<T>(Func<T>? f)
        {
            try { return f == null ? default : f(); } catch { return default; }
        }

        private static string? NullIfBlank(string? v) => Blank(v) ? null : v!.Trim();

        private static bool Blank(string? v)
            => string.IsNullOrWhiteSpace(v) || string.Equals(v.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);

        private static bool FileExists(string? path)
        {
            try { return !string.IsNullOrWhiteSpace(path) && !path.StartsWith("pack://", StringComparison.OrdinalIgnoreCase) && File.Exists(Absolute(path)); }
            catch { return false; }
        }

        private static string Absolute(string path)
            => Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
    }
}
