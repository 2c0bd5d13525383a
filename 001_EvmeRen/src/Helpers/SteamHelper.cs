using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Local Steam facts: app manifests (.acf), library folders, whether Steam has an app
    /// installed, and the SteamID64 from a Steam OpenID sign-in response.
    /// </summary>
    public static class SteamHelper
    {
        private static readonly Regex ClaimedId = new Regex(@"steamcommunity\.com/openid/id/(\d{17})", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// The quoted "key" "value" pairs of an .acf manifest, flattened (nested blocks add their
        /// keys too; a later duplicate wins). Empty when the file can't be read.
        /// </summary>
        public static Dictionary<string, string> ParseAcfManifest(string acfFilePath)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string raw in File.ReadAllLines(acfFilePath))
                {
                    string line = raw.Trim();
                    int q1 = line.IndexOf('"');
                    if (q1 < 0) continue;
                    int q2 = line.IndexOf('"', q1 + 1);
                    if (q2 < 0) continue;
                    int q3 = line.IndexOf('"', q2 + 1);
                    if (q3 < 0) continue;
                    int q4 = line.IndexOf('"', q3 + 1);
                    if (q4 < 0) continue;
                    result[line.Substring(q1 + 1, q2 - q1 - 1)] = line.Substring(q3 + 1, q4 - q3 - 1).Replace("\\\\", "\\");
                }
            }
            catch { }
            return result;
        }

        /// <summary>True when the folder holds a "steamapps" folder, i.e. is a Steam library root.</summary>
        public static bool IsSteamLibrary(string directoryPath)
        {
            try { return !string.IsNullOrWhiteSpace(directoryPath) && Directory.Exists(Path.Combine(directoryPath, "steamapps")); }
            catch { return false; }
        }

        /// <summary>
        /// True when Steam reports the app installed: its registry entry says Installed=1, or a
        /// library holds its appmanifest with the fully-installed state flag.
        /// </summary>
        public static bool IsAppInstalledBySteam(string appId)
        {
            if (string.IsNullOrWhiteSpace(appId) || !long.TryParse(appId.Trim(), out _)) return false;
            string id = appId.Trim();
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\Apps\" + id);
                    if (key?.GetValue("Installed") is int installed && installed == 1) return true;
                }
            }
            catch { }
            try
            {
                foreach (string root in Services.Platform.SteamLibraryLocator.GetLibraryRoots())
                {
                    string acf = Path.Combine(root, "steamapps", "appmanifest_" + id + ".acf");
                    if (!File.Exists(acf)) continue;
                    var fields = ParseAcfManifest(acf);
                    // StateFlags bit 4 is "fully installed".
                    if (!fields.TryGetValue("StateFlags", out var flags) || !int.TryParse(flags, out int f) || (f & 4) != 0)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>The SteamID64 in a Steam OpenID response's openid.claimed_id (or identity); empty when absent.</summary>
        public static string ExtractSteamIdFromOpenIdResponse(string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return string.Empty;
            string decoded;
            try { decoded = Uri.UnescapeDataString(query.Replace('+', ' ')); }
            catch { decoded = query; }
            // Only the claimed_id / identity parameters are trusted, not a bare number elsewhere.
            foreach (string part in decoded.TrimStart('?').Split('&'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                string name = part.Substring(0, eq);
                if (!name.Equals("openid.claimed_id", StringComparison.OrdinalIgnoreCase)
                    && !name.Equals("openid.identity", StringComparison.OrdinalIgnoreCase)) continue;
                var m = ClaimedId.Match(part.Substring(eq + 1));
                if (m.Success) return m.Groups[1].Value;
            }
            return string.Empty;
        }
    }
}
