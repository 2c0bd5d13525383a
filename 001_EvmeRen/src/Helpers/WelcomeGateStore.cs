using System.IO;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers;

/// <summary>
/// Gate of the post-update Welcome modal: the app version whose Welcome the user last chose to
/// hide, and a one-shot flag an update sets so the next start shows the Welcome even for a
/// version already seen. Kept encrypted in the data folder, like the feature spotlight gate.
/// </summary>
public static class WelcomeGateStore
{
    private static readonly object _lock = new();

    private sealed class GateState
    {
        public string LastSeenVersion { get; set; } = "";
        public bool ForceShowAfterUpdate { get; set; }
    }

    private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "WelcomeGate.sysdat");

    private static GateState Read()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = EncryptionService.DecryptString(File.ReadAllText(FilePath));
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var state = JsonSerializer.Deserialize<GateState>(json);
                    if (state != null) return state;
                }
            }
        }
        catch { }
        return new GateState();
    }

    private static void Write(GateState state)
    {
        try
        {
            var path = FilePath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, EncryptionService.EncryptString(JsonSerializer.Serialize(state)));
        }
        catch { /* best effort: a failed save only means the Welcome shows again */ }
    }

    /// <summary>The version the Welcome was last hidden for, or "" (shows on the next start).</summary>
    public static string GetLastSeenVersion()
    {
        lock (_lock) return Read().LastSeenVersion ?? "";
    }

    public static void SetLastSeenVersion(string version)
    {
        lock (_lock)
        {
            var s = Read();
            s.LastSeenVersion = version ?? "";
            Write(s);
        }
    }

    /// <summary>Set by the installer path so the first start of the new version shows the Welcome.</summary>
    public static void SetForceShowAfterUpdate()
    {
        lock (_lock)
        {
            var s = Read();
            s.ForceShowAfterUpdate = true;
            Write(s);
        }
    }

    /// <summary>Reads and clears the flag: true at most once per update.</summary>
    public static bool ConsumeForceShowAfterUpdate()
    {
        lock (_lock)
        {
            var s = Read();
            if (!s.ForceShowAfterUpdate) return false;
            s.ForceShowAfterUpdate = false;
            Write(s);
            return true;
        }
    }
}
