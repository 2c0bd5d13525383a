/*
 * Tracks a multi-select mode over the displayed games. EnterBulkMode resets any earlier session,
 * clears every displayed game's selection flag and attaches one PropertyChanged handler per game,
 * recording each game in _bulkSubscribed. Whenever a game's IsBulkSelected flips, the handler
 * recounts the selected games in DisplayedGames, and the count setter refreshes both labels.
 * ExitBulkMode detaches the handler from every recorded game and clears their flags.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using EvmeRen.Models.Retro;

namespace EvmeRen.ViewModels.Retro;

public partial class RetroPageViewModel
{
    private bool _isBulkMode;
    private int _bulkSelectedCount;
    /// <summary>
    /// ExitBulkMode walks this list rather than DisplayedGames, so games that have since left the
    /// view are still detached and cleared.
    /// </summary>
    private readonly List<RetroGame> _bulkSubscribed = new();

    public bool IsBulkMode
    {
        get => _isBulkMode;
        private set { _isBulkMode = value; OnPropertyChanged(); }
    }

    public int BulkSelectedCount
    {
        get => _bulkSelectedCount;
        private set
        {
            _bulkSelectedCount = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(BulkSelectionLabel));
            OnPropertyChanged(nameof(BulkSelectAllLabel));
        }
    }

    public string BulkSelectionLabel
        => string.Format(Helpers.Localization.LocalizationManager.Tr("Retro_Bulk_NSelected"), _bulkSelectedCount);

    /// <summary>
    /// Shows the clear text once every displayed game is selected, e.g. 5 of 5. With zero games
    /// displayed it shows select-all.
    /// </summary>
    public string BulkSelectAllLabel
        => (DisplayedGames.Count > 0 && _bulkSelectedCount >= DisplayedGames.Count)
            ? Helpers.Localization.LocalizationManager.Tr("FilterChipBar_Clear")
            : Helpers.Localization.LocalizationManager.Tr("ChangeEmulatorDialog_SelectAll");

    public void ToggleSelectAll()
    {
        if (!_isBulkMode) return;
        bool allSelected = DisplayedGames.Count > 0
            && DisplayedGames.All(g => g.IsBulkSelected);
        bool target = !allSelected;
        foreach (var g in DisplayedGames)
        {
            // Attach only once per game: ExitBulkMode removes the handler a single time, so a
            // second subscription would outlive it.
            if (!_bulkSubscribed.Contains(g))
            {
                g.PropertyChanged += OnBulkItemPropertyChanged;
                _bulkSubscribed.Add(g);
            }
            g.IsBulkSelected = target;
        }
        BulkSelectedCount = DisplayedGames.Count(g => g.IsBulkSelected);
    }

    public void EnterBulkMode()
    {
        // Detaches the previous session first, so re-entering never stacks handlers.
        ExitBulkMode();
        foreach (var g in DisplayedGames)
        {
            g.IsBulkSelected = false;
            g.PropertyChanged += OnBulkItemPropertyChanged;
            _bulkSubscribed.Add(g);
        }
        BulkSelectedCount = 0;
        IsBulkMode = true;
    }

    public void ExitBulkMode()
    {
        foreach (var g in _bulkSubscribed)
        {
            g.PropertyChanged -= OnBulkItemPropertyChanged;
            g.IsBulkSelected = false;
        }
        _bulkSubscribed.Clear();
        BulkSelectedCount = 0;
        IsBulkMode = false;
    }

    private void OnBulkItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(RetroGame.IsBulkSelected))
            BulkSelectedCount = DisplayedGames.Count(g => g.IsBulkSelected);
    }

    public List<RetroGame> CurrentBulkSelection()
        => DisplayedGames.Where(g => g.IsBulkSelected).ToList();
}
