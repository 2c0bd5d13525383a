/*
 * Builds a reordered copy of a feed snapshot: stories from the feed's Latest and Top lists and an
 * optional deeper pool are merged by Id and sorted newest first. The newest PinnedFresh stay at
 * the head, and the remainder is cycled so that each offset puts a different story right after the
 * pinned block. Latest and Top of the result are both prefixes of that one ordering.
 */
using System;
using System.Collections.Generic;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse;

/// <summary>
/// Keeps the freshest stories pinned and rotates the rest of the pool by an offset.
/// </summary>
public static class PulseStoryRotation
{
    public const int PinnedFresh = 6;
    public const int PageSize = 60;

    /// <summary>
    /// Returns the input snapshot itself when it is null or when there are fewer than eight usable
    /// unique stories; otherwise returns a new snapshot that shares every other field with the
    /// input.
    /// </summary>
    public static PulseFeedSnapshot? Rotate(
        PulseFeedSnapshot? feed,
        IReadOnlyList<PulseWireStory>? deepPool,
        int offset)
    {
        if (feed == null)
            return feed;

        var all = MergeById(feed, deepPool);
        if (all.Count <= PinnedFresh + 1)
            return feed;

        all.Sort((a, b) => b.PublishedUtc.CompareTo(a.PublishedUtc));
        var pinned = Math.Min(PinnedFresh, all.Count);
        var rotating = all.Count - pinned;
        if (rotating <= 1)
            return feed;

        var ordered = new List<PulseWireStory>(all.Count);
        for (var i = 0; i < pinned; i++)
            ordered.Add(all[i]);
        // The double modulo keeps negative offsets in range: with 4 rotating stories and offset
        // -1, start is (-1 + 4) % 4 = 3, so the rotating block begins with its last story and
        // wraps to the first.
        var start = (offset % rotating + rotating) % rotating;
        for (var i = 0; i < rotating; i++)
            ordered.Add(all[pinned + (start + i) % rotating]);

        var rotated = new PulseFeedSnapshot
        {
            Ticker = feed.Ticker,
            YourGames = feed.YourGames,
            FreeGames = feed.FreeGames,
            Deals = feed.Deals,
            Coupons = feed.Coupons,
            GenreTrends = feed.GenreTrends,
            Targeted = feed.Targeted,
            ServerUtc = feed.ServerUtc,
            ReceivedUtc = feed.ReceivedUtc,
            Hero = feed.Hero,
            Latest = Take(ordered, PageSize)
        };
        rotated.Top = Take(ordered, Math.Min(ordered.Count, 24));
        return rotated;
    }

    private static List<PulseWireStory> MergeById(PulseFeedSnapshot feed, IReadOnlyList<PulseWireStory>? deepPool)
    {
        var seen = new HashSet<long>();
        var all = new List<PulseWireStory>();

        void AddUnique(IReadOnlyList<PulseWireStory>? source)
        {
            if (source == null)
                return;
            foreach (var story in source)
            {
                if (story == null || string.IsNullOrWhiteSpace(story.Link))
                    continue;
                // HashSet.Add returns false for an Id already seen, so the first copy wins in the
                // order Latest, Top, deep pool.
                if (!seen.Add(story.Id))
                    continue;
                all.Add(story);
            }
        }

        AddUnique(feed.Latest);
        AddUnique(feed.Top);
        AddUnique(deepPool);
        return all;
    }

    private static List<PulseWireStory> Take(List<PulseWireStory> source, int count)
    {
        if (count >= source.Count)
            return new List<PulseWireStory>(source);
        var result = new List<PulseWireStory>(count);
        for (var i = 0; i < count; i++)
            result.Add(source[i]);
        return result;
    }
}
