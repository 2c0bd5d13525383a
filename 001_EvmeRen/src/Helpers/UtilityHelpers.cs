using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Text and metadata helpers shared by the store adders, the scanners and the metadata
    /// services: game-name cleanup, release-date normalization to MM/dd/yyyy, HTML stripping and
    /// the version info of a folder's game executable.
    /// </summary>
    public static class UtilityHelpers
    {
        private static readonly string[] DateFormats =
        {
            "MM/dd/yyyy", "M/d/yyyy", "MMM dd, yyyy", "MMM d, yyyy", "yyyy-MM-dd", "d MMM yyyy", "dd MMM yyyy",
            "MMMM d, yyyy", "MMMM dd, yyyy", "d MMMM yyyy", "dd MMMM yyyy", "yyyy-MM-ddTHH:mm:ssZ", "yyyy-MM-ddTHH:mm:ss",
        };

        /// <summary>
        /// Any recognised date ("Jul 25, 2025", "25 Jul 2025", "2025-07-25", "July 25th, 2025") as
        /// MM/dd/yyyy; "N/A" for blank or unparseable input.
        /// </summary>
        public static string NormalizeDateFormat(string inputDate)
        {
            if (string.IsNullOrWhiteSpace(inputDate)) return "N/A";
            string trimmed = inputDate.Trim();
            // Ordinal suffixes ("1st", "22nd") are dropped before parsing.
            string cleaned = Regex.Replace(trimmed, @"(\d+)(st|nd|rd|th)\b", "$1");
            foreach (string candidate in new[] { trimmed, cleaned })
            {
                if (DateTime.TryParseExact(candidate, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime exact))
                    return exact.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            }
            if (DateTime.TryParse(cleaned, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime loose))
                return loose.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
            return "N/A";
        }

        /// <summary>The four-digit year of a normalized (or any) date text; empty when there is none.</summary>
        public static string ExtractYearFromFormattedDate(string formattedDate)
        {
            if (string.IsNullOrWhiteSpace(formattedDate)) return string.Empty;
            var match = Regex.Match(formattedDate, @"\b(1[89]\d{2}|2\d{3})\b");
            return match.Success ? match.Value : string.Empty;
        }

        public static string StripHtmlTags(string html)
        {
            if (string.IsNullOrEmpty(html)) return string.Empty;
            string text = Regex.Replace(html, @"<(br|p|/p|li|/li|div|/div)\b[^>]*>", " ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "<[^>]*>", string.Empty);
            text = System.Net.WebUtility.HtmlDecode(text);
            return Regex.Replace(text, @"[ \t]+", " ").Trim();
        }

        /// <summary>
        /// A name fit for a store or API search: trademark glyphs and bracketed tags removed, and
        /// separators turned into single spaces ("DOOM™ (2016)" gives "DOOM").
        /// </summary>
        public static string CleanGameName(string gameName)
        {
            if (string.IsNullOrWhiteSpace(gameName)) return string.Empty;
            string s = gameName.Replace("™", string.Empty).Replace("®", string.Empty).Replace("©", string.Empty);
            s = Regex.Replace(s, @"\s*[\(\[][^\)\]]*[\)\]]", string.Empty);
            s = Regex.Replace(s, @"[_\.]+", " ");
            return Regex.Replace(s, @"\s+", " ").Trim();
        }

        /// <summary>
        /// A folder or exe name made readable: "+", "_" and "." become spaces, "repack" tags and
        /// anything after the first dash go, CamelCase splits, and each word is capitalised
        /// ("Beyond_Compare-CODEX" gives "Beyond Compare").
        /// </summary>
        public static string CleanGameNameForDisplay(string gameName)
        {
            if (string.IsNullOrEmpty(gameName)) return string.Empty;
            string s = gameName.Replace("+", " ").Replace("_", " ").Replace(".", " ");
            s = s.Replace("repack", string.Empty, StringComparison.OrdinalIgnoreCase);
            int dash = s.IndexOf('-');
            if (dash > 0) s = s.Substring(0, dash).Trim();
            s = Regex.Replace(s, @"(?<!^)(?=[A-Z][a-z])", " ");
            s = Regex.Replace(s, @"\s+", " ").Trim();
            return string.Join(" ", s.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => char.ToUpper(w[0], CultureInfo.InvariantCulture) + w.Substring(1).ToLower(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        /// The cleaned folder name, else the exe's ProductName, FileDescription or
        /// OriginalFilename, else the raw folder name; "Unknown game" when all are empty.
        /// </summary>
        public static Task<string> DetermineBestGameName(string folderPath, Dictionary<string, string>? exeMetadata)
        {
            try
            {
                string folderName = Path.GetFileName((folderPath ?? string.Empty).TrimEnd('\\', '/'));
                string cleaned = CleanGameNameForDisplay(folderName);
                if (!string.IsNullOrEmpty(cleaned)) return Task.FromResult(cleaned);
                if (exeMetadata != null)
                {
                    foreach (string key in new[] { "ProductName", "FileDescription", "OriginalFilename" })
                    {
                        if (!exeMetadata.TryGetValue(key, out string? value) || string.IsNullOrEmpty(value)) continue;
                        string name = key == "OriginalFilename" ? Path.GetFileNameWithoutExtension(value) : value;
                        return Task.FromResult(CleanGameNameForDisplay(name));
                    }
                }
                if (!string.IsNullOrEmpty(folderName)) return Task.FromResult(folderName);
            }
            catch { }
            return Task.FromResult(Localization.LocalizationManager.Tr("Unknown game"));
        }

        private static readonly HashSet<string> NonGameExeNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "setup.exe", "uninstall.exe", "install.exe", "unins000.exe", "unins001.exe", "unins002.exe",
            "crashreport.exe", "crashreport64.exe", "bootstrappackagedgame.exe", "unitycrashhandler64.exe",
            "unitycrashhandler32.exe", "dxsetup.exe", "vcredist_x64.exe", "vcredist_x86.exe", "player.exe",
        };

        private static readonly string[] NonGameVersionWords =
        {
            "launcher", "dedicated server", "config", "utility", "sdk", "install", "crash", "error",
            "bootstrap", "helper", "autorunner", "unity",
        };

        /// <summary>
        /// ProductName, FileDescription, OriginalFilename, CompanyName and ProductVersion read from
        /// the top-level executables of a folder (installers, crash reporters and launchers left
        /// out), the first value of each key winning; null when nothing was read.
        /// </summary>
        public static Dictionary<string, string>? ExtractExeMetadata(string folderPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return null;
                var metadata = new Dictionary<string, string>();
                foreach (string exe in Directory.GetFiles(folderPath, "*.exe"))
                {
                    if (NonGameExeNames.Contains(Path.GetFileName(exe))) continue;
                    FileVersionInfo info;
                    try { info = FileVersionInfo.GetVersionInfo(exe); }
                    catch { continue; }
                    string text = ((info.ProductName ?? "") + " " + (info.FileDescription ?? "") + " " + (info.OriginalFilename ?? "")).ToLowerInvariant();
                    if (NonGameVersionWords.Any(text.Contains)) continue;
                    AddFirst("ProductName", info.ProductName);
                    AddFirst("FileDescription", info.FileDescription);
                    AddFirst("OriginalFilename", info.OriginalFilename);
                    AddFirst("CompanyName", info.CompanyName);
                    AddFirst("ProductVersion", info.ProductVersion);
                }
                return metadata.Count > 0 ? metadata : null;

                void AddFirst(string key, string? value)
                {
                    if (!string.IsNullOrEmpty(value) && !metadata.ContainsKey(key)) metadata[key] = value;
                }
            }
            catch { return null; }
        }
    }
}
