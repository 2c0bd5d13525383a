using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform.Psn;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Fires PSN_LIVE_TROPHY the first time a trophy is earned DURING a play session.
    ///
    /// HOW IT WORKS
    /// `PsnPresenceService.PresenceChanged` reports the signed-in PSN account's presence. A change
    /// of the playing title is treated as "a play session just started/ended", and:
    ///   1. When a NEW title starts playing, snapshot that title's current EarnedTrophies count as
    ///      a baseline and start a lightweight background poll of that single title.
    ///   2. While the title is still the watched one, poll its EarnedTrophies count every
    ///      2 minutes. The FIRST time the count rises above the baseline, that is an in-game
    ///      trophy unlock — fire PSN_LIVE_TROPHY and stop polling.
    ///   3. When the title stops playing (or a different title becomes the watched one), do
    ///      one final count read: the same "count rose above baseline" rule applies, then stop.
    ///
    /// RATE DISCIPLINE
    /// Each read issues ONE `GetSummariesAsync` call for the watched title only.
    /// </summary>
    public sealed class PsnLiveTrophyWatcher : IDisposable
    {
        /// <summary>
        /// Two minutes between reads keeps the watcher to one summaries call per poll for the
        /// watched title.
        /// </summary>
        private const int PollSeconds = 120;

        private const string LiveTrophyAchievementId = "PSN_LIVE_TROPHY";

        private readonly PsnPresenceService _presence;

        private readonly object _lock = new();

        private string _watchedTitleId = string.Empty;

        /// <summary>
        /// -1 means no baseline yet; CheckAsync never fires while the baseline is negative.
        /// </summary>
        private int _baselineEarned = -1;

        private CancellationTokenSource? _pollCts;

        private bool _disposed;

        /// <summary>
        /// Set once the live trophy fires; after that presence changes are ignored and poll loops
        /// exit, so the achievement fires at most once per watcher instance.
        /// </summary>
        private bool _fired;

        public PsnLiveTrophyWatcher(PsnPresenceService presence)
        {
            _presence = presence ?? throw new ArgumentNullException(nameof(presence));
            // The handler stays attached until Dispose, which detaches it.
            _presence.PresenceChanged += OnPresenceChanged;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                _presence.PresenceChanged -= OnPresenceChanged;
            }
            catch
            {
            }

            StopPolling();
        }

        private void OnPresenceChanged(PsnPresenceService.PsnPresence presence)
        {
            // Once fired or disposed, no further watch work is started.
            if (presence is null || _disposed || _fired)
            {
                return;
            }

            try
            {
                if (presence.IsUnknown)
                {
                    return;
                }

                var titleId = (presence.NpTitleId ?? string.Empty).Trim();
                // A playing presence with a blank title id counts as not playing, so it can end a
                // watch but never start one.
                var isPlayingNow = presence.IsPlaying && titleId.Length > 0;
                string currentWatched;
                lock (_lock)
                {
                    currentWatched = _watchedTitleId;
                }

                // Title ids compare case-insensitively, so a casing-only change in the reported id
                // does not restart the watch.
                if (isPlayingNow && !string.Equals(titleId, currentWatched, StringComparison.OrdinalIgnoreCase))
                {
                    // Treat as a play-session transition: finalize whichever game was being watched
                    // (a different game id, or none if this is a fresh play session), then start watching
                    // the newly-playing title from a fresh baseline.
                    if (currentWatched.Length > 0)
                    {
                        // Fire-and-forget: the final read and the new watch run concurrently; the
                        // title-id checks under the lock keep the older one from clearing the
                        // newer watch.
                        _ = FinalCheckAsync(currentWatched);
                    }

                    _ = BeginWatchAsync(titleId, presence.TitleName ?? string.Empty);
                    return;
                }

                if (!isPlayingNow && currentWatched.Length > 0)
                {
                    // Play session just ended: do one last count read.
                    _ = FinalCheckAsync(currentWatched);
                }
            }
            catch
            {
            }
        }

        private async Task BeginWatchAsync(string titleId, string titleName)
        {
            try
            {
                // Cancel any poller of the previous title before the watched id changes, so no
                // loop keeps reading with a stale baseline.
                StopPolling();
                lock (_lock)
                {
                    _watchedTitleId = titleId;
                    // Reset before the awaited read, so a check that runs meanwhile sees no
                    // baseline and returns false.
                    _baselineEarned = -1;
                }

                var earned = await ReadEarnedCountAsync(titleId).ConfigureAwait(false);
                if (earned < 0)
                {
                    // No token yet, or the title has no trophy data. Stay in a "no baseline" watch
                    // state for this session; the next play-session transition restarts the watch.
                    return;
                }

                lock (_lock)
                {
                    // A newer play-session transition may have replaced this watch while we were
                    // awaiting the count — bail.
                    if (!string.Equals(_watchedTitleId, titleId, StringComparison.OrdinalIgnoreCase))
                    {
                        return;
                    }

                    _baselineEarned = earned;
                }

                StartPolling(titleId);
            }
            catch
            {
            }
        }

        private void StartPolling(string titleId)
        {
            var cts = new CancellationTokenSource();
            lock (_lock)
            {
                // Any earlier token source is cancelled here but not disposed; StopPolling both
                // cancels and disposes.
                _pollCts?.Cancel();
                _pollCts = cts;
            }

            _ = PollLoopAsync(titleId, cts.Token);
        }

        private void StopPolling()
        {
            lock (_lock)
            {
                try
                {
                    _pollCts?.Cancel();
                    _pollCts?.Dispose();
                }
                catch
                {
                }

                _pollCts = null;
            }
        }

        private async Task PollLoopAsync(string titleId, CancellationToken ct)
        {
            try
            {
                // Checking _fired too ends loops of other titles promptly once the achievement has
                // fired.
                while (!ct.IsCancellationRequested && !_fired)
                {
                    try
                    {
                        // The delay comes before the first read, so the first poll happens two
                        // minutes after the baseline, not immediately.
                        await Task.Delay(TimeSpan.FromSeconds(PollSeconds), ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }

                    lock (_lock)
                    {
                        // Exit if the watch moved to another title; this loop's token may already
                        // have been replaced.
                        if (!string.Equals(_watchedTitleId, titleId, StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                    }

                    if (await CheckAsync(titleId, phase: "DURING").ConfigureAwait(false))
                    {
                        break;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when StopPolling/Dispose runs.
            }
            catch
            {
            }
        }

        private async Task FinalCheckAsync(string titleId)
        {
            try
            {
                // Cancel the background poller first so the two never race the baseline.
                StopPolling();
                // An end read can still fire: a count that rose since the baseline fires even if
                // no poll caught it.
                await CheckAsync(titleId, phase: "END").ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                // The watch is cleared even when the read threw, so a later presence change can
                // start a new one.
                lock (_lock)
                {
                    // Only clear the watch if some other play-session transition hasn't already
                    // replaced it while this final read was awaiting.
                    if (string.Equals(_watchedTitleId, titleId, StringComparison.OrdinalIgnoreCase))
                    {
                        _watchedTitleId = string.Empty;
                        _baselineEarned = -1;
                    }
                }
            }
        }

        /// <returns>True when LIVE fired (watching is done).</returns>
        private async Task<bool> CheckAsync(string titleId, string phase)
        {
            int baseline;
            lock (_lock)
            {
                if (!string.Equals(_watchedTitleId, titleId, StringComparison.OrdinalIgnoreCase))
                {
                    // A stale caller for a replaced title never uses the newer title's baseline.
                    return false;
                }

                baseline = _baselineEarned;
            }

            if (baseline < 0)
            {
                return false;
            }

            var now = await ReadEarnedCountAsync(titleId).ConfigureAwait(false);
            if (now < 0)
            {
                return false;
            }

            // A count equal to or below the baseline (for example trophy data reset) is not an
            // unlock.
            if (now <= baseline)
            {
                return false;
            }

            // The count rose during (or across) a play session → an actual in-game trophy unlock.
            _fired = true;
            StopPolling();
            await TriggerAsync(LiveTrophyAchievementId).ConfigureAwait(false);
            return true;
        }

        /// <returns>
        /// The title's current earned-trophy count, or -1 if it can't be determined right now
        /// (no token, network error, no defined trophies).
        /// </returns>
        private static async Task<int> ReadEarnedCountAsync(string npTitleId)
        {
            try
            {
                var token = ResolveAccessToken();
                if (string.IsNullOrWhiteSpace(token))
                {
                    return -1;
                }

                var client = new PsnTrophyClient();
                var summaries = await client.GetSummariesAsync(token, new List<string> { npTitleId }, CancellationToken.None).ConfigureAwait(false);
                if (summaries is null || !summaries.TryGetValue(npTitleId, out var summary) || summary is null)
                {
                    return -1;
                }

                // Titles with no defined trophies report -1, so they never get a baseline and
                // never fire.
                if (summary.DefinedTotal <= 0)
                {
                    return -1;
                }

                return summary.EarnedTotal;
            }
            catch
            {
                return -1;
            }
        }

        private static string? ResolveAccessToken()
        {
            try
            {
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher is null)
                {
                    return null;
                }

                if (dispatcher.CheckAccess())
                {
                    return ReadTokenOnUiThread();
                }

                // The token is read on the UI thread; Send priority with a 5-second timeout keeps
                // a background caller from waiting indefinitely, and a timeout ends in the catch
                // with null.
                return dispatcher.Invoke(ReadTokenOnUiThread, System.Windows.Threading.DispatcherPriority.Send, System.Threading.CancellationToken.None, TimeSpan.FromSeconds(5));
            }
            catch
            {
                return null;
            }
        }

        private static string? ReadTokenOnUiThread()
        {
            try
            {
                var mainWindow = System.Windows.Application.Current?.MainWindow as MainWindow;
                var creds = mainWindow?.AuthViewModel?.PsnCredentials;
                return string.IsNullOrWhiteSpace(creds?.AccessToken) ? null : creds!.AccessToken;
            }
            catch
            {
                return null;
            }
        }

        private static async Task TriggerAsync(string achievementId)
        {
            try
            {
                var engine = App.Services?.GetService(typeof(AchievementEngine)) as AchievementEngine;
                if (engine is null)
                {
                    return;
                }

                await engine.TriggerAchievementAsync(achievementId).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }
}
