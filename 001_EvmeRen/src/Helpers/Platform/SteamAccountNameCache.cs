using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EvmeRen.Helpers.Platform
{
    /// <summary>
    /// Profile names and avatars of the linked Steam accounts by SteamID64, for labelling games
    /// and account groups. Seeded from stored rows, overwritten by live fetches, and filled for
    /// unknown ids from the public profile.
    /// </summary>
    public static class SteamAccountNameCache
    {
        private static readonly ConcurrentDictionary<string, (string Name, string Avatar)> Entries = new(StringComparer.Ordinal);

        /// <summary>Raised after names were added or changed.</summary>
        public static event Action? NamesUpdated;

        /// <summary>Fills an id only where nothing is known yet (stored rows never override a live fetch).</summary>
        public static void Seed(string? steamId, string? name, string? avatar)
        {
            string id = (steamId ?? string.Empty).Trim();
            if (id.Length == 0 || string.IsNullOrWhiteSpace(name)) return;
            if (Entries.TryAdd(id, (name.Trim(), (avatar ?? string.Empty).Trim()))) Raise();
        }

        /// <summary>A live value: replaces what was known (a blank avatar keeps the previous one).</summary>
        public static void SeedFetched(string? steamId, string? name, string? avatar)
        {
            string id = (steamId ?? string.Empty).Trim();
            if (id.Length == 0 || string.IsNullOrWhiteSpace(name)) return;
            string newAvatar = string.IsNullOrWhiteSpace(avatar) && Entries.TryGetValue(id, out var old) ? old.Avatar : (avatar ?? string.Empty).Trim();
            var value = (name.Trim(), newAvatar);
            if (Entries.TryGetValue(id, out var existing) && existing == value) return;
            Entries[id] = value;
            Raise();
        }

        public static string? TryGet(string? steamId)
            => Entries.TryGetValue((steamId ?? string.Empty).Trim(), out var e) && e.Name.Length > 0 ? e.Name : null;

        public static string? TryGetAvatar(string? steamId)
            => Entries.TryGetValue((steamId ?? string.Empty).Trim(), out var e) && e.Avatar.Length > 0 ? e.Avatar : null;

        /// <summary>Fetches the public profile of every id without a name; true when any name was added.</summary>
        public static async Task<bool> EnsureNamesAsync(IEnumerable<string>? steamIds)
        {
            if (steamIds == null) return false;
            bool added = false;
            var manager = new Services.Platform.SteamManager();
            foreach (string id in steamIds.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => i.Trim()).Distinct().ToList())
            {
                if (TryGet(id) != null) continue;
                try
                {
                    var summary = await manager.FetchSteamPlayerSummaryAsync(id).ConfigureAwait(false);
                    if (summary == null || string.IsNullOrWhiteSpace(summary.ProfileName)) continue;
                    Entries[id] = (summary.ProfileName.Trim(), summary.AvatarUrl ?? string.Empty);
                    added = true;
                }
                catch { }
            }
            if (added) Raise();
            return added;
        }

        private static void Raise()
        {
            try { NamesUpdated?.Invoke(); } catch { }
        }
    }
}
