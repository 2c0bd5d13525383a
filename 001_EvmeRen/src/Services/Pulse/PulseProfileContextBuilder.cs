using System;
using System.Collections.Generic;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Services.Pulse;

/// <summary>
/// Builds a PulseRelevanceScorer.Context from this device's EvmeRen library + sync history.
/// Pure data transformation — no I/O, safe to run on a background thread.
/// </summary>
public static class PulseProfileContextBuilder
{
    /// <param name="library">Device library. Only INSTALLED entries become "Installed" signal — status is a device fact.</param>
    /// <param name="history">Sync history. Presence (owned) is traveling cloud state; "installed" there would be stale on this device.</param>
    /// <param name="wishlistTitles">Wishlist titles (may be null).</param>
    /// <param name="profile">Account taste profile.</param>
    /// <param name="isRead">Read-state lookup.</param>
    public static PulseRelevanceScorer.Context Build(
        IReadOnlyList<GameData>? library,
        IReadOnlyList<GameData>? history,
        IEnumerable<string>? wishlistTitles,
        PulseTasteProfile? profile,
        Func<string, bool> isRead)
    {
        var installed = new HashSet<string>(StringComparer.Ordinal);
        var owned = new HashSet<string>(StringComparer.Ordinal);
        var genres = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var makers = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // Library goes first so its genres and makers win for titles that appear in both lists.
        AddGames(library, trustInstalled: true, installed, owned, genres, makers);
        AddGames(history, trustInstalled: false, installed, owned, genres, makers);

        var wish = new HashSet<string>(StringComparer.Ordinal);
        if (wishlistTitles != null)
        {
            foreach (var title in wishlistTitles)
            {
                var norm = PulseTitleKey.Normalize(title);
                if (norm.Length > 0) wish.Add(norm);
            }
        }

        return new PulseRelevanceScorer.Context
        {
            Installed = installed,
            Library = owned,
            Wishlist = wish,
            Profile = profile,
            GenresByTitle = genres,
            MakersByTitle = makers,
            IsRead = isRead,
        };
    }

    private static void AddGames(
        IReadOnlyList<GameData>? source,
        bool trustInstalled,
        HashSet<string> installed,
        HashSet<string> owned,
        Dictionary<string, List<string>> genres,
        Dictionary<string, List<string>> makers)
    {
        if (source == null) return;
        foreach (var g in source)
        {
            if (g == null) continue;
            var key = PulseTitleKey.Normalize(g.Name);
            if (key.Length == 0) continue;

            // Every titled entry in either list counts as owned, whatever its status.
            owned.Add(key);

            if (trustInstalled && string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
            {
                // Only this device's library truth — history "Installed" may be from another PC.
                installed.Add(key);
            }

            // The first entry seen for a title keeps its genres; later duplicates never add to or
            // replace them.
            if (!genres.ContainsKey(key))
            {
                var g2 = PulseTasteProfileService.SplitGenres(g.Genre);
                if (g2.Count > 0) genres[key] = g2;
            }

            if (!makers.ContainsKey(key))
            {
                var m = new List<string>();
                // Developer comes before publisher, and both are kept even when they are the same
                // name.
                if (!string.IsNullOrWhiteSpace(g.Developer)) m.Add(g.Developer.Trim());
                if (!string.IsNullOrWhiteSpace(g.Publisher)) m.Add(g.Publisher.Trim());
                if (m.Count > 0) makers[key] = m;
            }
        }
    }
}
