using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Completion;

namespace EvmeRen.ViewModels.Completed
{
    /// <summary>
    /// The Completed page's Recap tab ("Year in Review"): the recap of one calendar year of
    /// completions, built fresh by <see cref="CompletionRecapBuilder"/> on every refresh. The year
    /// is the newest one with a completion unless the user picked another.
    /// </summary>
    public class CompletedRecapViewModel : INotifyPropertyChanged
    {
        private readonly CompletedGameService _gameService;
        private List<CompletedGame> _all = new();
        private CompletionRecap? _recap;
        private List<int> _availableYears = new();
        private int _selectedYear;

        public CompletedRecapViewModel(CompletedGameService gameService)
        {
            _gameService = gameService ?? throw new ArgumentNullException(nameof(gameService));
            // Same live-update wiring as the Charts tab: a completion added or removed elsewhere
            // rebuilds the recap while the page is open.
            _gameService.DataChanged += (_, _) => _ = RefreshAsync();
            LanguageChangeListener.Attach(this, () => { OnPropertyChanged(string.Empty); _ = RefreshAsync(); });
        }

        /// <summary>Null until the first refresh; a year without completions has HasData false.</summary>
        public CompletionRecap? Recap
        {
            get => _recap;
            private set { _recap = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasData)); }
        }

        public bool HasData => _recap?.HasData == true;

        /// <summary>Years with at least one completion, newest first.</summary>
        public List<int> AvailableYears
        {
            get => _availableYears;
            private set { _availableYears = value; OnPropertyChanged(); }
        }

        public int SelectedYear
        {
            get => _selectedYear;
            set
            {
                if (_selectedYear == value) return;
                _selectedYear = value;
                OnPropertyChanged();
                Recap = CompletionRecapBuilder.Build(_selectedYear, _all);
            }
        }

        public async Task RefreshAsync()
        {
            var games = await _gameService.GetAllAsync();
            var all = games.ToList();
            var years = CompletionRecapBuilder.AvailableYears(all);
            // A year the user picked stays while it still has completions; otherwise the newest
            // year with data, or this year when nothing is completed.
            int year = years.Contains(_selectedYear) ? _selectedYear
                : years.Count > 0 ? years[0] : DateTime.Now.Year;
            var recap = CompletionRecapBuilder.Build(year, all);

            void Apply()
            {
                _all = all;
                AvailableYears = years;
                _selectedYear = year;
                OnPropertyChanged(nameof(SelectedYear));
                Recap = recap;
            }
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null) dispatcher.Invoke(Apply);
            else Apply();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
