/*
 * Ranks news stories for a personal feed. Each story's base score gains points for how its game
 * tags relate to the user's installed games, library, wishlist, play history, favourite genres and
 * studios, plus bonuses for giveaways and relevant deals and a deduction for stories already read.
 * Rank builds one Scored per story, holding its points and the readable reasons that earned them,
 * then sorts them all. When the feature flag is off or the Context holds nothing to personalise
 * by, stories come back with their base scores, no reasons, and in input order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse
{
    public sealed class PulseRelevanceScorer
    {
        /// <summary>
        /// Point values added to a story's base score. At most one of the first three applies per
        /// story, and AlreadyRead is the only deduction.
        /// </summary>
        public const int ScoreInstalled       = 120;
        public const int ScoreInLibrary       = 90;
        public const int ScoreWishlisted      = 70;
        public const int ScoreMostPlayed      = 50;
        public const int ScoreRecentlyPlayed  = 40;
        public const int ScoreGenreMax        = 35;
        public const int ScoreSameMaker       = 25;
        public const int ScoreFree            = 30;
        public const int ScoreRelevantDeal    = 20;
        public const int ScoreAlreadyRead     = -40;


        /// <summary>
        /// Equals the number of Score constants above, which is ten.
        /// </summary>
        public const int SignalCount = 10;

        /// <summary>
        /// Everything Rank knows about the user. The title sets and maps are keyed by the same
        /// strings as a story's GameTags and matched ordinally, so casing must agree.
        /// </summary>
        public sealed class Context
        {
            public HashSet<string>  Installed { get; init; } = new(StringComparer.Ordinal);
            public HashSet<string>  Library { get; init; } = new(StringComparer.Ordinal);
            public HashSet<string>  Wishlist { get; init; } = new(StringComparer.Ordinal);
            public PulseTasteProfile Profile { get; init; } = new();

            /// <summary>Per-title genres/developers/publishers from the local library scan.</summary>
            public Dictionary<string, List<string>> GenresByTitle { get; init; } = new(StringComparer.Ordinal);
            /// <summary>
            /// Makers are matched against both the profile's top developers and its top publishers,
            /// ignoring case, so one list can hold both kinds.
            /// </summary>
            public Dictionary<string, List<string>> MakersByTitle { get; init; } = new(StringComparer.Ordinal);

            /// <summary>Read-state predicate (native id → read). Null means no read filter.</summary>
            public Func<string, bool>? IsRead { get; init; }

            /// <summary>True when there is something behind the page to personalise by.</summary>
            public bool CanPersonalize =>
                Installed.Count > 0 || Library.Count > 0 || Wishlist.Count > 0
                || Profile.MostPlayed.Count > 0;
        }

        /// <summary>
        /// A story paired with its adjusted score and its reasons in the order they were earned.
        /// When an ownership reason applies, it comes first and becomes TopReason.
        /// </summary>
        public sealed class Scored
        {
            public PulseWireStory Story { get; init; } = null!;
            public int Score { get; set; }

            /// <summary>The section sub-line copy (e.g. "from a studio you play").</summary>
            public string TopReason => Reasons.Count > 0 ? Reasons[0] : string.Empty;

            public List<string> Reasons { get; } = new();
        }

        public List<Scored> Rank(IEnumerable<PulseWireStory> stories, Context ctx)
        {
            if (stories == null) return new List<Scored>();
            // Null stories are dropped before either path, so the result can be shorter than the
            // input.
            var list = stories.Where(s => s != null).ToList();
            var enabled = PulseConfig.IsOn("pulse.foryou.enabled");
            // RecentlyPlayed and TopGenres alone do not count toward CanPersonalize, so a profile
            // with only those gets no boosts.
            if (!enabled || ctx == null || !ctx.CanPersonalize)
                return list.Select(s => new Scored { Story = s, Score = s.Score }).ToList();

            var result = new List<Scored>(list.Count);
            foreach (var s in list)
            {
                var scored = new Scored { Story = s, Score = s.Score };
                var tags = s.GameTags ?? new List<string>();

                // The ownership tiers exclude each other and are checked most specific first: a
                // game that is both installed and wishlisted earns 120, not 190.
                if (tags.Any(ctx.Installed.Contains))
                {
                    scored.Score += ScoreInstalled;
                    scored.Reasons.Add("a game you have installed");
                }
                else if (tags.Any(ctx.Library.Contains))
                {
                    scored.Score += ScoreInLibrary;
                    scored.Reasons.Add("a game you own");
                }
                else if (tags.Any(ctx.Wishlist.Contains))
                {
                    scored.Score += ScoreWishlisted;
                    scored.Reasons.Add("a game on your wishlist");
                }

                if (tags.Any(t => ctx.Profile.MostPlayed.Contains(t, StringComparer.Ordinal)))
                {
                    scored.Score += ScoreMostPlayed;
                    scored.Reasons.Add("one of your most-played games");
                }
                if (tags.Any(t => ctx.Profile.RecentlyPlayed.Contains(t, StringComparer.Ordinal)))
                {
                    scored.Score += ScoreRecentlyPlayed;
                    scored.Reasons.Add("something you played recently");
                }

                // Keeps only the single highest profile weight found among all genres of all
                // tagged titles, not a sum. Genres are matched to the profile ignoring case.
                double frac = 0; string topGenre = string.Empty;
                foreach (var tag in tags)
                {
                    if (!ctx.GenresByTitle.TryGetValue(tag, out var g)) continue;
                    foreach (var gg in g)
                    {
                        var weight = ctx.Profile.TopGenres.FirstOrDefault(tg =>
                            string.Equals(tg.Genre, gg, StringComparison.OrdinalIgnoreCase));
                        if (weight != null && weight.Weight > frac)
                        {
                            frac = weight.Weight;
                            topGenre = weight.Genre;
                        }
                    }
                }
                if (frac > 0)
                {
                    // Points scale with that weight and round half to even: a weight of 0.5 gives
                    // 17.5, which rounds to 18, and a weight of 1 gives the full 35.
                    scored.Score += (int)Math.Round(ScoreGenreMax * frac);
                    scored.Reasons.Add("in your top genre " + topGenre);
                }

                // Stops at the first tagged title whose developer or publisher is among the
                // profile's top ones, so the bonus is given once however many titles match.
                bool sameMaker = false;
                foreach (var tag in tags)
                {
                    if (!ctx.MakersByTitle.TryGetValue(tag, out var makers)) continue;
                    if (makers.Any(m =>
                            ctx.Profile.TopDevelopers.Contains(m, StringComparer.OrdinalIgnoreCase)
                            || ctx.Profile.TopPublishers.Contains(m, StringComparer.OrdinalIgnoreCase)))
                    { sameMaker = true; break; }
                }
                if (sameMaker)
                {
                    scored.Score += ScoreSameMaker;
                    scored.Reasons.Add("from a studio you play");
                }

                // Category is lower-cased first, so "Free" or "DEAL" also match.
                var cat = (s.Category ?? string.Empty).ToLowerInvariant();
                if (cat == "free")
                {
                    scored.Score += ScoreFree;
                    scored.Reasons.Add("a giveaway");
                }
                // A deal on a wishlisted game can collect both the 70 wishlist points and these
                // 20.
                if (cat == "deal" && tags.Any(t => ctx.Wishlist.Contains(t) || ctx.Library.Contains(t)))
                {
                    scored.Score += ScoreRelevantDeal;
                    scored.Reasons.Add("a discount on something you want");
                }

                if (ctx.IsRead != null)
                {
                    // Read state is looked up by the story id as invariant-culture text. Any
                    // exception from the predicate just leaves the story unpenalised.
                    var nid = s.Id.ToString(CultureInfo.InvariantCulture);
                    try { if (ctx.IsRead(nid)) { scored.Score += ScoreAlreadyRead; scored.Reasons.Add("already read"); } } catch { }
                }

                result.Add(scored);
            }

            // Highest score comes first. Ties go to the newer story, then to the lower id, so
            // equal stories get a fixed order.
            return result
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => x.Story.PublishedUtc)
                .ThenBy(x => x.Story.Id)
                .ToList();
        }
    }
}
