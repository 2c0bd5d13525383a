/*
 * Watches one Xbox title at a time through presence events and fires the XBOX_LIVE_ACHIEVEMENT
 * award once the title's earned-achievement count rises above the count read when watching began.
 * A switch of title starts a final check of the old title and a fresh baseline read for the new
 * one; a baseline then starts a loop that checks every two minutes. The watched title id, its
 * baseline, its console generation and the poll token source are shared under _lock. After the
 * first award, _fired makes the instance ignore further events.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Platform.Xbox;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Watches the earned-achievement count of the Xbox title the user is playing and
    /// triggers the <c>XBOX_LIVE_ACHIEVEMENT</c> award when it rises.
    ///
    /// Lifecycle (fed by <see cref="XboxPresenceService"/>):
    /// <list type="bullet">
    /// <item>START (new title seen): snapshot the earned count (baseline).</item>
    /// <item>WHILE playing: poll the achievement list every
    /// <see cref="PollSeconds"/>.</item>
    /// <item>AFTER the title ends: a final check, then stand down.</item>
    /// </list>
    /// Any increase over the baseline fires once and stops. Silent on no change.
    /// </summary>
    public sealed class XboxLiveAchievementWatcher : IDisposable
    {
        /// <summary>Launched-Xbox-title poll interval (2 minutes).</summary>
        private const int PollSeconds = 120;

        private const string LiveAchievementId = "XBOX_LIVE_ACHIEVEMENT";

        private readonly XboxPresenceService _presence;
        private bool _watchedIs360;

        /// <summary>
        /// Cancels the current poll loop; replaced by StartPolling and cleared by StopPolling, both
        /// under _lock.
        /// </summary>
        private CancellationTokenSource? _pollCts;
        /// <summary>
        /// _fired is set once and never cleared, so each instance triggers the award at most once.
        /// </summary>
        private bool _disposed, _fired;

        // Watched-title state (guarded by _lock).
        private readonly object _lock = new();
        private string _watchedTitleId = string.Empty;
        /// <summary>
        /// -1 means no baseline yet or the read failed; CheckAsync treats it as nothing to compare
        /// against.
        /// </summary>
        private int _baselineEarned = -1;

        public XboxLiveAchievementWatcher(XboxPresenceService presence)
        {
            // Subscribes at once, so the watcher reacts from construction on; Dispose removes the
            // handler again.
            _presence = presence ?? throw new ArgumentNullException(nameof(presence));
            _presence.PresenceChanged += OnPresenceChanged;
        }

        public void Dispose()
        {
            // Repeat calls do nothing.
            if (_disposed) return;
            _disposed = true;
            try { _presence.PresenceChanged -= OnPresenceChanged; } catch { }
            StopPolling();
        }

        private void OnPresenceChanged(XboxPresenceService.XboxPresence presence)
        {
            if (presence is null || _disposed || _fired) return;
            try
            {
                if (presence.IsUnknown) return; // transient fetch blip — preserve current state

                string titleId = (presence.TitleId ?? string.Empty).Trim();
                bool playingTitle = presence.IsPlaying && titleId.Length > 0;
                bool is360 = XboxEditionLabel.IsXbox360(presence.ConsolePlatform);

                string prevTitleId;
                lock (_lock) { prevTitleId = _watchedTitleId; }

                // Title ids compare case-insensitively, so the same id in another case is not a
                // switch.
                if (playingTitle &&
                    !string.Equals(titleId, prevTitleId, StringComparison.OrdinalIgnoreCase))
                {
                    // Launched a title (or moved to a different one): final-check the title
                    // being left, then snapshot the new one.
                    if (prevTitleId.Length > 0) FinalCheckAsync(prevTitleId);
                    // Neither task is awaited. FinalCheckAsync reads the old title's baseline
                    // before its first await, which is before BeginWatchAsync overwrites the
                    // watched id, so the old title is still checked against its own baseline.
                    BeginWatchAsync(titleId, presence.TitleName ?? string.Empty, is360);
                }
                else if (!playingTitle && prevTitleId.Length > 0)
                {
                    // Title just ended (or console went offline): final-check, then stand down.
                    FinalCheckAsync(prevTitleId);
                }
            }
            catch { }
        }

        private async Task BeginWatchAsync(string titleId, string titleName, bool is360)
        {
            try
            {
                // Stops the previous loop before the id changes, so no loop keeps polling the old
                // title.
                StopPolling();
                lock (_lock)
                {
                    _watchedTitleId = titleId;
                    _baselineEarned = -1;
                    _watchedIs360 = is360;
                }

                int earned = await ReadEarnedCountAsync(titleId, is360).ConfigureAwait(false);
                // The baseline stays -1 and no loop starts, so this title is never checked unless
                // presence moves to another title and back, which calls BeginWatchAsync again.
                if (earned < 0) return; // not signed in yet / fetch failed — stay silent
                lock (_lock)
                {
                    // Another presence event may have switched titles during the read; the count
                    // is then discarded.
                    if (!string.Equals(_watchedTitleId, titleId, StringComparison.OrdinalIgnoreCase))
                        return;
                    _baselineEarned = earned;
                }
                StartPolling(titleId);
            }
            catch { }
        }

        private void StartPolling(string titleId)
        {
            var cts = new CancellationTokenSource();
            lock (_lock)
            {
                // The old loop is cancelled before the new token is published, so the previous
                // loop is told to stop before the new one runs.
                _pollCts?.Cancel();
                _pollCts = cts;
            }
            _ = PollLoopAsync(titleId, cts.Token);
        }

        private void StopPolling()
        {
            lock (_lock)
            {
                try { _pollCts?.Cancel(); _pollCts?.Dispose(); } catch { }
                _pollCts = null;
            }
        }

        /// <summary>
        /// Waits first, so the first check comes two minutes after the baseline. Ends on
        /// cancellation, on a title switch, on _fired, or once CheckAsync has fired.
        /// </summary>
        private async Task PollLoopAsync(string titleId, CancellationToken ct)
        {
            try
            {
                while (!ct.IsCancellationRequested && !_fired)
                {
                    try { await Task.Delay(TimeSpan.FromSeconds(PollSeconds), ct).ConfigureAwait(false); }
                    catch (OperationCanceledException) { break; }

                    lock (_lock)
                    {
                        if (!string.Equals(_watchedTitleId, titleId, StringComparison.OrdinalIgnoreCase))
                            break;
                    }
                    if (await CheckAsync(titleId, "DURING").ConfigureAwait(false)) break;
                }
            }
            catch (OperationCanceledException) { }
            catch { }
        }

        /// <summary>
        /// Makes one last comparison after the title ends. The finally block clears the state only
        /// if it still belongs to this title, so it cannot wipe a baseline BeginWatchAsync has
        /// already set for the next title.
        /// </summary>
        private async Task FinalCheckAsync(string titleId)
        {
            try
            {
                StopPolling();
                await CheckAsync(titleId, "END").ConfigureAwait(false);
            }
            catch { }
            finally
            {
                lock (_lock)
                {
                    if (string.Equals(_watchedTitleId, titleId, StringComparison.OrdinalIgnoreCase))
                    {
                        _watchedTitleId = string.Empty;
                        _baselineEarned = -1;
                    }
                }
            }
        }

        /// <summary>Compare earned count vs baseline; fire + stop on any increase.</summary>
        private async Task<bool> CheckAsync(string titleId, string phase)
        {
            int baseline;
            bool is360;
            lock (_lock)
            {
                if (!string.Equals(_watchedTitleId, titleId, StringComparison.OrdinalIgnoreCase))
                    return false;
                baseline = _baselineEarned;
                is360 = _watchedIs360;
            }
            if (baseline < 0) return false;

            int now = await ReadEarnedCountAsync(titleId, is360).ConfigureAwait(false);
            if (now < 0) return false;

            // More earned now than at session start => a real earn this session.
            if (now <= baseline) return false;

            // _fired is set before the award is triggered, so a failed trigger is not retried.
            // Example: baseline 12 and a read of 13 reach here; a read of 12 or fewer returned
            // false above.
            _fired = true;
            StopPolling();
            await TriggerAsync(LiveAchievementId).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Earned-achievement count for the watched title; -1 when the auth header isn't
        /// resolvable yet, the fetch failed, or the list came back empty.
        /// </summary>
        private static async Task<int> ReadEarnedCountAsync(string titleId, bool is360)
        {
            try
            {
                var (xuid, authHeader) = ResolveAuth();
                if (string.IsNullOrWhiteSpace(xuid) || string.IsNullOrWhiteSpace(authHeader)) return -1;

                // Xbox 360 titles use their own list client; both branches then count entries
                // flagged as earned.
                if (is360)
                {
                    var r = await new Xbox360AchievementListClient()
                        .FetchAsync(xuid, authHeader, titleId, CancellationToken.None)
                        .ConfigureAwait(false);
                    if (r is null || r.Status != Xbox360AchievementListClient.FetchStatus.Ok)
                        return -1;
                    // An empty list counts as a failure, so a title with no achievements never
                    // gets a baseline and is never polled.
                    if (r.Entries == null || r.Entries.Count == 0) return -1;
                    return CountEarned(r.Entries);
                }

                var res = await new XboxAchievementListClient()
                    .FetchAsync(xuid, authHeader, titleId, CancellationToken.None)
                    .ConfigureAwait(false);
                if (res is null || res.Status != XboxAchievementListClient.FetchStatus.Ok)
                    return -1;
                if (res.Entries == null || res.Entries.Count == 0) return -1;
                return CountEarned(res.Entries);
            }
            catch { return -1; }
        }

        private static int CountEarned(IReadOnlyList<GameAchievementEntry> entries)
        {
            int n = 0;
            foreach (var e in entries) if (e is not null && e.IsEarned) n++;
            return n;
        }

        /// <summary>
        /// Resolve the XUID + Xbox auth header from the main window's Xbox credentials via
        /// <see cref="XboxAuthHelper.BuildAuthHeader"/>. Empty strings when not ready.
        /// </summary>
        private static (string xuid, string authHeader) ResolveAuth()
        {
            try
            {
                // Credentials live on the main window, so they are read on its dispatcher; a call
                // from another thread is marshalled at Send priority with a five-second timeout.
                // ReadEarnedCountAsync checks both values with IsNullOrWhiteSpace, so empty
                // results there become -1.
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is null) return (string.Empty, string.Empty);

                if (dispatcher.CheckAccess()) return ReadAuthOnUiThread();
                return dispatcher.Invoke(
                    ReadAuthOnUiThread,
                    System.Windows.Threading.DispatcherPriority.Send,
                    System.Threading.CancellationToken.None,
                    TimeSpan.FromSeconds(5));
            }
            catch { return (string.Empty, string.Empty); }
        }

        private static (string xuid, string authHeader) ReadAuthOnUiThread()
        {
            try
            {
                var main = System.Windows.Application.Current?.MainWindow as MainWindow;
                var extra = main?.AuthViewModel?.XboxCredentials;
                if (extra is null) return (string.Empty, string.Empty);

                string xuid = extra.UserId ?? string.Empty;
                string authHeader = string.Empty;
                // The header needs both the user hash and the XSTS token; with either missing it
                // stays empty and the read returns -1.
                if (!string.IsNullOrEmpty(extra.XblUserHash) && !string.IsNullOrEmpty(extra.XstsToken))
                    authHeader = XboxAuthHelper.BuildAuthHeader(extra.XblUserHash, extra.XstsToken);

                return (xuid, authHeader);
            }
            catch { return (string.Empty, string.Empty); }
        }

        private static async Task TriggerAsync(string achievementId)
        {
            try
            {
                // Without a service provider or AchievementEngine the award is dropped, while
                // _fired is already set.
                var engine = App.Services?.GetService<AchievementEngine>();
                if (engine is null) return;
                await engine.TriggerAchievementAsync(achievementId).ConfigureAwait(false);
            }
            catch { }
        }
    }
}
