using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Windows.Media;
using EvmeRen.Models.Career;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// One artifact set: a themed group of slots shown on a piece of trophy-room
/// furniture (wall mount, display case, cabinet or shelf).
/// </summary>
public sealed record ArtifactSet(
    string   Id,
    string   Title,
    string   Blurb,
    TrophyFurnitureType Furniture,
    Color    AccentColor,
    ObservableCollection<ArtifactSlot> Slots)
{
    /// <summary>How many of the pieces are found.</summary>
    public int FoundCount
    {
        // Recounted on every read; with a mutable collection the value follows adds and removes
        // but raises no change notification itself.
        get
        {
            int n = 0;
            foreach (var s in Slots) if (s.IsFound) n++;
            return n;
        }
    }

    /// <summary>e.g. "5 / 6" — the stamp on the case.</summary>
    public string CountText => $"{FoundCount} / {Slots.Count}";

    /// <summary>0..1 share of found pieces. 0 if there are no pieces.</summary>
    public double CompletionFraction => Slots.Count == 0 ? 0 : (double)FoundCount / Slots.Count;

    /// <summary>True once every piece of the set is found.</summary>
    public bool IsComplete => Slots.Count > 0 && FoundCount >= Slots.Count;

    /// <summary>How many pieces are still missing.</summary>
    public int MissingCount => Slots.Count - FoundCount;

    // Convenience flags so the room can pick its placement with pure XAML Triggers.
    public bool IsWallMount   => Furniture == TrophyFurnitureType.WallMount;
    public bool IsDisplayCase => Furniture == TrophyFurnitureType.DisplayCase;
    public bool IsCabinet     => Furniture == TrophyFurnitureType.Cabinet;
    public bool IsShelf       => Furniture == TrophyFurnitureType.Shelf;
}

/// <summary>
/// One piece in an artifact set. <see cref="Art"/> is looked up by
/// <see cref="ArtKey"/> as a <c>DrawingImage</c> application resource.
/// </summary>
public sealed record ArtifactSlot(
    string Name,
    string ArtKey,
    ArtifactTier Tier,
    bool IsFound,
    string EarnHint,
    string HelpLinkText = "",
    string HelpArticleId = "")
{
    /// <summary>
    /// True only when BOTH the anchor text and the article Id are present.
    /// </summary>
    public bool HasHelpLink =>
        !string.IsNullOrWhiteSpace(HelpLinkText) && !string.IsNullOrWhiteSpace(HelpArticleId);

    /// <summary>
    /// Opens the help article whose Id is passed as the command parameter.
    /// </summary>
    public static readonly System.Windows.Input.ICommand OpenHelpArticleCommand =
        new EvmeRen.Commands.RelayCommand(parameter =>
        {
            // Any non-string or blank parameter does nothing.
            string? articleId = parameter as string;
            if (string.IsNullOrWhiteSpace(articleId)) return;
            try { EvmeRen.Services.Help.HelpWindowController.Instance.Open(articleId); }
            catch { /* a help link must never be able to crash the room */ }
        });

    /// <summary>
    /// Shared across all slots and keyed by ArtKey, so each resource is looked up once per process
    /// after it is first found.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DrawingImage> _artCache = new();

    public DrawingImage? Art
    {
        get
        {
            if (_artCache.TryGetValue(ArtKey, out var cached)) return cached;
            // Null when there is no running Application or the key does not resolve to a
            // DrawingImage; misses are not cached, so they are retried on the next read.
            var img = System.Windows.Application.Current?.TryFindResource(ArtKey) as DrawingImage;
            // Indexer assignment so a concurrent lookup that stored the same key first is simply
            // overwritten.
            if (img != null) _artCache[ArtKey] = img;
            return img;
        }
    }

    /// <summary>
    /// Live per‑slot progress service value — <b>not</b> cached.
    /// </summary>
    public EvmeRen.Services.Career.ArtifactProgressValue ProgressLive =>
        EvmeRen.Services.Career.ArtifactProgressService.Instance.For(ArtKey);

    public Color GlowColor => ArtifactRewardTable.GlowFor(Tier);

    public bool IsNormalTier => Tier == ArtifactTier.Normal;

    public bool IsGoldTier        => Tier == ArtifactTier.Gold;
    public bool IsLegendaryTier   => Tier == ArtifactTier.Legendary;
    public bool IsPlatinumTier    => Tier == ArtifactTier.Platinum;
    public bool IsUltraTier       => Tier == ArtifactTier.Ultra;

    // ---- Bunny Ears tribute piece. ----

    public bool IsTributePiece => string.Equals(ArtKey, "Trinket.BunnyEars", StringComparison.Ordinal);
    public string TierName     => ArtifactRewardTable.DisplayName(Tier);

    /// <summary>"850 CR  ·  30 GS  ·  60 XP" — names the actual payout.</summary>
    public string RewardText
    {
        // N0 adds group separators and no decimals, e.g. 850 stays "850", 1500 becomes "1,500" in
        // an English culture.
        get { var p = ArtifactRewardTable.For(Tier); return $"{p.Cr:N0} CR  ·  {p.Gs:N0} GS  ·  {p.Xp:N0} XP"; }
    }

    public bool IsMissing => !IsFound;
    /// <summary>
    /// Reads the seen store on every access; a missing piece is never new.
    /// </summary>
    public bool IsNew     => IsFound && !EvmeRen.Services.Career.ArtifactSeenStore.HasSeen(ArtKey);

    public string Story => ArmoryArtifactLore.For(ArtKey);

    /// <summary>
    /// A story is hidden until the piece is found, even when lore exists for it.
    /// </summary>
    public bool HasStory => IsFound && !string.IsNullOrWhiteSpace(Story);

    /// <summary>Found-percentage caption for this piece.</summary>
    public string FoundPercentText => EvmeRen.Services.Career.ArtifactStatsService.Instance.PercentTextFor(ArtKey);

    /// <summary>True when a found percentage is known for this piece.</summary>
    public bool HasFoundPercent => EvmeRen.Services.Career.ArtifactStatsService.Instance.HasPercentFor(ArtKey);
}
