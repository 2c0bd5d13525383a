using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Retro;

namespace EvmeRen.Services.Completion
{
    /// <summary>
    /// Resolves missing poster art for <see cref="CompletedGame"/> rows in the background,
    /// independently of the detail/browse UI.
    ///
    /// Resolution per game:
    ///   1. Matching live library entry — reuse its cover/header paths.
    ///   2. Retro games — box art from the console art resolver.
    ///   3. Network fetch by title — one call per distinct game, memoized + throttled.
    ///
    /// Retro games are never fetched from the network. This service only writes to the
    /// completed-games history and never mutates the live library.
    /// </summary>
    public sealed class CompletedCoverBackfillService
    {
        private const string PlaceholderUri = "pack://application:,,,/img/placeholder_portrait.png";
        private const int MaxFetchesPerRun = 25;
        private const int FetchThrottleMs = 400;

        private readonly CompletedGameService _completedService;
        private int _running; // 0 = idle, 1 = running (interlocked)

        // Titles already attempted this session, so a no-cover title doesn't burn the
        // per-run budget on every pass.
        private readonly HashSet<string> _fetchAttempted = new(StringComparer.OrdinalIgnoreCase);
        private readonly object _attemptGate = new();

        public CompletedCoverBackfillService(CompletedGameService completedService)
        {
            _completedService = completedService ?? throw new ArgumentNullException(nameof(completedService));
        }

        /// <summary>Kick off a single fire-and-forget backfill pass. Safe to call repeatedly —
        /// concurrent calls are dropped while a pass is in flight. Never throws.</summary>
        public Task BackfillAsync(IReadOnlyList<CompletedGame> games)
        {
            if (games == null || games.Count == 0)
                return Task.CompletedTask;
            if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
                return Task.CompletedTask; // a pass is already running

            return Task.Run(async () =>
            {
                try { await RunAsync(games); }
                catch { }
                finally { Interlocked.Exchange(ref _running, 0); }
            });
        }

        private async Task RunAsync(IReadOnlyList<CompletedGame> games)
        {
            // Snapshot the library once, on the UI thread (it's used read-only afterwards).
            var pcLibrary = SnapshotPcLibrary();

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            bool anyChanged = false;

            int fetches = 0;
            foreach (var game in games)
            {
                try
                {
                    if (game == null || ResolvesToRealImage(game.CoverImagePath))
                        continue; // already has art

                    GameData? pcSource;
                    string? resolved = ResolveFromLiveSource(game, pcLibrary, out pcSource);

                    // Retro never fetches: ResolveFromLiveSource already tried the local
                    // library + the console art resolver.
                    if (resolved == null && !IsRetro(game) && fetches < MaxFetchesPerRun && ShouldTryFetch(game))
                    {
                        fetches++;
                        resolved = await FetchCoverAsync(game, pcSource);
                        await Task.Delay(FetchThrottleMs);
                    }

                    if (resolved != null && ResolvesToRealImage(resolved))
                    {
                        string newPath = resolved;
                        if (dispatcher != null)
                            await dispatcher.InvokeAsync(() => game.CoverImagePath = newPath);
                        else
                            game.CoverImagePath = newPath;
                        anyChanged = true;
                    }
                    pcSource = null;
                }
                catch { /* never let one game break the backfill */ }
            }

            if (anyChanged)
                await _completedService.PersistQuietlyAsync();
        }

        /// <summary>Copy the main window's library entries so the fetch can read AppIds/cover
        /// paths safely off the UI thread. Returns empty list if the window/library isn't available.</summary>
        private static List<GameData> SnapshotPcLibrary()
        {
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return new List<GameData>();
                return dispatcher.Invoke(() =>
                {
                    var main = System.Windows.Application.Current?.MainWindow as MainWindow;
                    var src = main?.ViewModel?.Games;
                    return src != null ? new List<GameData>(src) : new List<GameData>();
                });
            }
            catch { return new List<GameData>(); }
        }

