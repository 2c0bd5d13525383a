using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Achievements;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// "After Action Report": at the end of every real play session it captures
    /// what the session meant for the career — Credits, GameScore (Gs) and
    /// Experience earned, where that XP put the career inside its current level
    /// band, plus how long the game was played and whether records fell — and
    /// presents it through <see cref="AfterActionReportOverlay"/>.
    ///
    /// Everything is sampled at the edges of a session:
    ///   Experience →    <see cref="GameEarningsService"/>'s per-game Xp
    ///   Gs         →    the same service's per-game GameScore
    ///   Credits    →    the same service's per-game Cr (and held Cr)
    ///   Band       →    <see cref="Server.L6DB2Cache.Snapshot"/>'s account Xp/Level/Prestige
    ///   Time       →    <see cref="GamePlaytimeService"/> record for the game
    ///
    /// Lifecycle:
    ///   • <see cref="Initialize"/> subscribes to the session coordinator.
    ///   • On session start, the game's and account's Xp/Gs/Cr are snapshotted.
    ///   • On session end (≥ 5 min of playtime), when <see cref="ShowOnSessionEnd"/>
    ///     is on, the report is built and presented after the session's
    ///     achievements are folded in.
    ///   • <see cref="RememberDismissed"/> keeps the last report so the footer can
    ///     offer "View last report".
    /// </summary>
    public sealed class AfterActionReportService
    {
        // -------------------------------------------------------------
        // Tunables & settings
        // -------------------------------------------------------------
        /// <summary>Sessions shorter than this on both the total and the active
        /// clock don't produce a report.</summary>
        public const long MinReportSeconds = 300L; // 5 minutes

        public const string ShowOnSessionEndKey = "ShowAfterActionReport";
        public const string ShowChipKey = "ShowAfterActionChip";

        /// <summary>Raised after the chip preference changes. The bool is the new value.</summary>
        public static event Action<bool>? ChipPreferenceChanged;

        /// <summary>Tick count until which a report scheduled after a session end counts
        /// as pending. It is cleared once the report is presented and otherwise expires
        /// after <see cref="ReportPendingCeilingMs"/>.</summary>
        private static long _reportPendingUntil;

        /// <summary>
        /// Upper bound on how long a report counts as pending, so a stalled or failed build cannot
        /// leave ReportPending true forever.
        /// </summary>
        private const long ReportPendingCeilingMs = 30_000;

        /// <summary>
        /// Compared against the 64-bit tick count, which does not wrap, so a cleared value of zero
        /// always reads as not pending.
        /// </summary>
        public static bool ReportPending
            => Volatile.Read(ref _reportPendingUntil) > Environment.TickCount64;

        private static void MarkReportPending()
            => Volatile.Write(ref _reportPendingUntil,
                Environment.TickCount64 + ReportPendingCeilingMs);

        private static void ClearReportPending()
            => Volatile.Write(ref _reportPendingUntil, 0L);

        public static bool ShowOnSessionEnd
        {
            // A settings read that throws falls back to showing the report, so a broken setting
            // never silently hides it.
            get { try { return SettingsService.GetShowAfterActionReport(); } catch { return true; } }
        }
        public static void SetShowOnSessionEnd(bool on)
        {
            try { SettingsService.SetShowAfterActionReport(on); }
            catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport opt-out save (suppressed): " + ex.Message); }
        }
        public static bool ShowChip
        {
            get { try { return SettingsService.GetShowAfterActionChip(); } catch { return true; } }
        }
        public static void SetShowChip(bool on)
        {
            try {
                SettingsService.SetShowAfterActionChip(on);
                // Raised only after the save succeeded; when the save throws, listeners are not
                // told and the preference stays as it was.
                ChipPreferenceChanged?.Invoke(on);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport chip opt-out save (suppressed): " + ex.Message); }
        }

        // -------------------------------------------------------------
        // Start snapshots, keyed by session id
        // -------------------------------------------------------------
        private sealed class StartSnapshot
        {
            public long GameCr;
            public long GameGs;
            public long GameXp;
            public long GameCrHeld;
            public long AccountCr;
            public long AccountGs;
            public long AccountXp;
            public int Level;
            public long BestSeconds;
        }
        private readonly Dictionary<string, StartSnapshot> _startSnapshots =
            new(StringComparer.Ordinal);
        private readonly object _lock = new();

        // -------------------------------------------------------------
        // Dependencies
        // -------------------------------------------------------------
        private readonly GameSessionCoordinator _coordinator;
        private readonly GamePlaytimeService _playtime;
        private readonly GameEarningsService _earnings;
        private readonly L6DB2Cache _economy;
        private bool _initialized;

        public AfterActionReportService(GameSessionCoordinator coordinator,
                               GamePlaytimeService playtime,
                               GameEarningsService earnings,
                               L6DB2Cache economy)
        {
            _coordinator  = coordinator  ?? throw new ArgumentNullException(nameof(coordinator));
            _playtime     = playtime     ?? throw new ArgumentNullException(nameof(playtime));
            _earnings     = earnings     ?? throw new ArgumentNullException(nameof(earnings));
            _economy      = economy      ?? throw new ArgumentNullException(nameof(economy));
        }

        // -------------------------------------------------------------
        // Most recent + dismissed report (drives the footer's "View last report")
        // -------------------------------------------------------------
        public AfterActionReport? LastReport { get; private set; }
        public bool HasLastReport => LastReport != null;
        public event Action<bool>? LastReportChanged;
        public void RememberDismissed(AfterActionReport report)
        {
            try
            {
                // A null report is ignored, leaving the previous LastReport and the store
                // untouched.
                if (report == null) return;
                LastReport = report;
                AfterActionReportStore.Save(report);
                LastReportChanged?.Invoke(true);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport remember (suppressed): " + ex.Message); }
        }

        /// <summary>Reopens the most recently dismissed report.</summary>
        public void ShowLastReport()
        {
            var report = LastReport;
            if (report == null) return;
            // Runs before presenting so the overlay receives the repaired cover path rather than a
            // missing file.
            HealCover(report);
            AfterActionReportOverlay.Present(report);
        }

        /// <summary>A report whose cover no longer resolves to a file gets its cover
        /// resolved again at reopen, both in memory and in the store. Never throws.</summary>
        private void HealCover(AfterActionReport r)
        {
            try
            {
                if (r == null) return;
                var t = r.ThumbnailPath ?? "";
                if (!string.IsNullOrWhiteSpace(t))
                {
                    // Pack URIs cannot be checked with File.Exists, so they are trusted as they
                    // are and never re-resolved.
                    if (t.StartsWith("pack:",
                            StringComparison.OrdinalIgnoreCase)) return;
                    // A relative path is checked against the application folder, which is where
                    // relative art paths are taken to live.
                    var p = System.IO.Path.IsPathRooted(t) ? t
                        : System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, t);
                    if (System.IO.File.Exists(p)) return; // already a working file — leave it
                }
                string cover = string.Empty;
                // The id lookup is tried first; the name lookup is only a fallback when the id
                // gives no art.
                if (!string.IsNullOrWhiteSpace(r.GameId))
                    cover = EvmeRen.Helpers.SessionDisplayResolver.ResolveWideArt(r.GameId);
                if (string.IsNullOrWhiteSpace(cover))
                    cover = EvmeRen.Helpers.SessionDisplayResolver.ResolveWideArtForName(r.GameName);
                // When neither lookup finds art, the old path is kept as is and nothing is written
                // to the store.
                if (string.IsNullOrWhiteSpace(cover)) return;
                r.ThumbnailPath = cover;
                AfterActionReportStore.Save(r);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport cover heal (suppressed): " + ex.Message); }
        }

        // -------------------------------------------------------------
        // Lifecycle
        // -------------------------------------------------------------
        public void Initialize()
        {
            // Guards against subscribing twice, which would build and show two reports for every
            // session end.
            if (_initialized) return;
            _initialized = true;

            _coordinator.SessionStarted += OnSessionStarted;
            _coordinator.SessionEnded   += OnSessionEnded;

            // Restore the last report from a previous sitting.
            try
            {
                var prior = AfterActionReportStore.Load();
                if (prior != null)
                {
                    LastReport = prior;
                    // False tells listeners the report came from disk at start-up rather than from
                    // a dismiss, where RememberDismissed passes true.
                    LastReportChanged?.Invoke(false);
                }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport restore (suppressed): " + ex.Message); }
        }

        public void Dispose()
        {
            // Cleared so that a later Initialize subscribes again.
            _initialized = false;
            try
            {
                _coordinator.SessionStarted -= OnSessionStarted;
                _coordinator.SessionEnded   -= OnSessionEnded;
            }
            catch { }
        }

        // -------------------------------------------------------------
        // Session listeners
        // -------------------------------------------------------------
        private void OnSessionStarted(GamePlaySession session)
        {
            try
            {
                // Without an id the start snapshot could not be paired with the end event, so
                // nothing is recorded.
                if (session == null || string.IsNullOrEmpty(session.Id)) return;

                var (gCr, gGs, gXp) = _earnings.GetEarnings(session.GameId);

                var snap = _economy.Current; // whole-account mirror
                var record = _playtime.GetRecord(session.GameId);

                var captured = new StartSnapshot
                {
                    GameCr    = gCr,
                    GameGs    = gGs,
                    GameXp    = gXp,
                    GameCrHeld = _earnings.GetHeldCr(session.GameId),
                    AccountCr = snap?.Cr ?? 0,
                    AccountGs = snap?.Gs ?? 0,
                    AccountXp = snap?.Xp ?? 0,
                    Level     = snap?.Level ?? 0,
                    BestSeconds = record?.BestSessionSeconds ?? 0,
                };
                // Start and end events may arrive on different threads, so the map is only touched
                // under the lock.
                lock (_lock) { _startSnapshots[session.Id] = captured; }
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport session start (suppressed): " + ex.Message); }
        }

        private void OnSessionEnded(GamePlaySession session)
        {
            try
            {
                // This checks GameId, not Id; a session with no start snapshot still gets a
                // report, but its earnings deltas come out as zero.
                if (session == null || string.IsNullOrEmpty(session.GameId)) return;

                StartSnapshot? prior;
                // The snapshot is removed even when the session turns out too short or reports are
                // off, so abandoned entries do not pile up.
                lock (_lock) { _startSnapshots.TryGetValue(session.Id, out prior);
                               if (prior != null) _startSnapshots.Remove(session.Id); }

                // Reports land only for sessions of real length — a wrong-game
                // click and an instant close would otherwise produce a zero report.
                bool tooShort = session.TotalSeconds < MinReportSeconds
                        && session.ActiveSeconds < MinReportSeconds;
                // Both clocks must fall under 300 seconds to skip the report; 299 s total with 310
                // s active still produces one.
                if (tooShort) return;

                if (!ShowOnSessionEnd) return;
                // The report stays pending until it has been presented.
                MarkReportPending();
                // Fire-and-forget: the coordinator's handler returns at once, and
                // PrepareAndPresentAsync catches its own exceptions.
                _ = PrepareAndPresentAsync(session, prior);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport session end (suppressed): " + ex.Message); }
        }

        /// <summary>
        /// The order matters: wait for the award, then sample balances, then fold in achievements,
        /// then present. Sampling before the award lands would show zero earnings.
        /// </summary>
        private async Task PrepareAndPresentAsync(GamePlaySession session, StartSnapshot? prior)
        {
            try
            {
                // Let the session award land before sampling the balances.
                try { await WaitForSessionAwardAsync().ConfigureAwait(false); }
                catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport award wait (suppressed): " + ex.Message); }

                // Balances are read only after the wait, so the deltas include the award for the
                // session's end.
                var report = BuildReport(session, prior);
                if (report == null) return;

                CrashLogger.Breadcrumb($"AfterActionReport built: level {report.LevelStart} -> {report.LevelNow}, xp +{report.XpEarned}.");

                // No ConfigureAwait here, but the continuation can still be off the UI thread
                // because the earlier await used ConfigureAwait(false); presenting therefore goes
                // through the dispatcher.
                try { await AddSessionAchievementsAsync(report, session); }
                catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport session achievements (suppressed): " + ex.Message); }

                PresentAndReleaseReservation(report);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport prepare (suppressed): " + ex.Message); }
            finally
            {
                // Runs on every path, including early returns and failures, so the pending flag
                // never waits out the full 30 s ceiling after the work has ended.
                ClearReportPending();
            }
        }

        /// <summary>
        /// Presents the report on the dispatcher thread and releases the pending
        /// reservation there, in the same synchronous step as the overlay's present.
        /// </summary>
        private static void PresentAndReleaseReservation(AfterActionReport report)
        {
            // The method may be called from a pool thread after the awaits; WPF overlays must be
            // created on the dispatcher thread.
            var dispatcher = Application.Current;
            if (dispatcher != null && !dispatcher.Dispatcher.CheckAccess())
            {
                // Invoke blocks until the overlay is shown, so the pending flag is cleared only
                // after the overlay is up.
                dispatcher.Dispatcher.Invoke(() => PresentAndReleaseReservation(report));
                return;
            }
            try
            {
                // Checked again at present time, so turning reports off during the award wait
                // still suppresses this report.
                if (!ShowOnSessionEnd) return;
                AfterActionReportOverlay.Present(report);
            }
            finally { ClearReportPending(); }
        }

        /// <summary>
        /// Waits for the session's award to reach the economy snapshot: at most
        /// 6 seconds in total, and once a change has been seen, only until the
        /// snapshot has stayed quiet for 600 ms.
        /// </summary>
        private async Task WaitForSessionAwardAsync()
        {
            long start = Environment.TickCount64;
            bool sawChange = false;
            // The count is unbounded so that a burst of snapshot changes never makes Release
            // throw.
            using var changed = new SemaphoreSlim(0, int.MaxValue);
            void onChanged(L6DB2Cache.Snapshot _)
            {
                // The handler can fire after the semaphore has been disposed, if an event is in
                // flight during unsubscription; that exception is swallowed.
                try { changed.Release(); } catch { }
            }
            _economy.SnapshotChanged += onChanged;
            try
            {
                while (true)
                {
                    // Example: 5,700 ms after start the remaining time is 300, so even after a
                    // change the quiet window shrinks to 300 ms.
                    int remaining = (int)(6000 - (Environment.TickCount64 - start));
                    if (remaining <= 0) return;

                    // Before the first change, wait for the whole remaining budget; after a
                    // change, wait only 600 ms for quiet, so a run of updates settles quickly.
                    int wait = sawChange
                        ? Math.Min(600, remaining)
                        : remaining;
                    // A timeout means either no award arrived at all, or the snapshot stayed quiet
                    // long enough; both end the wait.
                    if (!await changed.WaitAsync(wait).ConfigureAwait(false))
                        return;
                    sawChange = true;
                }
            }
            finally
            {
                _economy.SnapshotChanged -= onChanged;
            }
        }

        /// <summary>
        /// Adds this session's unlocked achievements to the report tally.
        /// The source is chosen by the session's platform: retro sessions read
        /// RetroAchievements, all others the game achievement service.
        /// </summary>
        private static async Task AddSessionAchievementsAsync(AfterActionReport report, GamePlaySession session)
        {
            // Retro ids are routed to the RetroAchievements reader; the library lookup below would
            // not match them.
            if (SessionDisplayResolver.IsRetro(session.GameId))
            {
                await AddRetroSessionAchievementsAsync(report, session).ConfigureAwait(false);
                return;
            }

            var svc = App.Services?.GetService<GameAchievementService>();
            if (svc == null) return;
            var game = ResolveLibraryGame(session.GameId);
            if (game == null) return;

            // A 20-second cap on the fetch; a timeout surfaces as an exception, and the caller
            // logs it and presents the report without achievements.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var set = await svc.GetAsync(game, cts.Token).ConfigureAwait(false);
            if (set?.Entries == null || set.Entries.Count == 0) return;

            // Convert the set's icons to local files before the report reads them.
            await LocalizeIconsAsync(game, set).ConfigureAwait(false);

            // A set reporting zero total keeps the counts that BuildReport took from the library
            // card.
            if (set.TotalCount > 0)
            {
                report.AchievementsTotal = set.TotalCount;
                // Clamped so unlocked stays between 0 and total even if the two counts disagree.
                report.AchievementsUnlocked = Math.Max(0,
                    Math.Min(set.TotalCount, set.EarnedCount));
            }

            // Earned during THIS play: unlocked at or after roughly when the
            // session started (2-minute grace for clock skew and the watcher's
            // lag in noticing).
            var startedUtc = session.StartedUtc.Kind == DateTimeKind.Utc
                ? session.StartedUtc
                : DateTime.SpecifyKind(session.StartedUtc, DateTimeKind.Utc);
            // The two-minute grace means an unlock just before launch can be counted as this
            // session's.
            var cutoff = startedUtc.AddMinutes(-2);

            int earned = 0;
            GameAchievementEntry? latest = null;
            foreach (var e in set.Entries)
            {
                if (e == null || !e.IsEarned || !e.UnlockedAt.HasValue) continue;
                // A non-UTC unlock time is converted with ToUniversalTime, treating unspecified
                // kinds as local time. The session start above is instead relabelled as UTC
                // without any shift.
                var at = e.UnlockedAt.Value.Kind == DateTimeKind.Utc
                    ? e.UnlockedAt.Value
                    : e.UnlockedAt.Value.ToUniversalTime();
                if (at < cutoff) continue;
                earned++;
                if (latest == null
                    || at > (latest.UnlockedAt!.Value.Kind == DateTimeKind.Utc
                        ? latest.UnlockedAt.Value
                        : latest.UnlockedAt.Value.ToUniversalTime()))
                    latest = e;
            }

            // Fallback: nothing timestamped in the window. The most recently
            // earned entry with artwork names and illustrates the line instead,
            // else the first visible entry with artwork.
            if (latest == null)
            {
                // Zero keeps the fallback entry from being counted as earned this session; it is
                // only used to name and illustrate the line.
                earned      = 0;
                latest      = MostRecentlyEarned(set) ?? FirstInStrip(set);
            }
            // Nothing with artwork and nothing visible: the report keeps its totals but carries no
            // achievement line.
            if (latest == null) return;

            report.AchievementsEarnedThisSession = earned;
            report.LastAchievementName = latest.Name ?? string.Empty;
            // The locked icon is used when no earned icon exists.
            report.LastAchievementIconPath = string.IsNullOrWhiteSpace(latest.EarnedIconUrl)
                ? (latest.LockedIconUrl ?? string.Empty)
                : latest.EarnedIconUrl;
        }

        private static GameAchievementEntry? MostRecentlyEarned(GameAchievementSet set)
        {
            GameAchievementEntry? best = null;
            DateTime bestAt = DateTime.MinValue;
            foreach (var e in set.Entries)
            {
                if (e == null || !e.IsEarned) continue;
                if (string.IsNullOrWhiteSpace(e.EarnedIconUrl)
                    && string.IsNullOrWhiteSpace(e.LockedIconUrl)) continue;
                // An earned entry with no timestamp ranks lowest, but can still be chosen when it
                // is the only candidate.
                var at = e.UnlockedAt == null ? DateTime.MinValue
                    : e.UnlockedAt.Value.Kind == DateTimeKind.Utc
                        ? e.UnlockedAt.Value
                        : e.UnlockedAt.Value.ToUniversalTime();
                if (best == null || at > bestAt) { best = e; bestAt = at; }
            }
            return best;
        }

        private static GameAchievementEntry? FirstInStrip(GameAchievementSet set)
        {
            foreach (var e in set.Entries)
            {
                if (e == null) continue;
                // A hidden entry that is still locked is skipped so its title is not revealed.
                if (e.IsHidden && !e.IsEarned) continue; // never reveal a hidden title
                if (string.IsNullOrWhiteSpace(e.EarnedIconUrl)
                    && string.IsNullOrWhiteSpace(e.LockedIconUrl)) continue;
                return e;
            }
            return null;
        }

        /// <summary>
        /// The RetroAchievements side of the routing above: the same
        /// roughly-2-minutes-before-start cutoff as the modern path, and the same
        /// most-recently-earned-else-first fallback.
        /// </summary>
        private static async Task AddRetroSessionAchievementsAsync(AfterActionReport report, GamePlaySession session)
        {
            var svc = App.Services?.GetService<IRetroAchievementsService>();
            if (svc == null || !svc.IsSignedIn) return;
            var rom = SessionDisplayResolver.ResolveRetroGame(session.GameId);
            if (rom == null) return;

            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var list = await svc.GetAchievementsAsync(rom, cts.Token).ConfigureAwait(false);
            if (list == null || list.Count == 0) return;

            // Totals count the complete set returned by this read.
            int earnedTotal = 0;
            // Totals here come from the RA list itself, replacing the 0/0 that ResolveGameFacts
            // gives retro sessions.
            foreach (var e in list) if (e != null && e.IsEarned) earnedTotal++;
            report.AchievementsTotal = list.Count;
            report.AchievementsUnlocked = Math.Max(0, Math.Min(list.Count, earnedTotal));

            var startedUtc = session.StartedUtc.Kind == DateTimeKind.Utc
                ? session.StartedUtc
                : DateTime.SpecifyKind(session.StartedUtc, DateTimeKind.Utc);
            var cutoff = startedUtc.AddMinutes(-2);

            int earned = 0;
            RaAchievement? latest = null;
            DateTime latestAt = DateTime.MinValue;
            foreach (var e in list)
            {
                // Same rules as the modern path: only earned entries with a date at or after the
                // cutoff count as earned this session.
                if (e == null || !e.IsEarned || !e.DateEarned.HasValue) continue;
                var at = e.DateEarned.Value.Kind == DateTimeKind.Utc
                    ? e.DateEarned.Value
                    : e.DateEarned.Value.ToUniversalTime();
                if (at < cutoff) continue;
                earned++;
                if (latest == null || at > latestAt) { latest = e; latestAt = at; }
            }

            if (latest == null)
            {
                earned = 0;
                latest = MostRecentlyEarnedRa(list) ?? FirstInRaStrip(list);
            }
            if (latest == null) return;

            report.AchievementsEarnedThisSession = earned;
            report.LastAchievementName = latest.Title ?? string.Empty;
            report.LastAchievementIconPath = latest.BadgeUrl ?? string.Empty;
        }

        private static RaAchievement? MostRecentlyEarnedRa(IReadOnlyList<RaAchievement> list)
        {
            RaAchievement? best = null;
            DateTime bestAt = DateTime.MinValue;
            foreach (var e in list)
            {
                // Unlike the modern path, an entry qualifies only if it has a badge URL; there is
                // no second icon to fall back on.
                if (e == null || !e.IsEarned || string.IsNullOrWhiteSpace(e.BadgeUrl)) continue;
                var at = e.DateEarned == null ? DateTime.MinValue
                    : e.DateEarned.Value.Kind == DateTimeKind.Utc
                        ? e.DateEarned.Value
                        : e.DateEarned.Value.ToUniversalTime();
                if (best == null || at > bestAt) { best = e; bestAt = at; }
            }
            return best;
        }

        private static RaAchievement? FirstInRaStrip(IReadOnlyList<RaAchievement> list)
        {
            // Lowest display order among the entries that carry a badge.
            RaAchievement? first = null;
            foreach (var e in list)
            {
                if (e == null || string.IsNullOrWhiteSpace(e.BadgeUrl)) continue;
                // Ties in display order keep the earlier entry in the list.
                if (first == null || e.DisplayOrder < first.DisplayOrder) first = e;
            }
            return first;
        }

        /// <summary>
        /// Converts the freshly read set's icons to local files, so the report's
        /// icons work without network access. A failure leaves the remote URLs in
        /// place. Never throws.
        /// </summary>
        private static async Task LocalizeIconsAsync(GameData game, GameAchievementSet set)
        {
            try
            {
                // The key is never blank because it always contains ":", so only the name check
                // can stop localisation.
                var key = game.Platform + ":" + game.AppId;
                if (string.IsNullOrWhiteSpace(game.Name) || string.IsNullOrWhiteSpace(key)) return;
                await EvmeRen.Services.Achievements.AchievementIconStore
                    .LocalizeAndPersistAsync(game.Name, key, set, false)
                    .ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("AfterActionReport icon localize (suppressed): " + ex.Message);
            }
        }

        // -------------------------------------------------------------
        // Snapshot assembly
        // -------------------------------------------------------------
        private static DateTime ToLocal(DateTime value)
        {
            // An unset time becomes the current time rather than 0001-01-01.
            if (value == default) return DateTime.Now;
            // An unspecified kind is treated as UTC before converting to local time.
            return (value.Kind == DateTimeKind.Utc ? value : DateTime.SpecifyKind(value, DateTimeKind.Utc)).ToLocalTime();
        }

        /// <summary>
        /// Resolves the library game for a session id. Marshalled onto the UI
        /// thread (the library list is live state). Null when the game has left
        /// the library.
        /// </summary>
        private static GameData? ResolveLibraryGame(string? gameId)
        {
            if (string.IsNullOrWhiteSpace(gameId)) return null;
            GameData? found = null;
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                // Invoke blocks this thread until the lookup is done; with no application running,
                // no dispatcher exists and the result stays null.
                dispatcher?.Invoke(() =>
                {
                    var mw = Application.Current?.MainWindow as MainWindow;
                    var games = mw?.ViewModel?.Games;
                    if (games == null) return;
                    foreach (var g in games)
                    {
                        if (g == null) continue;
                        // Games are matched by their computed internal id, compared without regard
                        // to case, which is the same key used for session game ids.
                        if (!string.Equals(InternalIdHelper.ComputeInternalId(g), gameId, StringComparison.OrdinalIgnoreCase)) continue;
                        found = g;
                        break;
                    }
                });
            }
            catch { }
            return found;
        }

        private AfterActionReport? BuildReport(GamePlaySession session, StartSnapshot? prior)
        {
            var snap = _economy.Current;
            var (gCr, gGs, gXp) = _earnings.GetEarnings(session.GameId);
            var record = _playtime.GetRecord(session.GameId);

            // Clamped at zero so a spend or correction during play never shows as negative
            // earnings. With no start snapshot, every delta is zero.
            long crDelta = prior != null ? Math.Max(0, gCr - prior.GameCr) : 0;
            long gsDelta = prior != null ? Math.Max(0, gGs - prior.GameGs) : 0;
            long xpDelta = prior != null ? Math.Max(0, gXp - prior.GameXp) : 0;
            long crHeldDelta = prior != null
                ? Math.Max(0, _earnings.GetHeldCr(session.GameId) - prior.GameCrHeld)
                : 0;

            // A missing live snapshot falls back to the values captured at start, then to zero.
            long accountCrNow = snap?.Cr ?? prior?.AccountCr ?? 0;
            long accountGsNow = snap?.Gs ?? prior?.AccountGs ?? 0;
            long accountXpNow = snap?.Xp ?? prior?.AccountXp ?? 0;
            int  levelNow     = snap?.Level ?? prior?.Level ?? 0;
            // Without a start snapshot the start level equals the current level, so no level-up is
            // shown.
            int  levelStart   = prior?.Level ?? levelNow;
            var (achUnlocked, achTotal, platformDisplay) = ResolveGameFacts(session);

            // Level band at the account's current prestige tier, with the
            // session's own Xp taken off the current total for the start point.
            var (bandTotal, bandStart, bandNow, bandNextTotal, intoNow)
                = BuildXpBand(levelStart, levelNow, accountXpNow - xpDelta, accountXpNow, snap?.Prestige ?? 0);

            long allTime = record?.TotalSeconds ?? session.TotalSeconds;
            // With no playtime record, the best session falls back to this session's active time.
            long best    = record?.BestSessionSeconds ?? session.ActiveSeconds;
            int  launches = record?.LaunchCount ?? 1;

            var report = new AfterActionReport
            {
                GameId      = session.GameId,
                GameName    = SessionDisplayResolver.ResolveName(session.GameId),
                // The overlay's illustration is the game's wide art.
                ThumbnailPath = SessionDisplayResolver.ResolveWideArt(session.GameId),
                PlatformDisplay = platformDisplay,

                CrStart = Math.Max(0, accountCrNow - crDelta),
                CrEarned = crDelta,
                CrHeld = crHeldDelta,
                GsStart = Math.Max(0, accountGsNow - gsDelta),
                GsEarned = gsDelta,
                XpStart = Math.Max(0, accountXpNow - xpDelta),
                XpEarned = xpDelta,

                LevelStart = levelStart,
                LevelNow   = levelNow,
                Prestige   = snap?.Prestige ?? 0,
                XpBandTotal    = bandTotal,
                XpIntoBandStart = bandStart,
                XpIntoBandNow  = bandNow,
                XpNextBandTotal = bandNextTotal,
                XpIntoNextBand = intoNow,

                StartedLocal = ToLocal(session.StartedUtc),
                EndedLocal   = session.EndedUtc == default ? DateTime.Now : ToLocal(session.EndedUtc),
                SessionTotalSeconds  = session.TotalSeconds,
                SessionActiveSeconds = session.ActiveSeconds,
                AllTimeSeconds       = allTime,
                BestSessionSeconds   = best,
                LaunchCount          = launches,
                BeatBest             = prior != null
                                       && prior.BestSeconds > 0
                                       && session.ActiveSeconds > prior.BestSeconds,

                AchievementsUnlocked = achUnlocked,
                AchievementsTotal    = achTotal,

                GeneratedUtc = DateTime.UtcNow,
            };
            return report;
        }

        /// <summary>
        /// The segment arithmetic behind "LEVEL N + x / y XP until LEVEL N+1".
        /// Every value is clamped to stay within its segment.
        /// </summary>
        private static (long total, long start, long now, long nextTotal, long nextXp) BuildXpBand(
            int levelStart, int levelNow, long xpAtStart, long xpNow, int prestige)
        {
            try
            {
                long cap = CareerXpHelper.XpTo55(prestige);

                // A level-up during the session leaves levelNow ahead of
                // levelStart; the starting band is then shown as full.
                bool climbed = levelNow > levelStart;
                int start = climbed ? levelStart : levelNow;

                // The level's own threshold is the floor of its segment; the next level's
                // threshold is the top.
                long ceiling = CareerXpHelper.XpForLevelInBand(start, cap);
                long dest    = CareerXpHelper.XpForLevelInBand(start + 1, cap);
                // At least 1, so a zero-width segment cannot cause a divide by zero in the
                // progress display.
                long total   = Math.Max(1, dest - ceiling);

                long atStart = Math.Max(0, Math.Min(total, xpAtStart - ceiling));
                // Example: a segment of 1,000 between 5,000 and 6,000, with Xp going from 5,400 to
                // 5,900, gives start 400 and now 900. After a level-up the starting segment shows
                // full at 1,000.
                long atNow   = climbed ? total : Math.Max(0, Math.Min(total, xpNow - ceiling));
                // Progress never appears to go backwards within the segment, even if the account
                // Xp dropped.
                if (atNow < atStart) atNow = atStart;

                // Only a level-up exposes the current level's segment.
                long nextTotal = 1, nextXp = 0;
                if (climbed)
                {
                    long ns = CareerXpHelper.XpForLevelInBand(levelNow, cap);
                    long ne = CareerXpHelper.XpForLevelInBand(levelNow + 1, cap);
                    nextTotal = Math.Max(1, ne - ns);
                    nextXp    = Math.Max(0, Math.Min(nextTotal, xpNow - ns));
                }

                return (total, atStart, atNow, nextTotal, nextXp);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport xp band (suppressed): " + ex.Message); }
            // Neutral fallback: an empty bar with total 1, so the overlay still draws without
            // dividing by zero.
            return (1, 0, 0, 1, 0);
        }

        /// <summary>
        /// Achievement count and platform display name for the overlay footnote,
        /// read from the game's library card. Retro sessions report 0/0 with the
        /// system name as platform.
        /// </summary>
        private static (int unlocked, int total, string display) ResolveGameFacts(GamePlaySession session)
        {
            int unlocked = 0, total = 0;
            string platform = session.Platform ?? string.Empty;
            try
            {
                if (SessionDisplayResolver.IsRetro(session.GameId))
                {
                    var sys = SessionDisplayResolver.ResolveSystemName(session.GameId);
                    if (!string.IsNullOrWhiteSpace(sys)) platform = sys;
                    // A retro session reports 0/0 here; AddRetroSessionAchievementsAsync fills in
                    // the real counts later if the user is signed in.
                    return (0, 0, PlatformDisplayNameConverter.ToDisplayName(platform));
                }

                var dispatcher = Application.Current?.Dispatcher;
                dispatcher?.Invoke(() =>
                {
                    var mw = Application.Current?.MainWindow as MainWindow;
                    var games = mw?.ViewModel?.Games;
                    if (games == null) return;
                    foreach (var g in games)
                    {
                        if (g == null) continue;
                        if (!string.Equals(InternalIdHelper.ComputeInternalId(g), session.GameId, StringComparison.OrdinalIgnoreCase)) continue;
                        unlocked = g.UnlockedAchievements;
                        total = g.TotalAchievements;
                        // The session's own platform wins; the library card's platform is only
                        // used when the session has none.
                        if (string.IsNullOrWhiteSpace(platform) && !string.IsNullOrWhiteSpace(g.Platform))
                            platform = g.Platform;
                        break;
                    }
                });
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport game facts (suppressed): " + ex.Message); }

            // Hard clamps so no transient negative or overshooting count reaches the report.
            if (total < 0) total = 0;
            if (unlocked < 0) unlocked = 0;
            // With a total of zero the unlocked count is not capped, so a positive unlocked over 0
            // is kept as is.
            if (total > 0 && unlocked > total) unlocked = total;

            return (unlocked, total, PlatformDisplayNameConverter.ToDisplayName(platform));
        }
    }
}
