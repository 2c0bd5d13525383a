/*
 * Keeps a process-wide, lock-guarded cache of per-conversation flags (pinned, mute expiry,
 * forced-unread), keyed by public id. Refresh rebuilds the whole cache from a list and Apply
 * overwrites one entry; both raise Changed afterwards. The query methods read under the same lock
 * and answer false or null for an empty or unknown id.
 */
using EvmeRen.Models.Social;

namespace EvmeRen.Helpers.Social;

public static class ConversationStateRegistry
{
    private sealed class State
    {
        public bool Pinned;
        public DateTime? MutedUntilUtc;
        public bool ForcedUnread;
    }

    private static readonly object Gate = new();
    /// <summary>
    /// Ordinal case-insensitive keys, so "AbC" and "abc" share one entry.
    /// </summary>
    private static readonly Dictionary<string, State> Map = new(StringComparer.OrdinalIgnoreCase);

    public static event Action? Changed;

    /// <summary>Replace all state from a fresh conversation list.</summary>
    public static void Refresh(IReadOnlyList<Conversation>? conversations)
    {
        lock (Gate)
        {
            // Cleared first so conversations missing from the new list lose their state; a null
            // list leaves the cache empty.
            Map.Clear();
            if (conversations != null)
            {
                foreach (Conversation c in conversations)
                {
                    // Entries without an id are skipped; with duplicate ids the last one in the
                    // list wins.
                    if (string.IsNullOrEmpty(c.PublicId)) continue;
                    Map[c.PublicId] = new State
                    {
                        Pinned = c.Pinned,
                        MutedUntilUtc = c.MutedUntilUtc,
                        ForcedUnread = c.ForcedUnread,
                    };
                }
            }
        }
        // Raised after the lock is released, so handlers never run while Gate is held.
        Raise();
    }

    /// <summary>Merge a single conversation update.</summary>
    public static void Apply(Conversation? c)
    {
        if (c == null || string.IsNullOrEmpty(c.PublicId)) return;
        lock (Gate)
        {
            // The whole entry is replaced, not merged field by field.
            Map[c.PublicId] = new State
            {
                Pinned = c.Pinned,
                MutedUntilUtc = c.MutedUntilUtc,
                ForcedUnread = c.ForcedUnread,
            };
        }
        Raise();
    }

    public static bool IsPinned(string? publicId)
    {
        if (string.IsNullOrEmpty(publicId)) return false;
        lock (Gate) return Map.TryGetValue(publicId, out State? s) && s.Pinned;
    }

    public static bool IsMuted(string? publicId)
    {
        if (string.IsNullOrEmpty(publicId)) return false;
        lock (Gate)
        {
            if (!Map.TryGetValue(publicId, out State? s)) return false;
            // Muted only while the stored expiry is still ahead of UtcNow: an expiry of 10:00
            // checked at 10:05 gives false, though MutedUntil still returns 10:00.
            return s.MutedUntilUtc.HasValue && s.MutedUntilUtc.Value > DateTime.UtcNow;
        }
    }

    public static DateTime? MutedUntil(string? publicId)
    {
        if (string.IsNullOrEmpty(publicId)) return null;
        lock (Gate) return Map.TryGetValue(publicId, out State? s) ? s.MutedUntilUtc : null;
    }

    public static bool IsForcedUnread(string? publicId)
    {
        if (string.IsNullOrEmpty(publicId)) return false;
        lock (Gate) return Map.TryGetValue(publicId, out State? s) && s.ForcedUnread;
    }

    public static int ForcedUnreadCount()
    {
        lock (Gate) return Map.Values.Count(s => s.ForcedUnread);
    }

    private static void Raise()
    {
        // A throwing handler is swallowed here, and any handlers after it in the invocation list
        // are not called for this change.
        try { Changed?.Invoke(); } catch { }
    }
}
