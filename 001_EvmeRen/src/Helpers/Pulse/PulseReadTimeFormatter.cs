using System;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers.Pulse
{
    /// <summary>
    /// Shared "X MIN READ" formatter for PULSE News cards.
    /// <para>
    /// A story's shipped read time is passed straight through <see cref="FormatWireStory"/>; only
    /// when none is shipped is a teaser estimate made from its title and summary.
    /// <see cref="Estimate"/> backs callers that hold the full text to count.
    /// </para>
    /// </summary>
    public static class PulseReadTimeFormatter
    {
        /// <summary>
        /// Teaser estimate for stories without a shipped read time: the word count of title+summary
        /// times 6, at 200 WPM, clamped 1–3 min.
        /// </summary>
        private const double TeaserLengthMultiplier = 6.0;
        /// <summary>
        /// The cap keeps a long teaser from claiming more than three minutes, since it stands in
        /// for the full story.
        /// </summary>
        private const int MaxEstimatedMinutes = 3;
        // Word count ÷ 200 WPM.
        private const double WordsPerMinute = 200.0;
        // Smallest read time ever shown.
        private const int MinReadMinutes = 1;

        /// <summary>
        /// Formats a read time in minutes, never showing less than one minute.
        /// </summary>
        public static string Format(int readMinutes) =>
            string.Format(Tr("{0} MIN READ"),
                Math.Max(MinReadMinutes, readMinutes));

        /// <summary>
        /// Turns a story's shipped read time into its on-card read time. Present: the shipped
        /// value goes through <see cref="Format"/> — never recomputed. Absent (zero or less): the
        /// teaser estimate for that one card.
        /// </summary>
        public static string FormatWireStory(int readMinutes, string? title, string? summary)
            => readMinutes > 0 ? Format(readMinutes) : Format(EstimateMinutesFromTeaser(title, summary));

        /// <summary>
        /// Teaser estimate for one story from its title and summary.
        /// </summary>
        private static int EstimateMinutesFromTeaser(string? title, string? summary)
        {
            var wordCount = 0;
            foreach (var part in new[] { title, summary })
            {
                if (string.IsNullOrWhiteSpace(part))
                    continue;
                // The same plain-text pipeline every Pulse teaser uses before display — unstripped
                // tags and entities would tokenize as words and overcount.
                var cleaned = NewsContentSanitizer.Clean(part);
                if (cleaned.Length == 0)
                    continue;
                wordCount += cleaned.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length;
            }
            // Example: 40 words × 6 = 240, ÷ 200 = 1.2, rounded up to 2 minutes.
            var minutes = (int)Math.Ceiling((wordCount * TeaserLengthMultiplier) / WordsPerMinute);
            // No words at all still gives 1 minute, since the clamp floor is 1.
            return Math.Clamp(minutes, 1, MaxEstimatedMinutes);
        }

        /// <summary>
        /// Word count ÷ 200 WPM over the given text parts, rounded up and formatted through
        /// <see cref="Format"/>.
        /// </summary>
        public static string Estimate(params string?[] textParts)
        {
            var wordCount = 0;
            if (textParts != null)
            {
                foreach (var part in textParts)
                {
                    if (string.IsNullOrWhiteSpace(part))
                        continue;
                    // Same plain-text pipeline every teaser uses before display — unstripped
                    // markup would tokenize as words and overcount.
                    var cleaned = NewsContentSanitizer.Clean(part);
                    if (cleaned.Length == 0)
                        continue;
                    wordCount += cleaned.Split(null as char[], StringSplitOptions.RemoveEmptyEntries).Length;
                }
            }
            // No words gives 0 here; Format then shows it as 1 minute.
            var minutes = (int)Math.Ceiling(wordCount / WordsPerMinute);
            return Format(minutes);
        }

        private static string Tr(string s) => LocalizationManager.Instance[s];
    }
}
