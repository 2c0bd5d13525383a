/*
 * Filters the default WPF collection view of a game list by tab, sidebar platform and account
 * choices, and search text. ApplyGamesFilter stores these settings in static fields that
 * GamesViewPredicate reads on every evaluation. It attaches the predicate the first time, or when
 * the collection or view changes. On later calls it refreshes only if a signature of the visible
 * items differs from the last one stored. VisibleCount is updated as a side effect of computing
 * that signature.
 */
using EvmeRen.Models;
using EvmeRen.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;

namespace EvmeRen.Services.Data
{
    public static class FilterService
    {
        /// <summary>
        /// Parsed from null so the predicate has terms to read before any call.
        /// </summary>
        private static SearchTerms _fTerms = SearchTerms.Parse(null);
        private static string _fCurrentFilter = "All";
        private static HashSet<string> _fSelectedPlatforms;
        private static System.Predicate<GameData> _fAccountFilter;
        private static bool _fGrouped;
        private static ObservableCollection<GameData> _fGames;
        private static ICollectionView _fView;
        /// <summary>
        /// Signature of the visible set at the last successful attach or refresh, used to skip
        /// redundant refreshes.
        /// </summary>
        private static long _fSignature;

        /// <summary>
        /// Stays -1 until a signature pass finishes without throwing.
        /// </summary>
        public static int VisibleCount { get; private set; } = -1;

        public static void ApplyGamesFilter(ObservableCollection<GameData> games, string searchText, string currentGamesFilter, HashSet<string> selectedPlatforms = null, System.Predicate<GameData> accountFilter = null, bool grouped = false)
        {
            // Settings are stored before the null checks, so ActivePlatformKeys and
            // ActiveViewFilter reflect this call even when games is null.
            _fTerms = SearchTerms.Parse(searchText);
            _fCurrentFilter = currentGamesFilter;
            _fSelectedPlatforms = selectedPlatforms;
            _fAccountFilter = accountFilter;
            _fGrouped = grouped;

            if (games == null) return;
            ICollectionView view = CollectionViewSource.GetDefaultView(games);
            if (view == null) return;

            // A new collection, a new view, or a cleared filter means the predicate must be
            // attached again. Assigning Filter makes the view re-evaluate, so no Refresh is needed
            // on this path.
            if (!ReferenceEquals(_fGames, games) || !ReferenceEquals(_fView, view) || view.Filter == null)
            {
                _fGames = games;
                _fView = view;
                view.Filter = GamesViewPredicate;
                _fSignature = TryComputeVisibleSignature(games, _fSignature);
                return;
            }

            const int MaxAttempts = 2;
            // The failure value is the stored signature plus one, so a pass that throws can never
            // equal the stored signature and always forces a refresh.
            long signature = TryComputeVisibleSignature(games, _fSignature + 1);
            if (signature == _fSignature) return;
            // Refresh is tried at most twice. If both attempts throw, _fSignature is left
            // unchanged, so the next call compares against the old state and tries again.
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                try
                {
                    view.Refresh();
                    _fSignature = signature;
                    return;
                }
                catch (System.InvalidOperationException)
                {
                    if (attempt == MaxAttempts) return;
                }
            }
        }

        /// <summary>
        /// This is the same set passed to ApplyGamesFilter, and it is null when none was given.
        /// </summary>
        public static IReadOnlyCollection<string> ActivePlatformKeys => _fSelectedPlatforms;

        public static string ActiveViewFilter => _fCurrentFilter;

