using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvmeRen.Services.Completion;

/// <summary>
/// Pure title-scoring logic: how well a video's title covers a game's own
/// name, and which candidate among several wins.
/// </summary>
internal static class YouTubeVideoScoring
{
    /// <summary>
    /// Candidates scoring below this are never auto-picked.
    /// </summary>
    internal const double MinAcceptableScore = 0.6;

    /// <summary>
    /// Lower-cases, then splits on anything that isn't a letter or digit;
    /// drops single-character tokens unless they are a digit. E.g.
    /// "Predator: HUNTING GROUNDS" → ["predator", "hunting", "grounds"].
    /// </summary>
    internal static string[] TokenizeTitle(string title)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var lower = title.ToLowerInvariant();
        foreach (var ch in lower)
        {
            if (char.IsLetterOrDigit(ch))
                current.Append(ch);
            else
                FlushToken(current, tokens);
        }
        FlushToken(current, tokens);
        return tokens.ToArray();
    }

    /// <summary>
    /// Fraction of <paramref name="gameTokens"/> present in
    /// <paramref name="candidateTitle"/> (lower-cased). An all-digit token
    /// ("3" in "Halo 3") must appear as a standalone number ("360" does not
    /// satisfy "3"); if it doesn't, the score is 0. Every other token uses
    /// the plain substring check.
    /// </summary>
    private static double ScoreAgainstTitle(string candidateTitle, string[] gameTokens)
    {
        // A null title scores as empty text, so only missing tokens count against it.
        var haystack = (candidateTitle ?? string.Empty).ToLowerInvariant();
        int present = 0;
        foreach (var token in gameTokens)
        {
            if (IsAllDigits(token))
            {
                // A number in the game's own name must match the whole
                // number standalone, not a substring of a longer one.
                if (!ContainsStandaloneNumber(haystack, token))
                    return 0.0;
                present++;
            }
            else if (haystack.Contains(token))
            {
                present++;
            }
        }
        // Empty token arrays score 0, which fails both the threshold
        // and the positive-score check.
        return gameTokens.Length == 0 ? 0.0 : (double)present / gameTokens.Length;
    }

    private static bool IsAllDigits(string token)
    {
        if (token.Length == 0)
            return false;
        foreach (char c in token)
        {
            if (!char.IsDigit(c))
                return false;
        }
        return true;
    }

    private static bool ContainsStandaloneNumber(string haystack, string number)
    {
        int index = 0;
        while (true)
        {
            int found = haystack.IndexOf(number, index, StringComparison.Ordinal);
            if (found < 0)
                return false;

            // Bounds are checked against digits only, so "halo-3" or "(3)" match "3" but "360" or
            // "13" do not.
            bool leftOk = found == 0 || !char.IsDigit(haystack[found - 1]);
            int afterEnd = found + number.Length;
            bool rightOk = afterEnd >= haystack.Length || !char.IsDigit(haystack[afterEnd]);
            if (leftOk && rightOk)
                return true;

            // Restarting one character later also finds overlapping hits, e.g. "3" inside "33 3".
            index = found + 1;
        }
    }

    /// <summary>
    /// Highest score wins; ties broken by <c>HasLength == true</c>; any
    /// candidate below <see cref="MinAcceptableScore"/> is never returned —
    /// <c>null</c> instead, so a caller never auto-recommends a video it
    /// can't actually match to the game.
    /// </summary>
    internal static Candidate? PickBest(List<Candidate> candidates, string[] gameTokens)
    {
        Candidate? best = null;
        // Scores start at the threshold or above, so bestScore is only read once best is set.
        double bestScore = 0;

        foreach (var candidate in candidates)
        {
            var score = ScoreAgainstTitle(candidate.Title, gameTokens);
            // With a 0.6 threshold and a three-token name, two matching tokens (0.67) pass but one
            // (0.33) does not.
            if (score < MinAcceptableScore)
                continue;
            if (best is null || IsBetter(candidate, score, best, bestScore))
            {
                best = candidate;
                bestScore = score;
            }
        }

        return best;
    }

    /// <summary>
    /// Strict "<paramref name="candidate"/> beats
    /// <paramref name="currentBest"/>": higher score wins outright; on a
    /// score tie, a <see cref="Candidate.HasLength"/> video beats one
    /// without; otherwise the earlier candidate keeps the slot.
    /// </summary>
    private static bool IsBetter(Candidate candidate, double score, Candidate currentBest, double bestScore)
    {
        if (score != bestScore)
            return score > bestScore;
        if (candidate.HasLength != currentBest.HasLength)
            return candidate.HasLength;
        return false;
    }

    /// <summary>
    /// Scores every candidate and returns those scoring above zero, best
    /// first: by score, then view count, then <c>HasLength</c>, then
    /// original position.
    ///
    /// Only sorts a copy — never the caller's own list.
    /// </summary>
    internal static List<Candidate> RankAll(List<Candidate> candidates, string[] gameTokens)
    {
        var scored = new List<(Candidate Candidate, double Score, int OriginalIndex)>(candidates.Count);
        for (int i = 0; i < candidates.Count; i++)
        {
            var score = ScoreAgainstTitle(candidates[i].Title, gameTokens);
            // Zero scores are dropped, including any title missing a required number.
            if (score <= 0)
                continue;
            scored.Add((candidates[i], score, i));
        }

        // A null view count sorts as zero, and the original index makes the order deterministic
        // with List.Sort.
        scored.Sort((a, b) =>
        {
            if (a.Score != b.Score)
                return b.Score.CompareTo(a.Score);
            var aViews = a.Candidate.ViewCount ?? 0;
            var bViews = b.Candidate.ViewCount ?? 0;
            if (aViews != bViews)
                return bViews.CompareTo(aViews);
            if (a.Candidate.HasLength != b.Candidate.HasLength)
                return b.Candidate.HasLength.CompareTo(a.Candidate.HasLength);
            return a.OriginalIndex.CompareTo(b.OriginalIndex);
        });

        var result = new List<Candidate>(scored.Count);
        foreach (var entry in scored)
            result.Add(entry.Candidate);
        return result;
    }

    private static void FlushToken(StringBuilder current, List<string> tokens)
    {
        // Single letters such as "a" are dropped as noise, but a single digit is kept because it
        // often tells sequels apart.
        if (current.Length >= 2 || (current.Length == 1 && char.IsDigit(current[0])))
            tokens.Add(current.ToString());
        current.Clear();
    }

    internal sealed class Candidate
    {
        public Candidate(string videoId, string title, bool hasLength)
        {
            VideoId = videoId;
            Title = title;
            HasLength = hasLength;
        }

        public string VideoId { get; }
        public string Title { get; }
        public bool HasLength { get; }

        public string? ChannelName { get; set; }
        public string? ThumbnailUrl { get; set; }

        /// <summary>Display string (e.g. "1.2M views").</summary>
        public string? ViewCountText { get; set; }
        public long? ViewCount { get; set; }
    }
}
