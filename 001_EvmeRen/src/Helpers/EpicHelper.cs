using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Static helper class for Epic Games Store operations, including manifest parsing and utility methods.
    /// </summary>
    public static class EpicHelper
    {
        #region Manifest Parsing

        /// <summary>
        /// Parse an Epic manifest (.item) file to extract game information.
        /// </summary>
        /// <param name="manifestFilePath">Path to the manifest file to parse.</param>
        /// <returns>Tuple containing game name (from AppName), installation path (from InstallLocation), and display name (from DisplayName).</returns>
        public static (string? gameName, string? installPath, string? displayName) ParseEpicManifest(string manifestFilePath)
        {
            try
            {
                if (!File.Exists(manifestFilePath))
                {
                    return (null, null, null);
                }

                // Any read or parse failure, including invalid JSON, falls to the catch below and
                // yields all three values as null.
                string jsonContent = File.ReadAllText(manifestFilePath);
                using JsonDocument doc = JsonDocument.Parse(jsonContent);
                var root = doc.RootElement;

                string? gameName = null;
                string? installPath = null;
                string? displayName = null;

                // Extract AppName (used to get game name)
                if (root.TryGetProperty("AppName", out var appNameElement))
                {
                    // GetString throws when the property is not a JSON string, which also lands in
                    // the catch and discards the other fields.
                    gameName = appNameElement.GetString();
                }

                // Extract InstallLocation
                if (root.TryGetProperty("InstallLocation", out var installLocationElement))
                {
                    installPath = installLocationElement.GetString();
                }

                // Extract DisplayName
                if (root.TryGetProperty("DisplayName", out var displayNameElement))
                {
                    displayName = displayNameElement.GetString();
                }

                return (gameName, installPath, displayName);
            }
            catch (Exception)
            {
                return (null, null, null);
            }
        }

        /// <summary>
        /// Retrieves a list of manifest file paths from the Epic Games installation directory.
        /// </summary>
        /// <returns>A list of file paths to the .item manifest files, or an empty list if the directory doesn't exist.</returns>
        public static List<string> GetEpicManifests()
        {
            var manifests = new List<string>();
            try
            {
                // Resolves under the common application data folder, typically ProgramData, rather
                // than the user's profile.
                string manifestsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
                if (Directory.Exists(manifestsDir))
                {
                    var files = Directory.GetFiles(manifestsDir, "*.item");
                    foreach (var file in files)
                    {
                        manifests.Add(file);
                    }
                }
            }
            catch (Exception)
            {
            }
            return manifests;
        }

        /// <summary>
        /// Builds a dictionary mapping Epic game AppNames to their installation metadata (install path and display name).
        /// </summary>
        /// <returns>Dictionary where key is Epic game AppName, value is tuple of (InstallLocation, DisplayName).</returns>
        public static Dictionary<string, (string installPath, string displayName)> BuildEpicInstallationMap()
        {
            var epicGames = new Dictionary<string, (string installPath, string displayName)>();
            try
            {
                var manifestPaths = GetEpicManifests();
                foreach (var manifestPath in manifestPaths)
                {
                    var (gameName, installPath, displayName) = ParseEpicManifest(manifestPath);
                    // Manifests without an AppName or install path are skipped; for a duplicate
                    // AppName the manifest enumerated last wins.
                    if (!string.IsNullOrEmpty(gameName) && !string.IsNullOrEmpty(installPath))
                    {
                        // Prefer the manifest DisplayName when present; otherwise
                        // fall back to the install folder name (last segment of InstallLocation).
                        string cleanDisplayName = string.IsNullOrEmpty(displayName)
                            ? (Path.GetFileName(installPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? string.Empty)
                            : displayName;
                        epicGames[gameName] = (installPath, cleanDisplayName);
                    }
                }
            }
            catch (Exception)
            {
            }
            return epicGames;
        }
        #endregion

        /// <summary>
        /// Set of Epic AppNames that are marked as DLC / add-ons / digital extras by the
        /// manifest's own metadata:
        ///   1. <c>MainGameAppName</c> is populated AND differs from <c>AppName</c>.
        ///   2. <c>AppCategories</c> contains a value starting with <c>"addons"</c>, or containing
        ///      <c>"digitalextras"</c> or <c>"extras"</c>.
        ///
        /// Returns an empty set when no manifests exist or none parse.
        /// </summary>
        public static HashSet<string> GetNonStandaloneDlcAppNames()
        {
            // Case-insensitive so callers can look up AppNames regardless of casing.
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                var manifestPaths = GetEpicManifests();
                foreach (var manifestPath in manifestPaths)
                {
                    try
                    {
                        if (!File.Exists(manifestPath))
                        {
                            continue;
                        }

                        string jsonContent = File.ReadAllText(manifestPath);
                        using JsonDocument doc = JsonDocument.Parse(jsonContent);
                        var root = doc.RootElement;

                        string appName = root.TryGetProperty("AppName", out var appNameEl)
                            ? appNameEl.GetString() ?? string.Empty
                            : string.Empty;
                        if (string.IsNullOrEmpty(appName))
                        {
                            continue;
                        }

                        bool isNonStandalone = false;

                        // Signal 1: MainGameAppName populated and pointing at a different AppName.
                        if (root.TryGetProperty("MainGameAppName", out var mainEl))
                        {
                            string mainAppName = mainEl.GetString() ?? string.Empty;
                            if (!string.IsNullOrWhiteSpace(mainAppName) &&
                                !string.Equals(mainAppName, appName, StringComparison.OrdinalIgnoreCase))
                            {
                                isNonStandalone = true;
                            }
                        }

                        // Signal 2: AppCategories carries an "addons..." or "extras" marker.
                        if (!isNonStandalone && root.TryGetProperty("AppCategories", out var catsEl) &&
                            catsEl.ValueKind == JsonValueKind.Array)
                        {
                            foreach (var cat in catsEl.EnumerateArray())
                            {
                                // GetString throws on a non-string array element, and the
                                // per-manifest catch then drops the whole manifest from the
                                // result.
                                string value = cat.GetString() ?? string.Empty;
                                if (value.StartsWith("addons", StringComparison.OrdinalIgnoreCase) ||
                                    value.IndexOf("digitalextras", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    value.IndexOf("extras", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    isNonStandalone = true;
                                    break;
                                }
                            }
                        }

                        if (isNonStandalone)
                        {
                            result.Add(appName);
                        }
                    }
                    catch
                    {
                        // Single bad manifest — skip and keep going.
                    }
                }
            }
            catch
            {
                // No Epic install or permission issue — return what was collected.
            }

            return result;
        }

        /// <summary>
        /// Returns the <c>InstallLocation</c> from a parsed .item manifest whose AppName matches
        /// the supplied value, or <c>null</c> when no matching manifest is found.
        /// </summary>
        /// <param name="appName">Raw AppName from the detected game.</param>
        /// <returns>
        /// Install directory as recorded in the manifest, or <c>null</c> when no manifest matched.
        /// </returns>
        public static string? GetInstallLocationForAppName(string? appName)
        {
            if (string.IsNullOrWhiteSpace(appName)) return null;
            try
            {
                foreach (var manifestPath in GetEpicManifests())
                {
                    var (gameName, installPath, _) = ParseEpicManifest(manifestPath);
                    if (string.IsNullOrEmpty(gameName)) continue;
                    // The first matching manifest with a non-empty install path wins; the order
                    // follows the file enumeration.
                    if (!string.Equals(gameName, appName, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.IsNullOrEmpty(installPath)) continue;
                    return installPath;
                }
            }
            catch
            {
                // Treat as no match.
            }
            return null;
        }

        /// <summary>
        /// Removes records of an Epic install from the Epic Games Launcher's local data so the
        /// launcher no longer reports the game as installed. Two stores are touched:
        /// (1) every <c>.item</c> manifest under <c>ProgramData\Epic\EpicGamesLauncher\Data\Manifests</c>
        /// whose <c>AppName</c> matches, and (2) the matching entry in
        /// <c>ProgramData\Epic\UnrealEngineLauncher\LauncherInstalled.dat</c>.
        /// </summary>
        /// <param name="appName">Raw Epic <c>AppName</c> whose installed records should be removed.</param>
        /// <returns>True when at least one manifest or list entry was removed; false otherwise.</returns>
        public static bool RemoveInstallRecords(string appName)
        {
            // Each removal step runs independently, so a failure in manifest deletion does not
            // prevent the .dat rewrite, and vice versa.
            if (string.IsNullOrWhiteSpace(appName)) return false;
            bool removedAny = false;

            // Step 1: Walk manifests, delete any whose AppName matches.
            try
            {
                var manifestPaths = GetEpicManifests();
                foreach (var manifestPath in manifestPaths)
                {
                    try
                    {
                        string? gameName = ParseEpicManifest(manifestPath).gameName;
                        if (string.IsNullOrEmpty(gameName)) continue;
                        if (!string.Equals(gameName, appName, StringComparison.OrdinalIgnoreCase)) continue;

                        // Every manifest with a matching AppName is deleted, not only the first
                        // one found.
                        File.Delete(manifestPath);
                        removedAny = true;
                    }
                    catch { /* One bad manifest shouldn't stop the rest. */ }
                }
            }
            catch { }

            // Step 2: Rewrite LauncherInstalled.dat with the matching InstallationList entry removed.
            try
            {
                string path = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Epic", "UnrealEngineLauncher", "LauncherInstalled.dat");
                if (File.Exists(path))
                {
                    string jsonContent = File.ReadAllText(path);
                    var root = JsonNode.Parse(jsonContent);
                    var list = root?["InstallationList"] as JsonArray;
                    if (list != null)
                    {
                        var kept = new JsonArray();
                        bool removed = false;
                        foreach (var entry in list)
                        {
                            // GetValue<string> throws if AppName is not a string, and the outer
                            // catch then abandons the rewrite for the whole file.
                            string? entryAppName = entry?["AppName"]?.GetValue<string>();
                            if (!string.IsNullOrEmpty(entryAppName) &&
                                string.Equals(entryAppName, appName, StringComparison.OrdinalIgnoreCase))
                            {
                                removed = true;
                                continue;
                            }
                            // Each node is cloned because a JsonNode already belonging to one
                            // array cannot be added to another.
                            kept.Add(entry?.DeepClone());
                        }
                        // The file is rewritten only when something was removed, leaving it
                        // untouched otherwise; the output is compact, so any original formatting
                        // is lost.
                        if (removed)
                        {
                            root!["InstallationList"] = kept;
                            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = false }));
                            removedAny = true;
                        }
                    }
                }
            }
            catch { }

            return removedAny;
        }
    }
}
