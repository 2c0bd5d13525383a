using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Remembers whether each detail section is expanded (true) or collapsed (false).
    /// Keyed per game (ID / AppId / exe / name), so the state persists across game
    /// switches and app restarts. Stored as encrypted JSON in the data folder.
    /// </summary>
    public static class DetailCardCollapseService
    {
        public const string CardNews = "news";
        public const string CardArticle = "article";
        public const string CardImages = "images";
        public const string CardAchievements = "achievements";

        // Resolved through SettingsService so it goes wherever the data folder points.
        private static string FilePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), "DK9WV.sysdat");

        private static readonly object _lock = new();
        // Maps a per-game key → cardId → IsExpanded.
        private static Dictionary<string, Dictionary<string, bool>>? _map;

        /// <summary>Per-game key prefix — ID first, then AppId, executable path and name.</summary>
        public static string KeyFor(GameData? game)
        {
            // A null game yields an empty key, which callers treat as "use the default, never
            // store".
            if (game == null) return string.Empty;
            try
            {
                // Key precedence is ID, then AppId, then exe path, then name. The prefixes keep an
                // AppId of "123" from colliding with an ID of "123". Exe paths and names are
                // lower-cased, so keys are case-insensitive.
                if (!string.IsNullOrWhiteSpace(game.ID))
                    return game.ID.Trim();
                if (!string.IsNullOrWhiteSpace(game.AppId))
                    return "appid:" + game.AppId.Trim();
                if (!string.IsNullOrWhiteSpace(game.PrimaryExecutablePath))
                    return "exe:" + game.PrimaryExecutablePath.Trim().ToLowerInvariant();
                return "name:" + (game.Name ?? string.Empty).Trim().ToLowerInvariant();
            }
            catch
            {
                return "name:" + (game.Name ?? string.Empty).Trim().ToLowerInvariant();
            }
        }

        /// <summary>
        /// Achievements start collapsed on first open (the list can be long); every other
        /// card starts expanded. Only returned when no saved state exists for the key/card.
        /// </summary>
        public static bool DefaultCollapsed(string cardId) =>
            !string.Equals(cardId, CardAchievements, StringComparison.OrdinalIgnoreCase);

        /// <summary>Returns the remembered IsExpanded for this game + card, or the default if unset.</summary>
        public static bool IsCollapsed(GameData? game, string cardId)
        {
            // An empty card id returns false without touching the file.
            if (string.IsNullOrEmpty(cardId)) return false;
            var key = KeyFor(game);
            // Games with no usable key fall back to the default and are never looked up.
            if (string.IsNullOrEmpty(key)) return DefaultCollapsed(cardId);
            lock (_lock)
            {
                EnsureLoaded();
                // The stored value wins over the default whenever one exists for this key and
                // card.
                if (_map!.TryGetValue(key, out var perCard) && perCard != null &&
                    perCard.TryGetValue(cardId, out var v))
                {
                    return v;
                }
                return DefaultCollapsed(cardId);
            }
        }

        /// <summary>Records the user's collapse state for this game + card and persists it.</summary>
        public static void SetCollapsed(GameData? game, string cardId, bool collapsed)
        {
            var key = KeyFor(game);
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(cardId)) return;
            lock (_lock)
            {
                EnsureLoaded();
                if (!_map!.TryGetValue(key, out var perCard) || perCard == null)
                {
                    perCard = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    _map[key] = perCard;
                }
                // An unchanged value returns early, so repeated clicks do not rewrite the
                // encrypted file.
                if (perCard.TryGetValue(cardId, out var existing) && existing == collapsed) return; // no-op
                perCard[cardId] = collapsed;
                // The save runs inside the lock, so the map cannot change while it is being
                // serialized.
                Save();
            }
        }

        private static void EnsureLoaded()
        {
            // Lazily loaded once. Callers must hold _lock, so two threads cannot both load and
            // replace _map.
            if (_map != null) return;
            try
            {
                if (File.Exists(FilePath))
                {
                    var encrypted = File.ReadAllText(FilePath);
                    var json = EncryptionService.DecryptString(encrypted);
                    if (!string.IsNullOrEmpty(json))
                    {
                        // Per-game bucket maps cardId → IsExpanded.
                        var loaded = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, bool>>>(json);
                        if (loaded != null)
                        {
                            // Outer keys are compared ordinally because KeyFor already normalizes
                            // case. Inner card ids are rebuilt with an OrdinalIgnoreCase comparer,
                            // which deserialization does not preserve.
                            _map = new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);
                            foreach (var kv in loaded)
                            {
                                _map[kv.Key] = kv.Value == null
                                    ? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase)
                                    : new Dictionary<string, bool>(kv.Value, StringComparer.OrdinalIgnoreCase);
                            }
                        }
                    }
                }
            }
            catch { /* corrupt file — start fresh, in-memory only */ }
            // After any failure _map becomes a non-null empty map, so the null-forgiving accesses
            // above are sound. The file is not reread this process.
            if (_map == null)
                _map = new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);
        }

        private static void Save()
        {
            try
            {
                if (_map == null) return;
                var json = JsonSerializer.Serialize(_map, JsonOptionsProvider.Indented);
                var encrypted = EncryptionService.EncryptString(json);
                var dir = Path.GetDirectoryName(FilePath);
                // Creates the data folder if it does not exist yet, so the first save succeeds on
                // a fresh install.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(FilePath, encrypted);
            }
            catch { /* ignore — in-memory state still applies */ }
        }
    }
}
