using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Help;
using EvmeRen.Services.Help;

namespace EvmeRen.ViewModels.Windows
{
    /// <summary>One row of the Help Center lists: an article, the group it is listed under and, for
    /// search results, the matching snippet.</summary>
    public sealed class HelpCenterRow
    {
        public string Id { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Snippet { get; init; } = string.Empty;
        public string Group { get; init; } = string.Empty;
        public HelpArticleType Type { get; init; } = HelpArticleType.Guide;
    }

    /// <summary>One "On this page" entry of the reader: the text of a heading of the open article.</summary>
    public sealed record HelpSectionLink(string Text, int Level);

    /// <summary>
    /// The Help Center: a home list of every article by category, a scoped list for the page the
    /// window was opened from, a reader for one article and the search across all of them.
    /// A search, while its query is not blank, shows over whichever of the three is current.
    /// </summary>
    public sealed class HelpCenterViewModel : INotifyPropertyChanged, IDisposable
    {
        private readonly HelpContentService _content;
        private readonly HelpSearchService _search;
        private string? _scopeKey;

        public HelpCenterViewModel()
        {
            _content = HelpContentService.Instance;
            _search = HelpSearchService.Instance;
            _content.ContentChanged += OnContentChanged;
            RebuildHomeRows();
        }

        public ObservableCollection<HelpCenterRow> HomeRows { get; } = new();
        public ObservableCollection<HelpCenterRow> SearchResults { get; } = new();
        public ObservableCollection<HelpSectionLink> Sections { get; } = new();

        private HelpCenterMode _mode = HelpCenterMode.Home;
        public HelpCenterMode Mode
        {
            get => _mode;
            private set
            {
                if (_mode == value) return;
                _mode = value;
                Raise(nameof(Mode));
                RaiseVisibility();
            }
        }

        private string _searchQuery = string.Empty;
        public string SearchQuery
        {
            get => _searchQuery;
            set
            {
                value ??= string.Empty;
                if (_searchQuery == value) return;
                _searchQuery = value;
                Raise(nameof(SearchQuery));
                RunSearch();
                RaiseVisibility();
            }
        }

        public bool IsSearchActive => !string.IsNullOrWhiteSpace(_searchQuery);
        public bool ShowResults => IsSearchActive;
        public bool ShowNoResults => IsSearchActive && SearchResults.Count == 0;
        public bool ShowList => !IsSearchActive && Mode != HelpCenterMode.Reader;
        public bool ShowReader => !IsSearchActive && Mode == HelpCenterMode.Reader;
        public bool CanGoBack => Mode != HelpCenterMode.Home || IsSearchActive;

        /// <summary>"Getting help for Settings › Theme" while scoped; empty on the home list.</summary>
        public string ScopeTitle => _scopeKey == null
            ? string.Empty
            : string.Format(LocalizationManager.Tr("Getting help for {0}"), HelpContextMap.DisplayName(_scopeKey));

        private HelpArticle? _currentArticle;
        public HelpArticle? CurrentArticle
        {
            get => _currentArticle;
            private set
            {
                _currentArticle = value;
                Raise(nameof(CurrentArticle));
                Raise(nameof(CurrentTitle));
                Sections.Clear();
                if (value != null)
                    foreach (var b in value.Body)
                        if (b.Kind == HelpBlockKind.Heading && !string.IsNullOrWhiteSpace(b.Text))
                            Sections.Add(new HelpSectionLink(LocalizationManager.Tr(b.Text), b.Level));
            }
        }

        public string CurrentTitle => _currentArticle == null ? string.Empty : LocalizationManager.Tr(_currentArticle.TitleKey);

        private HelpCenterRow? _selectedHomeRow;
        public HelpCenterRow? SelectedHomeRow
        {
            get => _selectedHomeRow;
            set { _selectedHomeRow = value; Raise(nameof(SelectedHomeRow)); }
        }

        private HelpCenterRow? _selectedResult;
        public HelpCenterRow? SelectedResult
        {
            get => _selectedResult;
            set { _selectedResult = value; Raise(nameof(SelectedResult)); }
        }

        /// <summary>Opens one article in the reader; an unknown id opens the default article instead.
        /// Any search is cleared so the reader shows.</summary>
        public void OpenArticle(string? id)
        {
            var article = string.IsNullOrWhiteSpace(id) ? null : _content.GetById(id);
            article ??= _content.GetById(HelpPageMap.DefaultArticleId);
            if (article == null) return;
            CurrentArticle = article;
            Mode = HelpCenterMode.Reader;
            SearchQuery = string.Empty;
        }

        /// <summary>Lists the articles of a page context; a context with no article found opens
        /// the home list.</summary>
        public void OpenScoped(string? contextKey)
        {
            var ids = string.IsNullOrWhiteSpace(contextKey) ? Array.Empty<string>() : HelpContextMap.Resolve(contextKey);
            bool any = ids.Any(id => _content.GetById(id) != null);
            _scopeKey = any ? contextKey!.Trim() : null;
            SearchQuery = string.Empty;
            Mode = any ? HelpCenterMode.Scoped : HelpCenterMode.Home;
            RebuildHomeRows();
            Raise(nameof(ScopeTitle));
        }

