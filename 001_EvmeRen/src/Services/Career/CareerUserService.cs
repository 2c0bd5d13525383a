/*
 * Keeps the career display name and member-since date in an encrypted JSON file in the data
 * folder, and caches them in one CareerUserData instance. Each public method goes through
 * LoadUserDataAsync, which first moves a legacy copy into place, then reads and decrypts the file
 * or falls back to defaults. Each change writes the whole object back through SaveUserDataAsync. A
 * name whose source is "Custom" stops later platform logins from replacing it, while
 * SetCustomUsernameAsync always wins. Failures go to debug output and become defaults instead of
 * exceptions.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Career
{
    public class CareerUserService
    {
        /// <summary>
        /// File name only; CareerUserFilePath and LegacyCareerUserFilePath both join it to their
        /// folders, so renaming it changes the file that both the migration and the normal load
        /// look for.
        /// </summary>
        private const string CAREER_USER_FILE = "CU4PL.sysdat";
        private const string DEFAULT_USERNAME = "Player 1";

        /// <summary>
        /// Null until the first load; once LoadUserDataAsync has run it is non-null on every path,
        /// because each failure branch assigns a default object.
        /// </summary>
        private CareerUserData _userData;
        /// <summary>
        /// Guards the source check and the three field writes in UpdateUsernameFromPlatformAsync;
        /// the awaited load and save run outside it because C# does not allow await inside a lock
        /// block.
        /// </summary>
        private readonly object _lock = new object();

        public CareerUserService() { }

        /// <summary>
        /// Gets the career user file path, stored in the synced evmeren folder
        /// so the username follows the user across machines (it's a per-user fact).
        /// </summary>
        private static string CareerUserFilePath =>
            Path.Combine(SettingsService.GetDataFolderPath(), CAREER_USER_FILE);

        /// <summary>One-time move of the legacy %APPDATA%\EvmeRen copy to the sync folder.</summary>
        private static string LegacyCareerUserFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvmeRen", CAREER_USER_FILE);

        /// <summary>
        /// Moves the file only when the old copy exists and the new one does not, so an existing
        /// synced file is never overwritten; any failure leaves both files where they are and is
        /// only logged.
        /// </summary>
        private static void MigrateLegacyFileIfNeeded()
        {
            try
            {
                var newPath = CareerUserFilePath;
                var oldPath = LegacyCareerUserFilePath;
                if (File.Exists(oldPath) && !File.Exists(newPath))
                {
                    var dir = Path.GetDirectoryName(newPath);
                    // File.Move does not create folders, so the target directory has to exist
                    // before the move.
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                    File.Move(oldPath, newPath);
                }
            }
            catch (Exception? ex)
            {
                System.Diagnostics.Debug.WriteLine($"Career user file migration skipped: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the current career username, defaulting to "Player 1" if not set
        /// </summary>
        public async Task<string> GetCareerUsernameAsync()
        {
            try
            {
                // Reloads from disk on every call instead of reusing the cached object, so a name
                // written into the synced file from another machine shows up here.
                await LoadUserDataAsync();
                return _userData?.Username ?? DEFAULT_USERNAME;
            }
            catch (Exception? ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to get career username: {ex.Message}");
                return DEFAULT_USERNAME;
            }
        }

        /// <summary>
        /// Updates the career username from a platform login (only if not custom)
        /// </summary>
        public async Task UpdateUsernameFromPlatformAsync(string platform, string username)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(username))
                    return;

                if (_userData == null)
                {
                    await LoadUserDataAsync();
                }

                bool shouldUpdate = false;
                string reason = "";

                lock (_lock)
                {
                    // Exact, case-sensitive match: only the literal "Custom" written by
                    // SetCustomUsernameAsync blocks the update, while "Default" or any platform
                    // name gets replaced.
                    if (_userData.UsernameSource == "Custom")
                    {
                        shouldUpdate = false;
                        reason = "custom username set by user";
                    }
                    else
                    {
                        shouldUpdate = true;
                        reason = $"platform login ({platform})";
                    }
                }

                if (shouldUpdate)
                {
                    lock (_lock)
                    {
                        // Trimmed here, but the debug line below logs the untrimmed argument.
                        _userData.Username = username.Trim();
                        // Stores the caller's platform string as the source, so a later login from
                        // a different platform can overwrite this name too.
                        _userData.UsernameSource = platform;
                        _userData.UsernameSetDate = DateTime.UtcNow;
                    }
                    await SaveUserDataAsync();
                    System.Diagnostics.Debug.WriteLine($"Career username updated to '{username}' from {platform} ({reason})");
                }
                else
                {
                    System.Diagnostics.Debug.WriteLine($"Career username NOT updated. Current: '{_userData.Username}' from {_userData.UsernameSource}, Requested: '{username}' from {platform} ({reason})");
                }
            }
            catch (Exception? ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to update username from {platform}: {ex.Message}");
            }
        }

        /// <summary>
        /// Sets a custom username (always overrides platform login)
        /// </summary>
        public async Task SetCustomUsernameAsync(string username)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(username))
                    return;

                // A cached object is reused when present, and the save below rewrites the whole
                // file from it, so the other fields come from whatever was last loaded.
                if (_userData == null)
                {
                    await LoadUserDataAsync();
                }

                _userData.Username = username.Trim();
                _userData.UsernameSource = "Custom";
                _userData.UsernameSetDate = DateTime.UtcNow;

                await SaveUserDataAsync();
                System.Diagnostics.Debug.WriteLine($"Career username set to custom: '{username}'");
            }
            catch (Exception? ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to set custom username: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets the Member Since date from persisted user data
        /// </summary>
        public async Task<DateTime?> GetMemberSinceDateAsync()
        {
            try
            {
                if (_userData == null)
                {
                    await LoadUserDataAsync();
                }
                // MemberSinceDate itself cannot be null; null comes back only if loading left no
                // object or an exception was caught.
                return _userData?.MemberSinceDate;
            }
            catch (Exception? ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to get member since date: {ex.Message}");
                return null;
            }
        }

        private async Task LoadUserDataAsync()
        {
            try
            {
                // Migration runs before the existence check so a legacy file is picked up on the
                // first load instead of being hidden by a freshly created default.
                MigrateLegacyFileIfNeeded();
                var filePath = CareerUserFilePath;
                // Only this missing-file case saves its defaults, so the MemberSinceDate recorded
                // here becomes permanent once written.
                if (!File.Exists(filePath))
                {
                    // Create default user data
                    _userData = new CareerUserData
                    {
                        Username = DEFAULT_USERNAME,
                        UsernameSource = "Default",
                        UsernameSetDate = DateTime.UtcNow,
                        MemberSinceDate = DateTime.UtcNow // Set member since when creating new user
                    };
                    await SaveUserDataAsync();
                    return;
                }

                var fileText = await File.ReadAllTextAsync(filePath);
                var decryptedString = EncryptionService.DecryptString(fileText);
                // A null from DecryptString skips deserialization and leaves _userData as it was,
                // so an object loaded earlier is kept; the default below applies only when nothing
                // was cached.
                if (decryptedString != null)
                {
                    var decryptedData = Encoding.UTF8.GetBytes(decryptedString);
                    
                    _userData = JsonSerializer.Deserialize<CareerUserData>(decryptedData);
                }
                
                // Neither this default nor the one in the catch block is saved, so an unreadable
                // file stays on disk until the next change overwrites it, and MemberSinceDate
                // reads as the current time until then.
                if (_userData == null)
                {
                    _userData = new CareerUserData
                    {
                        Username = DEFAULT_USERNAME,
                        UsernameSource = "Default",
                        UsernameSetDate = DateTime.UtcNow,
                        MemberSinceDate = DateTime.UtcNow
                    };
                }
            }
            catch (Exception? ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to load career user data: {ex.Message}");
                _userData = new CareerUserData
                {
                    Username = DEFAULT_USERNAME,
                    UsernameSource = "Default",
                    UsernameSetDate = DateTime.UtcNow,
                    MemberSinceDate = DateTime.UtcNow
                };
            }
        }

        private async Task SaveUserDataAsync()
        {
            try
            {
                var filePath = CareerUserFilePath;
                var directory = Path.GetDirectoryName(filePath);
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // JsonSerializer builds CareerUserData through its parameterless constructor on
                // load, so any field missing from a stored file keeps its property initializer.
                var jsonData = JsonSerializer.Serialize(_userData);
                var encryptedString = EncryptionService.EncryptString(jsonData);
                
                // Writes straight over the existing file, without a temporary copy.
                await File.WriteAllTextAsync(filePath, encryptedString);
            }
            catch (Exception? ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to save career user data: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Shape of the encrypted file; the property names are the JSON keys, so renaming one makes
    /// older files load that field as its initializer value.
    /// </summary>
    public class CareerUserData
    {
        public string Username { get; set; } = "Player 1";
        public string UsernameSource { get; set; } = "Default"; // Default, PSN, Steam, Custom
        public DateTime UsernameSetDate { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Because this is an initializer, a stored JSON without this field loads it as the time of
        /// loading.
        /// </summary>
        public DateTime MemberSinceDate { get; set; } = DateTime.UtcNow; // Track when user was first created
    }
}
