/*
 * A WPF user control with toggle chips for library filters, a region dropdown, a group-by
 * dropdown, and a hover popup that shows console info. When a chip or dropdown changes, the
 * handlers build a list of filter strings, save it through RetroFilterStateStore, and raise
 * FiltersChanged or GroupByChanged. The handlers ignore changes until RestoreSavedState has run,
 * and also while _suppressChipEvents is set, so changes made in code are not saved or raised
 * again. One lazily created timer closes the popup 220 ms after the pointer leaves both the name
 * and the card, and entering either one cancels it.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using EvmeRen.Helpers;

namespace EvmeRen.Controls.Retro;

public partial class FilterChipBar : UserControl
{
    /// <summary>
    /// Defaults to an empty string and has no change callback, so nothing in this class reacts when
    /// it is set.
    /// </summary>
    public static readonly DependencyProperty CurrentViewNameProperty =
        DependencyProperty.Register("CurrentViewName", typeof(string), typeof(FilterChipBar), new PropertyMetadata(string.Empty));

    /// <summary>
    /// Info del sistema; cuando es null cierra el popup y oculta el logo.
    /// </summary>
    public static readonly DependencyProperty ConsoleInfoProperty =
        DependencyProperty.Register("ConsoleInfo", typeof(object), typeof(FilterChipBar), new PropertyMetadata(null, OnConsoleInfoChanged));

    /// <summary>
    /// Created on first use by EnsureCloseTimer and shared by the name and card hover handlers.
    /// </summary>
    private DispatcherTimer? _popupCloseTimer;
    /// <summary>
    /// True while the control state is written from code, so the change handlers return without
    /// saving or raising events.
    /// </summary>
    private bool _suppressChipEvents;
    /// <summary>
    /// Stays false until RestoreSavedState finishes, so change events raised during construction
    /// cannot overwrite saved state with defaults.
    /// </summary>
    private bool _persistenceReady;

    public string CurrentViewName
    {
        get => (string)GetValue(CurrentViewNameProperty);
        set => SetValue(CurrentViewNameProperty, value);
    }

    public object? ConsoleInfo
    {
        get => GetValue(ConsoleInfoProperty);
        set => SetValue(ConsoleInfoProperty, value);
    }

    /// <summary>
    /// The null checks on the named elements cover a change that arrives before they exist; any
    /// non-null value shows the thumb.
    /// </summary>
    private static void OnConsoleInfoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FilterChipBar bar) return;
        if (e.NewValue is null && bar.ConsoleInfoPopup is not null)
            bar.ConsoleInfoPopup.IsOpen = false;
        if (bar.ConsoleThumb is not null)
            bar.ConsoleThumb.Visibility = e.NewValue is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Only the first call builds the timer and hooks Tick, so every handler can call it before
    /// Stop or Start.
    /// </summary>
    private void EnsureCloseTimer()
    {
        if (_popupCloseTimer is not null) return;
        _popupCloseTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(220),
        };
        // The timer keeps ticking every 220 ms while the menu is open, so the popup closes on the
        // first tick after the menu closes.
        _popupCloseTimer.Tick += (s, e) =>
        {
            // Don't auto-close while the card's context menu is open.
            if (ConsoleInfoCardHost is not null && ConsoleInfoCardHost.IsContextMenuOpen) return;
            _popupCloseTimer.Stop();
            if (ConsoleInfoPopup is not null) ConsoleInfoPopup.IsOpen = false;
        };
    }

    /// <summary>
    /// Stopping a pending close keeps the popup open when the pointer moves from the card back to
    /// the name; the popup opens only if there is info to show.
    /// </summary>
    private void ConsoleName_MouseEnter(object sender, MouseEventArgs e)
    {
        EnsureCloseTimer();
        _popupCloseTimer!.Stop();
        if (ConsoleInfo is not null && ConsoleInfoPopup is not null)
            ConsoleInfoPopup.IsOpen = true;
    }

    private void ConsoleName_MouseLeave(object sender, MouseEventArgs e)
    {
        EnsureCloseTimer();
        // Stop then Start restarts the full 220 ms countdown instead of continuing an earlier one.
        _popupCloseTimer!.Stop();
        _popupCloseTimer.Start();
    }

    /// <summary>
    /// Cancels the countdown started when the pointer left the name, which bridges the gap between
    /// the name and the popup.
    /// </summary>
    private void ConsoleInfoCard_MouseEnter(object sender, MouseEventArgs e)
    {
        EnsureCloseTimer();
        _popupCloseTimer!.Stop();
    }

    private void ConsoleInfoCard_MouseLeave(object sender, MouseEventArgs e)
    {
        EnsureCloseTimer();
        _popupCloseTimer!.Stop();
        _popupCloseTimer.Start();
    }

    /// <summary>
    /// FiltersChanged carries the list from GetActiveFilters, and GroupByChanged carries the
    /// selected tag or null.
    /// </summary>
    public event EventHandler<FilterChangedEventArgs>? FiltersChanged;
    public event EventHandler<string?>? GroupByChanged;

    public FilterChipBar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Repinta chips + dropdowns desde el estado guardado sin disparar eventos
    /// y habilita la persistencia.
    /// </summary>
    public void RestoreSavedState()
    {
        // The finally block clears suppression and enables persistence even if loading throws.
        _suppressChipEvents = true;
        try
        {
            // A case-insensitive set, so "Favorites" still checks its chip; stored strings that
            // match no chip are ignored.
            var f = new HashSet<string>(RetroFilterStateStore.LoadFilters(), StringComparer.OrdinalIgnoreCase);

            ChipSignature.IsChecked = f.Contains("signature");
            ChipFavorites.IsChecked = f.Contains("favorites");
            ChipHasVideo.IsChecked = f.Contains("has_video");
            ChipHasBox.IsChecked = f.Contains("has_box");
            ChipUnplayed.IsChecked = f.Contains("unplayed");
            ChipCompleted.IsChecked = f.Contains("completed");
            ChipHasAchievements.IsChecked = f.Contains("has_achievements");
            ChipBroken.IsChecked = f.Contains("broken");
            ChipNeedsMedia.IsChecked = f.Contains("needs_media");

            // Only the first region entry is used. For example, "region:eu" gives "eu", which is
            // matched case-insensitively against item Tags. If no tag matches, the chip is still
            // checked and the combo keeps its current selection.
            var regionRaw = RetroFilterStateStore.LoadFilters().FirstOrDefault(x => x.StartsWith("region:", StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrEmpty(regionRaw))
            {
                var regionVal = regionRaw["region:".Length..];
                ChipRegion.IsChecked = true;
                RegionFilterCombo.Visibility = Visibility.Visible;
                foreach (var item in RegionFilterCombo.Items)
                {
                    if (item is ComboBoxItem cbi && cbi.Tag is string tag
                        && string.Equals(tag, regionVal, StringComparison.OrdinalIgnoreCase))
                    {
                        RegionFilterCombo.SelectedItem = cbi;
                        break;
                    }
                }
            }
            else
            {
                ChipRegion.IsChecked = false;
                RegionFilterCombo.Visibility = Visibility.Collapsed;
            }

            var persistedGroup = RetroFilterStateStore.LoadGroupBy();
            // Index 0 is used when nothing is saved or no item Tag matches.
            int idx = 0;
            if (!string.IsNullOrEmpty(persistedGroup))
            {
                for (int i = 0; i < GroupByCombo.Items.Count; i++)
                {
                    if (GroupByCombo.Items[i] is ComboBoxItem cbi && cbi.Tag is string tag
                        && string.Equals(tag, persistedGroup, StringComparison.OrdinalIgnoreCase))
                    {
                        idx = i;
                        break;
                    }
                }
            }

            GroupByCombo.SelectedIndex = idx;
        }
        catch
        {
            // ignora: estado incompleto → defaults del XAML
        }
        finally
        {
            _suppressChipEvents = false;
            _persistenceReady = true;
        }
    }

    /// <summary>
    /// Reads the live controls rather than a passed-in value, so call it only after the controls
    /// show the change.
    /// </summary>
    private void PersistState()
    {
        try
        {
            RetroFilterStateStore.Save(GetActiveFilters(), GetGroupBy());
        }
        catch
        {
            // Escritura no crítica.
        }
    }

    /// <summary>
    /// Keys are added in a fixed order. A checked region chip adds nothing when no item is selected
    /// or the selected item has an empty Tag.
    /// </summary>
    public List<string> GetActiveFilters()
    {
        var filters = new List<string>();
        if (ChipSignature.IsChecked == true) filters.Add("signature");
        if (ChipFavorites.IsChecked == true) filters.Add("favorites");
        if (ChipHasVideo.IsChecked == true) filters.Add("has_video");
        if (ChipHasBox.IsChecked == true) filters.Add("has_box");
        if (ChipUnplayed.IsChecked == true) filters.Add("unplayed");
        if (ChipCompleted.IsChecked == true) filters.Add("completed");
        if (ChipHasAchievements.IsChecked == true) filters.Add("has_achievements");
        if (ChipBroken.IsChecked == true) filters.Add("broken");
        if (ChipNeedsMedia.IsChecked == true) filters.Add("needs_media");
        if (ChipRegion.IsChecked == true && RegionFilterCombo.SelectedItem is ComboBoxItem cbi
            && cbi.Tag is string regionTag && !string.IsNullOrEmpty(regionTag))
            filters.Add("region:" + regionTag);
        return filters;
    }

    /// <summary>
    /// Returns null when no item is selected or the selected item's Tag is not a non-empty string.
    /// </summary>
    public string? GetGroupBy()
    {
        if (GroupByCombo.SelectedItem is ComboBoxItem cbi && cbi.Tag is string tag && !string.IsNullOrEmpty(tag))
            return tag;
        return null;
    }


    /// <summary>
    /// Does not set the suppression flag itself; ClearFilters_Click wraps it so it can raise a
    /// single combined notification.
    /// </summary>
    public void ClearAll()
    {
        ChipSignature.IsChecked = false;
        ChipFavorites.IsChecked = false;
        ChipHasVideo.IsChecked = false;
        ChipHasBox.IsChecked = false;
        ChipUnplayed.IsChecked = false;
        ChipCompleted.IsChecked = false;
        ChipHasAchievements.IsChecked = false;
        ChipBroken.IsChecked = false;
        ChipNeedsMedia.IsChecked = false;
        ChipRegion.IsChecked = false;
        RegionFilterCombo.Visibility = Visibility.Collapsed;
        RegionFilterCombo.SelectedIndex = -1;
        GroupByCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// Shared by all chips, since it never reads sender. The region combo is shown only while the
    /// region chip is checked.
    /// </summary>
    private void FilterChip_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressChipEvents || !_persistenceReady) return;
        RegionFilterCombo.Visibility = ChipRegion.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        var active = GetActiveFilters();
        PersistState();
        FiltersChanged?.Invoke(this, new FilterChangedEventArgs(active));
    }

    /// <summary>
    /// A region change matters only while the region chip is checked; otherwise nothing is saved or
    /// raised.
    /// </summary>
    private void RegionFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressChipEvents || !_persistenceReady) return;
        if (ChipRegion.IsChecked == true)
        {
            var active = GetActiveFilters();
            PersistState();
            FiltersChanged?.Invoke(this, new FilterChangedEventArgs(active));
        }
    }

    private void GroupBy_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressChipEvents || !_persistenceReady) return;
        var group = GetGroupBy();
        PersistState();
        GroupByChanged?.Invoke(this, group);
    }

    /// <summary>
    /// Resets under suppression so the individual handlers stay silent, then saves once and raises
    /// each event once, even if nothing changed.
    /// </summary>
    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        _suppressChipEvents = true;
        try
        {
            ClearAll();
        }
        finally
        {
            _suppressChipEvents = false;
        }
        PersistState();
        FiltersChanged?.Invoke(this, new FilterChangedEventArgs(GetActiveFilters()));
        GroupByChanged?.Invoke(this, GetGroupBy());
    }
}

/// <summary>
/// Keeps the reference to the list passed in; the constructor does not copy it.
/// </summary>
public class FilterChangedEventArgs : EventArgs
{
    public List<string> ActiveFilters { get; }
    public FilterChangedEventArgs(List<string> activeFilters) { ActiveFilters = activeFilters; }
}
