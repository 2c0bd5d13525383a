using System;
using System.Collections.Generic;
using System.IO;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Service responsible for scanning and updating the installed games collection
    /// </summary>
    public static class GameScanningService
    {
        // directory scanning

        /// <summary>
        /// Gets the list of directories to scan from settings service
        /// </summary>
        /// <returns>List of directory paths to scan</returns>
        public static List<string> LoadDirectoriesToScanForGames()
        {
            // Any failure, such as an invalid path in settings, gives an empty list instead of
            // throwing.
            try
            {
                var allDirectoriesFromSettings = SettingsService.GetDirectoriesFromSettings();

                int steamLibraryCount = 0;
                int steamInstallDirCount = 0;
                // Compared with the full path, ignoring case. The same folder written with a
                // trailing slash or on another drive does not match and is kept.
                string originalSteamInstallDir = @"C:\Program Files (x86)\Steam";

                var allDirectoriesAfterFiltering = new List<string>();
                foreach (var directory in allDirectoriesFromSettings)
                {
                    // DirectoryInfo.Name is the last path segment, so "D:\Games\SteamLibrary"
                    // gives "steamlibrary".
                    var directoryName = new DirectoryInfo(directory).Name.ToLower();

                    // If the directory name is steamlibrary, track it separately and skip here
                    if (directoryName == "steamlibrary")
                    {
                        // These counters are never read after the loop. Only the filtered list is
                        // returned.
                        steamLibraryCount++;
                        continue;
                    }
                    // If directory name is steam and it's the install dir, track it separately and skip here
                    else if (directory.Equals(originalSteamInstallDir, StringComparison.OrdinalIgnoreCase))
                    {
                        steamInstallDirCount++;
                        continue;
                    }
                    // Otherwise, it is not a directory we want to scan for, 
                    // so we add it back to our directories list
                    else
                    {
                        allDirectoriesAfterFiltering.Add(directory);
                    }
                }

                return allDirectoriesAfterFiltering;
            }
            catch (Exception)
            {
                return new List<string>();
            }
        }
    }
}
