/*
 * Turns a game's disk use into byte counts and short "GB"/"TB" labels. Stored sizes come from the
 * byte field or from parsing the size text. Live sizes come from finding the install folder and
 * then adding up its contents. Totals add the stored sizes of installed entries and count each
 * game only once. Every public method catches its own exceptions and returns 0, "" or null instead
 * of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using EvmeRen.Models;
using EvmeRen.Services.Data;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Formate und messe auf dem Datentraeger belegten Speicher je Spiel.
    /// </summary>
    public static class InstalledGameSizeService
    {
        private const double BytesPerGb = 1024.0 * 1024.0 * 1024.0;
        private const double BytesPerTb = BytesPerGb * 1024.0;

        public static string FormatGb(long bytes)
        {
            // Zero or negative sizes give an empty label, so unknown sizes show as blank.
            if (bytes <= 0) return "";
            double gb = bytes / BytesPerGb;
            // 1024 GB or more (1099511627776 bytes) switches to TB, giving "1.00 TB"; 1610612736
            // bytes gives "1.50 GB".
            if (gb >= 1024.0)
            {
                double tb = bytes / BytesPerTb;
                return tb.ToString("F2", CultureInfo.InvariantCulture) + " TB";
            }
            // Any positive size below 0.01 GB is shown as "0.01 GB", so it never reads as zero.
            if (gb < 0.01) gb = 0.01;
            return gb.ToString("F2", CultureInfo.InvariantCulture) + " GB";
        }

        public static string FormatTotal(long bytes)
        {
            // Unlike FormatGb, an empty total is shown as "0 GB" rather than blank.
            return bytes <= 0 ? "0 GB" : FormatGb(bytes);
        }

        /// <summary>
        /// Gespeicherte Byte-Groesse des Eintrags. Faellt auf das Text-Feld SizeInGB zurueck.
        /// </summary>
        public static long GetStoredBytes(GameData g)
        {
            if (g == null) return 0;
            // A positive byte count is used first; the text field is parsed only when it is
            // missing.
            if (g.SizeBytes > 0) return g.SizeBytes;
            return ParseSizeToBytes(g.SizeInGB);
        }

        public static long ParseSizeToBytes(string size)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(size)) return 0;
                string s = size.Trim();
                if (s.Equals("N/A", StringComparison.OrdinalIgnoreCase)) return 0;

                // Text with no unit suffix is read as gigabytes.
                double factor = BytesPerGb;
                string u = s.ToUpperInvariant();
                // The multi-letter units are checked before the bare "B", because every one of
                // them also ends in B. For example, "2.5 TB" becomes 2.5 × 1024⁴ bytes.
                if (u.EndsWith("TB")) { factor = BytesPerTb; s = s.Substring(0, s.Length - 2); }
                else if (u.EndsWith("GB")) { factor = BytesPerGb; s = s.Substring(0, s.Length - 2); }
                else if (u.EndsWith("MB")) { factor = 1024.0 * 1024.0; s = s.Substring(0, s.Length - 2); }
                else if (u.EndsWith("KB")) { factor = 1024.0; s = s.Substring(0, s.Length - 2); }
                else if (u.EndsWith("B")) { factor = 1.0; s = s.Substring(0, s.Length - 1); }

                // A comma is read as a decimal point, so "1,5 GB" parses as 1.5 GB. Zero, negative
                // or unparsable values give 0.
                s = s.Trim().Replace(",", ".");
                if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double v) && v > 0)
                    return (long)(v * factor);
            }
            catch { }
            return 0;
        }

        public static string ResolveInstallFolder(GameData game,
            InstallStateProbe probe,
            IReadOnlyDictionary<int, string> steamMap)
        {
            if (game == null) return "";
            try
            {
                // A probe that reports an installed game with an existing folder wins. If the
                // probe throws, the code falls through to the stored paths.
                if (probe != null)
                {
                    try
                    {
                        InstallProbeResult probed = probe.Probe(game, steamMap);
                        if (probed.IsInstalled && IsDir(probed.FolderPath))
                            return probed.FolderPath;
                    }
                    catch { }
                }

                string path = (game.Path ?? "").Trim();
                if (IsDir(path)) return path;

                // If Path points to a file, its parent folder is used. After that come the primary
                // executable's folder and then each executable's folder, in list order.
                string p = ParentIfFile(path);
                if (p != null) return p;

                p = ParentIfFile((game.PrimaryExecutablePath ?? "").Trim());
                if (p != null) return p;

                if (game.ExecutablePaths != null)
                {
                    foreach (string ex in game.ExecutablePaths)
                    {
                        p = ParentIfFile((ex ?? "").Trim());
                        if (p != null) return p;
                    }
                }
            }
            catch { }
            return "";
        }

        public static long MeasureInstalledBytes(GameData game,
            InstallStateProbe probe,
            IReadOnlyDictionary<int, string> steamMap)
        {
            try
            {
                string root = ResolveInstallFolder(game, probe, steamMap);
                // When no folder resolves, it returns 0 without scanning anything.
                if (root.Length == 0) return 0;
                return GameDataService.CalculateFolderSize(root);
            }
            catch { return 0; }
        }

        public static long SumInstalledBytes(IEnumerable<GameData> games)
        {
            if (games == null) return 0;
            try
            {
                // The key is case-insensitive, and it is built from AppId or, if AppId is empty,
                // from Name. The "a:"/"n:" prefixes stop an AppId and a name with the same text
                // from merging.
                var seen = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in games)
                {
                    if (g == null) continue;
                    if (!string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                        continue;
                    long bytes = GetStoredBytes(g);
                    if (bytes <= 0) continue;

                    string key = !string.IsNullOrEmpty(g.AppId)
                        ? "a:" + g.AppId
                        : "n:" + (g.Name ?? string.Empty);

                    // Entries for the same game keep only their largest size: two entries for
                    // AppId 10 at 5 GB and 7 GB add 7 GB to the total.
                    if (!seen.TryGetValue(key, out long existing) || bytes > existing)
                        seen[key] = bytes;
                }

                long total = 0;
                foreach (var kv in seen) total += kv.Value;
                return total;
            }
            catch { return 0; }
        }

        private static bool IsDir(string p)
        {
            try { return !string.IsNullOrWhiteSpace(p) && Directory.Exists(p); }
            catch { return false; }
        }

        private static string ParentIfFile(string p)
        {
            try
            {
                // This returns the folder only when the path is an existing file whose parent
                // folder also exists, and null otherwise.
                if (string.IsNullOrWhiteSpace(p) || !File.Exists(p)) return null;
                string dir = Path.GetDirectoryName(p);
                return IsDir(dir) ? dir : null;
            }
            catch { return null; }
        }
    }
}
