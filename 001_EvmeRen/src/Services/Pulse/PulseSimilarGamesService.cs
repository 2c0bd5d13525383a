using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// The "similar to a game you played" card: picks store candidates (deals and free games)
    /// that share a maker or genres with one of the player's recently played games.
    /// </summary>
    public sealed class PulseSimilarGamesService
    {
        public const int MaxTiles = 6;
        private const int ScoreSameMaker = 60;
        private const int ScorePerGenre = 20;

        /// <summary>A recently played library game the card can start from.</summary>
        public sealed class SeedGame
        {
            public string GameId { get; set; } = string.Empty;
            public string NormalizedTitle { get; set; } = string.Empty;
            public string Title { get; set; } = string.Empty;
            public string SteamAppId { get; set; } = string.Empty;
            public string CoverImagePath { get; set; } = string.Empty;
            public List<string> Genres { get; set; } = new();
            public List<string> Makers { get; set; } = new();
        }

        /// <summary>The seed the tiles are similar to, and the tiles; Seed is null when nothing matched.</summary>
        public sealed class Result
        {
            public SeedGame? Seed { get; set; }
            public List<PulseRecommendation> Items { get; set; } = new();
        }

        private static string Tr(string s) => EvmeRen.Helpers.Localization.LocalizationManager.Instance[s];

        /// <summary>
        /// The seeds in this visit's order: the pool (most recently played first) rotated by the
        /// visit seed, so each visit leads with a different game and the rest follow in turn.
        /// </summary>
        public static IEnumerable<SeedGame> PickSeedOrder(IReadOnlyList<SeedGame> pool, int visitSeed)
        {
            if (pool == null || pool.Count == 0) yield break;
            int start = (int)(((long)visitSeed % pool.Count + pool.Count) % pool.Count);
            for (int i = 0; i < pool.Count; i++)
                yield return pool[(start + i) % pool.Count];
        }

        /// <summary>
        /// Up to <see cref="MaxTiles"/> unowned candidates with a link, most similar first: a shared
        /// maker scores 60, each shared genre 20. Excluded titles, the seed itself and candidates
        /// sharing nothing are skipped.
        /// </summary>
        public Result Build(SeedGame seed, IEnumerable<PulseRecommendationService.Candidate> candidates, ISet<string> excluded)
        {
            var result = new Result();
            if (seed == null || candidates == null) return result;
            string seedKey = string.IsNullOrWhiteSpace(seed.NormalizedTitle) ? PulseTitleKey.Normalize(seed.Title) : seed.NormalizedTitle;

            var scored = new List<(int Score, PulseRecommendation Rec)>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var c in candidates)
            {
                if (c == null || string.IsNullOrWhiteSpace(c.Title) || c.IsOwned || string.IsNullOrWhiteSpace(c.Url)) continue;
                string key = string.IsNullOrWhiteSpace(c.NormalizedTitle) ? PulseTitleKey.Normalize(c.Title) : c.NormalizedTitle;
                if (key.Length == 0 || key == seedKey || !seen.Add(key)) continue;
                if (excluded != null && excluded.Contains(key)) continue;

                string maker = c.Makers.FirstOrDefault(m => seed.Makers.Contains(m, StringComparer.OrdinalIgnoreCase)) ?? string.Empty;
                int sharedGenres = c.Genres.Count(g => seed.Genres.Contains(g, StringComparer.OrdinalIgnoreCase));
                int score = (maker.Length > 0 ? ScoreSameMaker : 0) + sharedGenres * ScorePerGenre;
                if (score <= 0) continue;

                bool hasPrice = c.PriceCents.HasValue;
                scored.Add((score, new PulseRecommendation
                {
                    Title = c.Title,
                    NormalizedTitle = key,
                    ImagePath = c.ImagePath ?? string.Empty,
                    ArtTitle = c.Title,
                    ArtIndex = PulseArtPalette.IndexForTitle(c.Title),
                    Reason = maker.Length > 0
                        ? string.Format(Tr("From {0}, like {1}"), maker, seed.Title)
                        : string.Format(Tr("Similar to {0}"), seed.Title),
                    MatchedMaker = maker.Length > 0,
                    HasPrice = hasPrice,
                    PriceText = hasPrice ? PulseMoney.FromCents(c.PriceCents!.Value) : string.Empty,
                    PriceCents = c.PriceCents,
                    Url = c.Url,
                    StoreDisplay = c.StoreDisplay ?? string.Empty,
                }));
            }

            result.Items = scored
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Rec.Title, StringComparer.CurrentCultureIgnoreCase)
                .Take(MaxTiles)
                .Select(x => x.Rec)
                .ToList();
            result.Seed = result.Items.Count > 0 ? seed : null;
            return result;
        }
    }
}
