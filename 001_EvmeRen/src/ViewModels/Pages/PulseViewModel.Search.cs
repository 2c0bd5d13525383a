/*
 * Runs a search-as-you-type dropdown and a full results page over local games, front-page stories,
 * free games, deals and the wishlist, with web results added later. Setting SearchText waits 180
 * ms for typing to pause, or clears at once when the text is blank. RunSearch then searches the
 * library, history and ROM snapshots right away and shows capped groups with a "looking online"
 * row. It also starts an online search, whose results replace that row only if the query is still
 * current. BuildGroupsCore builds both the capped dropdown and the uncapped results page.
 * _lastQuery, _lastLocal and _lastOnline keep the latest search so a reopen or a language change
 * can rebuild without searching again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;
using EvmeRen.Services.Data;
using EvmeRen.Services.Server;
using EvmeRen.Models.Retro; 
namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class PulseViewModel
    {
        private readonly PulseLocalSearchService _localSearch = new PulseLocalSearchService();
        private readonly PulseWebSearchService _webSearch = new PulseWebSearchService();
        private string _searchText = string.Empty;
        private IReadOnlyList<PulseSearchGroup> _searchGroups = Array.Empty<PulseSearchGroup>();
        private int _highlightedRow = -1;

        /// <summary>
        /// These three hold the latest search. _lastOnline stays null from RunSearch until online
        /// results arrive, and the reopen and repaint code read that null as "online still in
        /// flight".
        /// </summary>
        private IReadOnlyList<PulseSearchResult> _lastLocal = Array.Empty<PulseSearchResult>();
        private string _lastQuery = string.Empty;
        private IReadOnlyList<PulseSearchResult> _lastOnline = null;

        /// <summary>
        /// Uncapped groups for the results page. ResultsQuery names the query they were built for
        /// and stays empty until the first submit, which the language repaint checks before
        /// rebuilding them.
        /// </summary>
        private IReadOnlyList<PulseSearchGroup> _allResultGroups = Array.Empty<PulseSearchGroup>();
        public string ResultsQuery { get; private set; } = string.Empty;

        private const int SearchDebounceMs = 180;
        private DispatcherTimer _searchDebounce;
        /// <summary>
        /// Marks the current online search. StartOnlineSearch compares its own source with this
        /// field by reference, so any search started earlier, or cancelled since, drops its
        /// results.
        /// </summary>
        private System.Threading.CancellationTokenSource _onlineCts;

        public event EventHandler WishlistChanged;

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Null becomes empty so the later Trim() calls never see null.
                string v = value ?? string.Empty;
                if (_searchText == v) return;
                _searchText = v;
                OnPropertyChanged(nameof(SearchText));
                ScheduleSearch(); 
            }
        }

        private void ScheduleSearch()
        {
            // Blank or whitespace-only text skips the debounce, and RunSearch then empties the
            // groups and closes the dropdown at once.
            if (_searchText.Trim().Length == 0)
            {
                CancelPendingSearch();
                RunSearch();
                return;
            }
            // The timer is created on the first non-blank keystroke. Its Tick stops it first, so
            // it fires once per pause in typing.
            if (_searchDebounce == null)
            {
                _searchDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(SearchDebounceMs) };
                _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); RunSearch(); };
            }
            // Stopping and restarting the timer resets the 180 ms interval. If "a", "ab" and "abc"
            // arrive 100 ms apart, only one search runs, for "abc", 180 ms after the last key.
            _searchDebounce.Stop();
            _searchDebounce.Start();
        }

        private void CancelPendingSearch()
        {
            try { _searchDebounce?.Stop(); } catch { }
        }

        public void FlushPendingSearch()
        {
            // Does something only while a debounced search is still pending. If the timer has
            // already fired, the shown results already match the text.
            if (_searchDebounce == null || !_searchDebounce.IsEnabled) return; 
            _searchDebounce.Stop();
            RunSearch();
        }

        public IReadOnlyList<PulseSearchGroup> SearchGroups
        {
            get => _searchGroups;
            // HasSearchResults is raised as well because it is derived from the group count.
            private set { _searchGroups = value ?? Array.Empty<PulseSearchGroup>(); OnPropertyChanged(nameof(SearchGroups)); OnPropertyChanged(nameof(HasSearchResults)); }
        }

        public bool HasSearchResults => _searchGroups.Count > 0;

        private bool _isSearchDropdownOpen;
        public bool IsSearchDropdownOpen
        {
            get => _isSearchDropdownOpen;
            set
            {
                if (_isSearchDropdownOpen == value) return;
                _isSearchDropdownOpen = value;
                OnPropertyChanged(nameof(IsSearchDropdownOpen));
                // Closing cancels the online search and any pending debounced search, so neither
                // can rebuild the groups while the dropdown is hidden.
                if (!value) { CancelOnlineSearch(); CancelPendingSearch(); }
            }
        }

        public void ForceOpenSearchDropdown()
        {
            // The field is cleared without the setter, so the next line always counts as a change
            // and raises PropertyChanged even when the dropdown is already open. Setting it to
            // true never runs the cancel branch.
            _isSearchDropdownOpen = false;
            IsSearchDropdownOpen = true;
        }

        public void ReopenSearchDropdown()
        {
            if (_searchText.Trim().Length == 0) return;
            ForceOpenSearchDropdown();

            // Restarts only an online search that never delivered for the same query, for example
            // one cancelled when the dropdown was closed. A delivered result or a changed query
            // leaves things alone.
            if (_lastOnline == null && string.Equals(_lastQuery, _searchText.Trim(), StringComparison.Ordinal))
                StartOnlineSearch(_lastQuery, _lastLocal);            
        }

        public int HighlightedRow
        {
            get => _highlightedRow;
            set
            {
                if (_highlightedRow == value) return;
                _highlightedRow = value;
                OnPropertyChanged(nameof(HighlightedRow));
                // Highlight state is pushed onto the row objects themselves. FlatRows builds a new
                // list each time, but it holds the same row instances as _searchGroups.
                var rows = FlatRows;
                for (int i = 0; i < rows.Count; i++) rows[i].IsHighlighted = (i == _highlightedRow);
            }
        }

        /// <summary>
        /// Inert rows such as the progress row are left out, so HighlightedRow indexes only the
        /// selectable rows in display order, across all groups.
        /// </summary>
        public IReadOnlyList<PulseSearchRow> FlatRows
            => _searchGroups.SelectMany(g => g.Rows).Where(r => !r.IsInert).ToList();

        public ICommand OpenSearchResultCommand => _openSearchResultCommand ??= new RelayCommand(
            p => { if (p is PulseSearchRow row) RaiseSearchRowActivated(row); });
        private ICommand _openSearchResultCommand;

        public event EventHandler<PulseSearchRow> SearchRowActivated;
        private void RaiseSearchRowActivated(PulseSearchRow row)
        {
            // The dropdown closes before handlers run, which also cancels the online search.
            IsSearchDropdownOpen = false;
            SearchRowActivated?.Invoke(this, row);
        }

        public void MoveHighlight(int delta)
        {
            var rows = FlatRows;
            if (rows.Count == 0) { HighlightedRow = -1; return; }

            // Wraps at both ends. With 5 rows, moving +1 from index 4 gives 5, which becomes 0.
            // Moving -1 from -1 (nothing highlighted) gives -2, which becomes the last row, 4.
            int next = HighlightedRow + delta;
            if (next < 0) next = rows.Count - 1;          
            if (next >= rows.Count) next = 0;             
            HighlightedRow = next;
        }

        public bool ActivateHighlighted()
        {
            var rows = FlatRows;
            // -1 means no row is highlighted. Returning false lets SubmitSearch fall back to
            // opening the results page.
            if (HighlightedRow < 0 || HighlightedRow >= rows.Count) return false;
            RaiseSearchRowActivated(rows[HighlightedRow]);
            return true;
        }

        public void CloseSearchDropdown()
        {
            IsSearchDropdownOpen = false;
            HighlightedRow = -1;
        }

        private void CancelOnlineSearch()
        {
            try { _onlineCts?.Cancel(); } catch { }
            // Clearing the field makes the reference check in StartOnlineSearch fail for the
            // cancelled run.
            _onlineCts = null;
        }

        private void RunSearch()
        {
            CancelOnlineSearch();
            HighlightedRow = -1;

            string query = _searchText.Trim();
            // _lastQuery and a null _lastOnline are recorded before anything else, so a reopen or
            // repaint during this search sees it as in flight.
            _lastQuery = query;
            _lastOnline = null;

            if (query.Length == 0)
            {
                _lastLocal = Array.Empty<PulseSearchResult>();
                SearchGroups = Array.Empty<PulseSearchGroup>();
                IsSearchDropdownOpen = false;
                return;
            }

            // Each snapshot delegate goes through Snapshot, so a missing or throwing source
            // searches as an empty list.
            var local = _localSearch.Search(query, Snapshot(LibrarySnapshot), Snapshot(HistorySnapshot), Snapshot(RomSnapshot));
            _lastLocal = local;
            BuildGroups(query, local, online: null, onlineInFlight: true);            
            ForceOpenSearchDropdown();            
            // Prefetches demo info for at most the first 8 local results, the same number the
            // games group shows.
            PulseSteamDemoLookup.Prefetch(local.Take(8)); 

            StartOnlineSearch(query, local);                      
        }

        /// <summary>
        /// This method is async void and is never awaited. Without ConfigureAwait, the code after
        /// the await resumes on the captured context, which is the same context RunSearch was
        /// called on.
        /// </summary>
        private async void StartOnlineSearch(string query, IReadOnlyList<PulseSearchResult> local)
        {
            var cts = new System.Threading.CancellationTokenSource();
            _onlineCts = cts;

            // Blank titles are left out of the exclusion list passed with the query.
            var exclude = local.Select(r => r.Title).Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            var online = await _webSearch.SearchAsync(query, exclude, cts.Token, 24);

            // The result is dropped when this search was cancelled or a newer one has replaced
            // _onlineCts.
            if (cts.IsCancellationRequested || !ReferenceEquals(_onlineCts, cts)) return; 
            // It is also dropped when the text has changed since the search started, even if no
            // newer search has run yet.
            if (!string.Equals(_searchText.Trim(), query, StringComparison.Ordinal)) return; 

            _lastOnline = online;
            BuildGroups(query, local, online, onlineInFlight: false);

            // Local and online results share a prefetch budget of 8. For example, 3 local results
            // leave room to prefetch 5 online ones, and 8 or more local results leave none.
            int remainingGameSlots = Math.Max(0, 8 - local.Count);
            if (remainingGameSlots > 0)
                PulseSteamDemoLookup.Prefetch(online.Take(remainingGameSlots));
            MaybeRefreshAllResults(query, local, online);
        }

        private static IReadOnlyList<T> Snapshot<T>(Func<IReadOnlyList<T>> source)
        {
            try { return source?.Invoke() ?? new List<T>(); }
            catch { return new List<T>(); }
        }

        private void RepaintSearchForLanguageChange()
        {
            try
            {
                if (_lastQuery.Length == 0) return;
                // A null online list is painted as still loading, which keeps the progress row on
                // screen.
                bool inFlight = _lastOnline == null;
                BuildGroups(_lastQuery, _lastLocal, _lastOnline, onlineInFlight: inFlight);
                if (ResultsQuery.Length > 0)
                    RebuildAllResults(ResultsQuery, _lastLocal, _lastOnline, onlineInFlight: inFlight);
            }
            catch { /* ignore */ }
        }

        private static string Tr(string s) => EvmeRen.Helpers.Localization.LocalizationManager.Instance[s];

        private void BuildGroups(string query, IReadOnlyList<PulseSearchResult> local, IReadOnlyList<PulseSearchResult> online, bool onlineInFlight)
            => SearchGroups = BuildGroupsCore(query, local, online, onlineInFlight,
                gamesCap: 8, storiesCap: 5, freeCap: 3, dealsCap: 5, wishlistCap: 3, unlimited: false);

        /// <summary>
        /// Groups come out in a fixed order: games, stories, free now, deals and wishlist, each
        /// added only when it has rows. When unlimited is false, a show-all row (if anything is
        /// selectable) and the web rows come last. The totals count every match, not just the rows
        /// kept under the caps.
        /// </summary>
        private List<PulseSearchGroup> BuildGroupsCore(string query, IReadOnlyList<PulseSearchResult> local, IReadOnlyList<PulseSearchResult> online, bool onlineInFlight, int gamesCap, int storiesCap, int freeCap, int dealsCap, int wishlistCap, bool unlimited)
        {
            var groups = new List<PulseSearchGroup>();

            var gameRows = new List<PulseSearchRow>();
            // Local results come first and online results fill the slots left. With 5 local, 10
            // online and a cap of 8, the group shows 5 local rows and 3 online rows.
            foreach (var r in local.Take(gamesCap)) gameRows.Add(GameRow(r));
            if (online != null)
            {
                foreach (var r in online)
                {
                    if (gameRows.Count >= gamesCap) break;
                    gameRows.Add(GameRow(r));
                }
            }
            else if (onlineInFlight)
            {
                gameRows.Add(new PulseSearchRow { Kind = PulseSearchRowKind.Progress, Title = Tr("Looking online…"), IsInert = true });
            }
            // Counts every game match for the show-all total, including any cut off by the cap.
            int gamesTotal = local.Count + (online?.Count ?? 0);
            if (gameRows.Count > 0)
                groups.Add(new PulseSearchGroup { Title = Tr("GAMES"), Rows = gameRows, ShowAllToken = "games" });


            // The query is normalized once here. Contains normalizes each candidate title the same
            // way before comparing.
            string key = Helpers.Pulse.PulseTitleKey.Normalize(query);

            var stories = FrontPage.Latest
                .Where(s => s != null && Contains(s.Title, key))
                .ToList();
            var topStories = FrontPage.TopStories
                .Where(t => t != null && Contains(t.Title, key))
                .ToList();
            int storiesTotal = stories.Count + topStories.Count;

            var storyRows = new List<PulseSearchRow>();
            // Latest stories are added first, then top stories, and both share storiesCap.
            // SubLabel joins the source name and footer with " · " when both are present, and
            // falls back to whichever one exists.
            foreach (var s in stories)
            {
                if (storyRows.Count >= storiesCap) break;
                storyRows.Add(new PulseSearchRow
                {
                    Kind = PulseSearchRowKind.Story,
                    Title = s.Title,
                    SubLabel = string.IsNullOrWhiteSpace(s.SourceName)
                        ? s.FooterText
                        : (string.IsNullOrWhiteSpace(s.FooterText) ? s.SourceName : $"{s.SourceName} · {s.FooterText}"),
                    ThumbnailPath = s.ImagePath,
                    InitialLetter = FirstLetter(s.Title),
                    Target = s.Id,
                    ReadTimeText = s.Kind == PulseStoryCardKind.Story
                        ? s.BadgeText
                        : Helpers.Pulse.PulseReadTimeFormatter.Estimate(s.Title, s.Dek)
                });
            }
            foreach (var t in topStories)
            {
                if (storyRows.Count >= storiesCap) break;
                storyRows.Add(new PulseSearchRow
                {
                    Kind = PulseSearchRowKind.Story,
                    Title = t.Title,
                    SubLabel = t.PlatformDisplay,
                    ThumbnailPath = string.Empty,
                    InitialLetter = FirstLetter(t.Title),
                    Target = t.Id,
                    ReadTimeText = t.ReadTimeText
                });
            }
            if (storyRows.Count > 0)
                groups.Add(new PulseSearchGroup { Title = Tr("STORIES"), Rows = storyRows, ShowAllToken = "stories" });


            // Free games and deals take the first matches up to their cap. The full match count
            // goes into the show-all total.
            var freeMatch = FrontPage.FreeGames.Where(f => Contains(f.Title, key)).ToList();
            int freeTotal = freeMatch.Count;
            var freeRows = freeMatch.Take(freeCap)
                .Select(f => new PulseSearchRow
                {
                    Kind = PulseSearchRowKind.FreeGame,
                    Title = f.Title,
                    SubLabel = f.StoreDisplay,
                    ThumbnailPath = f.ImagePath,
                    InitialLetter = FirstLetter(f.Title),
                    CanWishlist = true,
                    Target = f.Id
                })
                .ToList();
            if (freeRows.Count > 0)
                groups.Add(new PulseSearchGroup { Title = Tr("FREE NOW"), Rows = freeRows, ShowAllToken = "free" });


            var deals = FrontPage.Deals.Where(d => Contains(d.Title, key)).ToList();
            int dealsTotal = deals.Count;
            var dealRows = deals.Take(dealsCap)
                .Select(d => new PulseSearchRow
                {
                    Kind = PulseSearchRowKind.Deal,
                    Title = d.Title,
                    SubLabel = d.NowPriceText,
                    ThumbnailPath = d.ImagePath,
                    InitialLetter = FirstLetter(d.Title),
                    CanWishlist = true,
                    Target = d.Id
                })
                .ToList();
            if (dealRows.Count > 0)
                groups.Add(new PulseSearchGroup { Title = Tr("DEALS"), Rows = dealRows, ShowAllToken = "deals" });

            
            var wishRows = WishlistRows(key, wishlistCap, out int wishTotal);
            if (wishRows.Count > 0)
                groups.Add(new PulseSearchGroup { Title = Tr("WISHLIST"), Rows = wishRows, ShowAllToken = "wishlist" });
            
            if (!unlimited)
            {
                // The progress row alone does not count as selectable, so the show-all row waits
                // until at least one real row exists.
                bool anySelectable = groups.Any(g => g.Rows.Any(r => !r.IsInert));
                if (anySelectable)
                {
                    // For example, 12 game matches, 2 stories, 0 free games, 1 deal and 0 wishlist
                    // entries give a total of 15 for the "SHOW ALL {0} RESULTS" row, whose Target
                    // is the raw query.
                    int total = gamesTotal + storiesTotal + freeTotal + dealsTotal + wishTotal;
                    var showAll = new List<PulseSearchRow>
                    {
                        new PulseSearchRow
                        {
                            Kind = PulseSearchRowKind.ShowAll,
                            Title = string.Format(Tr("SHOW ALL {0} RESULTS"), total),
                            Target = query,
                            CanWishlist = false
                        }
                    };
                    groups.Add(new PulseSearchGroup { Title = string.Empty, Rows = showAll, ShowAllToken = string.Empty });
                }
                var webRows = new List<PulseSearchRow>();
                // A query that looks like a web address also gets a direct "Go to" row, which
                // targets the converted URL and sits before the web search row.
                if (Helpers.Pulse.PulseAddressDetector.IsWebAddress(query))
                {
                    webRows.Add(new PulseSearchRow
                    {
                        Kind = PulseSearchRowKind.GoToAddress,
                        Title = string.Format(Tr("Go to {0}"), query),
                        Target = Helpers.Pulse.PulseAddressDetector.ToUrl(query)
                    });
                }
                // The web search row is added in every capped build, even when nothing else
                // matched.
                webRows.Add(new PulseSearchRow
                {
                    Kind = PulseSearchRowKind.WebSearch,
                    Title = string.Format(Tr("Search the web for \"{0}\""), query),
                    Target = query
                });
                groups.Add(new PulseSearchGroup { Title = string.Empty, Rows = webRows, ShowAllToken = "web" });
            }

            return groups;
        }

        private List<PulseSearchRow> WishlistRows(string key, int cap, out int total)
        {
            // Returns no rows for an empty key. If the wishlist service is missing, it returns no
            // rows. If something throws, it keeps whatever rows were built before the error.
            var rows = new List<PulseSearchRow>();
            total = 0;
            if (key.Length == 0) return rows;

            try
            {
                var service = App.Services?.GetService<WishlistService>();
                if (service == null) return rows;

                var matches = service.Snapshot().Where(entry => entry != null && Contains(entry.Title, key)).ToList();
                total = matches.Count;

                foreach (var entry in matches)
                {
                    if (rows.Count >= cap) break;
                    rows.Add(new PulseSearchRow
                    {
                        Kind = PulseSearchRowKind.Wishlist,
                        Title = entry.Title ?? string.Empty,
                        SubLabel = entry.Platform ?? string.Empty,
                        ThumbnailPath = entry.ThumbnailPath ?? string.Empty,
                        InitialLetter = FirstLetter(entry.Title ?? string.Empty),
                        CanWishlist = true,
                        Target = entry.Id ?? string.Empty
                    });
                }
            }
            catch { }
            return rows;
        }

        private static bool Contains(string candidate, string normalizedQuery)
        {
            // An empty normalized query matches nothing. Otherwise the match is an ordinal
            // substring test on the normalized candidate title, and a candidate that normalizes to
            // empty never matches.
            if (normalizedQuery.Length == 0) return false;
            string cand = Helpers.Pulse.PulseTitleKey.Normalize(candidate);
            return cand.Length > 0 && cand.Contains(normalizedQuery, StringComparison.Ordinal);
        }

        private static PulseSearchRow GameRow(PulseSearchResult r) => new PulseSearchRow
        {
            Kind = PulseSearchRowKind.Game,
            Title = r.Title,
            SubLabel = r.SubLabel,
            ThumbnailPath = r.ThumbnailPath,
            InitialLetter = r.InitialLetter,
            OwnershipPillLabel = OwnershipPill(r.Ownership),
            OwnershipPillTone = r.Ownership == PulseOwnership.Owned ? PulseChipTone.Live : PulseChipTone.Soft,
            CanWishlist = true,
            Game = r
        };

        /// <summary>
        /// Ownership values not listed here get an empty pill label.
        /// </summary>
        private static string OwnershipPill(PulseOwnership ownership) => ownership switch
        {
            PulseOwnership.Owned => Tr("IN LIBRARY"),
            PulseOwnership.InHistory => Tr("IN HISTORY"),
            PulseOwnership.RetroRom => Tr("ROM"),
            _ => string.Empty
        };

        /// <summary>
        /// Returns the first letter or digit, upper-cased with invariant rules, or "#" when there
        /// is none. For example, "  3rd Strike" gives "3" and "!!!" gives "#".
        /// </summary>
        private static string FirstLetter(string title)
        {
            string t = title;
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (char.IsLetterOrDigit(c)) return char.ToUpperInvariant(c).ToString();
            }
            return "#";
        }

        public bool ActivateTopResult()
        {
            // A search still waiting on the debounce is run at once, so the submit sees the
            // current query.
            FlushPendingSearch();
            return SubmitSearch();
        }

        public IReadOnlyList<PulseSearchGroup> AllResultGroups => _allResultGroups;

        public int TotalResultCount { get; private set; }

        public event EventHandler AllResultsChanged;
        public event EventHandler<string> SearchSubmitted;

        public bool SubmitSearch()
        {
            // A highlighted row wins over the typed text and is activated instead of opening the
            // results page.
            if (ActivateHighlighted()) return true;

            string query = _searchText.Trim();
            // A query that looks like a web address returns false and leaves the dropdown as it
            // is.
            if (Helpers.Pulse.PulseAddressDetector.IsWebAddress(query)) return false;

            // The online search keeps running so the results page can receive its results.
            if (_isSearchDropdownOpen)
            {
                // The field is set directly rather than through the setter, which would cancel the
                // online search.
                _isSearchDropdownOpen = false;
                OnPropertyChanged(nameof(IsSearchDropdownOpen));
            }
            // A debounced search still pending is dropped, so it cannot reopen the dropdown after
            // the submit.
            CancelPendingSearch();
            OpenAllResultsFor(query);
            return true;
        }

        public void OpenAllResultsFor(string query)
        {
            string normalized = (query ?? string.Empty).Trim();
            // The results page shows the progress row only when a search has run and its online
            // results have not arrived yet.
            bool inFlight = _lastOnline == null && _lastQuery.Length > 0;
            RebuildAllResults(normalized, _lastLocal, _lastOnline, inFlight);
            // The event is raised after the rebuild, so handlers already see the new groups and
            // count.
            SearchSubmitted?.Invoke(this, normalized);
        }

        private void RebuildAllResults(string query, IReadOnlyList<PulseSearchResult> local, IReadOnlyList<PulseSearchResult> online, bool onlineInFlight)
        {
            var groups = BuildGroupsCore(query, local, online, onlineInFlight,
                gamesCap: int.MaxValue, storiesCap: int.MaxValue, freeCap: int.MaxValue,
                dealsCap: int.MaxValue, wishlistCap: int.MaxValue, unlimited: true);
            _allResultGroups = groups;
            ResultsQuery = query;
            // Counts only selectable rows. The uncapped build has no show-all or web rows, and its
            // progress row is inert, so the total is just the matches.
            TotalResultCount = groups.Sum(g => g.Rows.Count(r => !r.IsInert));
            OnPropertyChanged(nameof(AllResultGroups));
            OnPropertyChanged(nameof(ResultsQuery));
            OnPropertyChanged(nameof(TotalResultCount));
            AllResultsChanged?.Invoke(this, EventArgs.Empty);
        }
        private void MaybeRefreshAllResults(string query, IReadOnlyList<PulseSearchResult> local, IReadOnlyList<PulseSearchResult> online)
        {
            // The results page is updated only while it shows the same query the online search was
            // for.
            if (!string.Equals(ResultsQuery, query, StringComparison.Ordinal)) return;
            RebuildAllResults(query, local, online, onlineInFlight: false);
        }

        public async System.Threading.Tasks.Task<PulseTopSellersResponse> GetTopSellersAsync()
        {
            var client = PulseFeedClient.Current;
            // Returns null when no feed client exists.
            if (client == null) return null;
            return await client.GetTopSellersAsync();
        }      
    }
}
