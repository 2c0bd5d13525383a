/*
 * Enums for the Pulse page: search row kinds, video kinds, ownership, chip tones, stat tints,
 * story card kinds and layout sections.
 */
namespace EvmeRen.Models.Pulse
{
    public enum PulseSearchRowKind
    {
        Game, Story, FreeGame, Deal, Wishlist,
        WebSearch, GoToAddress,
        /// <summary>Non-navigating progress row.</summary>
        Progress,
        /// <summary>Overflow row that opens the all-results page.</summary>
        ShowAll,
    }

    public enum PulseVideoKind { Gameplay, Trailer, Review, Walkthrough, Speedrun }

    /// <summary>
    /// Available and OwnershipUnknown are aliases equal to NotOwned, so a comparison or switch
    /// cannot tell the three names apart.
    /// </summary>
    public enum PulseOwnership { Owned, InHistory, NotOwned, RetroRom, Available = NotOwned, OwnershipUnknown = NotOwned }

    /// <summary>
    /// Positive, Success and Live are equal to Green, and Soft is equal to Neutral.
    /// </summary>
    public enum PulseChipTone { Neutral, Green, Red, Gold, Teal, Violet, Blue, Positive = Green, Success = Green, Live = Green, Soft = Neutral }

    public enum PulseStatTint { None, Money, Cr, Gs, Xp, }

    public enum PulseStoryCardKind { Story, Review, PriceDrop, }

    // Game Pulse layout sections.
    public enum PulseLayoutSection
    {
        TopSellers,
        Hero,
        TopStories,
        YourGames,
        Latest,
        FreeGames,
        Deals,
        CheckItOut,
        SimilarGames,
        Digest,
        Wishlist,
    }
}
