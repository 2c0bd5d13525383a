using System;
using System.Collections.Generic;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models;

namespace EvmeRen.Services.Pulse;

/// <summary>
/// Decides whether a recommendation is something the user already owns, by matching it
/// against their merged EvmeRen library + sync history (installed AND
/// owned-but-not-installed).
///
/// Matching is deliberately conservative: a false "you already own this" loses the card,
/// so we only fire on strong equality — Steam App ID, exact normalized title, or the
/// same base game by core title tokens.
/// </summary>
public sealed class PulseOwnershipMatcher
{
    /// <summary>Outcome of a check.</summary>
    public readonly struct Result
    {
        public Result(bool owned, string platformToken)
        {
            Owned = owned;
            PlatformToken = platformToken ?? string.Empty;
        }

        public bool Owned { get; }
        public string PlatformToken { get; }

        public static readonly Result No = new(false, string.Empty);
    }

    private sealed class Index
    {
        public readonly Dictionary<string, string> ByTitle = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> ByAppId = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<(HashSet<string> Tokens, string Platform)> BaseGameEntries = new();

        public static readonly Index Empty = new();
    }

    private Index _index = Index.Empty;
    private bool _built;

    // The index depends only on library content, so it is cached keyed by a content
    // fingerprint and rebuilt only when that content changes.
    private static readonly object _cacheGate = new();
    private static Index? _cachedIndex;
    private static ulong _cachedFingerprint;
    private static bool _hasCached;

    public void Load(IReadOnlyList<GameData> library, IReadOnlyList<GameData> history)
    {
        var fingerprint = Fingerprint(library, history);

        lock (_cacheGate)
        {
            // Matching fingerprints reuse the shared index built by any instance, skipping the
            // rebuild.
            if (_hasCached && _cachedIndex is not null && _cachedFingerprint == fingerprint)
            {
                _index = _cachedIndex;
                _built = true;
                return;
            }
        }

        // Building happens outside the lock so other Loads are not blocked; two concurrent misses
        // may each build, and the last one stored wins.
        var index = Build(library, history);

        lock (_cacheGate)
        {
            _cachedIndex = index;
            _cachedFingerprint = fingerprint;
            _hasCached = true;
            _index = index;
            _built = true;
        }
    }

    private const ulong FnvPrime = 1099511628211UL;

    private static Index Build(IReadOnlyList<GameData> library, IReadOnlyList<GameData> history)
    {
        var index = new Index();
        Add(index, library);
        Add(index, history);
        return index;
    }

    private static void Add(Index index, IReadOnlyList<GameData>? source)
    {
        if (source == null) return;
        foreach (var g in source)
        {
            if (g == null) continue;
            var platform = g.Platform ?? string.Empty;

            var norm = PulseTitleKey.Normalize(g.Name);
            // The first entry for a title wins, and the library is added before history, so the
            // library's platform is the one reported.
            if (norm.Length > 0 && !index.ByTitle.ContainsKey(norm))
                index.ByTitle[norm] = platform;

            // A non-Steam tool that happens to carry a numeric ID (e.g. Ryujinx) must not
            // poison the App ID map used to decide Steam ownership.
            var appId = g.AppId ?? string.Empty;
            if (appId.Length > 0
                && platform.Equals("Steam", StringComparison.OrdinalIgnoreCase)
                && !index.ByAppId.ContainsKey(appId))
            {
                index.ByAppId[appId] = platform;
            }

            var tokens = PulseOwnershipMatch.CoreTokens(g.Name);
            if (tokens.Count > 0)
                index.BaseGameEntries.Add((tokens, platform));
        }
    }

    // FNV-1a over exactly the fields Add() reads (Name/Platform/AppId, in list order), so
    // any change that would alter the built index also alters the fingerprint. Allocation-free
    // — runs on every Load, including the cache-hit path.
    private static ulong Fingerprint(IReadOnlyList<GameData>? library, IReadOnlyList<GameData>? history)
    {
        var h = 14695981039346656037UL;
        h = MixList(h, library);
        h = MixList(h, history);
        return h;
    }

