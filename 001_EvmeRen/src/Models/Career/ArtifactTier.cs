/*
 * Five artifact tiers whose values follow declaration order, from Normal 0 to Ultra 4.
 */
using EvmeRen.Services.Core;

namespace EvmeRen.Models.Career
{
    public enum ArtifactTier
    {
        Normal,
        Gold,
        Legendary,
        Platinum,
        Ultra,
    }
}
