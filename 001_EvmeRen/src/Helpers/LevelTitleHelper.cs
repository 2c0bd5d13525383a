using System.Linq;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Prestige;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The rank title a level earns and the colours of a prestige tier. Titles follow the level
    /// achievements' ladder (Rookie at the start, then Apprentice at 10 up to Legend at 500) and
    /// are shown through localization, keyed by their English text. A tier's colour is its
    /// emblem's halo colour (<see cref="PrestigeAuraSpec"/>), so pills and badges match the emblem.
    /// </summary>
    public static class LevelTitleHelper
    {
        private static readonly (int MinLevel, string Title)[] Ladder =
        {
            (500, "Legend"), (200, "Elite"), (100, "Veteran"), (50, "Operator"),
            (25, "Specialist"), (10, "Apprentice"), (0, "Rookie"),
        };

        /// <summary>The localized title for a level; the prestige tier does not change it.</summary>
        public static string GetTitle(int level, int prestige)
        {
            foreach (var (min, title) in Ladder)
                if (level >= min) return LocalizeRank(title);
            return LocalizeRank("Rookie");
        }

        /// <summary>A title as the server sends it (English), in the user's language.</summary>
        public static string LocalizeRank(string? title) => LocalizationManager.Tr(title);

        /// <summary>The tier's roman numeral ("★" for the Master tier and above); nothing below tier 1.</summary>
        public static string GetPrestigeBadgeText(int tier) => tier < 1 ? string.Empty : PrestigeEmblemVisual.GlyphForTier(tier);

        public static Color GetPrestigeColor(int tier)
        {
            var halo = PrestigeAuraSpec.For(tier).Layers.FirstOrDefault(l => l.Kind == PrestigeLayerKind.Halo);
            return halo?.Color ?? Color.FromRgb(63, 224, 176);
        }

        /// <summary>Text colour on the tier's colour: near-black on light tiers, white on dark ones.</summary>
        public static Color GetPrestigeInkColor(int tier)
        {
            var c = GetPrestigeColor(tier);
            double luminance = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255;
            return luminance > 0.6 ? Color.FromRgb(0x14, 0x14, 0x14) : Colors.White;
        }

        public static Brush GetPrestigeBrush(int tier)
        {
            var brush = new SolidColorBrush(GetPrestigeColor(tier));
            brush.Freeze();
            return brush;
        }
    }
}
