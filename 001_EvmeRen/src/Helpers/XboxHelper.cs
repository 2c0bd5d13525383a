using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using EvmeRen.Models;

namespace EvmeRen.Helpers
{
    /// <summary>Title-history rules for Xbox: which entries are games, and a name form that dedupes editions of one game.</summary>
    public static class XboxHelper
    {
        private static readonly HashSet<string> GameTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "Game", "360Game", "GameCore", "XboxOneGame", "XboxSeriesGame", "PCGame", "Xbox360Game",
        };

        private static readonly Regex PlatformSuffix = new(
            @"\s*[-–:]?\s*(\((pc|windows|windows 10|xbox one|xbox series x\|s)\)|for windows 10|windows edition|windows 10 edition|\bpc\b edition)\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static bool IsActualGame(XboxTitleInfo? title)
        {
            if (title == null || string.IsNullOrWhiteSpace(title.Name)) return false;
            if (title.IsGame) return true;
            return !string.IsNullOrWhiteSpace(title.Type) && GameTypes.Contains(title.Type.Trim());
        }

        /// <summary>The name without trademark glyphs, platform suffixes and doubled spaces.</summary>
        public static string NormalizeTitle(string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            string s = name.Replace("™", string.Empty).Replace("®", string.Empty).Replace("©", string.Empty);
            s = PlatformSuffix.Replace(s, string.Empty);
            return Regex.Replace(s, @"\s+", " ").Trim();
        }
    }
}
