/*
 * Gathers and normalizes game-library data: display names, dates, sizes, play-time counters,
 * account details and Steam manifests. Name detection runs from TryExtractGameNameFromExe through
 * ExtractExeMetadata, which filters a folder's executables and collects version-resource fields.
 * It then passes to DetermineBestGameName, which prefers the cleaned folder name and falls back to
 * those fields. Other helpers read the file system (folder sizes, cover images, Steam libraries
 * and manifests), page through the GOG account API, decode images to reject wide banners, and copy
 * per-platform profile values into the main view model. Most methods swallow exceptions and return
 * an empty, zero, false or null result, or leave state as it was.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// All members are static and the class holds no mutable state; its one shared field is the
    /// read-only enumeration options that CalculateFolderSize uses, so no call depends on another
    /// having run first.
    /// </summary>
    public static class GameDataService
    {
        /// <summary>
        /// Determines the best game name by checking in the following order:
        /// 1. Folder name
        /// 2. Metadata from EXE files
        /// </summary>

        public static async Task<string> DetermineBestGameName(string folderPath, Dictionary<string, string> exeMetadata)
        {
            // The folder's last path segment wins whenever the UtilityHelpers cleaner leaves it
            // non-empty, so executable metadata is used only when the folder name is empty or
            // cleans down to nothing. Metadata keys are tried as ProductName, then
            // FileDescription, then OriginalFilename without its extension. The first non-empty
            // one is cleaned and returned, even if cleaning empties it. Cleaning here goes through
            // UtilityHelpers, not this class's own CleanGameNameForDisplay. Nothing inside is
            // awaited, so the returned task is already complete.
            try
            {
                // 1. Folder name
                string folderName = Path.GetFileName(folderPath);
                // Path.GetFileName returns an empty string for a path ending in a directory
                // separator, so a folder path given with a trailing backslash skips straight to
                // the metadata checks.
                if (!string.IsNullOrEmpty(folderName))
                {
                    string cleanedName = EvmeRen.Helpers.UtilityHelpers.CleanGameNameForDisplay(folderName);
                    if (!string.IsNullOrEmpty(cleanedName))
                    {
                        return cleanedName;
                    }
                }

                // 2. Metadata from EXE files
                if (exeMetadata != null && exeMetadata.Count > 0)
                {
                    // ContainsKey guards the indexer, which would throw KeyNotFoundException for
                    // an absent key; the dictionary built by ExtractExeMetadata holds only keys
                    // whose values were non-empty.
                    if (exeMetadata.ContainsKey("ProductName"))
                    {
                        string productName = exeMetadata["ProductName"];
                        if (!string.IsNullOrEmpty(productName))
                        {
                            return UtilityHelpers.CleanGameNameForDisplay(productName);
                        }
                    }
                    
                    if (exeMetadata.ContainsKey("FileDescription"))
                    {
                        string fileDescription = exeMetadata["FileDescription"];
                        if (!string.IsNullOrEmpty(fileDescription))
                        {
                            return UtilityHelpers.CleanGameNameForDisplay(fileDescription);
                        }
                    }
                    
                    if (exeMetadata.ContainsKey("OriginalFilename"))
                    {
                        string originalFilename = exeMetadata["OriginalFilename"];
                        if (!string.IsNullOrEmpty(originalFilename))
                        {
                            // The extension is removed before cleaning, so an OriginalFilename of
                            // "MyGame.exe" reaches the cleaner as "MyGame".
                            return UtilityHelpers.CleanGameNameForDisplay(Path.GetFileNameWithoutExtension(originalFilename));
                        }
                    }
                }

                // Final fallback to folder name
                if (!string.IsNullOrEmpty(folderName))
                {
                    // Reached only when the cleaned folder name was empty and no metadata field
                    // was usable; the raw, uncleaned folder name is returned here.
                    return folderName;
                }
            }
            catch (Exception)
            {
            }
            
            // Used when the folder name is empty and metadata gave nothing, or when any step
            // threw; the fallback text is passed through LocalizationManager.Tr.
            return EvmeRen.Helpers.Localization.LocalizationManager.Tr("Unknown game");
        }

        /// <summary>
        /// Normalizes date format to be consistent throughout the app
        /// </summary>

        public static string NormalizeDateFormat(string inputDate)
        {
            // Every successful branch renders the date as MM/dd/yyyy with the invariant culture,
            // so callers receive one fixed shape whatever the machine's regional settings. "N/A"
            // stands for blank input and for input no branch could parse. The exact formats are
            // tried against the original text first, and the ordinal-stripped copy is tried only
            // when stripping changed something.
            if (string.IsNullOrWhiteSpace(inputDate))
                return "N/A";
                
            // First, clean the date string by removing st, nd, rd, th after numbers
            string cleanedDate = System.Text.RegularExpressions.Regex.Replace(inputDate, @"(\d+)(st|nd|rd|th)(,?\s*)", "$1$3");
            // Remove any remaining ordinal suffixes
            cleanedDate = System.Text.RegularExpressions.Regex.Replace(cleanedDate, @"(\d+)(st|nd|rd|th)", "$1");
            
            // First, we'll try to parse in various formats and convert to standard format
            
            // Try MM/dd/yyyy format
            if (DateTime.TryParseExact(inputDate, "MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate1))
            {
                // Exact parsing with the invariant culture means month names must be English and
                // separators must match the pattern character for character; extra whitespace or a
                // trailing time part makes an attempt fail and fall through to the next pattern.
                return parsedDate1.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
            
            // Try MMM dd, yyyy e.g. "Jan 01, 2023"
            if (DateTime.TryParseExact(inputDate, "MMM dd, yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate2))
            {
                return parsedDate2.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
            
            // Try MMM d, yyyy e.g. "Jan 1, 2023"
            if (DateTime.TryParseExact(inputDate, "MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate3))
            {
                return parsedDate3.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
            
            // Try yyyy-MM-dd e.g. "2023-01-01"
            if (DateTime.TryParseExact(inputDate, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate4))
            {
                return parsedDate4.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
            
            // Try dd MMM yyyy e.g. "25 Jul 2025"
            if (DateTime.TryParseExact(inputDate, "d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate5))
            {
                return parsedDate5.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
            
            // Try dd MMM yyyy with two-digit day e.g. "25 Jul 2025"
            if (DateTime.TryParseExact(inputDate, "dd MMM yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate6))
            {
                return parsedDate6.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
            
            // Try MMMM d, yyyy e.g. "July 25, 2025"
            if (DateTime.TryParseExact(inputDate, "MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate7))
            {
                // Full month names need MMMM: the MMM patterns above read three letters and then
                // expect the separator, so text with a full month name can succeed only from this
                // attempt on.
                return parsedDate7.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
            
            // Try MMMM dd, yyyy e.g. "July 25, 2025"
            if (DateTime.TryParseExact(inputDate, "MMMM dd, yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate8))
            {
                return parsedDate8.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
            
            // Try cleaned date with ordinal suffixes removed as a final attempt
            if (cleanedDate != inputDate)
            {
                // Only text that carried an ordinal suffix gets here. The regexes remove st, nd,
                // rd or th directly after digits, so a fragment like "3rd, " becomes "3, ", and a
                // full-month date with an ordinal then succeeds through the MMMM d, yyyy attempt.
                // Only month-first patterns are retried, so day-first text with an ordinal falls
                // through to the general parse below.
                if (DateTime.TryParseExact(cleanedDate, "MMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate9))
                {
                    return parsedDate9.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                }
                if (DateTime.TryParseExact(cleanedDate, "MMM dd, yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate10))
                {
                    return parsedDate10.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                }
                if (DateTime.TryParseExact(cleanedDate, "MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate11))
                {
                    return parsedDate11.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                }
                if (DateTime.TryParseExact(cleanedDate, "MMMM dd, yyyy", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime parsedDate12))
                {
                    return parsedDate12.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
                }
            }
            
            // Try general parsing as a last resort
            if (DateTime.TryParse(inputDate, out DateTime parsedDate13))
            {
                // The general parse uses the current thread culture, unlike the exact attempts, so
                // the same ambiguous text can give different dates on machines with different
                // regional settings. It is applied to the original text, not the stripped copy.
                return parsedDate13.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            }
            
            return "N/A";
        }

        /// <summary>
        /// Calculates total game size
        /// </summary>

        public static double CalculateTotalGameSize(IEnumerable<GameData> games)
        {
            try
            {
                // Sizes are stored as display strings: "12.5 GB" has its unit removed to leave
                // "12.5", which is parsed and added. double.TryParse uses the current culture, so
                // the decimal separator must match the machine's settings. Values that fail to
                // parse, including ones in other units, are skipped rather than failing the whole
                // sum.
                double totalSizeInGB = 0;
                foreach (var game in games)
                {
                    if (!string.IsNullOrEmpty(game.SizeInGB))
                    {
                        string sizeStr = game.SizeInGB.Replace(" GB", "").Replace("GB", "").Trim();
                        if (double.TryParse(sizeStr, out double size))
                        {
                            totalSizeInGB += size;
                        }
                    }
                }
                return totalSizeInGB;
            }
            catch (Exception)
            {
                // Reached if enumerating throws, for example on a null collection or a null
                // element; any partial sum is discarded.
                return 0;
            }
        }

        /// <summary>
        /// Removes folder from pending collections
        /// </summary>

        public static void RemovePendingFolder(string folderPath, Dictionary<string, DateTime> pendingFolders, Dictionary<string, long> folderSizes, Dictionary<string, System.Windows.Threading.DispatcherTimer> folderMonitoringTimers)
        {
            try
            {
                // All three dictionaries are keyed by the same folder path, matched with each
                // dictionary's own comparer. Each entry is removed independently, so a folder
                // present in only some of them is still cleared from those.
                if (pendingFolders.ContainsKey(folderPath))
                {
                    pendingFolders.Remove(folderPath);
                }
                if (folderSizes.ContainsKey(folderPath))
                {
                    folderSizes.Remove(folderPath);
                }
                // Stop and remove timer if it exists
                if (folderMonitoringTimers.ContainsKey(folderPath))
                {
                    // The timer is stopped before its entry is removed so it raises no further
                    // Tick events for a folder that is no longer tracked; removing the entry alone
                    // would leave the timer running.
                    folderMonitoringTimers[folderPath].Stop();
                    folderMonitoringTimers.Remove(folderPath);
                }
            }
            catch (Exception)
            {
            }
        }

        private static void Fill(string value, Action<string> set)
        {
            // Blank or whitespace-only values are ignored, so an existing view-model value is kept
            // rather than overwritten with empty text when the game record lacks that detail.
            if (!string.IsNullOrWhiteSpace(value)) set(value);
        }

        /// <summary>
        /// Populates account container from game data
        /// </summary>

        public static void PopulateAccountContainerFromGame(GameData game, EvmeRen.ViewModels.MainViewModel viewModel)
        {
            try
            {
                // The platform string is matched exactly and case-sensitively against five names.
                // Any other value, or an empty PlatformUsername, leaves the view model untouched.
                // A non-empty username replaces the stored profile name, while the other fields go
                // through Fill and replace values only when present.
                if (game != null)
                {
                    if (game.Platform == "Steam")
                    {
                        if (!string.IsNullOrEmpty(game.PlatformUsername))
                        {
                            viewModel.SteamProfileName = game.PlatformUsername;
                            Fill(game.PlatformCountry, v => viewModel.SteamCountryCode = v);
                            Fill(game.PlatformFlag, v => viewModel.SteamCountryFlagUrl = v);
                            Fill(game.PlatformMemberSince, v => viewModel.SteamMemberSince = v);
                            Fill(game.PlatformAvatar, v => viewModel.SteamAvatarUrl = v);
                        }
                    }
                    else if (game.Platform == "GOG")
                    {
                        if (!string.IsNullOrEmpty(game.PlatformUsername))
                        {
                            viewModel.GogProfileName = game.PlatformUsername;
                            Fill(game.PlatformCountry, v => viewModel.GogCountryCode = v);
                            Fill(game.PlatformFlag, v => viewModel.GogCountryFlagUrl = v);
                            Fill(game.PlatformMemberSince, v => viewModel.GogMemberSince = v);
                            Fill(game.PlatformAvatar, v => viewModel.GogAvatarUrl = v);
                        }
                    }
                    else if (game.Platform == "Epic")
                    {
                        // The Epic branch sets a display name rather than a profile name and
                        // copies no avatar.
                        if (!string.IsNullOrEmpty(game.PlatformUsername))
                        {
                            viewModel.EpicDisplayName = game.PlatformUsername;
                            Fill(game.PlatformCountry, v => viewModel.EpicCountryCode = v);
                            Fill(game.PlatformFlag, v => viewModel.EpicCountryFlagUrl = v);
                            Fill(game.PlatformMemberSince, v => viewModel.EpicMemberSince = v);
                        }
                    }
                    else if (game.Platform == "Xbox")
                    {
                        if (!string.IsNullOrEmpty(game.PlatformUsername))
                        {
                            viewModel.XboxProfileName = game.PlatformUsername;
                            Fill(game.PlatformAvatar, v => viewModel.XboxAvatarUrl = v);
                            Fill(game.PlatformCountry, v => viewModel.XboxCountryCode = v);
                            Fill(game.PlatformFlag, v => viewModel.XboxCountryFlagUrl = v);
                            // For Xbox the PlatformMemberSince field is read as a gamerscore:
                            // thousands separators are removed, so "12,345" becomes 12345. A null
                            // value or text that is not a whole number leaves XboxGamerscore
                            // unchanged.
                            if (int.TryParse(game.PlatformMemberSince?.Replace(",", ""), out int g)) viewModel.XboxGamerscore = g;
                        }
                    }
                    else if (game.Platform == "PSN")
                    {
                        if (!string.IsNullOrEmpty(game.PlatformUsername))
                        {
                            viewModel.PsnProfileName = game.PlatformUsername;
                            Fill(game.PlatformCountry, v => viewModel.PsnCountryCode = v);
                            Fill(game.PlatformFlag, v => viewModel.PsnCountryFlagUrl = v);
                            Fill(game.PlatformMemberSince, v => viewModel.PsnMemberSince = v);
                            Fill(game.PlatformAvatar, v => viewModel.PsnAvatarUrl = v);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Updates play time tracking for games
        /// </summary>

        public static void UpdatePlayTimeTracking(ObservableCollection<GameData> games)
        {
            try
            {
                // Weekly, monthly and yearly counters are zeroed for any game whose last session
                // began before the current period; the counters are never increased here. Period
                // starts use local time. DayOfWeek counts Sunday as 0, so on a Wednesday the week
                // start is three days back, the preceding Sunday at midnight. A game last played
                // on the Saturday before has its weekly counter reset, while its monthly one is
                // kept if that Saturday is in the current month.
                DateTime now = DateTime.Now;
                DateTime startOfWeek = now.Date.AddDays(-(int)now.DayOfWeek);
                DateTime startOfMonth = new DateTime(now.Year, now.Month, 1);
                DateTime startOfYear = new DateTime(now.Year, 1, 1);
                
                foreach (var game in games)
                {
                    // Skip Steam games - their playtime is handled by Steam
                    if (game.IsSteamGame)
                    {
                        // Games flagged as Steam are left untouched, including their last-session
                        // date.
                        continue;
                    }
                    
                    // If no last play date, set it to now
                    if (string.IsNullOrEmpty(game.LastPlaySessionDate))
                    {
                        // A game with no recorded session is stamped with the current time, which
                        // then parses as now and so resets none of its counters on this pass.
                        game.LastPlaySessionDate = now.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    
                    // Parse last play session date
                    if (DateTime.TryParse(game.LastPlaySessionDate, out DateTime lastPlayDate))
                    {
                        // Reset playtime based on time periods
                        if (lastPlayDate < startOfWeek)
                        {
                            // The three checks are independent. A session from last year precedes
                            // every period start and resets all three counters. A session earlier
                            // this month but before the week start resets only the weekly one.
                            // Unparseable date text leaves all counters as they are.
                            game.WeeklyPlayTime = 0;
                        }
                        if (lastPlayDate < startOfMonth)
                        {
                            game.MonthlyPlayTime = 0;
                        }
                        if (lastPlayDate < startOfYear)
                        {
                            game.YearlyPlayTime = 0;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Checks if a folder contains a valid game executable (not just installer/launcher files)
        /// </summary>

        public static bool HasValidGameExe(string folderPath)
        {
            try
            {
                // Only the folder's top level is searched, and the first executable that passes
                // both filters makes the answer true. Both sets are checked against the
                // lower-cased file name including its extension: "GameLauncher.exe" is rejected by
                // the keyword launcher, while "MyGame.exe" passes. A missing or unreadable folder
                // throws inside the try and yields false.
                var invalidExeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "setup.exe", "uninstall.exe", "install.exe", "unins000.exe", "unins001.exe", "unins002.exe",
                    "crashreport.exe", "crashreport64.exe", "bootstrappackagedgame.exe", "internet explorer.exe",
                    "wallpaper engine installer.exe", "microsoft game launch helper.exe", "sentry native sdk.exe",
                    "stardock crashlog64.exe", "magnet-crashuploader.exe", "razor 1911 uninstaller.exe",
                    "ea javelin anticheat.exe", "blizzardbrowser.exe", "blizzarderror.exe", "battleye launcher.exe",
                    "compact autorunner.exe", "installermessage.exe", "player.exe"
                };

                // Keywords match anywhere in the name, so a longer name that merely contains one
                // is also rejected; "multiplayer.exe" is skipped because it contains player.
                var invalidKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "unins", "crash", "setup", "install", "launcher", "bootstrap", "helper", "updater", "patch", "config",
                    "dedicated server", "player"
                };

                var exeFiles = Directory.GetFiles(folderPath, "*.exe", SearchOption.TopDirectoryOnly);
                foreach (var exeFile in exeFiles)
                {
                    string filename = Path.GetFileName(exeFile).ToLower();
                    
                    // Check if the exe is in our invalid list
                    if (invalidExeNames.Contains(filename))
                    {
                        continue;
                    }
                    
                    // Check if the exe contains any invalid keywords
                    bool containsInvalidKeyword = false;
                    foreach (var keyword in invalidKeywords)
                    {
                        if (filename.Contains(keyword))
                        {
                            containsInvalidKeyword = true;
                            break;
                        }
                    }
                    
                    if (containsInvalidKeyword)
                    {
                        continue;
                    }
                    
                    // If we get here, this exe might be a valid game exe
                    return true;
                }
                
                // Also returned for a folder with no .exe files at all.
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Calculates the pie chart angle for playtime distribution
        /// </summary>

        public static double CalculatePieChartAngle(double thisGamePlaytime, double totalLibraryPlaytime)
        {
            // Returns degrees, not a fraction: a game with 30 of 120 library hours is 0.25 of the
            // whole, or 90 degrees. A zero or negative total returns 0, so an empty library does
            // not divide by zero. Results are not clamped, so a game playtime above the total
            // gives more than 360.
            if (totalLibraryPlaytime <= 0)
                return 0;

            // Calculate what percentage of the library's total playtime this game represents
            double playtimePercentage = thisGamePlaytime / totalLibraryPlaytime;

            // Convert percentage to degrees (360 degrees for full circle)
            double arcLength = playtimePercentage * 360;

            return arcLength;
        }

        /// <summary>
        /// Cleans game name for display by removing common suffixes and competing game IDs
        /// </summary>

        public static string CleanGameNameForDisplay(string gameName)
        {
            // Callers must pass a non-null name, as there is no null check or catch. Traced for
            // "Beyond_Compare-Repack": underscores become spaces, giving "Beyond Compare-Repack";
            // the case-insensitive repack removal leaves "Beyond Compare-"; the cut at the first
            // dash leaves "Beyond Compare"; and the word pass keeps it as "Beyond Compare".
            string cleanedName = gameName;

            // First, convert "+" to spaces since some folder names use it instead of spaces
            cleanedName = cleanedName.Replace("+", " ");
            
            // Convert underscores to spaces (like Beyond_Compare -> Beyond Compare)
            cleanedName = cleanedName.Replace("_", " ");
            
            // Convert dots to spaces (like Beyond.Compare -> Beyond Compare)
            cleanedName = cleanedName.Replace(".", " ");

            // Remove common repack suffixes that might appear without dashes
            cleanedName = cleanedName.Replace("repack", "", StringComparison.OrdinalIgnoreCase);
            cleanedName = cleanedName.Replace("repack-kaos", "", StringComparison.OrdinalIgnoreCase);

            // Remove common separators and their content
            int dashIndex = cleanedName.IndexOf('-');
            // Everything from the first dash on is dropped, but only when the dash is not the
            // first character; any dash inside a title ends the name at that point.
            if (dashIndex > 0)
            {
                cleanedName = cleanedName.Substring(0, dashIndex).Trim();
            }

            // Remove suffixes after the " - " separator
            int separatorIndex = cleanedName.IndexOf(" - ");
            if (separatorIndex > 0)
            {
                cleanedName = cleanedName.Substring(0, separatorIndex).Trim();
            }

            // Split camel case words and collapse whitespace
            cleanedName = System.Text.RegularExpressions.Regex.Replace(cleanedName, @"(?<!^)(?=[A-Z][a-z])", " ");
            // The previous replace inserts a space before each capital that starts a lower-case
            // run, except at the very start, so "DarkSouls" becomes "Dark Souls". This step
            // collapses the doubled spaces that insertion creates next to existing spaces and
            // trims the ends.
            cleanedName = System.Text.RegularExpressions.Regex.Replace(cleanedName, @"\s+", " ").Trim();

            // Capitalize the first letter of each word
            string[] words = cleanedName.Split(' ');
            List<string> capitalizedWords = new List<string>();
            foreach (string word in words)
            {
                if (!string.IsNullOrEmpty(word))
                {
                    // Each word keeps only its first letter upper-case and the rest is
                    // lower-cased, so an all-capitals word such as "GTA" becomes "Gta".
                    capitalizedWords.Add(char.ToUpper(word[0]) + word.Substring(1).ToLower());
                }
            }
            cleanedName = string.Join(" ", capitalizedWords);

            return cleanedName;
        }

        /// <summary>
        /// Attempts to extract actual game name from EXE file metadata
        /// </summary>
        /// <param name="folderPath">Path to the game folder</param>
        /// <returns>Extracted game name or null if not found</returns>

        public static async Task<string> TryExtractGameNameFromExe(string folderPath)
        {
            try
            {
                // ExtractExeMetadata returns null when nothing usable is found, so an empty
                // dictionary is passed instead; the name then comes from the folder alone or falls
                // back to the localized unknown-game text.
                var exeMetadata = ExtractExeMetadata(folderPath);
                var cleanedName = await DetermineBestGameName(folderPath, exeMetadata ?? new Dictionary<string, string>());
                return cleanedName;
            }
            catch (Exception)
            {
                return null;
            }
        }
        
        /// <summary>
        /// Takes a string and truncates it to the specified max characters if needed
        /// </summary>

        public static string TruncateToMaxChars(string text, int maxChars)
        {
            // Text within the limit comes back unchanged, and null becomes an empty string. Longer
            // text is cut to maxChars characters and three dots are appended, so the result is
            // three characters longer than the limit: "Hello World" with a limit of 5 becomes
            // "Hello...".
            if (string.IsNullOrEmpty(text) || text.Length <= maxChars)
                return text ?? "";
                
            return text.Substring(0, maxChars) + "...";
        }

        /// <summary>
        /// Extracts metadata from the main game executable in a folder
        /// </summary>
        /// <param name="folderPath">Path to the game folder</param>
        /// <returns>Dictionary with metadata or null if not found</returns>

        public static Dictionary<string, string> ExtractExeMetadata(string folderPath)
        {
            try
            {
                // Works in two passes over the folder's top-level executables. The first drops
                // names on the exact list and any file whose version resource mentions launcher,
                // utility or installer words. The second reads the version resource of each
                // survivor again to fill the dictionary. Unlike HasValidGameExe, file names are
                // matched only against the exact-name list; the keyword checks here look at the
                // version fields instead.
                var metadata = new Dictionary<string, string>();
                
                // List of invalid exe file names to skip
                var invalidExeNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "setup.exe", "uninstall.exe", "install.exe", "unins000.exe", "unins001.exe", "unins002.exe",
                    "crashreport.exe", "crashreport64.exe", "bootstrappackagedgame.exe", "internet explorer.exe",
                    "wallpaper engine installer.exe", "microsoft game launch helper.exe", "sentry native sdk.exe",
                    "stardock crashlog64.exe", "magnet-crashuploader.exe", "razor 1911 uninstaller.exe",
                    "ea javelin anticheat.exe", "blizzardbrowser.exe", "blizzarderror.exe", "battleye launcher.exe",
                    "compact autorunner.exe", "installermessage.exe", "player.exe"
                };

                // These three words are checked in ProductName, FileDescription and
                // OriginalFilename; the longer list below checks only ProductName and
                // FileDescription.
                var launcherKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "launcher", "dedicated server", "player"
                };
                
                // Try to find the main game executable in the folder
                string folderName = Path.GetFileName(folderPath).ToLower();
                
                // Without a SearchOption this overload searches only the top directory, the same
                // scope as HasValidGameExe.
                var exeFiles = Directory.GetFiles(folderPath, "*.exe");
                var validExeFiles = new List<string>();
                
                // Filter out invalid exe files
                foreach (var exeFile in exeFiles)
                {
                    string filename = Path.GetFileName(exeFile).ToLower();
                    
                    // Check if the exe is in our invalid list
                    if (invalidExeNames.Contains(filename))
                    {
                        continue;
                    }
                    
                    // Additional filtering based on metadata
                    try
                    {
                        // A missing field becomes an empty string, so an executable with no
                        // version information at all passes every keyword test and is kept.
                        var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(exeFile);
                        string? productName = fileVersionInfo.ProductName?.ToLower() ?? "";
                        string? fileDescription = fileVersionInfo.FileDescription?.ToLower() ?? "";
                        string? originalFilename = fileVersionInfo.OriginalFilename?.ToLower() ?? "";
                        
                        // Skip if contains launcher-related keywords
                        bool isLauncher = launcherKeywords.Any(keyword =>
                            productName.Contains(keyword) || fileDescription.Contains(keyword) || originalFilename.Contains(keyword));
                        
                        if (isLauncher) continue;
                        
                        // Skip if contains config/utility keywords
                        bool isConfigOrUtility = productName.Contains("config") || fileDescription.Contains("config") ||
                            productName.Contains("utility") || fileDescription.Contains("utility") ||
                            productName.Contains("sdk") || fileDescription.Contains("sdk") ||
                            productName.Contains("install") || fileDescription.Contains("install") ||
                            productName.Contains("uninstall") || fileDescription.Contains("uninstall") ||
                            productName.Contains("crash") || fileDescription.Contains("crash") ||
                            productName.Contains("error") || fileDescription.Contains("error") ||
                            productName.Contains("bootstrap") || fileDescription.Contains("bootstrap") ||
                            productName.Contains("helper") || fileDescription.Contains("helper") ||
                            productName.Contains("autorunner") || fileDescription.Contains("autorunner") ||
                            productName.Contains("unity") || fileDescription.Contains("unity");
                        
                        // These are substring tests on lower-cased text, so a word counts wherever
                        // it appears inside a field; a product name that mentions unity is dropped
                        // along with the tool keywords.
                        if (isConfigOrUtility) continue;
                        
                        // This exe passes all filters, add it to valid list
                        validExeFiles.Add(exeFile);
                    }
                    catch
                    {
                        // If we can't read metadata, it's probably not a valid game exe, skip it
                        continue;
                    }
                }
                
                var gameExeFiles = validExeFiles.ToArray();
                
                // Each key keeps the value from the first executable that supplies it, so values
                // in the result can come from different files. Directory.GetFiles does not
                // guarantee an order, so which file supplies a given key is not fixed by this
                // code.
                if (gameExeFiles.Length > 0)
                {
                    // Extract metadata, keeping the first value found for each key
                    foreach (var exePath in gameExeFiles)
                    {
                        try
                        {
                            var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
                            
                            // Extract useful metadata
                            if (!string.IsNullOrEmpty(fileVersionInfo.ProductName) && !metadata.ContainsKey("ProductName"))
                            {
                                metadata["ProductName"] = fileVersionInfo.ProductName;
                            }
                            
                            if (!string.IsNullOrEmpty(fileVersionInfo.FileDescription) && !metadata.ContainsKey("FileDescription"))
                            {
                                metadata["FileDescription"] = fileVersionInfo.FileDescription;
                            }
                            
                            if (!string.IsNullOrEmpty(fileVersionInfo.OriginalFilename) && !metadata.ContainsKey("OriginalFilename"))
                            {
                                metadata["OriginalFilename"] = fileVersionInfo.OriginalFilename;
                            }
                            
                            if (!string.IsNullOrEmpty(fileVersionInfo.CompanyName) && !metadata.ContainsKey("CompanyName"))
                            {
                                metadata["CompanyName"] = fileVersionInfo.CompanyName;
                            }
                            
                            if (!string.IsNullOrEmpty(fileVersionInfo.ProductVersion) && !metadata.ContainsKey("ProductVersion"))
                            {
                                metadata["ProductVersion"] = fileVersionInfo.ProductVersion;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                    
                    // An empty dictionary is reported as null, the same signal as a folder with no
                    // surviving executables, so callers cannot tell the two apart.
                    return metadata.Count > 0 ? metadata : null;
                }
                
                return null;
            }
            catch (Exception)
            {
                // A missing folder or an access error from Directory.GetFiles ends here.
                return null;
            }
        }

        // Skips reparse points so junctions are not followed while summing sizes
        private static readonly EnumerationOptions SizeWalkOptions = new()
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            MaxRecursionDepth = 32
        };

        /// <summary>
        /// Calculates the total size of a folder in bytes
        /// </summary>

        public static long CalculateFolderSize(string folderPath)
        {
            try
            {
                // Walks every file below the folder with SizeWalkOptions. Reparse points are
                // skipped, so junctions and symbolic links are neither followed nor counted.
                // Inaccessible entries are passed over, and recursion stops at depth 32. Any
                // exception during the walk, including a missing folder, returns 0 and discards
                // the partial total.
                return new DirectoryInfo(folderPath).EnumerateFiles("*", SizeWalkOptions).Sum(fi => fi.Length);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Fetches actual owned game IDs from GOG API
        /// </summary>
        /// <param name="accessToken">GOG access token</param>
        /// <param name="userId">GOG user ID</param>
        /// <returns>List of actual owned game IDs</returns>

        public static async Task<List<long>> FetchGogOwnedGamesAsync(string accessToken, string userId)
        {
            // Pages through the account's product list. totalPages starts at 1 so the first
            // request is made, and each response may then raise or lower it: with totalPages
            // reported as 3, the loop fetches pages 1, 2 and 3 and stops. A non-success status
            // ends the loop, and any exception is swallowed. In both cases the IDs gathered so far
            // are still returned, so a partial list looks complete to the caller.
            var ownedGameIds = new List<long>();
            
            try
            {
                using (var httpClient = new HttpClient())
                {
                    // The token is sent as a bearer Authorization header on every request from
                    // this client, which is disposed when the using block ends.
                    httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {accessToken}");
                    
                    // GOG API endpoint for owned games
                    var page = 1;
                    var totalPages = 1;
                    
                    while (page <= totalPages)
                    {
                        var url = $"https://embed.gog.com/account/getFilteredProducts?mediaType=1&page={page}";
                        
                        // Pages are requested one after another, so the totalPages value from page
                        // 1 is known before the loop decides whether page 2 exists.
                        var response = await httpClient.GetAsync(url);
                        if (!response.IsSuccessStatusCode)
                        {
                            break;
                        }
                        
                        var content = await response.Content.ReadAsStringAsync();
                        
                        using (var doc = System.Text.Json.JsonDocument.Parse(content))
                        {
                            var root = doc.RootElement;
                            
                            if (root.TryGetProperty("totalPages", out var totalPagesEl))
                            {
                                // GetInt32 and GetInt64 throw if the values are not JSON numbers
                                // in range; that ends the loop through the outer catch with the
                                // IDs collected so far.
                                totalPages = totalPagesEl.GetInt32();
                            }
                            
                            if (root.TryGetProperty("products", out var productsElement))
                            {
                                foreach (var product in productsElement.EnumerateArray())
                                {
                                    if (product.TryGetProperty("id", out var idElement))
                                    {
                                        // Products without an id property are skipped; IDs are
                                        // added in response order, and duplicates across pages are
                                        // kept.
                                        ownedGameIds.Add(idElement.GetInt64());
                                    }
                                }
                            }
                        }
                        
                        page++;
                    }
                }
            }
            catch (Exception)
            {
            }
            
            return ownedGameIds;
        }

        /// <summary>
        /// Searches for cover art in the game folder as a fallback
        /// </summary>

        public static System.Windows.Media.Imaging.BitmapImage SearchFolderForCoverArt(string folderPath, string gameName)
        {
            // Only the folder's top level is searched. Extension patterns are tried in the listed
            // order and, within each, every file is tested against the preferred names in order.
            // The first image whose lower-cased name contains one of them and that loads
            // successfully is returned, so "Cover_Front.png" matches on cover.
            try
            {
                if (!Directory.Exists(folderPath))
                {
                    return null;
                }
                
                // Look for image files with common cover art names
                var imagePatterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp" };
                // The game name is lower-cased and matched as a substring too. An empty name is
                // contained in every file name, so any image then qualifies. A null name throws
                // and ends in the catch, returning null.
                var preferredNames = new[] { "cover", "box", "front", "folder", "icon", gameName.ToLower() };
                
                foreach (var pattern in imagePatterns)
                {
                    var imageFiles = Directory.GetFiles(folderPath, pattern);
                    
                    foreach (var imageFile in imageFiles)
                    {
                        var fileName = Path.GetFileNameWithoutExtension(imageFile).ToLower();
                        
                        // Check if filename contains any preferred names
                        foreach (var preferredName in preferredNames)
                        {
                            if (fileName.Contains(preferredName.ToLower()))
                            {
                                // A null result from the gated loader moves on to the next
                                // preferred name and then to the next file instead of ending the
                                // search.
                                var _coverOut = GatedBitmap.FromUri(imageFile, 0, 0);
                                if (_coverOut != null) return _coverOut;
                            }
                        }
                    }
                }
                
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parses a Steam ACF manifest file to extract game information
        /// </summary>

        public static Dictionary<string, string> ParseAcfManifest(string acfFilePath)
        {
            // Reads the file as flat lines in the "key" "value" layout; lines with fewer than four
            // quotes, such as section names and braces, are skipped. For a line "name" "Some
            // Game", the first two quotes bound the key name and the next two the value Some Game.
            // Nesting is ignored, so a key that appears in several sections keeps the value of its
            // last occurrence. A failure reading the file returns an empty dictionary.
            var result = new Dictionary<string, string>();
            
            try
            {
                var lines = File.ReadAllLines(acfFilePath);
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine == "{" || trimmedLine == "}")
                        continue;
                        
                    // Parse key-value pairs in format: "key"		"value"
                    var quoteIndex = trimmedLine.IndexOf('"');
                    if (quoteIndex < 0) continue;
                    
                    var secondQuoteIndex = trimmedLine.IndexOf('"', quoteIndex + 1);
                    if (secondQuoteIndex < 0) continue;
                    
                    var thirdQuoteIndex = trimmedLine.IndexOf('"', secondQuoteIndex + 1);
                    if (thirdQuoteIndex < 0) continue;
                    
                    var fourthQuoteIndex = trimmedLine.IndexOf('"', thirdQuoteIndex + 1);
                    if (fourthQuoteIndex < 0) continue;
                    
                    var key = trimmedLine.Substring(quoteIndex + 1, secondQuoteIndex - quoteIndex - 1);
                    var value = trimmedLine.Substring(thirdQuoteIndex + 1, fourthQuoteIndex - thirdQuoteIndex - 1);
                    
                    result[key] = value;
                }
            }
            catch (Exception)
            {
            }
            
            return result;
        }

        /// <summary>
        /// Gets all Steam manifest files from a Steam library
        /// </summary>

        public static List<string> GetSteamManifestsFromLibrary(string steamLibraryPath)
        {
            var manifests = new List<string>();
            
            try
            {
                // Looks only in the steamapps folder directly under the library root for files
                // named appmanifest_*.acf; a missing steamapps folder throws and yields an empty
                // list rather than an error.
                var steamAppsPath = Path.Combine(steamLibraryPath, "steamapps");
                var acfFiles = Directory.GetFiles(steamAppsPath, "appmanifest_*.acf");
                manifests.AddRange(acfFiles);
            }
            catch (Exception)
            {
            }
            
            return manifests;
        }

        /// <summary>
        /// Checks if a directory is a Steam library (contains steamapps folder)
        /// </summary>

        public static bool IsSteamLibrary(string directoryPath)
        {
            try
            {
                // A library is recognized only by the presence of a steamapps subfolder; its
                // contents are not checked.
                var steamAppsPath = Path.Combine(directoryPath, "steamapps");
                var result = Directory.Exists(steamAppsPath);
                return result;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks if an image has an extreme aspect ratio that makes it unsuitable for covers
        /// Filters out 2560x655 images, images wider than 1920 pixels and images more than three times as wide as tall
        /// </summary>
        /// <param name="imageBytes">Raw image bytes</param>
        /// <returns>True if the image is too wide and should be filtered out</returns>

        public static bool IsImageTooWide(byte[] imageBytes)
        {
            try
            {
                // The decode runs inside ImageDecodeGate.Run and reads only the first frame's
                // pixel size, with caching off and colour profiles ignored. An image is rejected
                // when it is exactly 2560 by 655, wider than 1920 pixels, or more than three times
                // as wide as tall. So 1920 by 1080 passes, 1200 by 300 fails because 1200 exceeds
                // 900, and 2000 by 2000 fails on width alone. The height check keeps a zero-height
                // frame out of the ratio test.
                return ImageDecodeGate.Run(() =>
                {
                    using (var ms = new MemoryStream(imageBytes))
                    {
                        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(ms,
                            System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile,
                            System.Windows.Media.Imaging.BitmapCacheOption.None);
                        if (decoder.Frames.Count > 0)
                        {
                            var frame = decoder.Frames[0];
                            int width = frame.PixelWidth;
                            int height = frame.PixelHeight;

                            if ((width == 2560 && height == 655) ||
                                width > 1920 ||
                                (height > 0 && width > 3 * height))
                            {
                                return true; // Image is too wide, should be filtered out
                            }
                        }
                    }
                        return false; // Image is acceptable
                    });
            }
            catch (Exception)
            {
                // If the decode throws and the exception reaches this catch, the image counts as
                // acceptable, so unreadable data is not filtered out here.
                return false; // If we can't read the image, don't filter it out
            }
        }

        /// <summary>
        /// Loads the encrypted title array from TA34J.sysdat
        /// </summary>

        public static void LoadTitleArray(EvmeRen.ViewModels.MainViewModel viewModel)
        {
            try
            {
                // Reads the whole file, passes the text to EncryptionService.DecryptString, and
                // splits the result on newline characters, dropping empty entries. A missing file,
                // a null decryption result or an exception each set TitleArray to an empty array,
                // so this method never assigns null.
                var titleArrayPath = Path.Combine(SettingsService.GetDataFolderPath(), "TA34J.sysdat");
                if (File.Exists(titleArrayPath))
                {
                    var encryptedContent = File.ReadAllText(titleArrayPath);
                    var decryptedContent = EvmeRen.Services.Security.EncryptionService.DecryptString(encryptedContent);
                    viewModel.TitleArray = decryptedContent?.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries) ?? new string[0];
                }
                else
                {
                    viewModel.TitleArray = new string[0];
                }
            }
            catch (Exception)
            {
                viewModel.TitleArray = new string[0];
            }
        }

        /// <summary>
        /// Checks if a game is installed in any configured game directory
        /// </summary>

        public static bool IsGameInstalled(string gamePath, string decryptedSettingsJson)
        {
            try
            {
                // Only the last segment of gamePath is used: the game counts as installed if a
                // folder of that name exists directly inside any directory listed in the settings
                // JSON's Directories array. For gamePath D:\Old\Foo and a configured E:\Games, the
                // check is E:\Games\Foo. Empty settings, a missing Directories property, or
                // configured folders that no longer exist give false; a Directories value that is
                // not an array of strings gives false through the catch.
                if (string.IsNullOrEmpty(decryptedSettingsJson)) return false;

                using var jsonDoc = System.Text.Json.JsonDocument.Parse(decryptedSettingsJson);
                if (jsonDoc.RootElement.TryGetProperty("Directories", out var gameFoldersArray))
                {
                    foreach (var folderElement in gameFoldersArray.EnumerateArray())
                    {
                        var configuredFolder = folderElement.GetString();
                        if (!string.IsNullOrWhiteSpace(configuredFolder) && Directory.Exists(configuredFolder))
                        {
                            var gameName = Path.GetFileName(gamePath);
                            var checkPath = Path.Combine(configuredFolder, gameName);
                            if (Directory.Exists(checkPath)) return true;
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