    private static ulong MixList(ulong h, IReadOnlyList<GameData>? source)
    {
        // Null (library not loaded) and empty are distinct states; the sentinel keeps them
        // from colliding with a list of null entries.
        if (source == null) return MixNumber(h, unchecked((ulong)-1));
        // The count goes in first so lists that differ only in where one ends and the next begins
        // hash differently.
        h = MixNumber(h, (ulong)source.Count);
        foreach (var g in source)
        {
            if (g == null)
            {
                // A null entry mixes in its own marker so it differs from an entry with all-null
                // fields.
                h = MixNumber(h, unchecked((ulong)-2));
                continue;
            }
            h = MixString(h, g.Name);
            h = MixString(h, g.Platform);
            h = MixString(h, g.AppId);
        }
        return h;
    }

    private static ulong MixString(ulong h, string? s)
    {
        if (s != null)
        {
            unchecked
            {
                for (var i = 0; i < s.Length; i++)
                {
                    h ^= s[i];
                    h *= FnvPrime;
                }
            }
        }
        // Field separator so ("ab","") and ("a","b") can't produce the same byte sequence.
        unchecked
        {
            h ^= 0x1F;
            h *= FnvPrime;
        }
        return h;
    }

    private static ulong MixNumber(ulong h, ulong value)
    {
        unchecked
        {
            for (var i = 0; i < 8; i++)
            {
                h ^= (value >> (i * 8)) & 0xFF;
                h *= FnvPrime;
            }
        }
        return h;
    }

    /// <summary>Decides whether the card should be marked "You Already Own".</summary>
    public Result Check(string? title, string? steamAppId, bool serverSaysOwned)
    {
        var local = CheckLocal(title, steamAppId);
        // A local match is returned first because it carries the platform; the server flag alone
        // cannot say which store.
        if (local.Owned) return local;

        // Server-only fallback when the local index found no match.
        if (serverSaysOwned)
        {
            // Avoid guessing Steam when we have no idea which store applies.
            return new Result(true, string.Empty);
        }

        return Result.No;
    }

    /// <summary>
    /// Ownership from this device's library/history only — never server columns.
    /// Use for the cover pin so a library scan or EvmeRen Server URL switch reflects
    /// immediately.
    /// </summary>
    public Result CheckLocal(string? title, string? steamAppId)
    {
        // Before Load runs, every check answers not owned.
        if (!_built) return Result.No;

        var idx = _index;

        // Order is App ID, then exact normalized title, then base-game token sweep; the first hit
        // decides the platform shown.
        if (!string.IsNullOrWhiteSpace(steamAppId)
            && idx.ByAppId.TryGetValue(steamAppId.Trim(), out var byApp))
        {
            return new Result(true, byApp);
        }

        var norm = PulseTitleKey.Normalize(title);
        if (norm.Length > 0 && idx.ByTitle.TryGetValue(norm, out var byTitle))
        {
            return new Result(true, byTitle);
        }

        var sweepTokens = PulseOwnershipMatch.CoreTokens(title);
        if (sweepTokens.Count > 0)
        {
            // The sweep is linear over every indexed game, so it runs only when the two cheaper
            // lookups miss.
            foreach (var entry in idx.BaseGameEntries)
            {
                if (PulseOwnershipMatch.SameBaseGame(sweepTokens, entry.Tokens))
                    return new Result(true, entry.Platform);
            }
        }

        return Result.No;
    }

    public static string OwnedChipText(string? platformToken)
    {
        if (string.IsNullOrWhiteSpace(platformToken))
            return PulseOwnershipMatcher.Tr("You already have this");
        var display = PlatformDisplayNameConverter.ToDisplayName(platformToken);
        // A platform token with no display name falls back to the generic text rather than showing
        // an empty store name.
        if (string.IsNullOrWhiteSpace(display))
            return PulseOwnershipMatcher.Tr("You already have this");
        return string.Format(PulseOwnershipMatcher.Tr("You own this on {0}"), display);
    }

    internal static string Tr(string s) => LocalizationManager.Instance[s];
}
