using System.IO;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers;

/// <summary>
/// Standalone read/write for the retro shelf "first visit" welcome gate. The gate shows the
/// welcome screen once, dismissed by clicking BEGIN, and never again.
///
/// The gate owns its own encrypted file. If the file is absent and the legacy settings key
/// "retro_welcome_dismissed" is true, the file is seeded as dismissed on first read.
/// All operations are best-effort.
/// </summary>
public static class RetroWelcomeGateStore
{
    /// <summary>
    /// Serialises IsDismissed, SetDismissed and Reset so a read never sees a file mid-write.
    /// </summary>
    private static readonly object _lock = new();

    /// <summary>Gate file path — owned by this store alone.</summary>
    private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "RW4TG.sysdat");

    /// <summary>The tiny persisted slice — dismissed is false until BEGIN is clicked.</summary>
    private sealed class GateState
    {
        public bool Dismissed { get; set; }
    }

    private static GateState Read()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var encrypted = File.ReadAllText(FilePath);
                var json = EncryptionService.DecryptString(encrypted);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    var state = JsonSerializer.Deserialize<GateState>(json);
                    if (state != null) return state;
                }
            }
        }
        catch
        {
            // Best-effort
        }
        // An unreadable or corrupt file reads as not dismissed, so the welcome screen shows again.
        return new GateState();
    }

    private static void Write(GateState state)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            var json = JsonSerializer.Serialize(state);
            var encrypted = EncryptionService.EncryptString(json);
            File.WriteAllText(FilePath, encrypted);
        }
        catch
        {
            // Best-effort: failing to persist means the gate shows once more next launch
        }
    }

    /// <summary>
    /// True when the welcome screen has already been dismissed (BEGIN clicked), across all
    /// sessions. Locked — a mid-save read could otherwise see an empty/partial file and report
    /// "not dismissed". If the file does not exist yet, the legacy settings key is consulted.
    /// </summary>
    public static bool IsDismissed()
    {
        lock (_lock)
        {
            // Existing install: the file has already been created — it is authoritative.
            if (File.Exists(FilePath))
                return Read().Dismissed;

            // File absent → consult the legacy settings key. ONLY seed the new file
            // when the legacy key says dismissed; never seed an undecided/false gate.
            bool legacy = false;
            try { legacy = SettingsService.GetSetting("retro_welcome_dismissed", false); }
            catch { /* best-effort */ }

            if (legacy)
            {
                // Seeding only on true keeps an undecided gate without a file, so a later legacy
                // change still counts.
                Write(new GateState { Dismissed = true });
            }

            return legacy;
        }
    }

    /// <summary>Record that the welcome screen was dismissed; it will not show again.</summary>
    public static void SetDismissed()
    {
        lock (_lock)
        {
            // Read-modify-write keeps any other fields the file may hold.
            var state = Read();
            state.Dismissed = true;
            Write(state);
        }
    }

    /// <summary>
    /// Hard reset the welcome-dismissed state: removes the gate file and clears the legacy
    /// settings key, so the next visit is treated as a first visit. Best-effort.
    /// </summary>
    public static void Reset()
    {
        lock (_lock)
        {
            try
            {
                // Deleting the file alone is not enough: the legacy key would re-seed it as
                // dismissed on the next IsDismissed.
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            catch
            {
                // Best-effort
            }

            // Clear the legacy key too, so a stale true there cannot re-seed a
            // dismissed file on the next read.
            try { SettingsService.SetSetting("retro_welcome_dismissed", false); }
            catch { /* best-effort */ }
        }
    }
}
