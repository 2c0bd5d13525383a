using System;
using System.Windows.Controls;

namespace EvmeRen.Controls.Pulse;

/// <summary>
/// A static vertical stack of the digest cards (week stats, trending genres,
/// coupons). Purely a layout container; the host decides its visibility.
/// </summary>
public partial class PulseDigestStack : UserControl
{
    public PulseDigestStack()
    {
        InitializeComponent();
        // Hooked once for the lifetime of the stack; there is no matching unsubscribe.
        TrendingSection.GenreActivated += OnTrendingGenreActivated;
    }

    /// <summary>
    /// Fills the three cards from the current front page: the week's stats, the trending
    /// genres and the coupons.
    /// </summary>
    public void ShowPage(EvmeRen.Models.Pulse.PulseFrontPageSnapshot? page)
    {
        WeekStatsSection.Items = page?.WeekStats;
        TrendingSection.Items = page?.GenreTrends;
        CouponsSection.Items = page?.Coupons;
    }

    /// <summary>
    /// Forwarded from the trending genres card when the user activates a genre.
    /// </summary>
    public event EventHandler<string>? GenreActivated;

    /// <summary>
    /// Re-raised with this stack as sender so hosts need not reach into the card.
    /// </summary>
    private void OnTrendingGenreActivated(object? sender, string genre)
        => GenreActivated?.Invoke(this, genre);
}
