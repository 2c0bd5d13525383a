using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Controls;

/// <summary>
/// Compact one-per-platform pill row for the detail card. Pills come from the family's
/// PlatformPill* grouping (deduplicated by <see cref="GameData.BuildPillMembers"/>); the pill
/// holding the opened copy is highlighted. Hidden when there is nothing to show. Clicking a pill
/// raises <see cref="PlatformChosen"/> with that pill's copy; the hosting window does the switch.
/// </summary>
public partial class DetailPlatformSwitcher : UserControl
{
    public event EventHandler<GameData> PlatformChosen;

    private readonly ObservableCollection<PlatformSwitchOption> _options = new ObservableCollection<PlatformSwitchOption>();

    public DetailPlatformSwitcher()
    {
        InitializeComponent();
        PillsHost.ItemsSource = _options;
        // handledEventsToo is true because the pill content may mark the click handled before it
        // bubbles here.
        AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnRootPreviewDown), true);
    }

    /// <summary>
    /// (Re)hydrate for the card's family: <paramref name="shown"/> is the entry currently on the
    /// card, <paramref name="members"/> the full PlatformPill* sibling group (<paramref name="shown"/>
    /// NOT necessarily included). Members are reduced to one per PlatformPillKey by
    /// <see cref="GameData.BuildPillMembers"/>. When <paramref name="shown"/> is among the members its
    /// pill is selected (and takes over its key's slot if another copy won it); otherwise the first
    /// pill is selected. With no members, <paramref name="shown"/> alone gets a selected pill.
    /// </summary>
    public void ShowGroup(GameData shown, IReadOnlyList<GameData> members)
    {
        _options.Clear();
        // Nothing to show at all collapses the row; the cleared list means no stale pills remain.
        if (shown == null && (members == null || members.Count == 0)) { Visibility = Visibility.Collapsed; return; }
        if (members != null && members.Count > 0)
        {
            bool containsShown = false;
            // Membership is tested by reference, so an equal but different copy of the shown game
            // does not count.
            foreach (var g in members) { if (g != null && ReferenceEquals(g, shown)) { containsShown = true; break; } }
            var pillMembers = GameData.BuildPillMembers(members);
            if (containsShown && shown != null)
            {
                // When another copy with the same PlatformPillKey won the slot, put the opened copy
                // there so the switcher can round-trip to the SPECIFIC copy that was opened.
                bool shownKeyHasPillMember = false;
                foreach (var p in pillMembers) { if (ReferenceEquals(p, shown)) { shownKeyHasPillMember = true; break; } }
                if (!shownKeyHasPillMember)
                {
                    string shownKey = shown.PlatformPillKey ?? string.Empty;
                    for (int i = 0; i < pillMembers.Count; i++)
                    {
                        if (string.Equals(pillMembers[i].PlatformPillKey ?? string.Empty, shownKey, StringComparison.OrdinalIgnoreCase))
                        {
                            // Swapped in place to keep the pill order from BuildPillMembers; only
                            // the first slot with a case-insensitively equal key is replaced.
                            pillMembers[i] = shown;
                            break;
                        }
                    }
                }
            }
            bool first = true;
            foreach (var m in pillMembers)
            {
                // When the shown copy is absent the first pill is selected so exactly one
                // highlight exists.
                _options.Add(new PlatformSwitchOption(m) { IsSelected = containsShown ? ReferenceEquals(m, shown) : first });
                first = false;
            }
        }
        // Fallback when members were given but all reduced away, so the shown game still gets its
        // single pill.
        if (_options.Count == 0 && shown != null) _options.Add(new PlatformSwitchOption(shown) { IsSelected = true });
        Visibility = _options.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Move the selection highlight to the pill whose copy is now shown — called by the hosting
    /// window after it swaps the card in-place so the highlight tracks the ACTUAL shown copy.
    /// Matching is by reference, not by <see cref="GameData"/> Id.
    /// </summary>
    public void HighlightPlatform(GameData shown)
    {
        foreach (var o in _options) o.IsSelected = ReferenceEquals(o.Game, shown);
    }

    /// <summary>Number of platform pills currently built by <see cref="ShowGroup"/>.</summary>
    public int OptionCount => _options.Count;

    /// <summary>
    /// Switch to the neighbor pill of <paramref name="current"/>
    /// (<paramref name="delta"/> ±1, wraps). Returns true only when a distinct neighbor was selected
    /// and <see cref="PlatformChosen"/> raised. Reuses the surfaced <see cref="_options"/> order
    /// — no recollection.
    /// </summary>
    public bool TryStep(GameData current, int delta)
    {
        // With zero or one pill no neighbor exists, so no event is raised.
        if (_options.Count <= 1 || delta == 0) return false;
        int idx = -1;
        for (int i = 0; i < _options.Count; i++) if (ReferenceEquals(_options[i].Game, current)) { idx = i; break; }
        // Current copy may not be surfaced — fall back to the highlighted one.
        if (idx < 0) for (int i = 0; i < _options.Count; i++) if (_options[i].IsSelected) { idx = i; break; }
        if (idx < 0) idx = 0;
        int n = _options.Count;
        // Double modulo keeps the result non-negative for negative deltas, e.g. idx 0, delta -1, n
        // 3 gives 2.
        int next = ((idx + delta) % n + n) % n;
        // Possible when delta is a multiple of the count, e.g. delta 3 with 3 pills.
        if (next == idx) return false;
        var nextGame = _options[next].Game;
        if (nextGame == null) return false;
        HighlightPlatform(nextGame);
        PlatformChosen?.Invoke(this, nextGame);
        return true;
    }

    private void OnRootPreviewDown(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to whichever ancestor carries a pill's option as
        // DataContext; clicks outside any pill are ignored.
        var opt = FindOption(e.OriginalSource as DependencyObject);
        if (opt == null) return;
        HighlightPlatform(opt.Game);
        PlatformChosen?.Invoke(this, opt.Game);
    }

    private static PlatformSwitchOption FindOption(DependencyObject src)
    {
        while (src != null)
        {
            if (src is FrameworkElement fe && fe.DataContext is PlatformSwitchOption p) return p;
            DependencyObject parent = null;
            // VisualTreeHelper accepts only visuals; text elements such as Run fall back to the
            // logical parent.
            if (src is Visual || src is System.Windows.Media.Media3D.Visual3D) parent = VisualTreeHelper.GetParent(src);
            if (parent == null) parent = LogicalTreeHelper.GetParent(src);
            src = parent;
        }
        return null;
    }
}
