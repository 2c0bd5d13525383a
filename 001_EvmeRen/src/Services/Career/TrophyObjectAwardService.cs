using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Controls;
using EvmeRen.Models.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Detects which trophy objects the user has newly earned and announces each one
    /// once via the achievement-unlock toast. Earn state comes from
    /// <see cref="TrophyObjectEarnEvaluator"/> and the "already announced" set lives in
    /// a local encrypted .sysdat file.
    /// </summary>
    public sealed class TrophyObjectAwardService
    {
        private static readonly Lazy<TrophyObjectAwardService> _instance =
            new(() => new TrophyObjectAwardService());
        public static TrophyObjectAwardService Instance => _instance.Value;

        private const string StoreFileName = "K7WQ2.sysdat";

        /// <summary>
        /// Cap toasts per evaluation pass so a user with many newly earned trophies
        /// doesn't get a popup storm. Trophies beyond the cap are still marked as
        /// announced.
        /// </summary>
        private const int MaxToastsPerPass = 6;

        private readonly object _gate = new();
        private HashSet<string>? _announced;

        private TrophyObjectAwardService() { }

        private static string StorePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), StoreFileName);

        /// <summary>
        /// Evaluate once, mark newly-earned trophies as announced, and return how many
        /// were newly earned this pass.
        ///
        /// First pass ever (store file missing): every trophy already earned is
        /// backfilled silently into the announced set — no toasts. Later passes toast
        /// at most <see cref="MaxToastsPerPass"/> trophies.
        /// </summary>
        public int Evaluate()
        {
            try
            {
                lock (_gate)
                {
                    // Checked before Load, because afterwards _announced is never null. A missing
                    // file on the first call of the process means nothing has been recorded yet.
                    bool firstEverPass = _announced == null && !File.Exists(StorePath);
                    _announced ??= Load();

                    var newlyEarned = new List<string>();
                    foreach (var kvp in TrophyEarnRules.All)
                    {
                        var key = kvp.Key;
                        if (!IsAnnounceable(key)) continue;
                        if (_announced.Contains(key)) continue;
                        if (!TrophyObjectEarnEvaluator.IsEarned(key)) continue;
                        newlyEarned.Add(key);
                    }

                    if (newlyEarned.Count == 0) return 0;

                    // Every new key is saved before any toast is shown, so trophies past the cap,
                    // or whose toast fails, are never announced on a later pass.
                    foreach (var key in newlyEarned) _announced.Add(key);
                    Save(_announced);

                    if (firstEverPass) return newlyEarned.Count; // silent backfill

                    int announced = 0;
                    foreach (var key in newlyEarned)
                    {
                        // With 10 new trophies, the first 6 get a toast and 4 are only marked as
                        // announced.
                        if (announced >= MaxToastsPerPass) break;
                        Announce(key);
                        announced++;
                    }
                    // Returns every newly earned trophy, not just the toasted ones, including on
                    // the silent first pass.
                    return newlyEarned.Count;
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[TrophyObjectAward] Evaluate failed: {ex.Message}");
                return 0;
            }
        }

        private static bool IsAnnounceable(string key)
        {
            // Items with an artifact ordinal are never announced here.
            if (ArtifactOrdinals.Of(key) >= 0) return false;

            // Only trophies in the user's currently open room are announced.
            return TrophyRoomAvailability.IsInOpenRoom(key);
        }

        private static void Announce(string key)
        {
            try
            {
                // Lore and naming lookups take the "Trinket."-prefixed id, not the bare rule key.
                var itemId = "Trinket." + key;
                var display = TrophyObjectNaming.DisplayNameFor(itemId);
                var category = TrophyObjectLore.CategoryFor(itemId);
                var lore = TrophyObjectLore.For(itemId);
                var subtitle = !string.IsNullOrWhiteSpace(lore?.Story)
                    ? lore!.Story
                    : LocalizationManager.Tr("Added to your collection.");
                AchievementToast.ShowObjectToast(display, category, subtitle, itemId);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[TrophyObjectAward] Announce failed for {key}: {ex.Message}");
            }
        }

        private static HashSet<string> Load()
        {
            // Ordinal comparison, so keys differing only in case count as different trophies.
            var set = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(StorePath)) return set; // first pass — nothing announced yet
                var encrypted = File.ReadAllText(StorePath);
                if (string.IsNullOrWhiteSpace(encrypted)) return set;
                var json = EncryptionService.DecryptString(encrypted);
                if (string.IsNullOrWhiteSpace(json)) return set;
                var list = JsonSerializer.Deserialize<List<string>>(json);
                if (list != null)
                    foreach (var k in list)
                        if (!string.IsNullOrWhiteSpace(k)) set.Add(k);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[TrophyObjectAward] Load failed: {ex.Message}");
            }
            return set;
        }

        private static void Save(HashSet<string> set)
        {
            try
            {
                var list = new List<string>(set);
                var json = JsonSerializer.Serialize(list);
                var encrypted = EncryptionService.EncryptString(json);
                // Overwrites the whole set in one plain write, not an atomic one.
                File.WriteAllText(StorePath, encrypted);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[TrophyObjectAward] Save failed: {ex.Message}");
            }
        }
    }
}
