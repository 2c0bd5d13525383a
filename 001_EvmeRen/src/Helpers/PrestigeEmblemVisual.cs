using System.Windows.Media;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Shared visual mapping for the "prestige emblem" — the small medal
    /// shown next to the level number.
    ///
    /// Tiers 1..10 are regular prestige tiers; <see cref="MasterTier"/> is
    /// the capstone.
    /// </summary>
    public static class PrestigeEmblemVisual
    {
        /// <summary>Tier value for the capstone ("Master" emblem).</summary>
        public const int MasterTier = 11;

        /// <summary>
        /// "prestige_emblem_N" → N, or 0 if the spotlight is empty / not a
        /// recognised prestige emblem key. "prestige_emblem_master" → 11.
        /// </summary>
        public static int TierFromKey(string? emblemKey)
        {
            // Matching ignores case and surrounding whitespace. For example, " Prestige_Emblem_3 "
            // gives 3.
            if (string.IsNullOrWhiteSpace(emblemKey)) return 0;
            string s = emblemKey.Trim().ToLowerInvariant();
            if (s == "prestige_emblem_master" || s == "prestige_emblem_11") return MasterTier;
            // Numbers outside 1..11 and any non-numeric suffix give 0, the "no emblem" value.
            if (s.StartsWith("prestige_emblem_")
                && int.TryParse(s.Substring("prestige_emblem_".Length), out int n)
                && n >= 1 && n <= MasterTier)
                return n;
            return 0;
        }

        // Artwork names. Indexed by tier-1.
        private static readonly string[] ArtNames =
        {
            "Segmented Halo",     // 1
            "Monolith",           // 2
            "Ironwreath",         // 3
            "Legion",             // 4
            "Laurel Rise",        // 5
            "Ranger",             // 6
            "Gilded Laurel",      // 7
            "Radiant Monolith",   // 8
            "Crown Royal",        // 9
            "Apex Sovereign",     // 10
            "Aurora Sovereign"    // 11 — Master
        };

        /// <summary>Artwork name (English) for the given tier. Clamped 1..<see cref="MasterTier"/>.</summary>
        public static string ArtNameEnglish(int tier)
        {
            // Clamped so the array index stays in 0..10. For example, 0 reads as tier 1 and 15
            // reads as tier 11.
            int t = tier < 1 ? 1 : (tier > MasterTier ? MasterTier : tier);
            return ArtNames[t - 1];
        }

        /// <summary>Localized artwork name (falls back to English when no translation).</summary>
        public static string ArtName(int tier)
        {
            string en = ArtNameEnglish(tier);
            var l = Helpers.Localization.LocalizationManager.Instance;
            // The English name is also the localisation key, so a missing translation falls back
            // to English.
            string ls = l[en];
            return string.IsNullOrWhiteSpace(ls) ? en : ls;
        }

        /// <summary>
        /// Roman glyph for the tier — drawn inside the badge. "★" for the Master tier.
        /// </summary>
        public static string GlyphForTier(int tier)
        {
            // Tiers above the Master tier also get the star. Zero and negative tiers get an empty
            // glyph.
            if (tier >= MasterTier) return "★";
            return tier switch
            {
                1 => "I",
                2 => "II",
                3 => "III",
                4 => "IV",
                5 => "V",
                6 => "VI",
                7 => "VII",
                8 => "VIII",
                9 => "IX",
                10 => "X",
                _ => ""
            };
        }

        /// <summary>
        /// Tiers below 1 are raised to 1 before lookup. Values above the top tier are passed
        /// through unchanged.
        /// </summary>
        public static Color ColorForTier(int tier) => LevelTitleHelper.GetPrestigeColor(tier < 1 ? 1 : tier);
        public static Color InkForTier(int tier) => LevelTitleHelper.GetPrestigeInkColor(tier < 1 ? 1 : tier);
    }
}
