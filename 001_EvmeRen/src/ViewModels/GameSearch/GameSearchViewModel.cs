using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding.Search;

namespace EvmeRen.ViewModels.GameSearch
{
    /// <summary>
    /// ViewModel for the global game search popup (magnifying-glass next to X in
    /// the title bar). Hosts a query string, runs a debounced storefront query
    /// through GameSearchAggregatorService, and exposes the results as a bindable
    /// collection. Selecting a row fires <see cref="ResultSelected"/> with the
    /// chosen hit so the host code-behind can open the completion modal.
    /// </summary>
    public class GameSearchViewModel : INotifyPropertyChanged
    {
        private readonly GameSearchAggregatorService _aggregator;
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so result and flag updates in RunSearchAsync
        /// need no marshalling.
        /// </summary>
        private readonly DispatcherTimer _debounceTimer;
        /// <summary>
        /// Replaced on every search; only the newest token's search may publish results.
        /// </summary>
        private CancellationTokenSource? _cts;

        private bool _isSearching;
        private string? _steamError;
        private string? _epicError;
        private string? _gogError;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raised when the user picks a result. Subscribers (popup code-behind)
        /// open the completion modal with the carried hit and tear the popup down.
        /// </summary>
        public event Action<GameSearchHit>? ResultSelected;

        public GameSearchViewModel(GameSearchAggregatorService aggregator)
        {
            _aggregator = aggregator ?? throw new ArgumentNullException(nameof(aggregator));

            // 350 ms after the last keystroke; each change to Query restarts the full interval.
            _debounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _debounceTimer.Tick += DebounceTimer_Tick;

            SelectResultCommand = new RelayCommand(o =>
            {
                if (o is GameSearchHit hit) ResultSelected?.Invoke(hit);
            });
        }

        // ---------------------------------------------------------------
        // Bindables
        // ---------------------------------------------------------------

        private string _query = string.Empty;
        public string Query
        {
            get => _query;
            set
            {
                // Setting the same text does not restart the timer, so rebinding does not trigger
                // a new search.
                if (_query == value) return;
                _query = value;
                OnPropertyChanged();
                // Restart the debounce window on every keystroke so we don't hit
                // the network on every character.
                _debounceTimer.Stop();
                _debounceTimer.Start();
            }
        }

        public ObservableCollection<GameSearchHit> Results { get; } = new();

        public bool IsSearching
        {
            get => _isSearching;
            private set { _isSearching = value; OnPropertyChanged(); }
        }

        // All three storefronts are now live; payloads keyed by storefront prefix
        // ("Steam:" / "Epic:" / "Gog:") so collisions are impossible.

        public string? SteamError
        {
            get => _steamError;
            private set { _steamError = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasAnyError)); }
        }

        public string? EpicError
        {
            get => _epicError;
            private set { _epicError = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasAnyError)); }
        }

        public string? GogError
        {
            get => _gogError;
            private set { _gogError = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasAnyError)); }
        }

        /// <summary>
        /// True when any one storefront reported an error, even while other storefronts returned
        /// hits.
        /// </summary>
        public bool HasAnyError => !string.IsNullOrEmpty(SteamError) || !string.IsNullOrEmpty(EpicError) || !string.IsNullOrEmpty(GogError);

        private bool _hasResults;
        public bool HasResults
        {
            get => _hasResults;
            private set { _hasResults = value; OnPropertyChanged(); }
        }

        private bool _showEmptyHint = true;
        /// <summary>True while there is no query being searched. Drives
        /// "Start typing to search" copy in the view.</summary>
        public bool ShowEmptyHint
        {
            get => _showEmptyHint;
            private set { _showEmptyHint = value; OnPropertyChanged(); }
        }

        public ICommand SelectResultCommand { get; }

        /// <summary>Wipe query + results so the next time the popup opens it's fresh.</summary>
        public void Reset()
        {
            // Stop the timer first so a pending tick cannot start a search after the reset.
            _debounceTimer.Stop();
            _cts?.Cancel();
            IsSearching = false;
            Results.Clear();
            HasResults = false;
            ShowEmptyHint = true;
            SteamError = null;
            EpicError = null;
            GogError = null;
            // Writes the field, not Query, so clearing does not restart the debounce timer and run
            // an empty search.
            _query = string.Empty;
            OnPropertyChanged(nameof(Query));
        }

        // ---------------------------------------------------------------
        // Search orchestration
        // ---------------------------------------------------------------

        private async void DebounceTimer_Tick(object? sender, EventArgs e)
        {
            try
            {
                // One-shot: stop before searching so the timer does not tick again every 350 ms.
                _debounceTimer.Stop();
                await RunSearchAsync(_query);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"DebounceTimer_Tick (suppressed): {ex.Message}");
            }
        }

        private async Task RunSearchAsync(string query)
        {
            // Cancel any in-flight query — typing fast on top of a slow storefront
            // call should always supersede the older one.
            _cts?.Cancel();
            // Cancelling first means an older search still awaiting will see its token cancelled
            // and discard its results.
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // Blank or whitespace query clears everything and returns to the hint without a
            // network call.
            if (string.IsNullOrWhiteSpace(query))
            {
                Results.Clear();
                HasResults = false;
                ShowEmptyHint = true;
                SteamError = null;
                EpicError = null;

                GogError = null;
                IsSearching = false;
                return;
            }

            IsSearching = true;
            ShowEmptyHint = false;

            try
            {
                // Fires Epic + Steam + GOG in parallel; one failed storefront
                // never blanks the others.
                var agg = await _aggregator.SearchAllAsync(query, token).ConfigureAwait(true);

                // A newer search superseded this one after the results arrived, so they are
                // dropped instead of overwriting newer ones.
                if (token.IsCancellationRequested) return;

                Results.Clear();
                foreach (var hit in agg.Hits) Results.Add(hit);

                SteamError = agg.SteamError;
                EpicError = agg.EpicError;
                GogError = agg.GogError;

                HasResults = Results.Count > 0;
            }
            catch (OperationCanceledException) { /* caller superseded */ }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb($"GameSearch RunSearchAsync (suppressed): {ex.Message}");
            }
            finally
            {
                // A superseded search leaves IsSearching alone, because the newer search owns the
                // spinner.
                if (!token.IsCancellationRequested)
                    IsSearching = false;
            }
        }

        // ---------------------------------------------------------------
        // INotifyPropertyChanged
        // ---------------------------------------------------------------

        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
