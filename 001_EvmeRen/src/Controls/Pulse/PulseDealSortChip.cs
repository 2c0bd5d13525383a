using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using EvmeRen.Helpers.Pulse;

namespace EvmeRen.Controls.Pulse;

/// <summary>
/// The deal strip's sort picker: best deal (the feed's own order, "recommended"), biggest
/// discount, lowest price. A pick re-sorts the shown tiles; a refill keeps a non-recommended pick.
/// </summary>
public sealed class PulseDealSortChip : ComboBox
{
    private sealed record Option(string Id, string Label)
    {
        public override string ToString() => Label;
    }

    public PulseDealSortChip()
    {
        Items.Add(new Option(PulseDealRowRules.RecommendedId, Tr("Best deal")));
        Items.Add(new Option(PulseDealRowRules.DiscountId, Tr("Biggest discount")));
        Items.Add(new Option(PulseDealRowRules.PriceId, Tr("Lowest price")));
        SelectedIndex = 0;
    }

    public bool HasOptions => Items.Count > 1;

    public string SelectedId => (SelectedItem as Option)?.Id ?? PulseDealRowRules.RecommendedId;

    public bool IsRecommended => string.Equals(SelectedId, PulseDealRowRules.RecommendedId, StringComparison.Ordinal);

    /// <summary>A short fade that shows the pick was kept for a refreshed set.</summary>
    public void PulseSelection()
    {
        BeginAnimation(OpacityProperty, new DoubleAnimation(0.4, 1.0, TimeSpan.FromMilliseconds(450)));
    }

    private static string Tr(string s) => Helpers.Localization.LocalizationManager.Tr(s);
}
