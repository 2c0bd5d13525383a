using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// The account's playtime for locally tracked (custom) games as the server last reported it,
    /// keyed by the game's cross-device key and kept in the account's data folder. It only ever
    /// raises a game's minutes, never lowers them; a different account's values are dropped.
    /// </summary>
    public static class LocalPlaytimeSyncStore
    {
        private const string FileName = "local-playtime-sync.json";
        private const string LocalPlatform = "EvmeRen";
        private static readonly object _lock = new();
        private static string Path_ => Path.Combine(SettingsService.GetDataFolderPath(), FileName);

        private sealed class StoreFile
        {
            public string Owner { get; set; } = "";
            public Dictionary<string, int> Minutes { get; set; } = new(StringComparer.Ordinal);
        }

        /// <summary>Takes the server's minutes for the owner; returns how many entries were new or higher.</summary>
        public static int Merge(string owner, IReadOnlyDictionary<string, int> fromServer)
        {
            if (fromServer == null) return 0;
            lock (_lock)
            {
                var store = Read();
                if (!string.Equals(store.Owner, owner ?? "", StringComparison.Ordinal))
                    store = new StoreFile { Owner = owner ?? "" };
                int learned = 0;
                foreach (var kv in fromServer)
                {
                    if (kv.Value <= 0 || (store.Minutes.TryGetValue(kv.Key, out int have) && have >= kv.Value)) continue;
                    store.Minutes[kv.Key] = kv.Value;
                    learned++;
                }
                SecureFileService.AtomicWriteAllText(Path_, JsonSerializer.Serialize(store));
                return learned;
            }
        }

        /// <summary>The library's local games whose stored minutes are below the account's, with the minutes to raise them to.</summary>
        public static List<(GameData game, int minutes)> PlanFixups(IEnumerable<GameData> library)
        {
            var fixups = new List<(GameData game, int minutes)>();
            if (library == null) return fixups;
            Dictionary<string, int> minutes;
            lock (_lock) minutes = Read().Minutes;
            foreach (var game in library)
            {
                int target = Lookup(minutes, game);
                if (target > 0) fixups.Add((game, target));
            }
            return fixups;
        }

        /// <summary>Raises one freshly scanned local game to the account's minutes.</summary>
        public static void ApplyTo(GameData game)
        {
            Dictionary<string, int> minutes;
            lock (_lock) minutes = Read().Minutes;
            int target = Lookup(minutes, game);
            if (target > 0) game.PlaytimeMinutes = target;
        }

        // The account's minutes for a local game when they exceed its own, else 0.
        private static int Lookup(Dictionary<string, int> minutes, GameData? game)
        {
            if (game == null || !string.Equals(game.Platform, LocalPlatform, StringComparison.OrdinalIgnoreCase)) return 0;
            string key = LocalGameIdentity.CrossDeviceKey(game.Name);
            if (string.IsNullOrWhiteSpace(key) || !minutes.TryGetValue(key, out int m)) return 0;
            return m > game.PlaytimeMinutes ? m : 0;
        }

        private static StoreFile Read()
        {
            try
            {
                if (!File.Exists(Path_)) return new StoreFile();
                var store = JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(Path_)) ?? new StoreFile();
                store.Minutes = new Dictionary<string, int>(store.Minutes ?? new(), StringComparer.Ordinal);
                return store;
            }
            catch
            {
                return new StoreFile();
            }
        }
    }
}
