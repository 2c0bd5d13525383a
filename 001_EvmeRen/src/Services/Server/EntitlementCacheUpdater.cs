using System;
using System.Collections.Generic;

namespace EvmeRen.Services.Server;

/// <summary>
/// Lets the activation flow record a freshly-redeemed key in the L6DB2 cache
/// WITHOUT pulling the full snapshot.
///
/// Add appends the new key id to EntitlementKeys, and to OwnedKeys when that
/// list exists.
/// </summary>
public sealed class EntitlementCacheUpdater
{
    private readonly L6DB2Cache _cache;

    public EntitlementCacheUpdater(L6DB2Cache cache)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
    }

    /// <summary>
    /// Append <paramref name="serverKey"/> to the cached entitlement set.
    /// No-op if the cache is empty or the key is already present.
    /// </summary>
    public void Add(string serverKey)
    {
        if (string.IsNullOrEmpty(serverKey))
            return;

        // With no snapshot loaded there is nothing to append to, so the key is skipped and only
        // arrives with the next full snapshot.
        var current = _cache.Current;
        if (current == null)
            return;

        // EntitlementKeys is always updated (a missing list counts as empty);
        // OwnedKeys only when it exists.
        var changed = false;

        {
            // Ordinal comparison, so keys that differ only by case are kept as separate entries.
            var set = new HashSet<string>(current.EntitlementKeys ?? Array.Empty<string>(), StringComparer.Ordinal);
            if (set.Add(serverKey))
            {
                // Rebuild the array rather than mutating the cached one in place.
                var next = new string[set.Count];
                // Going through a HashSet drops any duplicates already in the list, and the order
                // of the rebuilt array is not guaranteed.
                set.CopyTo(next);
                current.EntitlementKeys = next;
                changed = true;
            }
        }

        // A null OwnedKeys stays null and is not created here.
        if (current.OwnedKeys != null)
        {
            var set = new HashSet<string>(current.OwnedKeys, StringComparer.Ordinal);
            if (set.Add(serverKey))
            {
                var next = new string[set.Count];
                set.CopyTo(next);
                current.OwnedKeys = next;
                changed = true;
            }
        }

        // Update the cache once per Add call, without notifying or persisting.
        if (changed)
        {
            // Called at most once per Add, and only when a list actually grew; re-adding an
            // existing key makes no update.
            _cache.Update(current, false, false);
        }
    }
}
