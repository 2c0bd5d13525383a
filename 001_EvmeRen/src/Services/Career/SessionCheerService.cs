using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Data;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// The cheerleader circuit: turns game-session milestones into small, rare toasts (v1.54).
    /// Subscribes to <see cref="GameSessionCoordinator.SessionStarted"/> /
    /// <see cref="GameSessionCoordinator.SessionEnded"/> and reacts from the aggregate data
    /// (GamePlaytimeService + GameEarningsService) — it writes NOTHING; it is observability +
    /// encouragement only.
    /// Fail-soft; controlled by flag <c>feature.cheerleader.session_toasts</c> (default ON).
    /// </summary>
    public sealed class SessionCheerService
    {
        private readonly GameSessionCoordinator _coordinator;
        private readonly GamePlaytimeService _playtime;
        private bool _initialized;

        public SessionCheerService(GameSessionCoordinator coordinator, GamePlaytimeService playtime)
        {
            _coordinator = coordinator ?? throw new ArgumentNullException(nameof(coordinator));
            _playtime = playtime ?? throw new ArgumentNullException(nameof(playtime));
        }

        public void Initialize()
        {
            if (_initialized) return;
            _initialized = true;
            _coordinator.SessionStarted += OnSessionStarted;
            _coordinator.SessionEnded += OnSessionEnded;
        }

        public void Dispose()
        {
            _initialized = false;
            try
            {
                _coordinator.SessionStarted -= OnSessionStarted;
                _coordinator.SessionEnded -= OnSessionEnded;
            }
            catch { }
        }

        private static bool Enabled => App.FeatureGate?.IsEnabled("feature.cheerleader.session_toasts") ?? true;

        // ── Start: first-time / welcome-back greeting (SessionStarted) ──

        /// <summary>
        /// v1.60 — tracks the per-session snapshot: (record best seconds, lifetime seconds, CR,
        /// GS, XP) AT SESSION START. Used at end-of-session for the session-end observability
        /// toasts (personal-best, milestones). Kept in memory only; no disk write.
        /// </summary>
        private readonly Dictionary<string, (long BestSessionEnd, long ActiveBefore, long CrBefore, long GsBefore, long XpBefore)> _snapshots =
            new(StringComparer.Ordinal);
        private readonly object _lock = new();

        /// <summary>
        /// Most recently greeted game name + when, for a brief dedup so a relaunch spam
        /// (suspend/resume) doesn't double-toast.
        /// </summary>
        private readonly Dictionary<string, DateTime> _recentGreetings =
            new(StringComparer.OrdinalIgnoreCase);
        private const int GreetingDedupSeconds = 60;

        private void OnSessionStarted(EvmeRen.Models.Playtime.GamePlaySession session)
        {
            if (session == null || string.IsNullOrEmpty(session.GameId)) return;

            var record = _playtime.GetRecord(session.GameId);

            // Snapshot for the session-end summary toasts (v1.60): the record's best and
            // active seconds + current CR/GS/XP totals so we can compute deltas.
            long crBefore = 0, gsBefore = 0, xpBefore = 0;
            try
            {
                // Earnings lookup is optional; on a missing service or a throw the start totals
                // stay 0, so the end summary shows the full running totals rather than failing.
                var earnings = EvmeRen.App.Services?.GetService<EvmeRen.Services.Economy.GameEarningsService>();
                if (earnings != null)
                {
                    var (cr, gs, xp) = earnings.GetEarnings(session.GameId);
                    crBefore = cr;
                    gsBefore = gs;
                    xpBefore = xp;
                }
            }
            catch { }
            // The snapshot is taken even when toasts are disabled, so OnSessionEnded can always
            // remove its entry by session id and the map never keeps stale sessions.
            lock (_lock) _snapshots[session.Id] = (record?.BestSessionSeconds ?? 0, record?.ActiveSeconds ?? 0, crBefore, gsBefore, xpBefore);

            // PriorLaunchCount / LastPlayedUtc drive first-time vs welcome-back detection.
            var priorLaunchCount = session.PriorLaunchCount;
            DateTime previousLastPlayedUtc;

            // v1.65 — retro games put LastPlayed on the RetroGame, NOT on the playtime
            // record. Read RetroGame.LastPlayed for retro sessions; keep the record field
            // for all other sessions.
            if (EvmeRen.Helpers.SessionDisplayResolver.IsRetro(session.GameId))
            {
                var retro = EvmeRen.Helpers.SessionDisplayResolver.ResolveRetroGame(session.GameId);
                previousLastPlayedUtc = retro?.LastPlayed?.ToUniversalTime() ?? default;
            }
            else
            {
                previousLastPlayedUtc = record?.LastPlayedUtc ?? default;
            }

            // Zero or negative prior launches means this is the first launch ever, regardless of
            // any stored last-played time.
            var firstEverLaunch = priorLaunchCount <= 0;
            // Welcome-back needs a known previous play more than 24 hours ago; a default timestamp
            // (no history) never counts.
            var welcomeBack = !firstEverLaunch && previousLastPlayedUtc != default
                && (DateTime.UtcNow - previousLastPlayedUtc).TotalHours > 24;

            // Toasts obey the global cheerleader toggle.
            if (!Enabled) return;

            var name = ResolveName(session.GameId);
            var thumbnail = ResolveThumbnail(session.GameId);
            var header = BuildToastHeader(session.GameId); // v1.64 — console-aware

            // Resumed sessions return only after the snapshot above, so their end-of-session
            // deltas still work, but they never greet.
            if (session.ResumedStart) return; // fresh-launch only

            // Only a first launch or a return after a gap greets; ordinary relaunches stay silent.
            if (!firstEverLaunch && !welcomeBack) return;

            // A brief recent-greeting dedupe so a relaunch spam doesn't double-toast for the
            // same game. Independent of this cheerleader's in-memory snapshot map.
            if (!TryClaimGreeting(name)) return;

            if (firstEverLaunch)
                ShowToast("LAUNCH", string.Format(LocalizationManager.Tr("First time playing {0}"), name),
                    LocalizationManager.Tr("Enjoy your first session!"), header, thumbnail);
            else
                ShowToast("LAUNCH", string.Format(LocalizationManager.Tr("Welcome back to {0}!"), name),
                    LocalizationManager.Tr("Good to see you again."), header, thumbnail);
        }

        /// <summary>Returns true once per (name, window) so back-to-back SessionStart events don't double-toast.</summary>
        private bool TryClaimGreeting(string name)
        {
            // Without a name there is nothing to key on, so every such greeting is allowed
            // through.
            if (string.IsNullOrEmpty(name)) return true; // no name to dedupe on
            lock (_lock)
            {
                var now = DateTime.UtcNow;
                // The window is per game name, case-insensitive: a second start of the same title
                // within 60 seconds is dropped.
                if (_recentGreetings.TryGetValue(name, out var lastShown)
                    && (now - lastShown).TotalSeconds < GreetingDedupSeconds) return false;
                _recentGreetings[name] = now;
                // Trim stale entries opportunistically so the map doesn't grow unbounded.
                if (_recentGreetings.Count > 32)
                {
                    var stale = new List<string>();
                    foreach (var kv in _recentGreetings) if ((now - kv.Value).TotalSeconds >= GreetingDedupSeconds) stale.Add(kv.Key);
                    foreach (var k in stale) _recentGreetings.Remove(k);
                }
                return true;
            }
        }

        // ── End: session-end observability toasts (v1.60) ──

        private void OnSessionEnded(EvmeRen.Models.Playtime.GamePlaySession session)
        {
            if (session == null || string.IsNullOrEmpty(session.GameId)) return;

            // v1.61 -- snapshot bookkeeping is lock-protected UNCONDITIONALLY so it can never
            // leak; only the TOASTS are gated by the cheerleader flag.
            (long bestSessionEnd, long activeBefore, long crBefore, long gsBefore, long xpBefore) snap;
            bool haveSnap;
            lock (_lock)
            {
                // The entry is removed as it is read, so a duplicate SessionEnded for the same id
                // falls back to the all-zero snapshot.
                haveSnap = _snapshots.TryGetValue(session.Id, out snap);
                if (haveSnap) _snapshots.Remove(session.Id);
            }
            // With no snapshot the best is 0, so no personal-best toast fires, and every milestone
            // up to this session's active time alone counts as crossed.
            if (!haveSnap) snap = (0, 0, 0, 0, 0);

            // v1.61 -- toasts obey the global cheerleader toggle (snapshot bookkeeping above
            // remains unconditional).
            if (!Enabled) return;

            var name = ResolveName(session.GameId);
            var thumbnail = ResolveThumbnail(session.GameId);

            // Session summary: how long was played plus this session's earnings.
            if (session.TotalSeconds >= 120) // ignore accidental quick launch/close
                _ = ShowSessionSummaryLaterAsync(name, session.GameId, session.TotalSeconds, snap.crBefore, snap.gsBefore, snap.xpBefore);

            // Personal-best session record
            if (snap.bestSessionEnd > 0 && session.ActiveSeconds > snap.bestSessionEnd && session.ActiveSeconds >= 120)
            {
                var h = session.ActiveSeconds / 3600;
                var m = (session.ActiveSeconds % 3600) / 60;
                // Example: 3725 active seconds gives h=1, m=2, shown as "1h2m".
                var when = h > 0 ? $"{h}h{m}m" : $"{m}m";
                ShowToast("TROPHY", LocalizationManager.Tr("New personal-best session!"), when + " in " + name,
                    LocalizationManager.Tr("SESSION RECORD"), thumbnail);
            }

            // Lifetime milestones crossed this session.
            var beforeSec = snap.activeBefore;
            var afterSec = beforeSec + session.ActiveSeconds;
            foreach (var hours in MilestoneHours)
            {
                var threshold = hours * 3600L;
                // A milestone fires only when this session crossed it: before < threshold <=
                // after. Example: 4h before plus 2h played fires only the 5-hour toast.
                if (beforeSec >= threshold) continue;
                if (threshold > afterSec) continue;
                ShowToast("TROPHY", string.Format(LocalizationManager.Tr("{0} hours in {1}!"), hours, name),
                    string.Format(LocalizationManager.Tr("You've now played {0} for {1} hours total."), name, hours),
                    LocalizationManager.Tr("MILESTONE"), thumbnail);
            }
        }

        private static string ResolveName(string gameId) => EvmeRen.Helpers.SessionDisplayResolver.ResolveName(gameId);

        private static string ResolveThumbnail(string gameId) => EvmeRen.Helpers.SessionDisplayResolver.ResolveThumbnail(gameId);

        /// <summary>
        /// v1.64 — toast header naming the console a retro game ran on.
        /// </summary>
        private static string BuildToastHeader(string gameId)
        {
            if (!EvmeRen.Helpers.SessionDisplayResolver.IsRetro(gameId)) return EvmeRen.Helpers.Localization.LocalizationManager.Tr("NOW PLAYING");
            var sys = EvmeRen.Helpers.SessionDisplayResolver.ResolveSystemName(gameId);
            if (string.IsNullOrEmpty(sys)) return EvmeRen.Helpers.Localization.LocalizationManager.Tr("NOW PLAYING");
            // Upper-cases with the current culture before inserting into the localized header.
            sys = sys.ToUpper();
            return string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("NOW PLAYING ON {0}"), sys);
        }
        private static void ShowToast(string iconKey, string title, string description,
            string header, string thumbnailPath = "", long crEarned = 0)
        {
            try
            {
                var app = System.Windows.Application.Current;
                var dispatcher = app?.Dispatcher;
                // No WPF application (e.g. during shutdown) means no toast, silently.
                if (dispatcher == null) return;
                void Go()
                {
                    try
                    {
                        if (System.Windows.Application.Current?.MainWindow is not MainWindow win) return;
                        var grid = win.MainContentGrid;
                        if (grid == null) return;
                        EvmeRen.Controls.AchievementToast.ShowAchievementToast(grid, string.Empty, title, description, "#00C853", 0,
                            (int)crEarned, header: header, thumbnailPath: thumbnailPath, iconKey: iconKey);
                    }
                    catch { }
                }
                // Runs inline on the UI thread, otherwise queued to it, because the toast touches
                // the main window's visual tree.
                if (dispatcher.CheckAccess()) Go();
                else dispatcher.BeginInvoke((Action)Go);
            }
            catch { /* toasts are best-effort cheerleading */ }
        }

        /// <summary>
        /// v1.62: the session-end "earnings/progress" summary, shown by the MAIN window's
        /// inline session-summary indicator.
        /// </summary>
        private static async Task ShowSessionSummaryLaterAsync(string name, string gameId, long totalSeconds, long crStart, long gsStart, long xpStart)
        {
            try
            {
                // v1.64 — give any overlapping toast time to clear first.
                await Task.Delay(2500);
                // Deltas are floored at 0 so a total that dropped during the session never shows a
                // negative earning.
                long cr = 0, gs = 0, xp = 0;
                try
                {
                    // This session's CR/GS/XP deltas against the start-of-session snapshot.
                    var earnings = EvmeRen.App.Services?.GetService<EvmeRen.Services.Economy.GameEarningsService>();
                    if (earnings != null)
                    {
                        var (crEnd, gsEnd, xpEnd) = earnings.GetEarnings(gameId);
                        cr = Math.Max(0, crEnd - crStart);
                        gs = Math.Max(0, gsEnd - gsStart);
                        xp = Math.Max(0, xpEnd - xpStart);
                    }
                }
                catch { }
                var timeText = string.Format(LocalizationManager.Tr("You played for {0}"), FormatDuration(totalSeconds));
                if (System.Windows.Application.Current?.Dispatcher is { } disp)
                    disp.BeginInvoke((Action)(() =>
                    {
                        try
                        {
                            if (System.Windows.Application.Current?.MainWindow is MainWindow win)
                                win.ShowSessionSummaryIndicator(name, timeText, cr, gs, xp);
                        }
                        catch { }
                    }));
            }
            catch { }
        }

        // Milestone hours worth celebrating (extend or trim freely).
        private static readonly int[] MilestoneHours = { 1, 5, 10, 25, 50, 100 };

        private static string FormatDuration(long seconds)
        {
            // Negative input is clamped so the output is never a negative duration.
            if (seconds < 0) seconds = 0;
            var h = seconds / 3600;
            var m = (seconds % 3600) / 60;
            if (h > 0) return $"{h}h {m}m";
            if (m > 0) return $"{m}m";
            // Under a minute the raw seconds are shown; 59 gives "59s", 61 gives "1m".
            return $"{seconds}s";
        }
    }
}
