using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Builds the "finish these first" list — installed games on the user's backlog,
    /// ranked by shortest main-story length with a name-based tie-break so the order is stable.
    /// Non-installed entries (added by the user but not on disk yet) are excluded so this stays
    /// actionable: every result could realistically be played tonight.
    /// </summary>
    public sealed class BacklogRecommendationService
    {
        // Score weights. Tuned so time-fit is the dominant specific signal but never silences
        // mood / priority / freshness — they're the differentiators when multiple games fit.
        private const double WeightTimeFit      = 50.0;
        /// <summary>
        /// With these weights a perfect time fit plus mood match is 80, against at most 40 from
        /// priority and freshness combined.
        /// </summary>
        private const double WeightMood         = 30.0;
        private const double WeightPriority     = 25.0;
        private const double WeightFreshness    = 15.0;
        private const double OverBudgetPenalty  = 40.0;

        /// <summary>
        /// Finds up to <paramref name="max"/> installed games on the backlog ranked by
        /// composite score: time-fit (main-story hours vs the user's hours-tonight) +
        /// optional mood bias + priority tag weight + freshness boost (older added = floated up).
        /// When <paramref name="hoursAvailable"/> is 0 or <paramref name="mood"/> is null,
        /// those components drop to 0 and the ranking falls back to a priority/freshness mix —
        /// which keeps the card useful as a generic "what's next?" when the user hasn't dialed
        /// it in yet. Ties on score fall back to shortest mainStoryHours then name ASC so the
        /// card is stable across launches.
        /// </summary>
        public IReadOnlyList<GameData> RecommendForTonight(
            IEnumerable<GameData> backlog,
            double hoursAvailable,
            string? mood,
            int max = 5)
        {
            if (backlog == null) return Array.Empty<GameData>();
            string m = (mood ?? string.Empty).Trim().ToLowerInvariant();
            var installed = backlog
                .Where(g => g != null && string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Only INSTALLED games are candidates; an all-uninstalled backlog yields an empty
            // list, unlike FinishTheseFirst.
            if (installed.Count == 0) return Array.Empty<GameData>();
            var now = DateTime.UtcNow;
            // "Freshness" is normalized against the oldest item on the list itself so the
            // newest add stays modest but a month-old game surfaces above it solely by age.
            double oldestDays = installed.Where(g => g.BacklogDateAdded.HasValue)
                .Select(g => (now - g.BacklogDateAdded!.Value).TotalDays)
                .DefaultIfEmpty(0)
                .Max();
            // Guards the freshness division when no game has an add date or all were added this
            // instant.
            if (oldestDays <= 0) oldestDays = 1;
            return installed
                .Select(g => new { Game = g, Score = ScoreForTonight(g, hoursAvailable, m, now, oldestDays) })
                .OrderByDescending(x => x.Score)
                .ThenBy(x => x.Game.MainStoryHours ?? double.MaxValue)
                .ThenBy(x => x.Game.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(1, max))
                .Select(x => x.Game)
                .ToList();
        }

        private static double ScoreForTonight(GameData g, double hoursAvailable, string mood, DateTime now, double oldestDays)
        {
            double score = 0;

            // Time-fit: ratio of available time spent vs the game's main-story estimate.
            // -------------------------------------------------------------
            // • Estimate ≤ budget: linear, peaks at exact fit, low at smaller estimates.
            // • Estimate > budget: penalty starts at 1× budget and caps at OverBudgetPenalty.
            // • Missing estimate or no hours logged: neutral bonus so un-researched games
            //   don't get pushed lower than games that simply haven't been entered yet.
            if (g.MainStoryHours.HasValue && hoursAvailable > 0)
            {
                // Example with 4 hours free: a 2h game scores 25, a 4h game 50, a 6h game -20, and
                // anything 8h or longer -40.
                double m = g.MainStoryHours.Value;
                if (m <= hoursAvailable)
                {
                    double ratio = m / hoursAvailable; // 0..1
                    score += WeightTimeFit * ratio;
                }
                else
                {
                    double overRatio = (m - hoursAvailable) / hoursAvailable;
                    // The inner Min caps overRatio at 1, so the penalty is at most
                    // OverBudgetPenalty and the outer Min never changes it.
                    score -= Math.Min(OverBudgetPenalty, OverBudgetPenalty * Math.Min(overRatio, 1.0));
                }
            }
            else
            {
                // Mid-point: small games and unknown-length games both rank above an
                // over-budget game; below a known-and-fits game with the same flavor.
                score += WeightTimeFit * 0.25;
            }

            // Mood bias — only when mood is set.
            // ----------------------------------
            // chill        -> favor casual / puzzle / indie / simulation
            // story        -> favor RPG / adventure / single-player narrative
            // multiplayer  -> favor co-op / PvP / MMO / multiplayer
            if (!string.IsNullOrEmpty(mood))
            {
                // Genre matching is substring-based on the lowercased text, so "adventure"
                // satisfies both chill and story.
                var genre = (g.Genre ?? string.Empty).ToLowerInvariant();
                bool isMultiplayer =
                    string.Equals(g.BacklogType, "MULTIPLAYER", StringComparison.OrdinalIgnoreCase) ||
                    genre.Contains("multiplayer") || genre.Contains("co-op") || genre.Contains("mmo");

                // Mood was lowercased and trimmed by the caller; any value other than these three
                // scores no mood bonus.
                bool moodMatch = mood switch
                {
                    "chill"       => genre.Contains("casual")     || genre.Contains("puzzle")    ||
                                     genre.Contains("indie")      || genre.Contains("simulation") ||
                                     genre.Contains("adventure"),
                    "story"       => !isMultiplayer &&
                                     (genre.Contains("rpg")        || genre.Contains("adventure") ||
                                      genre.Contains("story")      || genre.Contains("single")),
                    "multiplayer" => isMultiplayer,
                    _             => false,
                };

                // The fallbacks give 15 (WeightFreshness reused as a partial bonus): short games
                // of 8h or less on chill nights, and any single-player game on story nights.
                if (moodMatch) score += WeightMood;
                else if (mood == "chill" && g.MainStoryHours.HasValue && g.MainStoryHours.Value <= 8)
                {
                    // Short games are mood-agnostic adjacent — they fit chill nights too.
                    score += WeightFreshness;
                }
                else if (mood == "story" && !isMultiplayer)
                {
                    score += WeightFreshness;
                }
                // multiplayer mood with single-player genre: no bonus, no penalty.
            }

            // Priority weight — every score except "None" carries a bonus (highest stack
            // detail is fine because priority is a one-shot tag, not a recurring factor).
            // High=25, Medium=15, Low=7.5, None=0.
            score += g.BacklogPriority switch
            {
                1 => WeightPriority,
                2 => WeightFreshness,
                3 => 7.5,
                _ => 0.0,
            };

            // Freshness — oldest backlog items get a bonus proportional to how overdue they
            // are. Capped at WeightFreshness so a 5-year-old item doesn't outweigh a
            // High priority game. When BacklogDateAdded is missing (migrated entries from
            // before we tracked it), the freshness factor is silently zero.
            if (g.BacklogDateAdded.HasValue)
            {
                // Example: with the oldest at 60 days, a 30-day-old game gets 7.5 and the oldest
                // gets the full 15.
                double days = (now - g.BacklogDateAdded.Value).TotalDays;
                score += WeightFreshness * Math.Min(1.0, days / oldestDays);
            }

            return score;
        }

        /// <summary>
        /// Pre-v4 fallback list — first N installed games on the backlog, shortest story first.
        /// Kept as a safety net for callers that don't have hoursAvailable / mood wired up; new
        /// callers should prefer <see cref="RecommendForTonight"/>.
        /// When no INSTALLED entries exist, returns up to <paramref name="max"/> entries from the raw
        /// backlog sorted by shortest main-story length with a name tie-break — so the card still shows
        /// something useful when everything on the saved list is uninstalled.
        /// </summary>
        public IReadOnlyList<GameData> FinishTheseFirst(IEnumerable<GameData> backlog, int max = 5)
        {
            // Unlike RecommendForTonight, falls back to all non-null backlog entries when none are
            // installed.
            if (backlog is null) return Array.Empty<GameData>();

            var installed = backlog
                .Where(g => g is not null && string.Equals(g.Status, "INSTALLED",
                    StringComparison.OrdinalIgnoreCase))
                .ToList();

            var source = installed.Count > 0
                ? installed
                : backlog.Where(g => g is not null).ToList();

            // Unknown lengths sort last; ties go to case-insensitive name so order is stable
            // across calls.
            return source
                .OrderBy(g => g.MainStoryHours ?? double.MaxValue)
                .ThenBy(g => g.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Take(Math.Max(1, max))
                .ToList();
        }
    }
}
