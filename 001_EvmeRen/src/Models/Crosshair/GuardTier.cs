/*
 * Allowed takes 0; Tier3, Tier2 and Tier1 follow as 1, 2 and 3.
 */
namespace EvmeRen.Models.Crosshair
{
    public enum GuardTier
    {
        Allowed,
        Tier3,
        Tier2,
        Tier1
    }
}
