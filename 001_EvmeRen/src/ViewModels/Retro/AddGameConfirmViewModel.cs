/*
 * Backs the confirmation step for adding a ROM file: Initialize fills in the file path, cleaned
 * title and detected region from a parsed ROM name and preselects the platform of the first
 * detection candidate. The platform list is copied once from the catalog, sorted by name, and each
 * change to SearchText rebuilds FilteredPlatforms from that sorted copy. The store and completion
 * services are looked up from the app's service provider at construction, and
 * LaunchSearchForGameWindow opens a modal game search window only when all six of them were found.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Services.GameAdding.Search;
using EvmeRen.Services.Completion;
using EvmeRen.Services.Retro;
using EvmeRen.Views.Dialogs;
using System.Windows;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;

namespace EvmeRen.ViewModels.Retro;

public class AddGameConfirmViewModel : INotifyPropertyChanged
{
    private readonly RetroPlatformCatalog _catalog;
    private readonly GameSearchAggregatorService _searchAggregator;
    private readonly SteamStoreSearchService _steamSearch;
    private readonly EpicStoreSearchService _epicSearch;
    private readonly GogStoreSearchService _gogSearch;
    private readonly CompletedGameService _completedService;
    private readonly HttpClient _httpClient;
    
    private string _filePath = string.Empty;
    private string _cleanTitle = string.Empty;
    private RetroPlatform _selectedPlatform;
    private string _searchText = string.Empty;

    public string FilePath { get => _filePath; set { _filePath = value; OnPropertyChanged(nameof(FilePath)); OnPropertyChanged(nameof(FileName)); } }
    public string FileName => Path.GetFileName(_filePath);
    public string CleanTitle { get => _cleanTitle; set { _cleanTitle = value; OnPropertyChanged(nameof(CleanTitle)); } }
    public RetroPlatform SelectedPlatform { get => _selectedPlatform; set { _selectedPlatform = value; OnPropertyChanged(nameof(SelectedPlatform)); } }
    public RegionCode DetectedRegion { get; private set; }
    public string RegionDisplay => RegionFlags.GetShortName(DetectedRegion);

    public string SearchText
    {
        get => _searchText;
        set
        {
            _searchText = value;
            OnPropertyChanged(nameof(SearchText));
            FilterPlatforms();
        }
    }

    public ObservableCollection<RetroPlatform> AllPlatforms { get; } = new();
    public ObservableCollection<RetroPlatform> FilteredPlatforms { get; } = new();

    public AddGameConfirmViewModel(RetroPlatformCatalog catalog)
    {
        _catalog = catalog;
        // Both collections start with the full list in name order; FilterPlatforms later rebuilds
        // FilteredPlatforms from AllPlatforms, so filtered results keep that order.
        foreach (var p in catalog.Platforms.OrderBy(p => p.Name))
        {
            AllPlatforms.Add(p);
            FilteredPlatforms.Add(p);
        }

        // GetService returns null for an unregistered service; such nulls are stored as they are
        // and checked in LaunchSearchForGameWindow.
        _searchAggregator = App.Services.GetService<GameSearchAggregatorService>();
        _steamSearch = App.Services.GetService<SteamStoreSearchService>();
        _epicSearch = App.Services.GetService<EpicStoreSearchService>();
        _gogSearch = App.Services.GetService<GogStoreSearchService>();
        _completedService = App.Services.GetService<CompletedGameService>();
        _httpClient = App.Services.GetService<HttpClient>();
    }

    public void LaunchSearchForGameWindow(Window owner)
    {
        // Any single missing service blocks the search: the user gets a warning and no window
        // opens.
        if (_searchAggregator == null || _steamSearch == null || _epicSearch == null || _gogSearch == null || _completedService == null || _httpClient == null)
        {
            DarkMessageBox.Show(
                LocalizationManager.Tr("Game search service is not available yet. Please try again in a moment."),
                LocalizationManager.Tr("SEARCH UNAVAILABLE"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var searchWindow = new Views.Windows.GameSearchWindow(
            _searchAggregator,
            _steamSearch,
            _epicSearch,
            _gogSearch,
            _completedService,
            _httpClient)
        {
            Owner = owner
        };
        
        // Blocks until the search window closes; nothing is read back from it here.
        searchWindow.ShowDialog();
    }

    public void Initialize(string filePath, IReadOnlyList<DetectionCandidate> candidates, ParsedRomName parsed)
    {
        FilePath = filePath;
        CleanTitle = parsed.CleanTitle;
        DetectedRegion = parsed.Region;
        // DetectedRegion has a private setter that raises no change event, so the derived
        // RegionDisplay has to be raised by hand after it is set.
        OnPropertyChanged(nameof(RegionDisplay));

        // Pre-select the top detected candidate platform
        if (candidates.Count > 0)
        {
            // The first candidate is taken as the best one; if its platform id is not in the
            // catalog list, SelectedPlatform becomes null. With no candidates the current
            // selection is left unchanged.
            var topCandidate = candidates[0];
            SelectedPlatform = AllPlatforms.FirstOrDefault(p => p.Id == topCandidate.PlatformId);
        }
    }

    private void FilterPlatforms()
    {
        FilteredPlatforms.Clear();
        var terms = SearchTerms.Parse(_searchText);
        // Empty search terms show every platform again.
        if (terms.IsEmpty)
        {
            foreach (var p in AllPlatforms) FilteredPlatforms.Add(p);
            return;
        }

        foreach (var p in AllPlatforms.Where(p =>
        {
            // A fresh matcher is built for each platform and fed the name, short code and every
            // alias; the platform is kept when the matcher reports a match after seeing them.
            var match = terms.Begin();
            match.Add(p.Name);
            match.Add(p.ShortCode);
            match.AddRange(p.Aliases);
            return match.Matched;
        }))
        {
            FilteredPlatforms.Add(p);
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
