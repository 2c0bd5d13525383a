using System;
using System.Collections.Generic;
using System.Globalization;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// The fact rows of a game's sheet, always eight in fixed order: genre, developer, publisher,
    /// release year (the store facts), then playtime, last played, achievements and platform
    /// (the IN YOUR LIBRARY facts). A library value wins over the search result's. An unknown
    /// value reads "—", or "…" while a store lookup for the game is still pending.
    /// </summary>
    public sealed class PulseGameFactsBuilder
    {
        public const string Unknown = "—";
        public const string Pending = "…";

        private static string Tr(string s) => LocalizationManager.Instance[s];

        public IReadOnlyList<PulseGameFact> Build(PulseSearchResult result, bool pending)
        {
            var lib = result?.LibraryGame;
            string Pick(string? local, string? found) =>
                !IsMissing(local) ? local!.Trim() : !IsMissing(found) ? found!.Trim() : pending ? Pending : Unknown;

            string year = ReleaseYear(lib?.ReleaseDate);
            if (year.Length == 0 && result?.ReleaseDate is DateTime released)
                year = released.Year.ToString(CultureInfo.InvariantCulture);
            if (year.Length == 0) year = pending ? Pending : Unknown;

            return new List<PulseGameFact>(8)
            {
                new() { Label = Tr("Genre"), Value = Pick(lib?.Genre, result?.Genre) },
                new() { Label = Tr("Developer"), Value = Pick(lib?.Developer, result?.Developer) },
                new() { Label = Tr("Publisher"), Value = Pick(lib?.Publisher, result?.Publisher) },
                new() { Label = Tr("Released"), Value = year },
                new() { Label = Tr("Played"), Value = lib == null ? Unknown : PlaytimeText(lib.EffectivePlaytimeMinutes) },
                new() { Label = Tr("Last played"), Value = lib?.LastPlayedUtcResolved is DateTime last ? DateDisplayHelper.Date(last.ToLocalTime()) : Unknown },
                new() { Label = Tr("Achievements"), Value = lib != null && lib.TotalAchievements > 0
                    ? lib.UnlockedAchievements.ToString(CultureInfo.CurrentCulture) + " / " + lib.TotalAchievements.ToString(CultureInfo.CurrentCulture)
                    : Unknown },
                new() { Label = Tr("Platform"), Value = lib == null ? Unknown : Pick(lib.PlatformPillLabel, result?.PlatformDisplay) },
            };
        }

        /// <summary>
        /// True for blank values and the placeholders stores and imports write for "no value"
        /// ("—", "-", "N/A", "Unknown", "TBA", "null").
        /// </summary>
        public static bool IsMissing(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return true;
            switch (value.Trim().ToLowerInvariant())
            {
                case "—": case "-": case "–": case "…": case "n/a": case "na": case "unknown": case "tba": case "tbd": case "null": case "none":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>"1 h 5 min" style; nothing played reads "—".</summary>
        internal static string PlaytimeText(double minutes)
        {
            if (minutes <= 0 || double.IsNaN(minutes)) return Unknown;
            int total = (int)Math.Round(minutes);
            if (total < 60) return string.Format(Tr("{0} min"), Math.Max(1, total));
            int hours = total / 60, rest = total % 60;
            return rest == 0 ? string.Format(Tr("{0} h"), hours) : string.Format(Tr("{0} h {1} min"), hours, rest);
        }

        /// <summary>The year of a stored release date ("2015", "May 19, 2015", "19/05/2015"); empty when none.</summary>
        internal static string ReleaseYear(string? stored)
        {
            if (IsMissing(stored)) return string.Empty;
            string s = stored!.Trim();
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out date))
                return date.Year.ToString(CultureInfo.InvariantCulture);
            // A four-digit year anywhere in the text ("Q3 2015").
            for (int i = 0; i + 4 <= s.Length; i++)
            {
                if (!int.TryParse(s.AsSpan(i, 4), NumberStyles.None, CultureInfo.InvariantCulture, out int y) || y < 1950 || y > 2100) continue;
                bool before = i == 0 || !char.IsDigit(s[i - 1]);
                bool after = i + 4 == s.Length || !char.IsDigit(s[i + 4]);
                if (before && after) return y.ToString(CultureInfo.InvariantCulture);
            }
            return string.Empty;
        }
    }
}
