using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Riot
{
    /// <summary>
    /// Reads the Riot Client's own records in ProgramData\Riot Games: RiotClientInstalls.json for
    /// the client's path, and Metadata\&lt;product&gt;.&lt;patchline&gt;\*.product_settings.yaml for
    /// each installed game's folder.
    /// </summary>
    public static class RiotLocalLibraryReader
    {
        private static readonly Dictionary<string, string> NameByProduct = new(StringComparer.OrdinalIgnoreCase)
        {
            ["league_of_legends"] = "League of Legends",
            ["valorant"] = "VALORANT",
            ["bacon"] = "Legends of Runeterra",
        };

        public static string RiotDataRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Riot Games");

        /// <summary>The Riot Client executable the installs file names (rc_default, then rc_live); null when unknown.</summary>
        public static string? GetRiotClientPath()
        {
            try
            {
                string file = Path.Combine(RiotDataRoot, "RiotClientInstalls.json");
                if (!File.Exists(file)) return null;
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                foreach (string key in new[] { "rc_default", "rc_live", "rc_beta" })
                    if (doc.RootElement.TryGetProperty(key, out var p) && p.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.GetString()))
                        return p.GetString()!.Replace('/', Path.DirectorySeparatorChar);
            }
            catch { }
            return null;
        }

        public static bool IsRiotClientInstalled()
        {
            string? path = GetRiotClientPath();
            try { return !string.IsNullOrWhiteSpace(path) && File.Exists(path); }
            catch { return false; }
        }

        public static IReadOnlyList<RiotLocalGame> GetGames()
        {
            var games = new List<RiotLocalGame>();
            try
            {
                string metadata = Path.Combine(RiotDataRoot, "Metadata");
                if (!Directory.Exists(metadata)) return games;
                foreach (string dir in Directory.GetDirectories(metadata))
                {
                    string folderName = Path.GetFileName(dir);
                    int dot = folderName.IndexOf('.');
                    if (dot <= 0) continue;
                    string product = folderName.Substring(0, dot);
                    string patchline = folderName.Substring(dot + 1);
                    if (product.Equals("riot_client", StringComparison.OrdinalIgnoreCase)) continue;
                    string? settings = Directory.GetFiles(dir, "*.product_settings.yaml").FirstOrDefault();
                    if (settings == null) continue;
                    var values = ReadYaml(File.ReadAllLines(settings));
                    string path = values.TryGetValue("product_install_full_path", out var full) ? full
                                : values.TryGetValue("product_install_root", out var root) ? root : string.Empty;
                    if (string.IsNullOrWhiteSpace(path)) continue;
                    games.Add(new RiotLocalGame
                    {
                        ProductId = product,
                        Patchline = patchline,
                        Name = NameByProduct.TryGetValue(product, out var n) ? n : product.Replace('_', ' '),
                        InstallPath = path.Replace('/', Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar),
                    });
                }
            }
            catch { }
            return games;
        }

        /// <summary>The folders that hold Riot games (each game's parent folder), for the new-install watcher.</summary>
        public static IReadOnlyList<string> GetWatchRoots()
            => GetGames().Select(g => Path.GetDirectoryName(g.InstallPath) ?? string.Empty)
                         .Where(p => p.Length > 0 && Directory.Exists(p))
                         .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>Top-level "key: value" pairs of a product settings file, quotes removed.</summary>
        internal static Dictionary<string, string> ReadYaml(IEnumerable<string> lines)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in lines)
            {
                if (raw.Length == 0 || char.IsWhiteSpace(raw[0])) continue;
                int colon = raw.IndexOf(':');
                if (colon <= 0) continue;
                string value = raw.Substring(colon + 1).Trim().Trim('"', '\'');
                map[raw.Substring(0, colon).Trim()] = value;
            }
            return map;
        }
    }
}
