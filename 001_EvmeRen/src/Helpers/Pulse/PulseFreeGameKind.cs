using System;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers.Pulse
{
    /// <summary>
    /// Maps the API <c>kind</c> of a free-game offer to its localized chip text.
    /// </summary>
    public static class PulseFreeGameKind
    {
        private static string Tr(string s) => LocalizationManager.Instance[s];

        /// <summary>
        /// The chip text for a given <c>kind</c>, or the generic default for an unknown or missing
        /// kind. <paramref name="endsUtc"/> lets the <c>weekend</c> label carry the end date; without
        /// it the plain "Free weekend" label is used.
        /// </summary>
        public static string Label(string? kind, DateTime? endsUtc)
        {
            // Kind is trimmed and lower-cased, so " Weekend " matches; null becomes empty and
            // falls to the default label.
            switch ((kind ?? "").Trim().ToLowerInvariant())
            {
                case "weekend":
                    // Without an end date the weekend label drops the date rather than showing a
                    // blank.
                    if (endsUtc.HasValue)
                        return string.Format(Tr("Free to play until {0}"), ShortDate(endsUtc.Value));
                    return Tr("Free weekend");
                case "dlc":
                    return Tr("Free DLC");
                case "loot":
                    return Tr("Free loot");
                case "keep":
                    return Tr("Free to keep");
                default:
                    // Unknown, empty or missing kinds all share this generic label.
                    return Tr("Free right now");
            }
        }

        /// <summary>
        /// True for an offer the user keeps permanently once claimed (<c>kind</c> "keep").
        /// </summary>
        public static bool IsKeepForever(string? kind)
            => (kind ?? "").Trim().Equals("keep", StringComparison.OrdinalIgnoreCase);

        private static string ShortDate(DateTime utc)
        {
            // ToLocalTime can throw for out-of-range values; the fallback then shows the UTC date,
            // never an exception.
            try { return utc.ToLocalTime().ToString("MM/dd/yyyy"); }
            catch { return utc.ToString("MM/dd/yyyy"); }
        }
    }
}
