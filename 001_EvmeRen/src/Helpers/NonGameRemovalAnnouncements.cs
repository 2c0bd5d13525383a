using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The entries removed from the library because they are not games (tools, launchers,
    /// soundtracks), each announced to the user once. Kept in the data folder so the Career
    /// page can list them and a title is never announced twice.
    /// </summary>
    public static class NonGameRemovalAnnouncements
    {
        public sealed class Entry
        {
            public string Title { get; set; } = "";
            public DateTime RemovedUtc { get; set; }
        }

        private static readonly object _lock = new();
        private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "nongame-removals.json");

        private static List<Entry> Read()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(FilePath)) ?? new List<Entry>();
            }
            catch { }
            return new List<Entry>();
        }

        private static void Write(List<Entry> entries)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(FilePath, JsonSerializer.Serialize(entries));
            }
            catch { }
        }

        /// <summary>
        /// Records the titles and returns those not announced before (trimmed, each once), in the
        /// order given. Titles compare case-insensitively.
        /// </summary>
        public static List<string> TakeUnannounced(List<string> titles)
        {
            var fresh = new List<string>();
            if (titles == null || titles.Count == 0) return fresh;
            lock (_lock)
            {
                var entries = Read();
                var known = new HashSet<string>(entries.Select(e => e.Title), StringComparer.OrdinalIgnoreCase);
                foreach (var raw in titles)
                {
                    var title = raw?.Trim();
                    if (string.IsNullOrEmpty(title) || !known.Add(title)) continue;
                    fresh.Add(title);
                    entries.Add(new Entry { Title = title, RemovedUtc = DateTime.UtcNow });
                }
                if (fresh.Count > 0) Write(entries);
            }
            return fresh;
        }

        /// <summary>Every removal recorded, oldest first.</summary>
        public static List<Entry> GetAll()
        {
            lock (_lock) return Read();
        }
    }
}
