using System;
using EvmeRen.Models;
using EvmeRen.Services.Speedrun;

namespace EvmeRen.Helpers;

/// <summary>
/// Read-only personal-best lookup against the loaded
/// <see cref="SpeedrunTargetService"/> cache.
/// </summary>
public static class SpeedrunPbLookup
{
    /// <summary>
    /// A plain flag with no lock; concurrent first calls may both start a load, which
    /// EnsureLoadedAsync then receives twice.
    /// </summary>
    private static bool _loadKicked;

    private static SpeedrunTargetService? Service
    {
        get
        {
            try
            {
                return App.Services?.GetService<SpeedrunTargetService>();
            }
            catch
            {
                return null;
            }
        }
    }

    public static void EnsureWarm()
    {
        if (_loadKicked) return;
        _loadKicked = true;
        var svc = Service;
        // Cleared when the service is not registered yet, so a later call can try again.
        if (svc is null) { _loadKicked = false; return; }

        try
        {
            _ = svc.EnsureLoadedAsync();
        }
        catch
        {
        }
    }

    public static bool TryGetPb(string? targetId, out long pbMs)
    {
        pbMs = 0;
        // Bare prefixes are rejected before any service work; these are what PcTargetId and
        // RomTargetId produce from null input.
        if (IsMalformedTargetId(targetId)) return false;
        EnsureWarm();
        var svc = Service;
        // False both when the cache is still loading and when no PB exists; the first call usually
        // misses until the warm-up finishes.
        return svc != null && svc.TryGetPb(targetId, out pbMs);
    }

    /// <summary>True for placeholder/partial ids that are not real targets (e.g. pc: with no key).</summary>
    public static bool IsMalformedTargetId(string? targetId)
    {
        if (string.IsNullOrWhiteSpace(targetId)) return true;
        var tid = targetId.Trim();

        return string.Equals(tid, "pc:", StringComparison.OrdinalIgnoreCase)
            || string.Equals(tid, "rom:", StringComparison.OrdinalIgnoreCase);
    }

    public static bool HasPb(string? targetId) => TryGetPb(targetId, out _);

    /// <summary>
    /// Badge text when a PB is known, otherwise null (the card shows nothing).
    /// </summary>
    public static string? GetPbText(string? targetId) =>
        TryGetPb(targetId, out var pb) ? "PB " + SpeedrunTimeFormat.Format(pb) : null;

    public static string PcTargetId(string? gameId) => "pc:" + (gameId ?? string.Empty);

    /// <summary>PC target id from a library row: id, then app id, then executable path, then name.</summary>
    public static string PcTargetId(GameData? game)
    {
        // Returns the bare prefix, which IsMalformedTargetId rejects.
        if (game == null) return "pc:";
        // The order is fixed: changing it would change the ids of existing rows and orphan their
        // stored PBs. A row with no fields becomes "pc:name:", which counts as well formed.
        var key = !string.IsNullOrWhiteSpace(game.ID)
            ? game.ID!
            : !string.IsNullOrWhiteSpace(game.AppId)
                ? "appid:" + game.AppId!
                : !string.IsNullOrWhiteSpace(game.PrimaryExecutablePath)
                    ? "exe:" + game.PrimaryExecutablePath!
                    : "name:" + (game.Name ?? string.Empty);
        return "pc:" + key;
    }

    public static string RomTargetId(string? romId) => "rom:" + (romId ?? string.Empty);
}
