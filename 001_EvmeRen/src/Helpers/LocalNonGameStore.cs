using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvmeRen.Models.Platform;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The user's own "not a game" reports, kept on this machine beside the server blocklist. Each
    /// entry blocks by store id, by exe signature and by name on its platform, and keeps the
    /// removed row's JSON so the report can be undone. Stored encrypted in the data folder.
    /// </summary>
    public static class LocalNonGameStore
    {
        public sealed class Entry
        {
            public string Platform { get; set; } = string.Empty;
            public string AppId { get; set; } = string.Empty;
            public string NormProduct { get; set; } = string.Empty;
            public string NormCompany { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public string Title { get; set; } = string.Empty;
            public string GameJson { get; set; } = string.Empty;
            public string ReportedUtc { get; set; } = string.Empty;
        }

        private static readonly object Gate = new object();
        private static List<Entry>? _entries;
        private static string? _loadedFrom;

        private static string StorePath => Path.Combine(SettingsService.GetDataFolderPath(), "LocalNonGames.sysdat");

        public static int Count { get { lock (Gate) return Load().Count; } }

        public static IReadOnlyList<Entry> GetEntries()
        {
            lock (Gate) return Load().ToList();
        }

        public static void Add(string? platform, string? appId, ExeIdentity? identity, string? name, string? title, string? gameJson)
        {
            lock (Gate)
            {
                var list = Load();
                var entry = new Entry
                {
                    Platform = (platform ?? string.Empty).Trim(),
                    AppId = (appId ?? string.Empty).Trim(),
                    NormProduct = identity?.NormalizedProduct ?? string.Empty,
                    NormCompany = identity?.NormalizedCompany ?? string.Empty,
                    Name = (name ?? string.Empty).Trim(),
                    Title = string.IsNullOrWhiteSpace(title) ? (name ?? string.Empty).Trim() : title.Trim(),
                    GameJson = gameJson ?? string.Empty,
                    ReportedUtc = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                };
                // A second report of the same row replaces the first.
                list.RemoveAll(e => SameRow(e, entry));
                list.Add(entry);
                Save(list);
            }
        }

        /// <summary>Removes the entry (matched by platform, id and name). False when it was not stored.</summary>
        public static bool Remove(Entry entry)
        {
            if (entry == null) return false;
            lock (Gate)
            {
                var list = Load();
                int removed = list.RemoveAll(e => SameRow(e, entry));
                if (removed > 0) Save(list);
                return removed > 0;
            }
        }

        public static bool IsBlockedByStoreId(string? platform, string? appId)
        {
            if (string.IsNullOrWhiteSpace(appId)) return false;
            lock (Gate) return Load().Any(e => e.AppId.Length > 0 && Eq(e.Platform, platform) && Eq(e.AppId, appId));
        }

        public static bool IsBlockedBySignature(string? normalizedProduct, string? normalizedCompany)
        {
            if (string.IsNullOrWhiteSpace(normalizedProduct) || string.IsNullOrWhiteSpace(normalizedCompany)) return false;
            lock (Gate) return Load().Any(e => e.NormProduct.Length > 0 && e.NormCompany.Length > 0
                && Eq(e.NormProduct, normalizedProduct) && Eq(e.NormCompany, normalizedCompany));
        }

        public static bool IsBlockedByName(string? platform, string? name)
        {
            var key = NameKey(name);
            if (key.Length == 0) return false;
            lock (Gate) return Load().Any(e => Eq(e.Platform, platform) && NameKey(e.Name) == key);
        }

        /// <summary>The reported title of the first entry matching by id, signature or name; empty when none.</summary>
        public static string MatchedTitle(string? platform, string? appId, string? normalizedProduct, string? normalizedCompany, string? name)
        {
            lock (Gate)
            {
                var list = Load();
                Entry? hit = null;
                if (!string.IsNullOrWhiteSpace(appId))
                    hit = list.FirstOrDefault(e => e.AppId.Length > 0 && Eq(e.Platform, platform) && Eq(e.AppId, appId));
                if (hit == null && !string.IsNullOrWhiteSpace(normalizedProduct) && !string.IsNullOrWhiteSpace(normalizedCompany))
                    hit = list.FirstOrDefault(e => Eq(e.NormProduct, normalizedProduct) && Eq(e.NormCompany, normalizedCompany));
                var key = NameKey(name);
                if (hit == null && key.Length > 0)
                    hit = list.FirstOrDefault(e => Eq(e.Platform, platform) && NameKey(e.Name) == key);
                return hit == null ? string.Empty : (string.IsNullOrWhiteSpace(hit.Title) ? hit.Name : hit.Title);
            }
        }

        private static bool SameRow(Entry a, Entry b)
            => Eq(a.Platform, b.Platform) && Eq(a.AppId, b.AppId) && NameKey(a.Name) == NameKey(b.Name);

        private static bool Eq(string? a, string? b)
            => string.Equals((a ?? string.Empty).Trim(), (b ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase);

        private static string NameKey(string? name) => ProcessIgnoreList.NormalizeAppName(name);

        private static List<Entry> Load()
        {
            // The data folder follows the signed-in account, so a new path means a fresh read.
            string path = StorePath;
            if (_entries != null && _loadedFrom == path) return _entries;
            _loadedFrom = path;
            _entries = new List<Entry>();
            try
            {
                if (File.Exists(path))
                {
                    string json = EncryptionService.DecryptString(File.ReadAllText(path));
                    if (!string.IsNullOrWhiteSpace(json))
                        _entries = JsonSerializer.Deserialize<List<Entry>>(json) ?? new List<Entry>();
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("LocalNonGameStore.Load (suppressed): " + ex.Message);
            }
            return _entries;
        }

        private static void Save(List<Entry> list)
        {
            try
            {
                string? dir = Path.GetDirectoryName(StorePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(StorePath, EncryptionService.EncryptString(JsonSerializer.Serialize(list)));
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("LocalNonGameStore.Save (suppressed): " + ex.Message);
            }
        }
    }
}
