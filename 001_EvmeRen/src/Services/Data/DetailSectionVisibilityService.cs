/*
 * Remembers, per game, whether each detail section is shown, and persists the choices as encrypted
 * JSON in the data folder. Reads and writes share one lock and a lazily loaded two-level map from
 * game key to section id to visible flag. The first IsVisible or SetVisible call loads the file.
 * Each changed SetVisible rewrites the whole file, and anything never stored reads as visible.
 */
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
    /// Per-game show/hide memory for Game details section widgets. Default visible for every section.
    /// Keyed like DetailCardCollapseService (ID / AppId / exe / name).
    /// </summary>
    public static class DetailSectionVisibilityService
    {
        public const string SectionDescription = "description";
        public const string SectionNews = "news";
        public const string SectionArticle = "article";
        public const string SectionImages = "images";
        public const string SectionAchievements = "achievements";

        /// <summary>
        /// The path is recomputed from SettingsService on each access rather than cached, while the
        /// loaded map stays in memory.
        /// </summary>
        private static string FilePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), "DV6RC.sysdat");

        private static readonly object _lock = new();
        /// <summary>
        /// This is null until EnsureLoaded runs. Game keys compare case-sensitively, but section
        /// ids ignore case, so "News" and "news" share one entry.
        /// </summary>
        private static Dictionary<string, Dictionary<string, bool>>? _map;

        /// <summary>
        /// Uses the collapse service's key scheme, so a game with no ID but AppId 440 is stored
        /// under "appid:440".
        /// </summary>
        public static string KeyFor(GameData? game) => DetailCardCollapseService.KeyFor(game);

        public static bool DefaultVisible(string sectionId) => true;

        public static bool IsVisible(GameData? game, string sectionId)
        {
            // Empty section ids, and the empty key a null game produces, skip the lock and the
            // file load and read as visible.
            if (string.IsNullOrEmpty(sectionId)) return true;
            var key = KeyFor(game);
            if (string.IsNullOrEmpty(key)) return DefaultVisible(sectionId);
            lock (_lock)
            {
                EnsureLoaded();
                if (_map!.TryGetValue(key, out var perSection) && perSection != null &&
                    perSection.TryGetValue(sectionId, out var v))
                {
                    return v;
                }
                return DefaultVisible(sectionId);
            }
        }

        public static void SetVisible(GameData? game, string sectionId, bool visible)
        {
            var key = KeyFor(game);
            // Unlike IsVisible, empty input here is silently dropped, so nothing is recorded for a
            // null game.
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(sectionId)) return;
            lock (_lock)
            {
                EnsureLoaded();
                if (!_map!.TryGetValue(key, out var perSection) || perSection == null)
                {
                    perSection = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                    _map[key] = perSection;
                }
                // Storing the value already held returns before Save, so repeated identical calls
                // write nothing. A first explicit true is still saved even though it equals the
                // default.
                if (perSection.TryGetValue(sectionId, out var existing) && existing == visible) return;
                perSection[sectionId] = visible;
                Save();
            }
        }

        /// <summary>
        /// Callers hold _lock. Inner maps are rebuilt with a case-insensitive comparer because
        /// deserialized ones use the default ordinal comparer, and null inner maps become empty.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_map != null) return;
            try
            {
                if (File.Exists(FilePath))
                {
                    var encrypted = File.ReadAllText(FilePath);
                    var json = EncryptionService.DecryptString(encrypted);
                    if (!string.IsNullOrEmpty(json))
                    {
                        var loaded = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, bool>>>(json);
                        if (loaded != null)
                        {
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
            catch { }
            // A missing, undecryptable, empty or malformed file leaves the map null, so state
            // starts empty and the next Save replaces the file.
            if (_map == null)
                _map = new Dictionary<string, Dictionary<string, bool>>(StringComparer.Ordinal);
        }

        private static void Save()
        {
            try
            {
                // Failures are swallowed, so in-memory choices still apply for this process but
                // are lost on restart.
                if (_map == null) return;
                var json = JsonSerializer.Serialize(_map, JsonOptionsProvider.Indented);
                var encrypted = EncryptionService.EncryptString(json);
                var dir = Path.GetDirectoryName(FilePath);
                // Creates the data folder if it is absent, so a first save can succeed.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(FilePath, encrypted);
            }
            catch { }
        }
    }
}
