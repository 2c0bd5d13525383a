namespace EvmeRen.Helpers
{
    /// <summary>
    /// Title mapping for the "prestige emblem" tiers.
    ///
    /// Tiers mirror <see cref="PrestigeEmblemVisual"/>: tiers 1..10 have their
    /// own title and <see cref="MasterTier"/> is the capstone ("EvmeRen Master").
    /// </summary>
    public static class PrestigeTitleHelper
    {
        /// <summary>Tier value for the capstone title. Matches <see cref="PrestigeEmblemVisual.MasterTier"/>.</summary>
        public const int MasterTier = 11;

        /// <summary>English title for <paramref name="tier"/>.</summary>
        public static string TitleEnglish(int tier)
        {
            // Every tier from 11 upward gets the capstone title.
            if (tier >= MasterTier) return "EvmeRen Master";

            return tier switch
            {
                1  => "EvmeRen Ascendant",
                2  => "EvmeRen Enforcer",
                3  => "EvmeRen Juggernaut",
                4  => "EvmeRen Ravager",
                5  => "EvmeRen Executioner",
                6  => "EvmeRen Conqueror",
                7  => "EvmeRen Archon",
                8  => "EvmeRen Overlord",
                9  => "EvmeRen Warbringer",
                10 => "EvmeRen Annihilator",
                _  => "EvmeRen Ascendant",
            };
        }

        /// <summary>Localized title; falls back to <see cref="TitleEnglish"/> when no translation exists.</summary>
        public static string Title(int tier)
        {
            string en = TitleEnglish(tier);
            var l = Helpers.Localization.LocalizationManager.Instance;
            string ls = l[en];
            return string.IsNullOrWhiteSpace(ls) ? en : ls;
        }
    }
}