        /// <summary>
        /// Uses the FNV-1a 64-bit offset basis and prime. For each visible item it mixes in the
        /// hash of the ID, or of the Name, or 0, then the item's 1-based position. Reordering items
        /// therefore changes the result. Any exception, such as the collection changing during
        /// enumeration, returns onFailure.
        /// </summary>
        private static long TryComputeVisibleSignature(ObservableCollection<GameData> games, long onFailure)
        {
            try
            {
                long hash = 1469598103934665603;
                int index = 0;
                int visible = 0;
                foreach (GameData g in games)
                {
                    index++;
                    // Null entries still advance the index, so the positions match those in the
                    // collection.
                    if (g == null) continue;
                    if (!GamesViewPredicate(g)) continue;
                    visible++;
                    hash = (hash ^ (g.ID?.GetHashCode() ?? g.Name?.GetHashCode() ?? 0)) * 0x100000001b3;
                    hash = (hash ^ index) * 0x100000001b3;
                }
                VisibleCount = visible;
                // Folding in the total count means adding a filtered-out item still changes the
                // signature.
                return (hash ^ games.Count) * 0x100000001b3;
            }
            catch
            {
                return onFailure;
            }
        }

        /// <summary>
        /// In grouped mode, a group head matches if any of its members has a selected platform.
        /// </summary>
        private static bool MatchesSelectedPlatform(GameData game, HashSet<string> selectedPlatforms, bool grouped)
        {
            if (grouped)
            {
                List<GameData> members = game.GroupMembers;
                return members != null && members.Any(m => m != null
                    && !string.IsNullOrEmpty(m.Platform) && selectedPlatforms.Contains(m.Platform));
            }
            return !string.IsNullOrEmpty(game.Platform) && selectedPlatforms.Contains(game.Platform);
        }

        private static bool GamesViewPredicate(object obj)
        {
            // The statics are copied to locals so that a single evaluation uses one consistent set
            // of settings.
            SearchTerms terms = _fTerms;
            string currentFilter = _fCurrentFilter;
            HashSet<string> selectedPlatforms = _fSelectedPlatforms;
            System.Predicate<GameData> accountFilter = _fAccountFilter;
            bool grouped = _fGrouped;

            if (!(obj is GameData entry)) return false;

            // In grouped mode, secondary members are left out because their group head stands for
            // them.
            if (grouped && entry.IsGroupSecondary) return false;
            if (entry.IsRemovedFromLibrary) return false;

            bool matches;
            // The "Hidden" filter shows only hidden games, while every other filter excludes them.
            // A filter name that is not recognized, such as "All", keeps matches true.
            if (currentFilter == "Hidden")
            {
                matches = entry.IsHidden;
            }
            else
            {
                if (entry.IsHidden) return false;

                matches = true;
                if (currentFilter == "Installed")
                    matches = entry.Status == "INSTALLED";
                else if (currentFilter == "NotInstalled")
                    matches = entry.Status == "NOT INSTALLED";
                else if (currentFilter == "Backlog")
                    matches = !string.IsNullOrEmpty(entry.BacklogType) && !entry.BacklogCompleted;
                else if (currentFilter == "Completed")
                    matches = entry.IsCompleted;
            }

            // Sidebar filters are combined with OR — `entry` matched them when it's current on
            // the account picked in that row's dropdown, OR its platform is in
            // the Platforms ticklist. With nothing active on either axis, sidebar
            // state stays out of the check so the view behaves as before.
            bool platformFilterActive = selectedPlatforms != null && selectedPlatforms.Count > 0;
            if (matches && (platformFilterActive || accountFilter != null))
            {
                // For example, with platforms {"PC"} and no account filter, a "PS5" entry gives
                // false for both checks and is excluded.
                bool byAccount = accountFilter != null && accountFilter(entry);
                bool byPlatform = platformFilterActive && MatchesSelectedPlatform(entry, selectedPlatforms, grouped);
                matches = byAccount || byPlatform;
            }

            if (matches && !terms.IsEmpty)
            {
                if (grouped)
                {
                    List<GameData> members = entry.GroupMembers;
                    // Grouped search tests each member, so a group shows if any member's name,
                    // platform, genre or developer matches.
                    matches = members != null && members.Any(m => m != null && terms.Matches(m.Name, m.Platform, m.Genre, m.Developer, null, null, null, null));
                }
                else
                {
                    matches = terms.Matches(entry.Name, entry.Platform, entry.Genre, entry.Developer, null, null, null, null);
                }
            }
            return matches;
        }
    }
}
