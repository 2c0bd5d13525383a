using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Text and colours of a career's rank and prestige: the rank title shown when the server sends
    /// none, the prestige pill's label, fill and ink. Tiers follow <see cref="PrestigeEmblemVisual"/>
    /// (1..10, then the Master tier).
    /// </summary>
    public static class LevelTitleHelper
    {
        // Fill of the prestige pill, indexed by tier-1; the last entry is the Master tier.
        private static readonly Color[] PrestigeColors =
        {
            Color.FromRgb(0x8C, 0x9B, 0xA5), Color.FromRgb(0x4C, 0xAF, 0x50), Color.FromRgb(0x26, 0xA6, 0x9A),
            Color.FromRgb(0x21, 0x96, 0xF3), Color.FromRgb(0x3F, 0x51, 0xB5), Color.FromRgb(0x9C, 0x27, 0xB0),
            Color.FromRgb(0xE0, 0x55, 0x6B), Color.FromRgb(0xFF, 0x98, 0x00), Color.FromRgb(0xF4, 0xB7, 0x40),
            Color.FromRgb(0xFF, 0xD7, 0x00), Color.FromRgb(0xE6, 0xF0, 0xFF),
        };

        private static int Clamp(int tier) => tier < 1 ? 1 : (tier > PrestigeEmblemVisual.MasterTier ? PrestigeEmblemVisual.MasterTier : tier);

        public static Color GetPrestigeColor(int tier) => PrestigeColors[Clamp(tier) - 1];

        /// <summary>Black on light fills, white on dark ones.</summary>
        public static Color GetPrestigeInkColor(int tier)
        {
            var c = GetPrestigeColor(tier);
            double luminance = (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) / 255.0;
            return luminance > 0.6 ? Colors.Black : Colors.White;
        }

        public static Brush GetPrestigeBrush(int tier)
        {
            var brush = new SolidColorBrush(GetPrestigeColor(tier));
            brush.Freeze();
            return brush;
        }

        /// <summary>"P" and the tier's roman glyph, e.g. "P III"; "P ★" for the Master tier.</summary>
        public static string GetPrestigeBadgeText(int tier) => "P " + PrestigeEmblemVisual.GlyphForTier(Clamp(tier));

        /// <summary>The rank title for a level when the server sent none: "Level N", with the prestige glyph when there is one.</summary>
        public static string GetTitle(int level, int prestige)
        {
            string title = string.Format(LocalizationManager.Tr("Level {0}"), level);
            return prestige >= 1 ? title + " · " + PrestigeEmblemVisual.GlyphForTier(Clamp(prestige)) : title;
        }

        /// <summary>A rank title sent by the server, in the user's language.</summary>
        public static string LocalizeRank(string? rank) => LocalizationManager.Tr(rank ?? string.Empty);
    }
}