        /// <summary>
        /// Reuse art from the matching live library entry. Matching: SourceGameId == ID or AppId.
        /// Returns a non-null path only when one points at real art.
        /// </summary>
        private static string? ResolveFromLiveSource(CompletedGame game, List<GameData> pcLibrary, out GameData? pcSource)
        {
            pcSource = null;

            if (IsRetro(game))
            {
                // Retro comes from the local ROM library via the console art resolver.
                // Only returns art that resolves to a real image; otherwise nothing.
                try
                {
                    var rom = App.Services?.GetService<IRomLibraryService>();
                    var rg = rom?.Games?.FirstOrDefault(x => string.Equals(x.Id, game.SourceGameId, StringComparison.OrdinalIgnoreCase));
                    if (rg != null)
                    {
                        var resolver = App.Services?.GetService<IConsoleArtResolver>();
                        var art = resolver?.ResolveBox(rg);
                        if (ResolvesToRealImage(art))
                            return art;
                    }
                }
                catch { }
                return null;
            }

            if (string.IsNullOrWhiteSpace(game.SourceGameId))
                return null;

            try
            {
                var match = pcLibrary.FirstOrDefault(g =>
                    string.Equals(g.ID, game.SourceGameId, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(g.AppId) && string.Equals(g.AppId, game.SourceGameId, StringComparison.OrdinalIgnoreCase)));

                if (match == null) return null;
                pcSource = match;

                string?[] candidates =
                {
                    match.CustomCoverImagePath,
                    match.CoverImagePath,
                    match.HeaderImagePath,
                    match.HeroImagePath,
                    match.RowThumbnailPath
                };
                foreach (var c in candidates)
                {
                    if (ResolvesToRealImage(c))
                        return c;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Network fetch via GameImageFetcher. Returns a base-relative path when the portrait
        /// lives under the app directory, otherwise its absolute path.
        /// </summary>
        private async Task<string?> FetchCoverAsync(CompletedGame game, GameData? pcSource)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(game.GameTitle)) return null;

                int? appId = ResolveSteamAppId(game, pcSource);

                await GameImageFetcher.FetchAsync(game.GameTitle, appId)
                    .ConfigureAwait(false);
                string? abs = GameImageFetcher.GetExistingPortraitPath(game.GameTitle);
                return abs == null ? null : ToRelativeIfUnderBase(abs);
            }
            catch
            {
                return null;
            }
        }

        private static int? ResolveSteamAppId(CompletedGame game, GameData? pcSource)
        {
            if (pcSource != null &&
                !string.IsNullOrWhiteSpace(pcSource.AppId) &&
                int.TryParse(pcSource.AppId, out int pcAppId))
                return pcAppId;

            string src = game.SourceGameId;
            if (string.IsNullOrWhiteSpace(src)) return null;
            int colon = src.IndexOf(':');
            if (colon >= 0 && colon < src.Length - 1 && int.TryParse(src[(colon + 1)..], out int a))
                return a;
            if (int.TryParse(src, out int b))
                return b;
            return null;
        }

        /// <summary>True once per missing game per session.</summary>
        private bool ShouldTryFetch(CompletedGame game)
        {
            string key = string.IsNullOrWhiteSpace(game.SourceGameId) ? game.GameTitle : game.SourceGameId!;
            if (string.IsNullOrWhiteSpace(key)) return false;

            lock (_attemptGate)
            {
                if (_fetchAttempted.Contains(key)) return false;
                _fetchAttempted.Add(key);
                return true;
            }
        }

        private static bool IsRetro(CompletedGame game)
            => game.Category == CompletionCategory.Retro || game.Emulated == true;

        /// <summary>True only when the stored value points at an image that will actually load:
        /// not the bundled placeholder, an absolute http(s)/pack location, or a file that exists
        /// relative to the app base directory.</summary>
        private static bool ResolvesToRealImage(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            string p = path.Trim();
            if (p.Equals(PlaceholderUri, StringComparison.OrdinalIgnoreCase)) return false;
            if (p.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                p.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                p.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                string full = Path.IsPathRooted(p)
                    ? p
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, p);
                return File.Exists(full);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Persist a base-relative path when the file lives under the app directory;
        /// otherwise keep the original location string.</summary>
        private static string ToRelativeIfUnderBase(string absolutePath)
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir) &&
                    absolutePath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                    return absolutePath.Substring(baseDir.Length).TrimStart('\\', '/');
            }
            catch { }
            return absolutePath;
        }

    }
}
