/*
 * Decides whether a game's review-score badge is shown by combining one global hide switch stored
 * in settings with per-game hide flags kept in an encrypted JSON file in the data folder. The
 * per-game map is read from disk on first access and then held in memory under a lock, and each
 * change is written back at once. Changed fires after either kind of change, and exceptions thrown
 * by subscribers are swallowed.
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
    public static class MetacriticVisibilityService
    {
        private const string HiddenForAllKey = "MetacriticBadgeHiddenForAll";

        private static readonly object _lock = new object();
        /// <summary>
        /// Null until EnsureLoaded runs and never null afterwards; only touched under _lock.
        /// </summary>
        private static Dictionary<string, bool> _map;

        private static string FilePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), "NQ6VJ.sysdat");

        public static event Action Changed;

        /// <summary>
        /// Shares its key scheme with the collapse-state service, so a game that yields no key can
        /// never be hidden on its own.
        /// </summary>
        public static string KeyFor(GameData game) => DetailCardCollapseService.KeyFor(game);

        public static bool HiddenForAll
        {
            get
            {
                try
                {
                    return SettingsService.GetSetting<bool>(HiddenForAllKey, false);
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Raises Changed even when the setting write fails or the value is unchanged.
        /// </summary>
        public static void SetHiddenForAll(bool hidden)
        {
            try
            {
                SettingsService.SetSetting(HiddenForAllKey, hidden);
            }
            catch
            {
            }

            RaiseChanged();
        }

        public static bool IsHiddenForGame(GameData game)
        {
            string key = KeyFor(game);
            if (string.IsNullOrEmpty(key)) return false;

            lock (_lock)
            {
                EnsureLoaded();
                // A missing key means not hidden, and so does a stored false.
                return _map.TryGetValue(key, out bool h) && h;
            }
        }

        public static void SetHiddenForGame(GameData game, bool hidden)
        {
            string key = KeyFor(game);
            if (string.IsNullOrEmpty(key)) return;

            lock (_lock)
            {
                EnsureLoaded();
                // Setting the value a game already has does nothing: no save and no Changed event.
                // A first-time false is still stored and saved.
                if (_map.TryGetValue(key, out bool prev) && prev == hidden) return;
                _map[key] = hidden;
                Save();
            }

            // Raised after the lock is released, so handlers run without holding it.
            RaiseChanged();
        }

        /// <summary>
        /// A badge shows only when the game has a score, the global switch is off and the game
        /// itself isn't hidden; a null game shows nothing.
        /// </summary>
        public static bool ShouldShowFor(GameData game)
        {
            if (game == null) return false;
            if (!MetacriticHelper.TryGetScore(game, out _)) return false;
            if (HiddenForAll) return false;
            return !IsHiddenForGame(game);
        }

        private static void RaiseChanged()
        {
            try
            {
                Changed?.Invoke();
            }
            catch
            {
            }
        }

        private static void EnsureLoaded()
        {
            if (_map != null) return;

            // Any read, decrypt or parse failure leaves the map empty instead of throwing.
            try
            {
                if (File.Exists(FilePath))
                {
                    string enc = File.ReadAllText(FilePath);
                    string json = EncryptionService.DecryptString(enc);
                    if (!string.IsNullOrEmpty(json))
                    {
                        Dictionary<string, bool> parsed =
                            JsonSerializer.Deserialize<Dictionary<string, bool>>(json);
                        if (parsed != null)
                            _map = new Dictionary<string, bool>(parsed, StringComparer.Ordinal);
                    }
                }
            }
            catch
            {
            }

            if (_map == null)
                _map = new Dictionary<string, bool>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Creates the data folder if needed; write failures are swallowed, so the in-memory value
        /// can differ from the file until the next successful save.
        /// </summary>
        private static void Save()
        {
            try
            {
                if (_map == null) return;
                string json = JsonSerializer.Serialize(_map, JsonOptionsProvider.Indented);
                string enc = EncryptionService.EncryptString(json);

                string dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                File.WriteAllText(FilePath, enc);
            }
            catch
            {
            }
        }
    }
}
