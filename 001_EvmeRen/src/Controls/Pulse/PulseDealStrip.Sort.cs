using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse;

/// <summary>
/// The strip's sort picker, its count footer, the prices-reported chip, the generation that
/// tells a late fill from the current one, and the change pulse of refreshed tiles.
/// </summary>
public partial class PulseDealStrip
{
    private int _dealsReported;

    public PulseDealSortChip SortChip => SortPicker;

    /// <summary>Bumped by each fill before it awaits; a fill whose generation moved on is stale.</summary>
    public int ItemsGeneration { get; private set; }

    public int NextItemsGeneration() => ++ItemsGeneration;

    /// <summary>The "+N more deals" footer; null or empty hides it.</summary>
    public string? CountLabel
    {
        get => CountLine.Text;
        set
        {
            CountLine.Text = value ?? string.Empty;
            CountLine.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>How many of the shown deals carry a reported price; hidden at zero.</summary>
    public int DealsReported
    {
        get => _dealsReported;
        set
        {
            _dealsReported = value;
            ReportedChip.Text = value == 1
                ? Tr("1 price reported")
                : string.Format(Tr("{0} prices reported"), value);
            ReportedChip.Visibility = value > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>Fades in at most <paramref name="max"/> tiles that were not in the previous set.</summary>
    public void PulseChangedTiles(IReadOnlyList<PulseDealTile>? previous, int max)
    {
        try
        {
            var before = new HashSet<string>((previous ?? Array.Empty<PulseDealTile>()).Select(d => d.Id), StringComparer.Ordinal);
            var changed = (Items ?? Array.Empty<PulseDealTile>()).Where(d => !before.Contains(d.Id)).Take(max).ToList();
            if (changed.Count == 0 || before.Count == 0) return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var tile in changed)
                {
                    if (TilesHost.ItemContainerGenerator.ContainerFromItem(tile) is UIElement host)
                        host.BeginAnimation(OpacityProperty, new DoubleAnimation(0.3, 1.0, TimeSpan.FromMilliseconds(600)));
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        catch { }
    }

    private void SortPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (Items == null || Items.Count < 2) return;
        var resorted = Items.ToList();
        PulseDealRowRules.SortInPlace(resorted, SortPicker.SelectedId);
        Items = resorted;
    }
}
