/*
 * Maps backlog status codes to localized labels and hex colours. Lookups trim and upper-case the
 * code, so " playing " matches PLAYING. Blank or unknown codes get the UNSET label and #555555.
 */
using System.Collections.Generic;

namespace EvmeRen.Helpers
{
    public static class BacklogStatusCatalog
    {
        public const string Want = "WANT";
        public const string Next = "NEXT";
        public const string Playing = "PLAYING";
        public const string OnHold = "ONHOLD";
        public const string Beaten = "BEATEN";
        public const string Dropped = "DROPPED";

        /// <summary>
        /// Fixed display order of the six status codes.
        /// </summary>
        public static readonly IReadOnlyList<string> OrderedCodes = new[]
        {
            Want,
            Next,
            Playing,
            OnHold,
            Beaten,
            Dropped
        };

        /// <summary>
        /// Values are localization keys passed to LocalizationManager.Tr, not the final displayed
        /// text.
        /// </summary>
        private static readonly Dictionary<string, string> LabelKeys = new()
        {
            [Want] = "WANT TO PLAY",
            [Next] = "UP NEXT",
            [Playing] = "PLAYING",
            [OnHold] = "ON HOLD",
            [Beaten] = "BEATEN",
            [Dropped] = "DROPPED",
        };

        private static readonly Dictionary<string, string> Colors = new()
        {
            [Want] = "#9E9E9E",
            [Next] = "#29B6F6",
            [Playing] = "#4CAF50",
            [OnHold] = "#FFC107",
            [Beaten] = "#AB47BC",
            [Dropped] = "#EF5350"
        };

        private const string UnsetColor = "#555555";
        private static string UnsetLabel
            => EvmeRen.Helpers.Localization.LocalizationManager.Tr("UNSET");

        /// <summary>
        /// Blank and unrecognized codes both resolve to the localized "UNSET" text.
        /// </summary>
        public static string LabelFor(string? code)
            => string.IsNullOrWhiteSpace(code)
                ? UnsetLabel
                : LabelKeys.TryGetValue(code.Trim().ToUpperInvariant(), out var key)
                    ? EvmeRen.Helpers.Localization.LocalizationManager.Tr(key)
                    : UnsetLabel;

        public static string ColorFor(string? code)
            => string.IsNullOrWhiteSpace(code)
                ? UnsetColor
                : Colors.TryGetValue(code.Trim().ToUpperInvariant(), out var color) ? color : UnsetColor;

        /// <summary>
        /// Known means present in LabelKeys after normalizing, so "onhold" is known but "ON HOLD"
        /// is not.
        /// </summary>
        public static bool IsKnown(string? code) =>
            !string.IsNullOrWhiteSpace(code) && LabelKeys.ContainsKey(code.Trim().ToUpperInvariant());
    }
}
