/*
 * Holds a process-wide set of Steam app ids the signed-in user owns, refetched from the server
 * client only when the 20-minute window has lapsed. EnsureLoadedAsync checks freshness, takes a
 * one-slot semaphore, checks again, then fetches and swaps in a new set. Owns reads whichever set
 * is current without locking and returns false until a load succeeds. Every exception,
 * cancellation included, is swallowed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Pulse;

/// <summary>
/// The signed-in user's owned Steam library: set of owned app ids, cached briefly so
/// per-cover "already own" checks cost nothing.
/// </summary>
public sealed class PulseOwnedSteamAppsCache
{
    private static readonly TimeSpan Ttl = TimeSpan.FromMinutes(20);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private HashSet<string> _appIds = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _loadedUtc = DateTime.MinValue;

    private PulseOwnedSteamAppsCache()
    {
    }

    public static PulseOwnedSteamAppsCache Instance { get; } = new();

    public async Task EnsureLoadedAsync(CancellationToken ct = default)
    {
        try
        {
            // The first check skips the semaphore on the fast path. The second, after WaitAsync,
            // stops a queued caller from refetching what the caller ahead of it just loaded.
            if (IsFresh()) return;
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                if (IsFresh()) return;
                var client = App.Services?.GetService<SteamOwnedGamesClient>();
                if (client == null) return;
                var result = await client.GetOwnedGamesAsync(ct).ConfigureAwait(false);
                if (result is not { Ok: true, Games: not null })
                    return;
                var next = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in result.Games)
                {
                    if (g is null || g.AppId <= 0) continue;
                    next.Add(g.AppId.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                // An empty or all-invalid response keeps the previous set and timestamp. A set
                // with no ids is never fresh, so the next call fetches again.
                if (next.Count == 0) return;
                // The whole set is replaced rather than mutated. Owns copies the reference once,
                // so it sees either the old set or the new one, never a half-filled one.
                _appIds = next;
                _loadedUtc = DateTime.UtcNow;
            }
            finally
            {
                _gate.Release();
            }
        }
        catch
        {
            // Best-effort: per-cover checks fall back to false on errors.
        }
    }

    public bool Owns(string? steamAppId)
    {
        if (string.IsNullOrWhiteSpace(steamAppId))
            return false;
        var ids = _appIds;
        return ids.Count > 0 && ids.Contains(steamAppId.Trim());
    }

    private bool IsFresh() =>
        _appIds.Count > 0 && DateTime.UtcNow - _loadedUtc < Ttl;
}
