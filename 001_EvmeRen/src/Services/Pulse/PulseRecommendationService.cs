/*
 * Turns store candidates and a player's taste profile into at most six recommendation tiles, plus
 * the heading shown above them. Build filters each candidate and scores it on a matching studio,
 * its best matching genre, being free, and the size of its discount. It picks one reason string
 * using that same priority and keeps the highest scores. Heading chooses its wording from the same
 * profile. Both return empty output when the profile is missing or has too little data to
 * personalize. Two static helpers turn playtime and age into a coolness value for the player's own
 * games.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse
{
    public sealed class PulseRecommendationService
    {
        /// <summary>
        /// Input row for Build; when NormalizedTitle is blank, Build derives the key from Title.
        /// </summary>
        public sealed class Candidate
        {
            public string Title { get; set; } = string.Empty;
            public string NormalizedTitle { get; set; } = string.Empty;
            public List<string> Genres { get; set; } = new();
            public List<string> Makers { get; set; } = new();
            public int? PriceCents { get; set; }
            public int SavingsPercent { get; set; }
            public bool IsFree { get; set; }
            public string SteamAppId { get; set; } = string.Empty;
            public string Url { get; set; } = string.Empty;
            public string StoreDisplay { get; set; } = string.Empty;
            public string ImagePath { get; set; } = string.Empty;
            public bool IsOwned { get; set; }
            public string OwnedChipText { get; set; } = string.Empty;
        }

        /// <summary>
        /// Upper bound on the number of tiles Build returns.
        /// </summary>
        public const int MaxTiles = 6;
        public const int SignalCount = 4;
        /// <summary>
        /// Added once when any of the candidate's makers is among the profile's top developers or
        /// publishers.
        /// </summary>
        private const int ScoreSameMaker = 60;
        /// <summary>
        /// Scaled by the best matching genre weight; a weight of 0.6 adds 30.
        /// </summary>
        private const int ScoreGenreMax = 50;
        private const int ScoreFree = 40;
        /// <summary>
        /// Scaled by the discount; 35% off adds 35 * 20 / 100 = 7 with integer division.
        /// </summary>
        private const int ScoreDiscountMax = 20;

        /// <summary>
        /// Looks up text through the localization manager's indexer, with no English fallback in
        /// this helper.
        /// </summary>
        private static string Tr(string s) => EvmeRen.Helpers.Localization.LocalizationManager.Instance[s];

        /// <summary>Playtime that counts for the your-games weighting; a negative or non-finite total counts as none.</summary>
        public static double EffectiveMinutes(double totalMinutesPlayed) =>
            double.IsFinite(totalMinutesPlayed) && totalMinutesPlayed > 0 ? totalMinutesPlayed : 0;

        /// <summary>
        /// How far a game has cooled: the days since it was added, divided down by the hours played,
        /// so an old, barely played game is the coolest.
        /// </summary>
        public static double CoolnessScore(double addedDays, double effectiveMinutes) =>
            Math.Max(0, addedDays) / (1 + EffectiveMinutes(effectiveMinutes) / 60.0);

        public List<PulseRecommendation> Build(IEnumerable<Candidate> candidates,
                                               PulseTasteProfile profile,
                                               ISet<string> excluded,
                                               bool requireTasteMatch = false)
        {
            var results = new List<PulseRecommendation>();
            // Without a profile that has enough data, nothing is recommended, whatever the
            // candidates.
            if (candidates == null || profile == null || !profile.HasEnoughToPersonalize) return results;

            var scored = new List<(int Score, PulseRecommendation Rec)>();
            var seenTitles = new HashSet<string>(StringComparer.Ordinal);

            foreach (var c in candidates)
            {
                if (c == null || string.IsNullOrWhiteSpace(c.Title)) continue;
                string key = string.IsNullOrWhiteSpace(c.NormalizedTitle)
                    ? PulseTitleKey.Normalize(c.Title) : c.NormalizedTitle;
                if (key.Length == 0) continue;
                if (excluded != null && excluded.Contains(key)) continue;
                // The key is claimed before the owned and URL checks. If the first candidate with
                // a key is owned or has no URL, later candidates with the same key are skipped
                // too.
                if (!seenTitles.Add(key)) continue;
                if (c.IsOwned) continue;
                if (string.IsNullOrWhiteSpace(c.Url)) continue;

                int score = 0;
                string topReason = string.Empty;
                bool matched = false;

                // Maker matching ignores case and stops at the first match, so only one studio
                // bonus is given however many makers match.
                string matchedMaker = c.Makers.FirstOrDefault(m =>
                    profile.TopDevelopers.Contains(m, StringComparer.OrdinalIgnoreCase) ||
                    profile.TopPublishers.Contains(m, StringComparer.OrdinalIgnoreCase)) ?? string.Empty;
                if (matchedMaker.Length > 0)
                {
                    score += ScoreSameMaker;
                    matched = true;
                    topReason = string.Format(Tr("Same studio as games you play - {0}"), matchedMaker);
                }

                double bestGenreWeight = 0;
                string bestGenreName = string.Empty;
                // Only the single highest-weighted matching genre counts; genre weights are not
                // summed.
                foreach (var g in c.Genres)
                {
                    var tg = profile.TopGenres.FirstOrDefault(x => string.Equals(x.Genre, g, StringComparison.OrdinalIgnoreCase));
                    if (tg != null && tg.Weight > bestGenreWeight)
                    {
                        bestGenreWeight = tg.Weight;
                        bestGenreName = tg.Genre;
                    }
                }
                if (bestGenreWeight > 0)
                {
                    // Rounded to the nearest whole point, so a weight below 0.01 adds 0 points but
                    // still sets a reason.
                    score += (int)Math.Round(ScoreGenreMax * bestGenreWeight);
                    matched = true;
                    // Reasons are claimed in the order studio, genre, free, discount. A later
                    // signal adds points but never replaces an earlier reason.
                    if (topReason.Length == 0)
                        topReason = string.Format(Tr("{0} is one of your most-played genres"), bestGenreName);
                }

                if (c.IsFree)
                {
                    score += ScoreFree;
                    if (topReason.Length == 0) topReason = Tr("Free right now");
                }

                if (c.SavingsPercent > 0)
                {
                    // The discount is clamped to 0..100 before scaling, so it adds at most 20
                    // points.
                    score += Math.Clamp(c.SavingsPercent, 0, 100) * ScoreDiscountMax / 100;
                    if (topReason.Length == 0)
                    {
                        // The "your usual" wording needs known purchase data, a positive typical
                        // discount, and a discount that meets or beats it. With a typical 50%, a
                        // 60% discount uses it and a 40% discount gets "right now".
                        topReason = profile.IsPurchaseDataKnown && profile.TypicalDiscountPercent > 0 &&
                                    c.SavingsPercent >= profile.TypicalDiscountPercent
                            ? string.Format(Tr("{0}% off - your usual"), c.SavingsPercent.ToString(System.Globalization.CultureInfo.InvariantCulture))
                            : string.Format(Tr("{0}% off right now"), c.SavingsPercent.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                // With requireTasteMatch set, free or discounted games that match no studio or
                // genre are dropped.
                if (requireTasteMatch && !matched) continue;
                if (topReason.Length == 0) continue;
                // A reason can exist with zero points; a 3% discount scores 3 * 20 / 100 = 0, so
                // that candidate is dropped here.
                if (score <= 0) continue;

                bool hasPrice = c.PriceCents.HasValue;
                scored.Add((score, new PulseRecommendation
                {
                    NormalizedTitle = key,
                    Title = c.Title,
                    ImagePath = c.ImagePath ?? string.Empty,
                    ArtTitle = c.Title,
                    ArtIndex = PulseArtPalette.IndexForTitle(c.Title),
                    Reason = topReason,
                    MatchedMaker = matchedMaker.Length > 0,
                    PriceText = hasPrice ? PulseMoney.FromCents(c.PriceCents!.Value) : string.Empty,
                    HasPrice = hasPrice,
                    PriceCents = c.PriceCents,
                    Url = c.Url ?? string.Empty,
                    StoreDisplay = c.StoreDisplay ?? string.Empty,
                    IsOwned = false,
                    OwnedChipText = string.Empty
                }));
            }

            // Sorts by highest score first, breaks ties by title ignoring case in the current
            // culture, then keeps MaxTiles.
            results = scored
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Rec.Title, StringComparer.CurrentCultureIgnoreCase)
                .Take(MaxTiles)
                .Select(x => x.Rec)
                .ToList();
            return results;
        }

        public static string Heading(PulseTasteProfile profile, string topPlayedGameName, int rotationSeed, bool tilesMatchTaste = true)
        {
            if (profile == null || !profile.HasEnoughToPersonalize) return string.Empty;
            // When the tiles were chosen on price alone, the heading makes no claim about taste.
            if (!tilesMatchTaste) return Tr("Free games and big discounts right now");
            bool hasGame = !string.IsNullOrWhiteSpace(topPlayedGameName);
            bool hasGenre = profile.TopGenres.Count > 0;
            if (hasGame && hasGenre)
            {
                // With both a game and a genre available, the seed's parity alternates the
                // wording: an even seed names the game, an odd one the top genre.
                return (rotationSeed & 1) == 0
                    ? string.Format(Tr("Because you play so much {0}"), topPlayedGameName)
                    : string.Format(Tr("Because you tend to play a lot of {0} games, you may like these"), profile.TopGenres[0].Genre);
            }
            if (hasGame) return string.Format(Tr("Because you play so much {0}"), topPlayedGameName);
            if (hasGenre) return string.Format(Tr("Because you tend to play a lot of {0} games, you may like these"), profile.TopGenres[0].Genre);
            // The last fallback names the top developer; with none, the heading is empty.
            if (profile.TopDevelopers.Count > 0) return string.Format(Tr("Because you play {0}"), profile.TopDevelopers[0]);
            return string.Empty;
        }
    }
}
