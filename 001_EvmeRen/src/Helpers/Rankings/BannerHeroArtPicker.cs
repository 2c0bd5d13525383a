using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Rankings;

/// <summary>
/// Full-bleed hero art for the Rankings banner — a random sample of the
/// user's own library, drawn once per process and then reused.
///
/// Every candidate comes from the main window's game list. With an empty
/// library the picker returns nothing and the banner falls back to its
/// generic artwork.
///
/// Each game contributes its BEST image (hero first, then cover and
/// background as fallbacks) and at most one per game, so the sample is
/// diverse rather than three faces of one title. Only files that actually
/// exist on disk qualify.
///
/// Picks favour games the user actually plays: the pool is the pinned and
/// most-played games (by playtime, then launch count) that have art, shuffled.
/// </summary>
public static class BannerHeroArtPicker
{
    /// <summary>How many games' art is drawn into the cached pick.</summary>
    private const int PoolSize = 24;

    /// <summary>
    /// Guards _cached so that two threads making the first call draw only one pick.
    /// </summary>
    private static readonly object Gate = new();
    private static IReadOnlyList<string>? _cached;

    /// <summary>
    /// Up to <paramref name="count"/> distinct existing files, each from a
    /// different game. The first call draws a fresh random pick and caches it;
    /// every later call is sliced off the same cached pick.
    /// </summary>
    public static IReadOnlyList<string> ForCurrentUser(int count)
    {
        if (count <= 0)
            return Array.Empty<string>();

        lock (Gate)
        {
            // An empty library caches nothing, so a later call tries again once the games have
            // loaded.
            if (_cached == null)
            {
                var games = CurrentLibrary();
                if (games.Count == 0)
                    return Array.Empty<string>(); // empty library: no borrowed art
                _cached = Choose(games, PoolSize);
            }

            // Every call slices the same shuffled list, so smaller counts get a prefix of larger
            // ones and the banner stays stable during the process.
            return _cached.Count > count
                ? _cached.Take(count).ToList()
                : _cached;
        }
    }

    /// <summary>
    /// A snapshot of the main window's game list, or empty when it isn't
    /// available yet.
    /// </summary>
    private static IReadOnlyList<GameData> CurrentLibrary()
    {
        try
        {
            // Reads the window and its game list, so this is expected to run on the UI thread.
            var main = Application.Current?.MainWindow as MainWindow;
            if (main != null && main.ViewModel?.Games != null)
                return main.ViewModel.Games.ToList();
        }
        catch
        {
        }

        return Array.Empty<GameData>();
    }

    /// <summary>
    /// Weighted, shuffled pick of distinct games from
    /// <paramref name="games"/>, each reduced to its best single image.
    /// </summary>
    public static IReadOnlyList<string> Choose(IEnumerable<GameData> games, int count)
    {
        if (games == null || count <= 0)
            return Array.Empty<string>();

        List<(GameData Game, bool Pinned, double Minutes, int Launches)> ranked;
        try
        {
            // Pinned games first, then playtime, then launches; a getter that throws counts as
            // false or 0 instead of dropping the game.
            ranked = games
                .Where(g => g != null)
                .Select(g => (g, PinnedOf(g), MinutesOf(g), LaunchesOf(g)))
                .OrderByDescending(x => x.Item2)
                .ThenByDescending(x => x.Item3)
                .ThenByDescending(x => x.Item4)
                .ToList();
        }
        catch
        {
            return Array.Empty<string>();
        }

        // The pool never holds fewer than 24, so a small count still draws from a varied top
        // group.
        var poolSize = Math.Max(count, PoolSize);
        var portraits = new List<string>(poolSize);
        var seenPortraits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in ranked)
        {
            if (portraits.Count >= poolSize)
                break;
            var art = BestArt(item.Game);
            if (string.IsNullOrWhiteSpace(art))
                continue;
            // Games sharing an image file are counted once, compared ignoring case.
            if (!seenPortraits.Add(art))
                continue;
            portraits.Add(art);
        }

        if (portraits.Count == 0)
            return Array.Empty<string>();

