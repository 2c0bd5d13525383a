/*
 * Three fixed reward amounts as long constants: 1000 Cr, 500 Gs and 2000 Xp.
 */
using EvmeRen.Services.Core;

namespace EvmeRen.Models.Career
{
    public static class ArtifactSetRewardTable
    {
        public const long Cr = 1000L;
        public const long Gs = 500L;
        public const long Xp = 2000L;
    }
}
