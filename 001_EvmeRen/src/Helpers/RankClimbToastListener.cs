/*
 * Watches L6DB2Cache snapshot changes and shows a trophy toast when the viewer's rank number
 * drops, meaning it improves. It tracks the last rank and the best rank seen. The first snapshot,
 * whether taken from the cache at construction or from the first event, only seeds that state. The
 * leaderboard rank is preferred over the global rank, and the toast names which one moved.
 */
using System;
using System.Globalization;
using EvmeRen.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Server;

namespace EvmeRen.Helpers
{
    public sealed class RankClimbToastListener
    {
        private readonly L6DB2Cache _cache;
        /// <summary>
        /// Lower is better: _peakRank holds the smallest rank number seen since seeding.
        /// </summary>
        private long? _lastRank;
        private long? _peakRank;
        private bool _seeded;
        public RankClimbToastListener(L6DB2Cache cache)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _cache.SnapshotChanged += OnSnapshotChanged;
            var seed = _cache.Current;
            if (seed != null)
            {
                _lastRank = RankOf(seed);
                _peakRank = _lastRank;
                _seeded = true;
            }
        }

        private static long? RankOf(L6DB2Cache.Snapshot snap)
        {
            var leaderboardRank = snap.LeaderboardRank;
            // For example, no leaderboard rank and a global rank of 1200 gives 1200.
            return leaderboardRank.HasValue ? leaderboardRank : snap.GlobalRank;
        }

        private void OnSnapshotChanged(L6DB2Cache.Snapshot snap)
        {
            try
            {
                var rank = RankOf(snap);

                if (!_seeded)
                {
                    _lastRank = rank;
                    _peakRank = rank;
                    _seeded = true;
                    return;
                }

                // A snapshot with no rank clears _lastRank but keeps the peak. The next ranked
                // snapshot then only sets a new baseline and cannot toast.
                if (!rank.HasValue)
                {
                    _lastRank = null;
                    return;
                }

                long newRank = rank.Value;
                // With last 50 and peak 20, a new rank of 40 climbs but is no peak, giving "YOU
                // CLIMBED!". A new rank of 15 climbs and sets the peak to 15, giving "RANK UP!". A
                // new rank of 60 only updates the last rank.
                bool climbed = _lastRank.HasValue && newRank < _lastRank.Value;
                bool isPeak = !_peakRank.HasValue || newRank < _peakRank.Value;
                if (isPeak) _peakRank = newRank;

                long? previous = _lastRank;
                _lastRank = newRank;

                if (!climbed || !previous.HasValue) return;

                // N0 in the current culture adds group separators, so 12345 shows as 12,345 in
                // English cultures.
                string numberText = newRank.ToString("N0", CultureInfo.CurrentCulture);
                string headerText = isPeak ? LocalizationManager.Tr("RANK UP!") : LocalizationManager.Tr("YOU CLIMBED!");
                string nameText = isPeak
                    ? string.Format(LocalizationManager.Tr("New peak rank: #{0}"), numberText)
                    : string.Format(LocalizationManager.Tr("You climbed to #{0}"), numberText);
                // Checks the snapshot's own leaderboard rank, matching the choice RankOf made for
                // this snapshot.
                string descriptionText = snap.LeaderboardRank.HasValue
                    ? "EVMEREN " + LocalizationManager.Tr("leaderboard")
                    : LocalizationManager.Tr("Global ranking");
                ShowToast(nameText, descriptionText, headerText);
            }
            catch { }
        }
        private static void ShowToast(string name, string description, string header)
        {
            try
            {
                // Without a MainWindow of that type, host is null and no toast is shown.
                var host = UiDispatch.Read(
                    () => (System.Windows.Application.Current?.MainWindow as MainWindow)?.MainContentGrid,
                    "rank climb toast: main content panel");
                if (host == null) return;
                AchievementToast.ShowAchievementToast(
                    host,
                    emojiIcon: "🏆",
                    achievementName: name,
                    achievementDescription: description,
                    accentColor: "#FFD700",
                    points: 0,
                    minutesPlayed: 0,
                    headerText: header,
                    msToDisplay: 0,
                    cornerImageUri: "",
                    cornerImageIconKind: "Icon.Trophy",
                    cornerImagePath: "");
            }
            catch { }
        }
    }
}
