using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.ViewModels;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Static helpers that load, create and save the encrypted career stats file. Callers own the
    /// CareerStats instance and any lock they pass in.
    /// </summary>
    public static class CareerStatsService
    {
        public static string CareerStatsFilePath => Path.Combine(SettingsService.GetDataFolderPath(), "TJ4FS.sysdat");

        /// <summary>A stats file that exists but could not be read this session; saves leave it as it is.</summary>
        internal static string? UnreadablePath;
        
        /// <summary>
        /// Raises change notifications for every stats property so bindings refresh after a whole
        /// object is swapped in, for example after a load. A property added to CareerStats and left
        /// out here will not refresh.
        /// </summary>
        public static void NotifyAllCareerStatsPropertiesChanged(CareerStats careerStats)
        {
            careerStats.OnPropertyChanged("TotalGamesInstalled");
            careerStats.OnPropertyChanged("GamesDeleted");
            careerStats.OnPropertyChanged("GamesUninstalled");
            careerStats.OnPropertyChanged("TotalGameSize");
            careerStats.OnPropertyChanged("GamesFinished100Percent");
            careerStats.OnPropertyChanged("DataGridItemsReceived");
            careerStats.OnPropertyChanged("GamesLaunched");
            careerStats.OnPropertyChanged("LaunchButtonClicked");
            careerStats.OnPropertyChanged("LaunchContextMenuItemClicked");
            careerStats.OnPropertyChanged("TotalMouseClicks");
            careerStats.OnPropertyChanged("FirstLaunchDate");
            careerStats.OnPropertyChanged("LastLaunchDate");
            careerStats.OnPropertyChanged("AppSessions");
            careerStats.OnPropertyChanged("TotalAppOpenTime");
            careerStats.OnPropertyChanged("TimeSpentInAppSeconds");
            careerStats.OnPropertyChanged("HoursAppOpened");
        }

        /// <summary>
        /// The counter is passed by value, so the increment and decrement only touch this call's
        /// copy. The return value is the caller's input unchanged, and a caller must assign it back
        /// to see anything.
        /// </summary>
        public static async Task<int> SaveCareerStatsAsync(CareerStats careerStats, string filePath, object saveLock = null, int pendingSaveOperations = 0)
        {
            if (string.Equals(filePath, UnreadablePath, System.StringComparison.OrdinalIgnoreCase)) return pendingSaveOperations;
            string encryptedJson;
            
            if (saveLock != null)
            {
                lock (saveLock)
                {
                    pendingSaveOperations++;
                    // Serialization changes TotalAppOpenTime and AppStartTime, so it runs under
                    // the caller's lock when one is given. Two saves racing without it could add
                    // the same session time twice.
                    encryptedJson = SerializeCareerStats(careerStats);
                }
            }
            else
            {
                encryptedJson = SerializeCareerStats(careerStats);
            }

            try
            {
                // Write to temp file first, then rename. If the write fails (e.g.
                // a sync engine briefly locks the file), the original survives intact.
                var tempFilePath = filePath + ".tmp";
                // The temp file sits next to the target, so the move stays within one folder.
                await File.WriteAllTextAsync(tempFilePath, encryptedJson);
                if (File.Exists(tempFilePath))
                {
                    // The move overwrites the old file in one step, so a reader sees either the
                    // old content or the new, never a half-written file.
                    File.Move(tempFilePath, filePath, overwrite: true);
                }
            }
            catch (System.Exception)
            {
                // Career stats are kept in memory; the next save will try again.
            }
            finally
            {
                if (saveLock != null)
                {
                    lock (saveLock)
                    {
                        // This decrement is also local; the caller's counter is never touched.
                        pendingSaveOperations--;
                    }
                }
            }
            
            return pendingSaveOperations;
        }

        /// <summary>
        /// Returns null when the file is missing, cannot be decrypted, or fails to parse. Callers
        /// should treat null as "start fresh" and fall back to InitializeNewCareerStats.
        /// </summary>
        public static async Task<CareerStats?> LoadCareerStatsAsync(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    var encryptedJson = await File.ReadAllTextAsync(filePath);
                    var json = EncryptionService.DecryptString(encryptedJson);
                    // Treat a file that cannot be decrypted like a corrupt file (start fresh).
                    if (json == null) return null;

                    var loadedStats = System.Text.Json.JsonSerializer.Deserialize<CareerStats>(json);
                    
                    // Only set AppStartTime after successfully loading existing data
                    if (loadedStats != null)
                    {
                        // The session clock starts at load time, so time before loading is never
                        // counted toward TotalAppOpenTime.
                        loadedStats.AppStartTime = System.DateTime.Now;
                        // Update LastLaunchDate to today since user is launching the app
                        loadedStats.LastLaunchDate = System.DateTime.Now.ToString("MM/dd/yyyy");
                        loadedStats.OnPropertyChanged("LastLaunchDate");
                    }
                    
                    return loadedStats;
                }
                return null; // No existing stats
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
            {
                // The file is there but could not be read: saves to it are skipped, so it is kept.
                UnreadablePath = filePath;
                return null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// FirstLaunchDate is set only here, so it marks the day stats first started or last
        /// restarted from a missing or corrupt file.
        /// </summary>
        public static CareerStats InitializeNewCareerStats()
        {
            var newStats = new CareerStats();
            newStats.FirstLaunchDate = System.DateTime.Now.ToString("MM/dd/yyyy");
            newStats.OnPropertyChanged("FirstLaunchDate");
            newStats.LastLaunchDate = System.DateTime.Now.ToString("MM/dd/yyyy");
            newStats.OnPropertyChanged("LastLaunchDate");
            return newStats;
        }

        /// <summary>
        /// This has side effects: each call moves elapsed session time into the total. For example,
        /// a save made 1.5 hours after the last one adds 1.5 to TotalAppOpenTime and resets the
        /// clock, so the next save adds only new time.
        /// </summary>
        private static string SerializeCareerStats(CareerStats careerStats)
        {
            // Calculate current session time before serializing
            var currentSessionTime = System.DateTime.Now - careerStats.AppStartTime;
            var sessionTotalHours = currentSessionTime.TotalHours;
            
            // Add current session time to the persisted total, then reset the session clock
            careerStats.TotalAppOpenTime += sessionTotalHours;
            careerStats.AppStartTime = System.DateTime.Now;

            // Compact JSON — this file is machine-only, never read by humans.
            var json = JsonSerializer.Serialize(careerStats, JsonOptionsProvider.Compact);
            return EncryptionService.EncryptString(json);
        }
    }
}