        /// <summary>Leaves the reader for the scoped list it came from, or for the home list.</summary>
        public void BackToScopeOrHome()
        {
            Mode = _scopeKey != null ? HelpCenterMode.Scoped : HelpCenterMode.Home;
            RaiseVisibility();
        }

        public void ReturnToHelpCenter()
        {
            _scopeKey = null;
            SearchQuery = string.Empty;
            Mode = HelpCenterMode.Home;
            RebuildHomeRows();
            Raise(nameof(ScopeTitle));
        }

        /// <summary>Back one level: the search, then the reader, then the scope.</summary>
        public void GoBack()
        {
            if (IsSearchActive) SearchQuery = string.Empty;
            else if (Mode == HelpCenterMode.Reader) BackToScopeOrHome();
            else if (Mode == HelpCenterMode.Scoped) ReturnToHelpCenter();
        }

        /// <summary>Moves the selection of the list that is showing by <paramref name="delta"/> rows,
        /// stopping at either end; with nothing selected, down selects the first row.</summary>
        public void MoveSelection(int delta)
        {
            var list = IsSearchActive ? (IList<HelpCenterRow>)SearchResults : HomeRows;
            if (list.Count == 0) return;
            var current = IsSearchActive ? SelectedResult : SelectedHomeRow;
            int index = current == null ? (delta > 0 ? -1 : list.Count) : list.IndexOf(current);
            index = Math.Clamp(index + delta, 0, list.Count - 1);
            if (IsSearchActive) SelectedResult = list[index];
            else SelectedHomeRow = list[index];
        }

        public void OpenSelected()
        {
            var row = IsSearchActive ? SelectedResult : SelectedHomeRow;
            if (row != null) OpenArticle(row.Id);
        }

        private void RunSearch()
        {
            SearchResults.Clear();
            SelectedResult = null;
            if (!IsSearchActive) return;
            foreach (var r in _search.Search(_searchQuery))
            {
                var article = _content.GetById(r.ArticleId);
                SearchResults.Add(new HelpCenterRow
                {
                    Id = r.ArticleId,
                    Title = LocalizationManager.Tr(r.TitleSnippet),
                    Snippet = r.BodySnippet,
                    Group = LocalizationManager.Tr(r.CategoryTitle),
                    Type = article?.Type ?? HelpArticleType.Guide,
                });
            }
            if (SearchResults.Count > 0) SelectedResult = SearchResults[0];
        }

        /// <summary>Home: every article under its category, categories in their order. Scoped: the
        /// context's articles in the map's order, under the scope title.</summary>
        private void RebuildHomeRows()
        {
            HomeRows.Clear();
            SelectedHomeRow = null;
            if (_scopeKey != null)
            {
                string group = HelpContextMap.DisplayName(_scopeKey);
                foreach (var id in HelpContextMap.Resolve(_scopeKey))
                {
                    var a = _content.GetById(id);
                    if (a != null) HomeRows.Add(RowFor(a, group));
                }
                return;
            }
            var categories = _content.Categories;
            var byCategory = _content.Articles.ToLookup(a => a.CategoryId ?? string.Empty, StringComparer.OrdinalIgnoreCase);
            var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var c in categories)
            {
                if (!listed.Add(c.Id ?? string.Empty)) continue;
                foreach (var a in byCategory[c.Id ?? string.Empty])
                    HomeRows.Add(RowFor(a, LocalizationManager.Tr(c.TitleKey)));
            }
            // Articles whose category is not listed still show, under "More".
            foreach (var a in _content.Articles)
                if (!listed.Contains(a.CategoryId ?? string.Empty))
                    HomeRows.Add(RowFor(a, LocalizationManager.Tr("More")));
        }

        private static HelpCenterRow RowFor(HelpArticle a, string group) => new()
        {
            Id = a.Id,
            Title = LocalizationManager.Tr(a.TitleKey),
            Group = group,
            Type = a.Type,
        };

        private void OnContentChanged(object? sender, EventArgs e)
        {
            void Refresh()
            {
                RebuildHomeRows();
                RunSearch();
                if (_currentArticle != null)
                    CurrentArticle = _content.GetById(_currentArticle.Id) ?? _currentArticle;
                RaiseVisibility();
            }
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.BeginInvoke(Refresh);
            else Refresh();
        }

        private void RaiseVisibility()
        {
            Raise(nameof(IsSearchActive));
            Raise(nameof(ShowResults));
            Raise(nameof(ShowNoResults));
            Raise(nameof(ShowList));
            Raise(nameof(ShowReader));
            Raise(nameof(CanGoBack));
        }

        public void Dispose() => _content.ContentChanged -= OnContentChanged;

        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
