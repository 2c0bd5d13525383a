/*
 * Tracks one provider's titles toward a 100% mastery reward by asking the server economy client
 * about each reported game and remembering which titles are finished with. ReportAsync runs a
 * non-claiming check, and settled statuses add the id to a set that is read once from a secure
 * file and rewritten on each new entry. A title at 100% with status in_progress gets one claim
 * toast per session, and clicking it runs ClaimNowAsync with a claim request. Mastery calls are
 * spaced at least 1.5 seconds apart. The settled set is locked by _dedupGate, and the toast guard
 * is locked on itself.
 */
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using EvmeRen.Helpers.Achievements;
using EvmeRen.Helpers.Localization;
using Point = System.Windows.Point;

namespace EvmeRen.Services.Completion
{
    /// <summary>
    /// Per-title reporter for the 100% platform-mastery reward (Steam and other
    /// providers). The caller pushes (game, id, unlocked, total) after every completion
    /// refresh via <see cref="ReportAsync"/>; titles the server reports as already
    /// rewarded or complete at baseline are settled locally and never re-checked. A
    /// genuine 100% in progress shows a one-click claim toast; a successful claim shows
    /// the reward receipt. The claim uses the idempotency key "{provider}100:{gameId}".
    /// </summary>
    public sealed class PlatformMasteryReporter
    {
        private readonly ServerEconomyClient _economy;
        private readonly SecureFileService _secureFiles;

        // Optional verification credential for non-Steam providers, forwarded with the
        // mastery check. Any failure → the check proceeds without credentials.
        // Steam ignores it.
        public Func<(string? credential, string? provider)>? VerifyCredentialsProvider { get; set; }

        /// <summary>
        /// Sends one mastery check to the server, either as a plain query or, when claimReward is
        /// true, as a claim with an idempotency key. The route depends on the provider; only the
        /// non-Steam route carries the verification credential and verifyRef.
        /// </summary>
        private async Task<ServerEconomyClient.SteamMasteryResult> CheckAsync(
            string gameId, int unlocked, int total, bool claimReward, string? idempotencyKey,
            string? verifyRef)
        {
            // The comparison is ordinal and case-sensitive, so only the exact provider "steam"
            // takes the Steam endpoint; "Steam" would go through the generic platform route.
            if (string.Equals(_provider, "steam", StringComparison.Ordinal))
                return await _economy.CheckSteamMasteryAsync(
                    gameId, unlocked, total, claimReward, idempotencyKey).ConfigureAwait(false);
            string? vc = null, vp = null;
            // The callback property is copied to a local first, so the null check and the call act
            // on the same delegate even if the property is reassigned meanwhile.
            var getVc = VerifyCredentialsProvider;
            if (getVc != null)
            {
                try { var (c, p) = getVc(); vc = c; vp = p; }
                catch { vc = null; vp = null; }               // verification unavailable → proceed unverified
            }
            return await _economy.CheckPlatformMasteryAsync(
                _provider, gameId, unlocked, total, claimReward, idempotencyKey, vc, vp, verifyRef).ConfigureAwait(false);
        }

        /// <summary>
        /// Minimum spacing, in milliseconds, between any two mastery calls from this reporter,
        /// shared by report checks and claims.
        /// </summary>
        private const int MasteryCallMinGapMs = 1500;
        private readonly string _provider;
        private readonly string _dedupFileName;
        /// <summary>
        /// UTC ticks of the last mastery call, read and written with Interlocked; 0 means no call
        /// has been made yet.
        /// </summary>
        private long _lastMasteryCallTicks;

        public PlatformMasteryReporter(
            ServerEconomyClient economy,
            SecureFileService secureFiles,
            string provider,
            string dedupFileName,
            string logFileName)
        {
            _economy = economy;
            _secureFiles = secureFiles;
            // A null provider becomes the empty string, which never equals "steam" and so takes
            // the generic platform route.
            _provider = provider ?? string.Empty;
            _dedupFileName = dedupFileName ?? "MASTR.sysdat";
        }

        // Dedup state (settled app-id set) — best-effort, load-once persisted.
        private readonly object _dedupGate = new();
        /// <summary>
        /// Stays null until the dedup file has been loaded; IsSettled treats null as "nothing
        /// settled".
        /// </summary>
        private HashSet<string>? _settled;

        // Per-session shown-once guard for the manual-claim toast: the refresh tick re-runs
        // ReportAsync for a genuinely-100% title on every tick, and only a settled result
        // adds an id to _settled. One claim toast per id per process; cleared when a
        // claim ends neither rewarded nor settled, so a later 100% refresh can retry.
        private readonly HashSet<string> _claimShownThisSession =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns true only for ids already recorded as settled; blank ids and an unloaded set
        /// both give false.
        /// </summary>
        public bool IsSettled(string gameId)
        {
            if (string.IsNullOrWhiteSpace(gameId)) return false;
            lock (_dedupGate) return _settled != null && _settled.Contains(gameId);
        }

