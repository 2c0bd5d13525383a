using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using EvmeRen.Models;

namespace EvmeRen.ViewModels
{
    /// <summary>
    /// The backlog page's two lists (single-player and multiplayer), the filter each list shows
    /// ("All", "Installed", "NotInstalled") and the stats of the backlog panel. The lists are
    /// filled by MainViewModel.PopulateBacklogFromGames; NotifyStatsChanged re-raises every stat.
    /// </summary>
    public class BacklogViewModel : INotifyPropertyChanged
    {
        public ObservableCollection<GameData> SinglePlayerBacklogGames { get; } = new();
        public ObservableCollection<GameData> MultiPlayerBacklogGames { get; } = new();

        private string _currentSinglePlayerBacklogFilter = "All";
        public string CurrentSinglePlayerBacklogFilter
        {
            get => _currentSinglePlayerBacklogFilter;
            set { if (_currentSinglePlayerBacklogFilter == value) return; _currentSinglePlayerBacklogFilter = value; OnPropertyChanged(); }
        }

        private string _currentMultiPlayerBacklogFilter = "All";
        public string CurrentMultiPlayerBacklogFilter
        {
            get => _currentMultiPlayerBacklogFilter;
            set { if (_currentMultiPlayerBacklogFilter == value) return; _currentMultiPlayerBacklogFilter = value; OnPropertyChanged(); }
        }

        /// <summary>Both lists, single-player first, without empty slots.</summary>
        public IEnumerable<GameData> AllBacklogGames()
            => SinglePlayerBacklogGames.Concat(MultiPlayerBacklogGames).Where(g => g != null);

        public int TotalBacklogGames => AllBacklogGames().Count();
        public int SinglePlayerCount => SinglePlayerBacklogGames.Count;
        public int MultiPlayerCount => MultiPlayerBacklogGames.Count;
        public int InstalledBacklogGames => AllBacklogGames().Count(IsInstalled);
        public int NotInstalledBacklogGames => TotalBacklogGames - InstalledBacklogGames;
        public int HighPriorityCount => AllBacklogGames().Count(g => g.BacklogPriority == 1);

        /// <summary>Sum of the known main-story lengths; null when no game has one.</summary>
        public double? TotalEstimatedHours
        {
            get
            {
                var known = AllBacklogGames().Where(g => g.MainStoryHours.HasValue).Select(g => g.MainStoryHours!.Value).ToList();
                return known.Count == 0 ? null : known.Sum();
            }
        }

        /// <summary>Mean days since each game went on the backlog; 0 when no game has a date.</summary>
        public double AverageBacklogAgeDays
        {
            get
            {
                var now = DateTime.Now;
                var ages = AllBacklogGames().Where(g => g.BacklogDateAdded.HasValue)
                    .Select(g => Math.Max(0, (now - g.BacklogDateAdded!.Value).TotalDays)).ToList();
                return ages.Count == 0 ? 0 : ages.Average();
            }
        }

        /// <summary>
        /// 0–100: the share of backlog games added within the last year, so a backlog that keeps
        /// moving stays healthy and one left to age drops. An empty backlog scores 100.
        /// </summary>
        public double BacklogHealthScore
        {
            get
            {
                var games = AllBacklogGames().ToList();
                if (games.Count == 0) return 100;
                var cutoff = DateTime.Now.AddDays(-365);
                int fresh = games.Count(g => !g.BacklogDateAdded.HasValue || g.BacklogDateAdded.Value >= cutoff);
                return Math.Round(100.0 * fresh / games.Count, 0);
            }
        }

        /// <summary>Games with a priority, high first, then by name.</summary>
        public List<GameData> PriorityQueue => AllBacklogGames()
            .Where(g => g.BacklogPriority.HasValue)
            .OrderBy(g => g.BacklogPrioritySortKey).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        /// <summary>Count of backlog games per first listed genre, largest first.</summary>
        public List<KeyValuePair<string, int>> GenreBreakdown => AllBacklogGames()
            .Select(g => (g.Genre ?? string.Empty).Split(',')[0].Trim())
            .Where(s => s.Length > 0)
            .GroupBy(s => s, StringComparer.OrdinalIgnoreCase)
            .Select(grp => new KeyValuePair<string, int>(grp.Key, grp.Count()))
            .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
            .ToList();

        private static bool IsInstalled(GameData g) => string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase);

        /// <summary>Raise every stat, after the lists or a game's backlog fields changed.</summary>
        public void NotifyStatsChanged()
        {
            foreach (var name in new[] { nameof(TotalBacklogGames), nameof(SinglePlayerCount), nameof(MultiPlayerCount),
                nameof(InstalledBacklogGames), nameof(NotInstalledBacklogGames), nameof(HighPriorityCount),
                nameof(TotalEstimatedHours), nameof(AverageBacklogAgeDays), nameof(BacklogHealthScore),
                nameof(PriorityQueue), nameof(GenreBreakdown) })
                OnPropertyChanged(name);
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
