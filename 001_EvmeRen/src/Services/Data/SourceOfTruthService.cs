/*
 * Mirrors score, wallet and XP values from the cache snapshot, and game counters pushed in by
 * callers, behind one lock so readers never see a half-written set. The constructor copies the
 * cache's current snapshot, then follows SnapshotChanged and raises GameScoreUpdated or
 * WalletUpdated only for values that actually moved. RefreshAsync and ForceUpdateKPIs re-raise
 * events without checking for change. Every event goes through DispatchOnUi, so subscribers run on
 * the WPF UI thread when an application dispatcher exists.
 */
using System;
using System.Threading.Tasks;

namespace EvmeRen.Services.Data
{
    public class SourceOfTruthService
    {
        private readonly EvmeRen.Services.Server.L6DB2Cache _cache;

        /// <summary>
        /// All five counters are read and written only under _lock.
        /// </summary>
        private long _currentGameScore;
        private long _currentWalletBalance;
        private long _currentXp;
        /// <summary>
        /// The game counters start at zero and change only through UpdateGameCounters; snapshots
        /// never touch them.
        /// </summary>
        private int _totalGamesAdded;
        private int _totalGamesLaunched;

        public event EventHandler<GameScoreUpdatedEventArgs>? GameScoreUpdated;
        public event EventHandler<WalletUpdatedEventArgs>? WalletUpdated;
        public event EventHandler<KPIsUpdatedEventArgs>? KPIsUpdated;

        private readonly object _lock = new object();

        /// <summary>Takes its score, wallet and XP values from the
        /// <see cref="EvmeRen.Services.Server.L6DB2Cache"/> snapshot and
        /// follows its SnapshotChanged event.</summary>
        public SourceOfTruthService(EvmeRen.Services.Server.L6DB2Cache cache)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            ApplySnapshot(_cache.Current);
            // Change flags are computed inside the lock but events are raised after it is
            // released, so handlers never run while _lock is held. An XP change alone raises no
            // event.
            _cache.SnapshotChanged += snap =>
            {
                bool changedGs, changedCr;
                lock (_lock)
                {
                    changedGs = _currentGameScore != snap.Gs;
                    changedCr = _currentWalletBalance != snap.Cr;
                    _currentGameScore   = snap.Gs;
                    _currentWalletBalance = snap.Cr;
                    _currentXp          = snap.Xp;
                }
                if (changedGs) DispatchOnUi(() => GameScoreUpdated?.Invoke(this, new GameScoreUpdatedEventArgs(_currentGameScore)));
                if (changedCr) DispatchOnUi(() => WalletUpdated?.Invoke(this, new WalletUpdatedEventArgs(_currentWalletBalance)));
            };
        }

        public long CurrentGameScore { get { lock (_lock) return _currentGameScore; } }
        public long CurrentWalletBalance { get { lock (_lock) return _currentWalletBalance; } }
        public long CurrentXp { get { lock (_lock) return _currentXp; } }
        public int TotalGamesAdded { get { lock (_lock) return _totalGamesAdded; } }
        public int TotalGamesLaunched { get { lock (_lock) return _totalGamesLaunched; } }

        /// <summary>
        /// N0 adds group separators, so 1234567 shows as "1,234,567 GS" under an English culture.
        /// </summary>
        public string GameScoreDisplayText => $"{CurrentGameScore:N0} GS";
        public string WalletDisplayText => $"{CurrentWalletBalance:N0} CR";

        /// <summary>
        /// Raises both events even when nothing changed, so a newly attached view can pull current
        /// values; the work is synchronous and the returned task is already complete.
        /// </summary>
        public Task RefreshAsync()
        {
            ApplySnapshot(_cache.Current);
            DispatchOnUi(() =>
            {
                GameScoreUpdated?.Invoke(this, new GameScoreUpdatedEventArgs(_currentGameScore));
                WalletUpdated?.Invoke(this, new WalletUpdatedEventArgs(_currentWalletBalance));
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Takes one lock for all five values, giving a consistent set that separate property reads
        /// cannot guarantee.
        /// </summary>
        public (long gameScore, long wallet, int gamesAdded, int gamesLaunched, long xp) GetCurrentValues()
        {
            lock (_lock)
                return (_currentGameScore, _currentWalletBalance, _totalGamesAdded, _totalGamesLaunched, _currentXp);
        }

        /// <summary>
        /// Raises KPIsUpdated unconditionally, unlike UpdateGameCounters.
        /// </summary>
        public void ForceUpdateKPIs()
            => DispatchOnUi(() => KPIsUpdated?.Invoke(this, new KPIsUpdatedEventArgs(_totalGamesAdded, _totalGamesLaunched)));

        private void ApplySnapshot(EvmeRen.Services.Server.L6DB2Cache.Snapshot snap)
        {
            lock (_lock)
            {
                // A null snapshot resets score, wallet and XP to zero.
                _currentGameScore   = snap?.Gs ?? 0;
                _currentWalletBalance = snap?.Cr ?? 0;
                _currentXp          = snap?.Xp ?? 0;
            }
        }

        public void UpdateGameCounters(int totalGamesAdded, int totalGamesLaunched)
        {
            bool changed;
            lock (_lock)
            {
                changed = _totalGamesAdded != totalGamesAdded || _totalGamesLaunched != totalGamesLaunched;
                _totalGamesAdded      = totalGamesAdded;
                _totalGamesLaunched   = totalGamesLaunched;
            }
            // Only a difference in either counter raises KPIsUpdated; repeating the same pair is
            // silent.
            if (changed)
                DispatchOnUi(() => KPIsUpdated?.Invoke(this, new KPIsUpdatedEventArgs(_totalGamesAdded, _totalGamesLaunched)));
        }

        /// <summary>
        /// Runs inline when there is no application or dispatcher, or when already on the UI
        /// thread; otherwise queues asynchronously without waiting. Exceptions from handlers are
        /// swallowed in every path.
        /// </summary>
        private static void DispatchOnUi(Action action)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher == null) { try { action(); } catch { } return; }
            if (dispatcher.CheckAccess()) { try { action(); } catch { } return; }
            _ = dispatcher.BeginInvoke(new Action(() => { try { action(); } catch { } }));
        }
    }

    public class GameScoreUpdatedEventArgs : EventArgs
    {
        public long GameScore { get; }
        public string DisplayText => $"{GameScore:N0} GS";
        public GameScoreUpdatedEventArgs(long gameScore) => GameScore = gameScore;
    }

    public class WalletUpdatedEventArgs : EventArgs
    {
        public long WalletBalance { get; }
        public string DisplayText => $"{WalletBalance:N0} CR";
        public WalletUpdatedEventArgs(long walletBalance) => WalletBalance = walletBalance;
    }

    public class KPIsUpdatedEventArgs : EventArgs
    {
        public int TotalGamesAdded { get; }
        public int TotalGamesLaunched { get; }
        public KPIsUpdatedEventArgs(int totalGamesAdded, int totalGamesLaunched)
        {
            TotalGamesAdded = totalGamesAdded;
            TotalGamesLaunched = totalGamesLaunched;
        }
    }

    /// <summary>
    /// Settable data holder whose string properties default to empty rather than null.
    /// </summary>
    public class TimeMachineMemory
    {
        public DateTime EventDate { get; set; }
        public int YearsAgo { get; set; }
        public string GameName { get; set; } = string.Empty;
        public string EventType { get; set; } = string.Empty;
        public string CoverImagePath { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }
}