        /// <summary>
        /// Pushed by the monitor after each completion refresh. Idempotent.
        /// </summary>
        public async Task<bool> ReportAsync(GameData? game, string gameId, int unlocked, int total, bool isHundred, string? verifyRef = null)
        {
            try
            {
                if (_economy == null) return false;
                if (string.IsNullOrWhiteSpace(gameId)) return false;
                // This first check is cheap and skips the file load once the set is in memory. The
                // repeat after loading catches ids that only the persisted file knows.
                if (IsSettled(gameId)) return false;

                await EnsureDedupLoadedAsync().ConfigureAwait(false);
                if (IsSettled(gameId)) return false;

                await PaceMasteryCallAsync().ConfigureAwait(false);
                // A query only, with no claim and no idempotency key, so a title that has just
                // reached 100% is never paid out without a click.
                var result = await CheckAsync(gameId, unlocked, total, claimReward: false, idempotencyKey: null, verifyRef).ConfigureAwait(false);

                // Statuses not listed here, including errors or unknown values, leave the title
                // unsettled, so the next refresh checks it again.
                switch (result.Status)
                {
                    case "already_rewarded":
                    case "was_complete_at_baseline":
                    case "baseline_already_complete":
                        await MarkSettledAsync(gameId).ConfigureAwait(false);
                        return false;

                    case "in_progress":
                        // Needs both the caller's 100% flag and a game, because the toast text and
                        // cover come from the game.
                        if (isHundred && game != null)
                        {
                            bool isNew;
                            lock (_claimShownThisSession)
                                isNew = _claimShownThisSession.Add(gameId);
                            // Add returns false when this id already had a toast this process, so
                            // later ticks return false without another toast.
                            if (!isNew) return false;
                            ShowClaimToast(game, gameId, unlocked, total, verifyRef);
                            // True means a claim toast was queued, not that a reward was paid.
                            return true;
                        }
                        return false;

                    default:
                        return false;
                }
            }
            catch { return false; /* best-effort: title opens never block */ }
        }

