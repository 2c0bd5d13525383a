using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EvmeRen.Models.Pulse;

/// <summary>
/// Everything the Pulse front page shows, mapped from one feed snapshot by
/// <see cref="EvmeRen.Services.Pulse.PulseFrontPageMapper"/>.
/// </summary>
public sealed class PulseFrontPageSnapshot
{
    public List<PulseTickerItem> Ticker { get; set; } = new();
    public PulseHeroStory? Hero { get; set; }
    public IReadOnlyList<PulseTopStory> TopStories { get; set; } = new List<PulseTopStory>();
    public List<PulseStoryCard> YourGames { get; set; } = new();
    public IReadOnlyList<PulseStoryCard> Latest { get; set; } = new List<PulseStoryCard>();
    public List<PulseFreeGameTile> FreeGames { get; set; } = new();
    public List<PulseDealTile> Deals { get; set; } = new();
    /// <summary>How many of the deals carry a reported sale price (the strip's status chip).</summary>
    public int PricesReported { get; set; }
    public List<PulseCouponRow> Coupons { get; set; } = new();
    public bool DealsAreTargeted { get; set; }
    public string DealsTitle { get; set; } = string.Empty;
    public List<PulseGenreTrendRow> GenreTrends { get; set; } = new();
    public string FreeGamesCountLine { get; set; } = string.Empty;
    public string SeeAllDealsLabel { get; set; } = string.Empty;
    public string SavedThisYearText { get; set; } = string.Empty;
    public List<PulseWeekStatRow> WeekStats { get; set; } = new();
}

/// <summary>Base for tiles whose claim, ownership or "new" state changes while shown.</summary>
public abstract class PulseLiveTile : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string NormalizedTitle { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public string ArtTitle { get; set; } = string.Empty;
    public int ArtIndex { get; set; } = 1;
    public string SteamAppId { get; set; } = string.Empty;
    public string StoreDisplay { get; set; } = string.Empty;

    private bool _isNew;
    public bool IsNew { get => _isNew; set => Set(ref _isNew, value); }
    private bool _isOwned;
    public bool IsOwned { get => _isOwned; set => Set(ref _isOwned, value); }
    private string _ownedChipText = string.Empty;
    public string OwnedChipText { get => _ownedChipText; set => Set(ref _ownedChipText, value ?? string.Empty); }
}

/// <summary>One free game tile with its claim button and countdown.</summary>
public sealed class PulseFreeGameTile : PulseLiveTile
{
    /// <summary>"keep" or "weekend", as the feed sent it.</summary>
    public string Kind { get; set; } = "keep";
    public string KindLabel { get; set; } = string.Empty;
    public string StoreToken { get; set; } = string.Empty;
    public string ClaimUrl { get; set; } = string.Empty;
    public int WorthCents { get; set; }
    public string ClaimTooltip { get; set; } = string.Empty;
    public bool HasCountdown { get; set; }
    public string CountdownText { get; set; } = string.Empty;
    public bool IsCountdownUrgent { get; set; }

    private string _claimButtonText = string.Empty;
    public string ClaimButtonText { get => _claimButtonText; set => Set(ref _claimButtonText, value ?? string.Empty); }
    private bool _isClaimEnabled = true;
    public bool IsClaimEnabled { get => _isClaimEnabled; set => Set(ref _isClaimEnabled, value); }
    private string _statusText = string.Empty;
    public string StatusText { get => _statusText; set => Set(ref _statusText, value ?? string.Empty); }
}

/// <summary>One deal tile: prices, discount badge and store.</summary>
public sealed class PulseDealTile : PulseLiveTile
{
    public string NowPriceText { get; set; } = string.Empty;
    public string WasPriceText { get; set; } = string.Empty;
    public string DiscountText { get; set; } = string.Empty;
    public int SalePriceCents { get; set; }
    public int NormalPriceCents { get; set; }
    public int SavingsPercent { get; set; }
    public string DealUrl { get; set; } = string.Empty;
    public bool IsAllTimeLow { get; set; }
    /// <summary>The store's brand name when it differs from the display label (logo lookups).</summary>
    public string StoreBrandName { get; set; } = string.Empty;
    public bool OnYourWishlist { get; set; }
}

/// <summary>One coupon row of the coupons card.</summary>
public sealed class PulseCouponRow
{
    public string Code { get; set; } = string.Empty;
    public string Terms { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string StoreDisplay { get; set; } = string.Empty;
    public int ArtIndex { get; set; } = 1;
    public bool IsExpiringSoon { get; set; }
    public string ExpiryText { get; set; } = string.Empty;
}

/// <summary>One "last 7 days" stat row.</summary>
public sealed class PulseWeekStatRow
{
    public string Label { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public PulseStatTint Tint { get; set; } = PulseStatTint.None;
}

/// <summary>One news row of a game's sheet or focus panel.</summary>
public sealed class PulseGameNewsRow
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string MetaText { get; set; } = string.Empty;
    public string Link { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
    public string GameName { get; set; } = string.Empty;
    public string ImagePath { get; set; } = string.Empty;
    public string ReadTimeText { get; set; } = string.Empty;
}

/// <summary>One wishlist row of the Pulse wishlist card.</summary>
public sealed class PulseWishlistRow
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string ThumbnailPath { get; set; } = string.Empty;
    public string PriceText { get; set; } = string.Empty;
}

/// <summary>One tab of the Pulse in-page browser; the pinned first tab is the front page.</summary>
public sealed class PulseBrowserTab : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public string Id { get; set; } = string.Empty;
    private string _title = string.Empty;
    public string Title { get => _title; set => Set(ref _title, value ?? string.Empty); }
    private string _url = string.Empty;
    public string Url { get => _url; set => Set(ref _url, value ?? string.Empty); }
    private bool _isActive;
    public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }
    private bool _isNewTab;
    public bool IsNewTab { get => _isNewTab; set => Set(ref _isNewTab, value); }
    /// <summary>The front-page tab is pinned: it never closes and never holds a web page.</summary>
    public bool IsPinned { get; set; }
    public bool CanClose => !IsPinned;

    /// <summary>The story whose read reward this tab's page may earn, with its outlet and host; empty when none.</summary>
    public string RewardArticleId { get; set; } = string.Empty;
    public string RewardSourceName { get; set; } = string.Empty;
    public string RewardHost { get; set; } = string.Empty;
}
