using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvmeRen.Models.Playtime;

namespace EvmeRen.Services.Career;

/// <summary>
/// Persists the last play session's report to disk so it survives restarts. Stored as ONE
/// encrypted file in the data folder; every operation is wrapped so a read-only or unavailable
/// folder can't throw into the caller.
/// </summary>
internal static class AfterActionReportStore
{
    // Obfuscated name - this is machine-written data no player needs to identify.
    private const string FileName = "VQ7MD.sysdat";

    /// <summary>
    /// Compact, and null properties are left out of the stored JSON, so a report without optional
    /// fields writes a smaller file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static string PathOnDisk()
    {
        // Resolved on every call rather than cached, so a data folder that changes at runtime is
        // picked up on the next save or load.
        var dir = Services.Core.SettingsService.GetDataFolderPath();
        return Path.Combine(dir, FileName);
    }

    /// <summary>Save the report, overwriting the previous one. Never throws.</summary>
    public static void Save(AfterActionReport report)
    {
        // The null check sits inside the try so that no path out of Save can throw into the
        // caller.
        try
        {
            if (report == null) return;
            var plain = JsonSerializer.Serialize(report, Json);
            // Stored as the EncryptString output, like the other sysdat files.
            var blob = Services.Security.EncryptionService.EncryptString(plain);
            // The write is atomic, so a crash during the write leaves the previous report file
            // intact instead of a half-written one.
            Core.SecureFileService.AtomicWriteAllText(PathOnDisk(), blob);
        }
        catch (Exception ex) { Helpers.CrashLogger.Breadcrumb($"AfterActionReport store save (suppressed): {ex.Message}"); }
    }

    /// <summary>Last saved report, or null when there's none / it can't be read. Never throws.</summary>
    public static AfterActionReport Load()
    {
        try
        {
            var path = PathOnDisk();
            // A missing file is the normal first-run case and returns null without logging
            // anything.
            if (!File.Exists(path)) return null;
            // Decrypts with automatic backup fallback.
            var blob = Core.SecureFileService.ReadDecryptedWithBackup(path);
            if (string.IsNullOrWhiteSpace(blob)) return null;
            var r = JsonSerializer.Deserialize<AfterActionReport>(blob, Json);
            // A report without a game name counts as no report, so callers only need to check the
            // result for null.
            return r != null && !string.IsNullOrWhiteSpace(r.GameName) ? r : null;
        }
        catch (Exception ex) { Helpers.CrashLogger.Breadcrumb($"AfterActionReport store load (suppressed): {ex.Message}"); return null; }
    }
}