        // Fisher-Yates: the sample is unpredictable.
        var rng = new Random();
        // Fisher-Yates over the ranked pool only; ranking decides who gets in, and shuffling
        // decides the order.
        for (var i = portraits.Count - 1; i > 0; i--)
        {
            var j = rng.Next(i + 1);
            (portraits[i], portraits[j]) = (portraits[j], portraits[i]);
        }

        return portraits.Count <= count ? portraits : portraits.Take(count).ToList();
    }

    private static bool PinnedOf(GameData game)
    {
        try { return game.IsPinned; } catch { return false; }
    }

    private static double MinutesOf(GameData game)
    {
        try { return game.EffectivePlaytimeMinutes; } catch { return 0; }
    }

    private static int LaunchesOf(GameData game)
    {
        try { return game.LaunchCount; } catch { return 0; }
    }

    /// <summary>
    /// The game's single best existing image: hero art, then portrait and
    /// cover art, then landscape background/header fallbacks.
    /// </summary>
    private static string? BestArt(GameData game)
    {
        foreach (var candidate in ArtCandidates(game))
        {
            var real = ResolveExisting(candidate);
            if (real != null)
                return real;
        }

        return null;
    }

    /// <summary>
    /// Every image path for the game, in order of preference: hero (stored
    /// path, then hero.* in the game's art folders), portrait.*, the custom
    /// and stored covers, backgrounds (custom, then background.* / wide.*,
    /// then stored), header and landscape images.
    /// <see cref="ResolveExisting"/> filters the missing ones.
    /// </summary>
    private static IEnumerable<string?> ArtCandidates(GameData game)
    {
        // The folders are computed once and reused for every yield below.
        var dirs = ArtFolders(game.Name);

        yield return game.HeroImagePath;
        foreach (var dir in dirs)
        {
            yield return Path.Combine(dir, "hero.jpg");
            yield return Path.Combine(dir, "hero.png");
        }
        foreach (var dir in dirs)
        {
            yield return Path.Combine(dir, "portrait.jpg");
            yield return Path.Combine(dir, "portrait.png");
        }
        yield return game.CustomCoverImagePath;
        yield return game.CoverImagePath;
        yield return game.CustomBackgroundImagePath;
        foreach (var dir in dirs)
        {
            yield return Path.Combine(dir, "background.jpg");
            yield return Path.Combine(dir, "background.png");
            yield return Path.Combine(dir, "wide.jpg");
            yield return Path.Combine(dir, "wide.png");
        }
        yield return game.BackgroundImagePath;
        yield return game.HeaderImagePath;
        yield return game.LandscapeImagePath;
    }

    /// <summary>
    /// The game's art folders under img\{name}: the global data folder's one
    /// first, then the player data folder's one. Invalid file-name characters
    /// are replaced by "_"; empty when the name turns up nothing.
    /// </summary>
    private static IReadOnlyList<string> ArtFolders(string gameName)
    {
        if (string.IsNullOrWhiteSpace(gameName))
            return Array.Empty<string>();

        string safeName;
        try
        {
            // Each invalid character is replaced by "_", e.g. "Half-Life: Alyx" becomes
            // "Half-Life_ Alyx".
            safeName = string.Join("_", gameName.Split(Path.GetInvalidFileNameChars()));
            if (string.IsNullOrWhiteSpace(safeName))
                return Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }

        var folders = new List<string>(2);
        try
        {
            folders.Add(Path.Combine(SettingsService.GetGlobalDataFolderPath(), "img", safeName));
        }
        catch
        {
        }
        try
        {
            var player = Path.Combine(SettingsService.GetDataFolderPath(), "img", safeName);
            // When both data folders resolve to the same path, it is listed only once.
            if (!folders.Contains(player, StringComparer.OrdinalIgnoreCase))
                folders.Add(player);
        }
        catch
        {
        }

        return folders;
    }

    private static string? ResolveExisting(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        try
        {
            if (File.Exists(path))
                return Path.GetFullPath(path);
            // A relative path is tried first against the working directory, then against the app
            // folder.
            var baseRelative = Path.Combine(AppContext.BaseDirectory, path);
            if (File.Exists(baseRelative))
                return Path.GetFullPath(baseRelative);
        }
        catch
        {
        }
        return null;
    }
}
