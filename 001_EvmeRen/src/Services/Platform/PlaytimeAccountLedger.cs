/*
 * Tracks a game's playtime per account in a dictionary on GameData, so copies of the same game
 * owned by several accounts add up instead of overwriting each other. Account keys come from
 * AccountKeyForGame or AccountKeyForCredentials as lowercased "id:…" or "name:…", falling back to
 * "unknown". Apply and MergeDuplicateAccountCopy write into that map, first seeding it from the
 * existing single total so that figure is kept, and then raise PlaytimeMinutes to the map's sum;
 * nothing here lowers the total. Rekey moves an entry when an account's key changes, and errors
 * are swallowed and reported as false or zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding;

namespace EvmeRen.Services.Platform
{
    public static class PlaytimeAccountLedger
    {
        /// <summary>
        /// Fallback key when no id or name is known; Normalize also maps blank keys to it, and
        /// Apply hands its minutes to the first real key that arrives.
        /// </summary>
        public const string UnknownAccountKey = "unknown";

        /// <summary>
        /// Prefers the platform-specific id over the username, so a Steam game with SteamAccountId
        /// " 123 " gives "id:123"; an exception from any getter also yields "unknown".
        /// </summary>
        public static string AccountKeyForGame(GameData game)
        {
            if (game == null) return UnknownAccountKey;
            try
            {
                string id = PerPlatformAccountId(game);
                if (!string.IsNullOrWhiteSpace(id)) return "id:" + id.Trim().ToLowerInvariant();
                string name = game.PlatformUsername;
                if (!string.IsNullOrWhiteSpace(name)) return "name:" + name.Trim().ToLowerInvariant();
            }
            catch { }
            return UnknownAccountKey;
        }

        /// <summary>
        /// Builds keys in the same shape as AccountKeyForGame so credential keys match game keys;
        /// the platform argument wins over creds.Platform, Epic uses AccountId and every other
        /// platform uses UserId.
        /// </summary>
        public static string AccountKeyForCredentials(string platform, PlatformCredentials creds)
        {
            if (creds == null) return UnknownAccountKey;
            try
            {
                string platformKey = (platform ?? creds.Platform ?? string.Empty).Trim();
                bool epic = string.Equals(platformKey, "Epic", StringComparison.OrdinalIgnoreCase);
                string id = epic ? creds.AccountId : creds.UserId;
                if (!string.IsNullOrWhiteSpace(id)) return "id:" + id.Trim().ToLowerInvariant();
                string name = creds.ProfileName;
                if (!string.IsNullOrWhiteSpace(name)) return "name:" + name.Trim().ToLowerInvariant();
            }
            catch { }
            return UnknownAccountKey;
        }

        /// <summary>
        /// The platform match is case-insensitive after trimming; an unlisted platform returns
        /// null, so the key falls back to the username.
        /// </summary>
        private static string PerPlatformAccountId(GameData g)
        {
            switch ((g.Platform ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "steam": return g.SteamAccountId;
                case "epic": return g.EpicUserId;
                case "gog": return g.GogUserId;
                case "xbox": return g.XboxAccountId;
                case "ea": return g.EaUserId;
                case "itch": return g.ItchUserId;
                case "battlenet": return g.BattleNetUserId;
                default: return null;
            }
        }

        /// <summary>
        /// Records minutes as the account's current reading, replacing rather than adding to it,
        /// and returns true only when the game's total rose.
        /// </summary>
        public static bool Apply(GameData game, string accountKey, double minutes)
        {
            if (game == null) return false;
            try
            {
                // Seeding runs before the minutes check, so even a call with zero minutes creates
                // and seeds the map.
                var map = EnsureSeeded(game);
                if (minutes <= 0) return false;
                string key = Normalize(accountKey);

                // The first real key adopts the "unknown" entry, which usually comes from seeding:
                // map {unknown:300} with Apply("id:a", 120) becomes {id:a:300}, so the old total
                // is not counted again under a second key.
                if (!string.Equals(key, UnknownAccountKey, StringComparison.Ordinal)
                    && !map.ContainsKey(key)
                    && map.TryGetValue(UnknownAccountKey, out double migrated))
                {
                    map.Remove(UnknownAccountKey);
                    if (migrated > minutes) minutes = migrated;
                }

                // Per-account readings only grow; a smaller or equal stale reading changes
                // nothing.
                if (map.TryGetValue(key, out double prev) && minutes <= prev) return false;
                map[key] = minutes;
                return RecomputeTotal(game);
            }
            catch { return false; }
        }

        /// <summary>
        /// Folds another account's copy of the same game into existing, placing playtime per
        /// account and keeping the larger achievement counts.
        /// </summary>
        public static bool MergeDuplicateAccountCopy(GameData existing, GameData incoming)
        {
            if (existing == null || incoming == null || ReferenceEquals(existing, incoming)) return false;
            bool changed = false;
            try
            {
                string key = AccountKeyForGame(incoming);
                double minutes = incoming.PlaytimeMinutes;
                if (minutes > 0)
                {
                    if (!string.Equals(key, UnknownAccountKey, StringComparison.Ordinal))
                    {
                        changed |= Apply(existing, key, minutes);
                    }
                    else if (minutes > existing.PlaytimeMinutes)
                    {
                        EnsureSeeded(existing);
                        existing.PlaytimeMinutes = minutes;
                        changed = true;
                    }
                }

                // A higher unlocked count also lifts the total count when that is higher, so
                // unlocked never ends up above a stale total.
                if (incoming.UnlockedAchievements > existing.UnlockedAchievements)
                {
                    existing.UnlockedAchievements = incoming.UnlockedAchievements;
                    if (incoming.TotalAchievements > existing.TotalAchievements)
                        existing.TotalAchievements = incoming.TotalAchievements;
                    changed = true;
                }
                else if (incoming.TotalAchievements > existing.TotalAchievements)
                {
                    existing.TotalAchievements = incoming.TotalAchievements;
                    changed = true;
                }
            }
            catch { }
            return changed;
        }

        /// <summary>
        /// Returns true whenever the old entry was removed, even if the new key kept its own larger
        /// value; the game's total is not recomputed.
        /// </summary>
        public static bool Rekey(GameData game, string oldAccountKey, string newAccountKey)
        {
            if (game == null) return false;
            try
            {
                string oldKey = Normalize(oldAccountKey);
                string newKey = Normalize(newAccountKey);
                if (string.Equals(oldKey, newKey, StringComparison.Ordinal)) return false;

                Dictionary<string, double> map = game.PlaytimeByAccount;
                if (map == null || !map.TryGetValue(oldKey, out double minutes)) return false;

                map.Remove(oldKey);
                // When both keys already exist the larger value wins: old 50 and new 80 leaves new
                // at 80.
                if (map.TryGetValue(newKey, out double existing) && existing >= minutes)
                    return true;

                map[newKey] = minutes;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// New maps compare keys ignoring case; seeding credits the whole current total to the
        /// game's own account key.
        /// </summary>
        private static Dictionary<string, double> EnsureSeeded(GameData game)
        {
            var map = game.PlaytimeByAccount;
            if (map == null)
            {
                map = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                game.PlaytimeByAccount = map;
            }
            if (map.Count == 0 && game.PlaytimeMinutes > 0)
            {
                map[AccountKeyForGame(game)] = game.PlaytimeMinutes;
            }
            return map;
        }

        /// <summary>
        /// Only positive entries are summed, and a smaller sum never lowers the total: total 500
        /// with a map summing to 420 stays 500 and returns false.
        /// </summary>
        private static bool RecomputeTotal(GameData game)
        {
            var map = game.PlaytimeByAccount;
            if (map == null || map.Count == 0) return false;

            double sum = 0;
            foreach (var v in map.Values) if (v > 0) sum += v;

            if (sum > game.PlaytimeMinutes)
            {
                game.PlaytimeMinutes = sum;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Trimmed and lowercased to match the keys built above; a blank or null key becomes
        /// "unknown".
        /// </summary>
        private static string Normalize(string accountKey)
        {
            string k = (accountKey ?? string.Empty).Trim();
            return k.Length == 0 ? UnknownAccountKey : k.ToLowerInvariant();
        }

        /// <summary>
        /// Counts only accounts with positive minutes; a null game or map gives 0.
        /// </summary>
        public static int ContributingAccountCount(GameData game)
        {
            try { return game?.PlaytimeByAccount?.Count(kv => kv.Value > 0) ?? 0; }
            catch { return 0; }
        }
    }
}
