/*
 * Finds Windows Add/Remove Programs entries and answers two lookups from them. It reads the
 * Uninstall registry key from the 64-bit machine view, the 32-bit machine view and the
 * current-user view. The first lookup finds an uninstall command for a game, matched first by an
 * ID-based uninstall URL built from platform and app id, then by install folder. The second finds
 * the path of a named executable for an entry whose display name contains given text. Both lookups
 * read through GetEntries, which keeps the scanned list in a static cache for 30 seconds, and both
 * swallow exceptions and return null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Resolves an uninstall command from Add/Remove Programs (the registry Uninstall key) —
    /// the “documented path” for Win32 installers (Steam URL, Valdemex URL, some EXE uninstallers).
    /// </summary>
    public static class ArpUninstallResolver
    {
        /// <summary>
        /// Published snapshot of the scanned entries. It is replaced as a whole and not modified
        /// after publishing, and it is read and written together with _cacheUtc under _lock.
        /// </summary>
        private static List<ArpEntry>? _cache;
        private static readonly object _lock = new();
        private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Starts at MinValue, so the age check can only pass once a scan has stored a real time.
        /// </summary>
        private static DateTime _cacheUtc = DateTime.MinValue;

        /// <summary>
        /// One Uninstall subkey's values; a missing or non-string value is stored as an empty
        /// string, never null.
        /// </summary>
        private sealed record ArpEntry(string DisplayName, string UninstallString, string InstallLocation, string DisplayIcon);

        /// <summary>Best-effort uninstall command for the row, or <c>null</c> if none found.</summary>
        public static string? ResolveUninstallCommand(GameData game)
        {
            if (game == null)
                return null;

            try
            {
                var list = GetEntries();
                if (list.Count == 0)
                    return null;

                var plat = (game.Platform ?? string.Empty).Trim();
                var appId = (game.AppId ?? string.Empty).Trim();
                // The token match is tried across all entries first; folder matching only runs
                // when no uninstall string carries the token.
                var token = BuildStoreIdToken(plat, game, appId);

                if (!string.IsNullOrEmpty(token))
                {
                    foreach (var e in list)
                    {
                        if (string.IsNullOrEmpty(e.UninstallString)) continue;
                        // Entries are in hive order (64-bit machine, 32-bit machine, current
                        // user), so the first match in that order wins.
                        if (ContainsIdToken(e.UninstallString, token))
                            return e.UninstallString;
                    }
                }

                // Both sides go through NormalizeFolder, so case, a trailing separator or a
                // relative form does not block a match; e.g. C:\Games\X\ and c:\games\x compare
                // equal.
                var gf = NormalizeFolder(game.Path);
                if (!string.IsNullOrEmpty(gf))
                {
                    foreach (var e in list)
                    {
                        if (string.IsNullOrEmpty(e.UninstallString) || string.IsNullOrEmpty(e.InstallLocation))
                            continue;

                        var el = NormalizeFolder(e.InstallLocation);
                        if (string.Equals(el, gf, StringComparison.OrdinalIgnoreCase))
                            return e.UninstallString;
                    }
                }
            }
            catch
            {
                // best effort
            }

            return null;
        }

        /// <summary>
        /// Returns a URL prefix only when appId is non-empty and the game is flagged or named for
        /// one of the two platforms; e.g. appId 42 on the flagged platform gives a token ending in
        /// /uninstall/42.
        /// </summary>
        private static string? BuildStoreIdToken(string platform, GameData game, string appId)
        {
            if (string.IsNullOrEmpty(appId))
                return null;

            var isSteam = game.IsSteamGame || platform.Equals("Steam", StringComparison.OrdinalIgnoreCase);
            if (isSteam)
                return "steam://uninstall/" + appId;
            // Only Steam and Valdemex have an ID-based uninstall URL here; other platforms fall
            // through to folder matching.
            if (platform.Equals("Valdemex", StringComparison.OrdinalIgnoreCase))
                return "renvito://uninstall/" + appId;
            return null;
        }

        private static bool ContainsIdToken(string uninstallString, string idToken)
        {
            // Only the first case-insensitive occurrence is examined. The next character must not
            // be a digit, so a token ending /uninstall/12 does not match a string containing
            // /uninstall/123. A space, a quote or the end of the string after the token does
            // match.
            var idx = uninstallString.IndexOf(idToken, StringComparison.OrdinalIgnoreCase);
            if (idx < 0)
                return false;
            var after = idx + idToken.Length;
            if (after >= uninstallString.Length)
                return true;
            var c = uninstallString[after];
            return !char.IsDigit(c);
        }

        private static string NormalizeFolder(string? path)
        {
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            // GetFullPath resolves relative segments; if it throws, the raw trimmed text is
            // compared instead. A drive root such as C:\ becomes C:.
            try { return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
            catch { return path.Trim().TrimEnd('\\', '/'); }
        }

        /// <summary>Best-effort primary <c>.exe</c> for Settings add-game: ARP <c>InstallLocation</c> +
        /// <paramref name="exeFileName"/> first (exact file only, no glob), else <c>DisplayIcon</c>, else the
        /// folder of the uninstall program.</summary>
        public static string? TryResolveInstalledAppExe(string displayNameContains, string exeFileName)
        {
            if (string.IsNullOrWhiteSpace(displayNameContains) || string.IsNullOrWhiteSpace(exeFileName))
                return null;

            try
            {
                // Every entry whose DisplayName contains the text, ignoring case, is tried in turn
                // through three sources: InstallLocation, DisplayIcon, then the uninstall
                // program's folder. The first existing file ends the search, and an entry that
                // yields nothing moves on to the next match.
                foreach (var e in GetEntries())
                {
                    if (string.IsNullOrEmpty(e.DisplayName)) continue;
                    if (e.DisplayName.IndexOf(displayNameContains, StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    var fromFolder = ExeInFolder(e.InstallLocation, exeFileName);
                    if (fromFolder != null) return fromFolder;

                    var icon = StripIconIndex(e.DisplayIcon);
                    if (!string.IsNullOrEmpty(icon))
                    {
                        if (icon.EndsWith(exeFileName, StringComparison.OrdinalIgnoreCase) &&
                            SafeFileExists(icon))
                            return icon;
                        // The icon does not name the wanted file, so its folder is searched for
                        // exeFileName instead.
                        fromFolder = ExeInFolder(SafeDirectoryName(icon), exeFileName);
                        if (fromFolder != null) return fromFolder;
                    }

                    fromFolder = ExeInFolder(SafeDirectoryName(FirstProgramInCommandLine(e.UninstallString)), exeFileName);
                    if (fromFolder != null) return fromFolder;
                }
            }
            catch
            {
                // best effort
            }

            return null;
        }

        private static string? ExeInFolder(string? folder, string exeFileName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(folder)) return null;
                // Quotes around the folder are removed before combining, and only this exact file
                // name is checked.
                var full = Path.Combine(folder.Trim().Trim('"'), exeFileName);
                return File.Exists(full) ? full : null;
            }
            catch { return null; }
        }

        private static string StripIconIndex(string? displayIcon)
        {
            var v = (displayIcon ?? string.Empty).Trim().Trim('"');
            if (v.Length == 0) return string.Empty;
            // Removes a trailing icon index: C:\App\app.exe,0 or C:\App\app.exe,-101 becomes
            // C:\App\app.exe. A comma at index 0 or at the end, or a tail with other characters,
            // leaves the value unchanged.
            var comma = v.LastIndexOf(',');
            if (comma > 0 && comma < v.Length - 1)
            {
                var tail = v.Substring(comma + 1).Trim();
                var allDigits = tail.Length > 0;
                foreach (var c in tail)
                    if (!(char.IsDigit(c) || c == '-')) { allDigits = false; break; }
                if (allDigits) return v.Substring(0, comma).Trim().Trim('"');
            }
            return v;
        }

        private static string FirstProgramInCommandLine(string? commandLine)
        {
            var cl = (commandLine ?? string.Empty).Trim();
            if (cl.Length == 0) return string.Empty;
            if (cl[0] == '"')
            {
                var end = cl.IndexOf('"', 1);
                return end > 1 ? cl.Substring(1, end - 1) : string.Empty;
            }
            var slash = cl.IndexOf(" /", StringComparison.Ordinal);
            var dash = cl.IndexOf(" -", StringComparison.Ordinal);
            if (slash < 0 || (dash >= 0 && dash < slash)) slash = dash;
            return (slash > 0 ? cl.Substring(0, slash) : cl).Trim();
        }

        private static string? SafeDirectoryName(string? path)
        {
            try { return string.IsNullOrWhiteSpace(path) ? null : Path.GetDirectoryName(path.Trim().Trim('"')); }
            catch { return null; }
        }

        private static bool SafeFileExists(string? path)
        {
            try { return !string.IsNullOrWhiteSpace(path) && File.Exists(path); }
            catch { return false; }
        }

        private static List<ArpEntry> GetEntries()
        {
            // Only the freshness check and the publish are locked; the registry scan runs outside
            // the lock. Callers arriving after expiry may therefore each scan, and the last to
            // finish sets the cache.
            lock (_lock)
            {
                if (_cache != null && (DateTime.UtcNow - _cacheUtc) < CacheTtl)
                    return _cache;
            }

            var list = new List<ArpEntry>();
            // No deduplication is done across views, and this read order fixes which match the
            // lookups return first.
            ReadHive(RegistryHive.LocalMachine, RegistryView.Registry64, list);
            ReadHive(RegistryHive.LocalMachine, RegistryView.Registry32, list);
            ReadHive(RegistryHive.CurrentUser, RegistryView.Default, list);

            lock (_lock)
            {
                _cache = list;
                _cacheUtc = DateTime.UtcNow;
            }

            return list;
        }

        private static void ReadHive(RegistryHive hive, RegistryView view, List<ArpEntry> into)
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(hive, view);
                using var uninst = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (uninst == null)
                    return;

                // Each subkey is read in its own try, so one unreadable entry does not drop the
                // rest of the hive.
                foreach (var name in uninst.GetSubKeyNames())
                {
                    try
                    {
                        using var sk = uninst.OpenSubKey(name);
                        if (sk == null) continue;
                        var displayName = sk.GetValue("DisplayName") as string ?? string.Empty;
                        var uninstallString = sk.GetValue("UninstallString") as string ?? string.Empty;
                        var installLocation = sk.GetValue("InstallLocation") as string ?? string.Empty;
                        var displayIcon = sk.GetValue("DisplayIcon") as string ?? string.Empty;
                        // Entries with none of the three path-bearing values are dropped because
                        // no lookup can use them; a DisplayName alone is not kept.
                        if (string.IsNullOrEmpty(uninstallString) &&
                            string.IsNullOrEmpty(installLocation) &&
                            string.IsNullOrEmpty(displayIcon))
                            continue;
                        into.Add(new ArpEntry(displayName, uninstallString, installLocation, displayIcon));
                    }
                    catch
                    {
                        // skip bad subkey
                    }
                }
            }
            catch
            {
                // hive/root unavailable
            }
        }
    }
}
