/*
 * Store reward types and store categories, each numbered in declaration order.
 */
namespace EvmeRen.Models
{
    /// <summary>
    /// The three single rewards come first, then the three pairs whose names are joined by
    /// underscores, then All.
    /// </summary>
    public enum RewardType
    {
        LevelXP,
        Credits,
        GameScore,
        LevelXP_Credits,
        LevelXP_GameScore,
        Credits_GameScore,
        All,
    }

    public enum StoreCategory
    {
        Pages,
        Backgrounds,
        Themes,
        Integrations,
        Analytics,
        Profile,
        Utilities,
        Cosmetics,
        Career,
        ColorPicker,
        LoadingWindow,
        Startup,
        Filters,
        Boosts,
        Social,
        Artifacts,
    }
}
