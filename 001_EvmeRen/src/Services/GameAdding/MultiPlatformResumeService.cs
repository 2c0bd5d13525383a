using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Progress of one platform inside a multi-platform add, with the account details needed to
    /// rebuild its provider when the add resumes after a crash or restart.
    /// </summary>
    public class PlatformResumeData
    {
        public string Platform { get; set; } = "";
        public int TotalGames { get; set; }
        public int AddedCount { get; set; }
        public int InstalledCount { get; set; }
        public int NotInstalledCount { get; set; }
        public List<string> AddedGameIds { get; set; } = new List<string>();
        public List<string> RemainingGameIds { get; set; } = new List<string>();
        public string AccessToken { get; set; } = "";
        public string AccountId { get; set; } = "";
        public string UserId { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public string PersonaId { get; set; } = "";
        public string ProfileName { get; set; } = "";
        public string CountryCode { get; set; } = "";
        public string CountryFlagUrl { get; set; } = "";
        public string MemberSince { get; set; } = "";
        public string AvatarUrl { get; set; } = "";
        public string XblUserHash { get; set; } = "";
        public string XstsToken { get; set; } = "";
    }

    /// <summary>A multi-platform add in progress: totals across platforms and one entry per platform name.</summary>
    public class MultiPlatformResumeState
    {
        public string SessionId { get; set; } = Guid.NewGuid().ToString();
        public bool IsInProgress { get; set; }
        public DateTime StartedAt { get; set; }
        public DateTime LastUpdatedAt { get; set; }
        public int TotalGamesAcrossAllPlatforms { get; set; }
        public int TotalGamesAdded { get; set; }
        public Dictionary<string, PlatformResumeData> PlatformStates { get; set; } =
            new Dictionary<string, PlatformResumeData>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Keeps the multi-platform add's resume state in the data folder, encrypted at rest, written
    /// through a temporary file so a kill mid-write never leaves half a file.
    /// </summary>
    public static class MultiPlatformResumeService
    {
        private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "MultiPlatformResume.sysdat");

        public static void SaveState(MultiPlatformResumeState state)
        {
            if (state == null) return;
            try
            {
                state.LastUpdatedAt = DateTime.UtcNow;
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, EncryptionService.EncryptString(JsonSerializer.Serialize(state)));
                File.Move(tmp, path, overwrite: true);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("MultiPlatformResumeService.SaveState (suppressed): " + ex.Message);
            }
        }

        /// <summary>The saved state, or null when there is none or it can't be read.</summary>
        public static MultiPlatformResumeState? LoadState()
        {
            try
            {
                string path = FilePath;
                if (!File.Exists(path)) return null;
                string json = EncryptionService.DecryptString(File.ReadAllText(path));
                if (string.IsNullOrWhiteSpace(json)) return null;
                var state = JsonSerializer.Deserialize<MultiPlatformResumeState>(json);
                if (state != null)
                    state.PlatformStates = new Dictionary<string, PlatformResumeData>(
                        state.PlatformStates ?? new Dictionary<string, PlatformResumeData>(), StringComparer.OrdinalIgnoreCase);
                return state;
            }
            catch { return null; }
        }

        public static bool HasPendingResume()
        {
            var state = LoadState();
            return state != null && state.IsInProgress;
        }

        public static void ClearState()
        {
            try
            {
                string path = FilePath;
                if (File.Exists(path)) File.Delete(path);
                if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
            }
            catch { }
        }
    }
}
