using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Career;
using EvmeRen.Models.Spotlight;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Helpers;

/// <summary>
/// One-shot "what's new" content for the artifacts release. It appears once per install, gated by
/// FeatureSpotlightGateStore.
/// </summary>
public static class FeatureSpotlightContent
{
    /// <summary>Master switch for the spotlight.</summary>
    public const bool Enabled = true;

    /// <summary>Identity of this release's spotlight. The once-per-install gate records the last
    /// feature id dismissed; swapping this in a later build re-shows the reveal to anyone who
    /// dismissed the previous one.</summary>
    public const string FeatureId = "artifacts-collection-2026-08";

    public static string Headline => LocalizationManager.Tr("Start a collection worth keeping.");
    public static string Kicker => LocalizationManager.Tr("Artifacts are hand-drawn objects you earn just by using EvmeRen — and every one of them pays you.");

    public static string Intro => LocalizationManager.Tr("Open Career and pick the Artifacts tab: that is your room, and it starts as empty shelves with your name on them. Every game you add, every hour you play and every platform you link quietly earns an artifact to put on one. You do not have to go looking, you do not have to opt in, and nothing here costs you anything to start.");

    /// <summary>The how-it-lands steps, in order.</summary>
    public static IReadOnlyList<SpotlightStep> Steps => new List<SpotlightStep>
    {
        new(1, LocalizationManager.Tr("Just use EvmeRen"),
            LocalizationManager.Tr("Add games, link platforms, play, finish a backlog item. Ordinary use is the whole requirement."),
            "Trinket.AssaultRifle"),
        new(2, LocalizationManager.Tr("An artifact turns up"),
            LocalizationManager.Tr("When you cross a threshold the artifact is released to you and a card slides in to tell you which one."),
            "Trinket.DogTags"),
        new(3, LocalizationManager.Tr("It pays you on arrival"),
            LocalizationManager.Tr("Credits, GameScore and XP land the moment the artifact does. Rarer artifacts pay more."),
            "Trinket.MeritCross"),
        new(4, LocalizationManager.Tr("It goes on your shelf"),
            LocalizationManager.Tr("Click the card and you are standing in front of it, in its place, with the story of where it came from."),
            "Trinket.CommandStar"),
    };

    /// <summary>Tier payouts are read off ArtifactRewardTable at view time, so a re-tune shows up
    /// here without editing this file.</summary>
    public static IReadOnlyList<SpotlightRarity> Rarities => new List<SpotlightRarity>
    {
        Rarity(ArtifactTier.Normal,    "#C9D4E8", "#2E3540"),
        Rarity(ArtifactTier.Gold,      "#C8A24A", "#5C4718"),
        Rarity(ArtifactTier.Legendary, "#FF8F2E", "#6B4318"),
        Rarity(ArtifactTier.Platinum,  "#BFE0FF", "#38536E"),
        Rarity(ArtifactTier.Ultra,     "#FFB33D", "#8A5218"),
    };

    /// <summary>Order is the visit order: the Armory opens first, then the smaller halls.</summary>
    public static IReadOnlyList<SpotlightRoom> Rooms => new List<SpotlightRoom>
    {
        new(LocalizationManager.Tr("THE ARMORY"), LocalizationManager.Tr("Modern military hardware, recovered one artifact at a time."), true),
        new(LocalizationManager.Tr("THE VETERANS' HALL"), LocalizationManager.Tr("The gear of the last great war, kept the way it was carried."), false),
        new(LocalizationManager.Tr("THE BLACKSITE"), LocalizationManager.Tr("Next-generation hardware that officially does not exist."), false),
        new(LocalizationManager.Tr("THE KEEP"), LocalizationManager.Tr("Iron, oath and old magic from a hall that remembers."), false),
        new(LocalizationManager.Tr("THE OBSERVATORY"), LocalizationManager.Tr("Salvage from the long dark, logged and locked down."), false),
        new(LocalizationManager.Tr("THE ARCADE"), LocalizationManager.Tr("Where all of this started. Cabinets, cartridges and quarters."), false),
    };

    /// <summary>The spotlighted store artifacts, read live from StorePageViewModel's artifact store
    /// section: names and prices move with that catalogue, and an entry that drops out of it is
    /// skipped rather than rendered stale. Only the tier and the accent are baked in.</summary>
    public static IReadOnlyList<SpotlightStoreArtifact> StoreArtifacts
    {
        get
        {
            var list = new List<SpotlightStoreArtifact>();
            IReadOnlyList<Models.StoreItem> live;
            try { live = StorePageViewModel.GetArtifactStoreItems(); }
            catch { return list; }   // a settings-read failure must not break the reveal

            foreach (var (id, tier, accent) in StoreArtifactFacts)
            {
                Models.StoreItem? item = null;
                foreach (var s in live) if (string.Equals(s.Id, id, StringComparison.Ordinal)) { item = s; break; }
                if (item == null) continue;

                list.Add(new SpotlightStoreArtifact(item.Id, LocalizationManager.Tr(item.Name), tier, (int)item.PriceCredits, accent));
            }
            return list;
        }
    }

    public static int ArmoryPieceCount => 60;
    public static int ArmorySetCount => ArtifactOrdinals.ArmorySets.Length;

    private static SpotlightRarity Rarity(ArtifactTier tier, string accentHex, string borderHex)
    {
        var p = ArtifactRewardTable.For(tier);
        var cr = " CR";
        var payout = $"{p.Cr:N0}{cr}  ·  {p.Gs:N0} GS  ·  {p.Xp:N0} XP";
        return new SpotlightRarity(ArtifactRewardTable.DisplayName(tier), payout, accentHex, borderHex);
    }

    private static readonly (string Id, ArtifactTier Tier, string Accent)[] StoreArtifactFacts =
    {
        ("artifact_ration_coin", ArtifactTier.Normal,    "Trinket.RationCoin"),
        ("artifact_issue_watch", ArtifactTier.Gold,      "Trinket.IssueWatch"),
        ("artifact_sealed_orders", ArtifactTier.Legendary, "Trinket.SealedOrders"),
        ("artifact_recon_drone", ArtifactTier.Platinum,  "Trinket.ReconDrone"),
        ("artifact_courier_satchel", ArtifactTier.Ultra,     "Trinket.CourierSatchel"),
    };
}