        private void ShowClaimToast(GameData game, string gameId, int unlocked, int total, string? verifyRef)
        {
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return;

                // The toast is built on the UI thread through the dispatcher because this method
                // is reached after ConfigureAwait(false) continuations.
                _ = dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // Nothing is shown unless the main window is a MainWindow with its content
                        // grid already in place.
                        if (System.Windows.Application.Current.MainWindow is not MainWindow mainWindow || mainWindow.MainContentGrid == null) return;

                        string streak = LocalizationManager.Tr("100% COMPLETE - CLAIM YOUR REWARD");
                        string flavor = string.Format(LocalizationManager.Tr("{0} on {1} - click to claim"), game.Name, game.Platform);

                        EvmeRen.Controls.AchievementToast.ShowActionableToast(
                            mainWindow.MainContentGrid,
                            "🏆",
                            streak,
                            flavor,
                            "#FFD700",
                            LocalizationManager.Tr("REWARD READY"),
                            () =>
                            {
                                // The claim task is discarded; ClaimNowAsync catches its own
                                // exceptions, so nothing escapes into the click handler.
                                _ = ClaimNowAsync(game, gameId, unlocked, total, verifyRef);
                            },
                            AchievementIconMapper.FirstUsableCover(new[] { game.CoverImagePath }));
                    }
                    catch { }
                });
            }
            catch { }
        }

        private async Task ClaimNowAsync(GameData game, string gameId, int unlocked, int total, string? verifyRef)
        {
            try
            {
                if (_economy == null || string.IsNullOrWhiteSpace(gameId)) return;

                // The title may have been settled since the toast was shown; re-check
                // before issuing another claim.
                if (IsSettled(gameId)) return;

                await PaceMasteryCallAsync().ConfigureAwait(false);
                // The key is built from the provider and game id, for example provider "steam" and
                // id "570" give "steam100:570". A repeated click therefore reuses the same key for
                // the same title.
                var result = await CheckAsync(
                    gameId, unlocked, total, claimReward: true,
                    idempotencyKey: $"{_provider}100:{gameId}",
                    verifyRef).ConfigureAwait(false);

                // Already-rewarded / baseline results settle the title so the refresh tick
                // does not re-show the toast; any other non-rewarded result clears the
                // session guard so a later tick can offer the claim again.
                switch (result.Status)
                {
                    case "rewarded":
                        break; // fall through to the receipt toast below
                    case "already_rewarded":
                    case "was_complete_at_baseline":
                    case "baseline_already_complete":
                        await MarkSettledAsync(gameId).ConfigureAwait(false);
                        return;
                    default:
                        lock (_claimShownThisSession) _claimShownThisSession.Remove(gameId);
                        return;
                }

                // Shows the receipt first and then records the title as settled, so the refresh
                // tick stops offering the claim.
                if (game != null) ShowRewardReceiptToast(game, result);

                await MarkSettledAsync(gameId).ConfigureAwait(false);
            }
            catch { /* best-effort: the manual claim never throws into the toast click surface */ }
        }

        /// <summary>
        /// Shows the awarded amounts from the server result, cast to int, on the main window's
        /// content grid via the dispatcher.
        /// </summary>
        private static void ShowRewardReceiptToast(GameData game, ServerEconomyClient.SteamMasteryResult result)
        {
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return;

                _ = dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        if (System.Windows.Application.Current.MainWindow is not MainWindow mainWindow || mainWindow.MainContentGrid == null) return;

                        string streak = LocalizationManager.Tr("100% COMPLETED!");
                        string flavor = string.Format(LocalizationManager.Tr("{0} on {1}"), game.Name, game.Platform);

                        EvmeRen.Controls.AchievementToast.ShowAchievementToast(
                            mainWindow.MainContentGrid,
                            "🏆",
                            streak,
                            flavor,
                            "#FFD700",
                            (int)result.AwardedGs,
                            (int)result.AwardedCr,
                            LocalizationManager.Tr("POINTS AWARDED!"),
                            (int)result.AwardedXp,
                            cover: AchievementIconMapper.FirstUsableCover(new[] { game.CoverImagePath }));
                    }
                    catch { }
                });
            }
            catch { }
        }

        /// <summary>
        /// Makes sure the data folder exists each time the path is needed, so the first write does
        /// not fail on a missing directory.
        /// </summary>
        private string DedupPath()
        {
            string dir = SettingsService.GetDataFolderPath();
            if (!System.IO.Directory.Exists(dir)) System.IO.Directory.CreateDirectory(dir);
            return System.IO.Path.Combine(dir, _dedupFileName);
        }

        /// <summary>
        /// Reads the settled ids into a fresh case-insensitive set and skips blank entries. A
        /// missing or unreadable file leaves the set empty. If two loads overlap, the lock keeps
        /// whichever set was assigned first.
        /// </summary>
        private async Task EnsureDedupLoadedAsync()
        {
            if (_settled != null) return;
            var loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (_secureFiles != null)
                {
                    var data = await _secureFiles.ReadSecure<SteamMasteryDedupData>(DedupPath()).ConfigureAwait(false);
                    if (data?.SettledAppIds != null)
                        foreach (var id in data.SettledAppIds)
                            if (!string.IsNullOrWhiteSpace(id)) loaded.Add(id);
                }
            }
            catch { }
            lock (_dedupGate) { if (_settled == null) _settled = loaded; }
        }

        private async Task MarkSettledAsync(string gameId)
        {
            if (string.IsNullOrWhiteSpace(gameId)) return;
            bool changed;
            lock (_dedupGate)
            {
                _settled ??= new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Add returns false for an id already present, which skips the file write for
                // duplicates.
                changed = _settled.Add(gameId);
            }
            if (changed) await PersistDedupAsync().ConfigureAwait(false);
        }

        private async Task PersistDedupAsync()
        {
            try
            {
                if (_secureFiles == null) return;
                List<string> snapshot;
                // The set is copied under the lock so the file write runs outside it on a list
                // that cannot change during serialisation.
                lock (_dedupGate) snapshot = _settled?.ToList() ?? new List<string>();
                await _secureFiles.WriteSecure(DedupPath(), new SteamMasteryDedupData
                {
                    SettledAppIds = snapshot
                }).ConfigureAwait(false);
            }
            catch { }
        }

        /// <summary>
        /// Waits out the rest of the gap since the last call. For example, if the last call was 400
        /// ms ago, it waits 1100 ms. There is no wait on the first call or when the clock reads
        /// earlier than the stored time. It then stamps the current time.
        /// </summary>
        private async Task PaceMasteryCallAsync()
        {
            long last = System.Threading.Interlocked.Read(ref _lastMasteryCallTicks);
            if (last != 0)
            {
                double elapsedMs = (DateTime.UtcNow - new DateTime(last, DateTimeKind.Utc)).TotalMilliseconds;
                if (elapsedMs >= 0 && elapsedMs < MasteryCallMinGapMs)
                    await Task.Delay((int)(MasteryCallMinGapMs - elapsedMs)).ConfigureAwait(false);
            }
            System.Threading.Interlocked.Exchange(ref _lastMasteryCallTicks, DateTime.UtcNow.Ticks);
        }
    }
}
