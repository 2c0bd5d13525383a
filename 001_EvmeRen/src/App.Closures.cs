using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// The start-up continuation's closure (shape of compiled code): the main window it
        /// works on, a cached delegate per lambda, and the lambdas the deferred jobs are handed.
        /// The sync jobs get what the main window's own sweeps hand them: a library snapshot
        /// taken on the UI thread, a save callback and the platform's credentials.
        /// </summary>
        private sealed partial class StartupContinuation
        {
            internal MainWindow mainWindow = null!;

            /// <summary>How long the seed's metadata fill waits, so it does not compete with start-up I/O.</summary>
            internal static readonly TimeSpan SeedMetadataFillDelay = TimeSpan.FromSeconds(20);
            /// <summary>How long the check for newly installed games waits after start.</summary>
            internal static readonly TimeSpan LaunchSweepDelay = TimeSpan.FromSeconds(30);

            internal Func<Task<(string clientId, string clientSecret)>>? getFreshGogCredsAsyncDelegate;
            internal Func<(string userId, string authHeader)>? buildXboxCredsDelegate, readXboxCredsDelegate;
            internal Func<(string ticket, string sessionId)>? buildValdemexCredsDelegate, readValdemexCredsDelegate;
            internal Func<(string accessToken, string personaId)>? buildEaCredsDelegate, readEaCredsDelegate;
            internal Func<Task>? pullServerPlatformCredentialsSafeAsyncDelegate, cleanupPlaceholderSeedRowsAsyncDelegate, pullLocalGamePlaytimeSafeAsyncDelegate, pushUserGamePrefsSafeAsyncDelegate, runSeedMetadataFillDelayedAsyncDelegate, runLaunchNewGamesCheckSafeAsyncDelegate, ensureValdemexSessionAsyncDelegate;
            internal Func<IReadOnlyList<GameData>>? copyLibraryForWarmerDelegate, snapshotLibraryForWarmerDelegate, copyLibraryForInstalledCountsDelegate, snapshotLibraryForInstalledCountsDelegate;
            internal Action? startOwnedGamesPollDelegate;
            internal Func<List<GameData>>? copyLibraryListDelegate, snapshotLibraryListDelegate, copyHistoricalListDelegate, snapshotHistoricalListDelegate, copyLibraryForDateHealDelegate, snapshotLibraryForDateHealDelegate, copyHistoricalForDateHealDelegate, snapshotHistoricalForDateHealDelegate;
            internal Func<string>? firstSteamLibraryRootDelegate, readBaseDirDelegate, readSteam64IdDelegate;
            internal Func<IReadOnlyList<GameData>>? copyLibraryForSteamAchievementsDelegate, snapshotLibraryForSteamAchievementsDelegate, copyLibraryForGogAchievementsDelegate, snapshotLibraryForGogAchievementsDelegate, copyLibraryForGogPlaytimeDelegate, snapshotLibraryForGogPlaytimeDelegate, copyLibraryForEpicPlaytimeDelegate, snapshotLibraryForEpicPlaytimeDelegate, copyLibraryForSteamPlaytimeDelegate, snapshotLibraryForSteamPlaytimeDelegate, copyLibraryForXboxAchievementsDelegate, snapshotLibraryForXboxAchievementsDelegate,
                copyLibraryForXboxPlaytimeDelegate, snapshotLibraryForXboxPlaytimeDelegate, copyLibraryForEaAchievementsDelegate, snapshotLibraryForEaAchievementsDelegate, copyLibraryForValdemexAchievementsDelegate, snapshotLibraryForValdemexAchievementsDelegate, copyLibraryForAchievementReportDelegate, snapshotLibraryForAchievementReportDelegate, copyLibraryForPlaytimeReportDelegate, snapshotLibraryForPlaytimeReportDelegate, copyLibraryForEaPlaytimeDelegate, snapshotLibraryForEaPlaytimeDelegate, copyLibraryForValdemexPlaytimeDelegate, snapshotLibraryForValdemexPlaytimeDelegate;
            internal Func<Task>? saveAfterSteamAchievementsDelegate, saveAfterGogAchievementsDelegate, saveAfterGogPlaytimeDelegate, saveAfterEpicPlaytimeDelegate, saveAfterSteamPlaytimeDelegate, saveAfterXboxAchievementsDelegate, saveAfterXboxPlaytimeDelegate, saveAfterEaAchievementsDelegate, saveAfterValdemexAchievementsDelegate, saveAfterEaPlaytimeDelegate, saveAfterValdemexPlaytimeDelegate;
            internal Func<Task<(string userId, string token)>>? getGogCredsForAchievementsAsyncDelegate, getGogCredsForPlaytimeAsyncDelegate;
            internal Func<Task<(string accountId, string accessToken)>>? buildEpicCredsDelegate, readEpicCredsDelegate;
            internal Func<(string userId, string authHeader)>? readXboxCredsForAchievementsDelegate, readXboxCredsForPlaytimeDelegate;
            internal Func<(string accessToken, string personaId)>? readEaCredsForAchievementsDelegate;
            internal Func<(string ticket, string sessionId)>? readValdemexCredsForAchievementsDelegate, readValdemexCredsForPlaytimeDelegate;
            internal Func<string>? readEaTokenForPlaytimeDelegate;

            // The Steam base directory the privacy watchdog reads (the first Steam library root).
            internal string FirstSteamLibraryRoot() => System.Linq.Enumerable.FirstOrDefault(EvmeRen.Services.Platform.SteamLibraryLocator.GetLibraryRoots()) ?? string.Empty;

            // Completed-date heal: the library and the historical list, each copied on the UI thread.
            internal List<GameData> SnapshotLibraryForDateHeal() => mainWindow.Dispatcher.Invoke(copyLibraryForDateHealDelegate ?? (copyLibraryForDateHealDelegate = CopyLibraryForDateHeal));
            internal List<GameData> CopyLibraryForDateHeal() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal List<GameData> SnapshotHistoricalForDateHeal() => mainWindow.Dispatcher.Invoke(copyHistoricalForDateHealDelegate ?? (copyHistoricalForDateHealDelegate = CopyHistoricalForDateHeal));
            internal List<GameData> CopyHistoricalForDateHeal() => new List<GameData>(mainWindow.ViewModel.HistoricalGames);

            // Steam achievements: snapshot, save, and the Steam id read once on the UI thread.
            internal IReadOnlyList<GameData> SnapshotLibraryForSteamAchievements() => mainWindow.Dispatcher.Invoke(copyLibraryForSteamAchievementsDelegate ?? (copyLibraryForSteamAchievementsDelegate = CopyLibraryForSteamAchievements));
            internal IReadOnlyList<GameData> CopyLibraryForSteamAchievements() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task SaveAfterSteamAchievements() => mainWindow.SaveGamesAsync();
            internal string ReadSteam64Id() => mainWindow.ViewModel.Steam64Id ?? string.Empty;

            // GOG achievements: snapshot, save, fresh Galaxy credentials.
            internal IReadOnlyList<GameData> SnapshotLibraryForGogAchievements() => mainWindow.Dispatcher.Invoke(copyLibraryForGogAchievementsDelegate ?? (copyLibraryForGogAchievementsDelegate = CopyLibraryForGogAchievements));
            internal IReadOnlyList<GameData> CopyLibraryForGogAchievements() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task SaveAfterGogAchievements() => mainWindow.SaveGamesAsync();
            internal Task<(string userId, string token)> GetGogCredsForAchievementsAsync() => mainWindow.GetFreshGogGalaxyCredsAsync();

            // GOG playtime: the same three.
            internal IReadOnlyList<GameData> SnapshotLibraryForGogPlaytime() => mainWindow.Dispatcher.Invoke(copyLibraryForGogPlaytimeDelegate ?? (copyLibraryForGogPlaytimeDelegate = CopyLibraryForGogPlaytime));
            internal IReadOnlyList<GameData> CopyLibraryForGogPlaytime() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task SaveAfterGogPlaytime() => mainWindow.SaveGamesAsync();
            internal Task<(string userId, string token)> GetGogCredsForPlaytimeAsync() => mainWindow.GetFreshGogGalaxyCredsAsync();

            // Epic playtime: snapshot, save, and the Epic account id and token read on the UI thread.
            internal IReadOnlyList<GameData> SnapshotLibraryForEpicPlaytime() => mainWindow.Dispatcher.Invoke(copyLibraryForEpicPlaytimeDelegate ?? (copyLibraryForEpicPlaytimeDelegate = CopyLibraryForEpicPlaytime));
            internal IReadOnlyList<GameData> CopyLibraryForEpicPlaytime() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task SaveAfterEpicPlaytime() => mainWindow.SaveGamesAsync();
            internal Task<(string accountId, string accessToken)> ReadEpicCreds() => mainWindow.Dispatcher.Invoke(buildEpicCredsDelegate ?? (buildEpicCredsDelegate = BuildEpicCreds));
            internal Task<(string accountId, string accessToken)> BuildEpicCreds()
            {
                var c = mainWindow.AuthViewModel.EpicCredentials;
                return Task.FromResult((c?.AccountId ?? string.Empty, c?.AccessToken ?? string.Empty));
            }

            // Steam playtime: snapshot and save.
            internal IReadOnlyList<GameData> SnapshotLibraryForSteamPlaytime() => mainWindow.Dispatcher.Invoke(copyLibraryForSteamPlaytimeDelegate ?? (copyLibraryForSteamPlaytimeDelegate = CopyLibraryForSteamPlaytime));
            internal IReadOnlyList<GameData> CopyLibraryForSteamPlaytime() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task SaveAfterSteamPlaytime() => mainWindow.SaveGamesAsync();

            // Xbox achievements: snapshot, save, Xbox user id and auth header.
            internal IReadOnlyList<GameData> SnapshotLibraryForXboxAchievements() => mainWindow.Dispatcher.Invoke(copyLibraryForXboxAchievementsDelegate ?? (copyLibraryForXboxAchievementsDelegate = CopyLibraryForXboxAchievements));
            internal IReadOnlyList<GameData> CopyLibraryForXboxAchievements() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task SaveAfterXboxAchievements() => mainWindow.SaveGamesAsync();
            internal (string userId, string authHeader) ReadXboxCredsForAchievements() => ReadXboxCreds();

            // Xbox playtime: the same three.
            internal IReadOnlyList<GameData> SnapshotLibraryForXboxPlaytime() => mainWindow.Dispatcher.Invoke(copyLibraryForXboxPlaytimeDelegate ?? (copyLibraryForXboxPlaytimeDelegate = CopyLibraryForXboxPlaytime));
            internal IReadOnlyList<GameData> CopyLibraryForXboxPlaytime() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task SaveAfterXboxPlaytime() => mainWindow.SaveGamesAsync();
            internal (string userId, string authHeader) ReadXboxCredsForPlaytime() => ReadXboxCreds();

            // EA achievements: snapshot, save, EA token and persona id.
            internal IReadOnlyList<GameData> SnapshotLibraryForEaAchievements() => mainWindow.Dispatcher.Invoke(copyLibraryForEaAchievementsDelegate ?? (copyLibraryForEaAchievementsDelegate = CopyLibraryForEaAchievements));
            internal IReadOnlyList<GameData> CopyLibraryForEaAchievements() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task SaveAfterEaAchievements() => mainWindow.SaveGamesAsync();
            internal (string accessToken, string personaId) ReadEaCredsForAchievements() => ReadEaCreds();

            // Valdemex achievements: snapshot, save, ticket and session id.
            internal IReadOnlyList<GameData> SnapshotLibraryForValdemexAchievements() => mainWindow.Dispatcher.Invoke(copyLibraryForValdemexAchievementsDelegate ?? (copyLibraryForValdemexAchievementsDelegate = CopyLibraryForValdemexAchievements));
            internal IReadOnlyList<GameData> CopyLibraryForValdemexAchievements() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task SaveAfterValdemexAchievements() => mainWindow.SaveGamesAsync();
            internal (string ticket, string sessionId) ReadValdemexCredsForAchievements() => ReadValdemexCreds();

            // Achievement and playtime reports: the library as the reporters read it.
            internal IReadOnlyList<GameData> SnapshotLibraryForAchievementReport() => mainWindow.Dispatcher.Invoke(copyLibraryForAchievementReportDelegate ?? (copyLibraryForAchievementReportDelegate = CopyLibraryForAchievementReport));
            internal IReadOnlyList<GameData> CopyLibraryForAchievementReport() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal IReadOnlyList<GameData> SnapshotLibraryForPlaytimeReport() => mainWindow.Dispatcher.Invoke(copyLibraryForPlaytimeReportDelegate ?? (copyLibraryForPlaytimeReportDelegate = CopyLibraryForPlaytimeReport));
            internal IReadOnlyList<GameData> CopyLibraryForPlaytimeReport() => new List<GameData>(mainWindow.ViewModel.LibraryGames);

            // EA playtime: snapshot, save, EA token.
            internal IReadOnlyList<GameData> SnapshotLibraryForEaPlaytime() => mainWindow.Dispatcher.Invoke(copyLibraryForEaPlaytimeDelegate ?? (copyLibraryForEaPlaytimeDelegate = CopyLibraryForEaPlaytime));
            internal IReadOnlyList<GameData> CopyLibraryForEaPlaytime() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task SaveAfterEaPlaytime() => mainWindow.SaveGamesAsync();
            internal string ReadEaTokenForPlaytime() => ReadEaCreds().accessToken;

            // Valdemex playtime: snapshot, save, ticket and session id.
            internal IReadOnlyList<GameData> SnapshotLibraryForValdemexPlaytime() => mainWindow.Dispatcher.Invoke(copyLibraryForValdemexPlaytimeDelegate ?? (copyLibraryForValdemexPlaytimeDelegate = CopyLibraryForValdemexPlaytime));
            internal IReadOnlyList<GameData> CopyLibraryForValdemexPlaytime() => new List<GameData>(mainWindow.ViewModel.LibraryGames);
            internal Task SaveAfterValdemexPlaytime() => mainWindow.SaveGamesAsync();
            internal (string ticket, string sessionId) ReadValdemexCredsForPlaytime() => ReadValdemexCreds();
        }

        /// <summary>Closure of the completed-games warm-up job.</summary>
        private sealed class CompletedGamesWarmUp
        {
            internal EvmeRen.Services.Completion.CompletedGameService? completedGames;

            // Loads the completed list once so its cached count is ready for the pages.
            internal async Task WarmUpAsync()
            {
                try { if (completedGames != null) await completedGames.GetAllAsync().ConfigureAwait(false); }
                catch { }
            }
        }

        /// <summary>Closure of the completed-value history job.</summary>
        private sealed class CompletedValueHistoryCapture
        {
            internal EvmeRen.Services.Data.CompletedValueHistoryService? valueHistory;
            internal EvmeRen.Services.Completion.CompletedGameService? completedGames;

            // Records today's value snapshot of the completed list.
            internal async Task CaptureTodayAsync()
            {
                try
                {
                    if (valueHistory == null || completedGames == null) return;
                    var all = await completedGames.GetAllAsync().ConfigureAwait(false);
                    await valueHistory.CaptureSnapshotAsync(all).ConfigureAwait(false);
                }
                catch { }
            }
        }
    }
}
