/*
 * Trigger settings for easter eggs: code tables, a key sequence, and thresholds for clicks, counts
 * and time.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace EvmeRen.Services.EasterEggs
{
    public static class EasterEggTriggers
    {
        public static readonly IReadOnlyDictionary<string, string> Codes;
        public const int BufferLength = 20;
        public static readonly IReadOnlyList<string> QuestPasswords;
        public static readonly IReadOnlyList<Key> Konami;
        /// <summary>
        /// ClickWindowMs is in milliseconds: 3000 ms is three seconds, set beside the click counts
        /// below.
        /// </summary>
        public const int ClickWindowMs = 3000;
        public const int LogoJackpotClicks = 10;
        public const int VersionCrtClicks = 7;
        public const int OneUpClicks = 5;
        public const int CoinBoxClicks = 8;
        public const int WowOkDistinctPlatforms = 5;
        public const int TimeTravelerPages = 8;
        /// <summary>
        /// ArcadeAttractMinutes is 120 minutes, which is two hours.
        /// </summary>
        public const int ArcadeAttractMinutes = 120;
    }
}
