/*
 * Three enums for PC game detection: the storefront, the sort mode of the PC games list and the
 * status of an achievement lookup.
 */
namespace EvmeRen.Models
{
    public enum GameStorefront
    {
        Steam,
        Epic,
        Gog,
    }

    /// <summary>
    /// Each sort key has two adjacent modes, and each pair starts at an even value: NameAsc 0 and
    /// NameDesc 1, SizeDesc 2 and SizeAsc 3.
    /// </summary>
    public enum PcGamesSortMode
    {
        NameAsc,
        NameDesc,
        SizeDesc,
        SizeAsc,
        ReleaseDesc,
        ReleaseAsc,
        AddedDesc,
        AddedAsc,
        PriceDesc,
        PriceAsc,
        MetacriticDesc,
        MetacriticAsc,
        LaunchesDesc,
        LaunchesAsc,
        AchievementsDesc,
        AchievementsAsc,
    }

    public enum GameAchievementStatus
    {
        Ok,
        Private,
        None,
        NotSignedIn,
        Unavailable,
        NotTracked,
        NotOwned,
        Protected,
        Unsupported,
    }
}
