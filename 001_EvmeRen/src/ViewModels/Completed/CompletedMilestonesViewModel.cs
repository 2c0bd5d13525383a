using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Completion;

namespace EvmeRen.ViewModels.Completed
{
    /// <summary>
    /// The Completed page's Milestones tab: the completion counts reached so far (the 1st, 10th,
    /// 25th, ... finished game), each with the game that reached it and its date, oldest first.
    /// </summary>
    public class CompletedMilestonesViewModel : INotifyPropertyChanged
    {
        /// <summary>The completion counts that make a milestone.</summary>
        public static readonly int[] Thresholds = { 1, 10, 25, 50, 100, 250, 500, 1000 };

        private readonly CompletedGameService _gameService;
        private List<CompletionMilestone> _milestones = new();

        public CompletedMilestonesViewModel(CompletedGameService gameService)
        {
            _gameService = gameService ?? throw new ArgumentNullException(nameof(gameService));
            _gameService.DataChanged += (_, _) => _ = RefreshAsync();
            LanguageChangeListener.Attach(this, () => OnPropertyChanged(string.Empty));
        }

        public List<CompletionMilestone> Milestones
        {
            get => _milestones;
            private set { _milestones = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasData)); }
        }

        public bool HasData => _milestones.Count > 0;

        public async Task RefreshAsync()
        {
            var games = await _gameService.GetAllAsync();
            var list = Build(games);
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null) dispatcher.Invoke(() => Milestones = list);
            else Milestones = list;
        }

        /// <summary>
        /// Orders the completions by date (undated ones last, ties by title) and takes the game at
        /// each threshold the list reaches.
        /// </summary>
        public static List<CompletionMilestone> Build(IEnumerable<CompletedGame> all)
        {
            var ordered = (all ?? Enumerable.Empty<CompletedGame>())
                .Where(g => g != null)
                .OrderBy(g => g.CompletedDate.Year > 1 ? g.CompletedDate : DateTime.MaxValue)
                .ThenBy(g => g.GameTitle, StringComparer.OrdinalIgnoreCase)
                .ToList();
            var result = new List<CompletionMilestone>();
            foreach (var n in Thresholds)
            {
                if (ordered.Count < n) break;
                var g = ordered[n - 1];
                result.Add(new CompletionMilestone(n, g.GameTitle, g.CompletedDate.Year > 1 ? g.CompletedDate : null, g.CoverImagePath));
            }
            return result;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>The Count-th completion: which game reached it and when (null when undated).</summary>
    public sealed record CompletionMilestone(int Count, string GameTitle, DateTime? Date, string? CoverImagePath);
}
