/*
 * Root of the Stats Insights panel. It builds the five tab view models, tracks the selected tab by
 * string key and persists it. It recomputes only the selected tab when the selection changes or
 * the panel is shown. It also keeps the Newest Added tab active only while the panel is visible
 * and that tab is selected.
 */
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.ViewModels.StatsInsights;

public sealed class StatsInsightsViewModel : StatsInsightsObservableObject
{
    private bool _isPanelVisible;
    private string _selectedTab = "Totals";

    public StatsInsightsViewModel(
        MainViewModel main,
        Action<GameData>? onSelectGame,
        Action? onOpenAchievements,
        Action<string>? onOpenFullConversation)
    {
        Totals      = new TotalsTabViewModel(main);
        Earnings    = new EarningsTabViewModel(main);
        NewestAdded = new NewestAddedTabViewModel(main, onSelectGame);
        AlmostUnlocked = new AlmostUnlockedTabViewModel(main, onOpenAchievements);
        Friends = new FriendsTabViewModel(onOpenFullConversation);

        SelectTabCommand = new RelayCommand(p =>
        {
            // Any string is accepted; an unknown key selects no tab and refreshes nothing.
            if (p is string key) SelectedTab = key;
        });

        // Restore last-used tab.
        var restored = StatsInsightsPreferences.SelectedTab;
        // A saved Friends selection falls back to Totals when that feature is off; other saved
        // keys are used as they are.
        if (restored == "Friends" && !IsFriendsTabVisible)
            restored = "Totals";
        // Writes the field directly, so restoring neither saves the preference again nor triggers
        // a refresh. Newest Added stays inactive until SetPanelVisible(true).
        _selectedTab = restored;
        RaiseSelectionBools();
    }

    public TotalsTabViewModel    Totals      { get; }
    public EarningsTabViewModel  Earnings    { get; }
    public NewestAddedTabViewModel  NewestAdded    { get; }
    public AlmostUnlockedTabViewModel AlmostUnlocked { get; }

    public FriendsTabViewModel Friends { get; }

    public ICommand SelectTabCommand { get; }

    /// <summary>Hides the Friends pill when the feature.friends flag is closed.</summary>
    public bool IsFriendsTabVisible
    {
        // Visible when no feature gate exists.
        get => App.FeatureGate?.IsEnabled("feature.friends") ?? true;
    }

    public string SelectedTab
    {
        get => _selectedTab;
        set
        {
            if (_selectedTab == value) return;
            _selectedTab = value;
            // Each change is saved before notifying, so the constructor restores it next time.
            StatsInsightsPreferences.SelectedTab = value;
            OnPropertyChanged();
            RaiseSelectionBools();
            RefreshSelected();
        }
    }

    public bool IsTotalsSelected    => _selectedTab == "Totals";
    public bool IsEarningsSelected  => _selectedTab == "Earnings";
    public bool IsNewestAddedSelected  => _selectedTab == "NewestAdded";
    public bool IsAlmostUnlockedSelected => _selectedTab == "AlmostUnlocked";
    public bool IsFriendsSelected => _selectedTab == "Friends";

    private void RaiseSelectionBools()
    {
        OnPropertyChanged(nameof(IsTotalsSelected));
        OnPropertyChanged(nameof(IsEarningsSelected));
        OnPropertyChanged(nameof(IsNewestAddedSelected));
        OnPropertyChanged(nameof(IsAlmostUnlockedSelected));
        OnPropertyChanged(nameof(IsFriendsSelected));
        SyncNewestAddedActive();
    }

    /// <summary>
    /// Gates the Newest Added tab's CollectionChanged handler and timer so
    /// library changes stay silent while the panel is closed.
    /// </summary>
    public void SetPanelVisible(bool visible)
    {
        _isPanelVisible = visible;
        SyncNewestAddedActive();
    }

    private void SyncNewestAddedActive()
        => NewestAdded.IsActive = _isPanelVisible && IsNewestAddedSelected;

    public void RefreshOnShow()
    {
        // Totals is always recomputed on show, so it is computed twice when Totals is the selected
        // tab.
        Totals.Recompute();
        RefreshSelected();
    }

    private void RefreshSelected()
    {
        // At most one tab refreshes, checked in this order; Newest Added gets a forced rebuild.
        if (IsTotalsSelected)          Totals.Recompute();
        else if (IsEarningsSelected)   Earnings.Recompute();
        else if (IsNewestAddedSelected)   NewestAdded.Recompute();
        else if (IsAlmostUnlockedSelected) AlmostUnlocked.Refresh();
        else if (IsFriendsSelected) Friends.Refresh();
    }
}
