using System.Globalization;
using System.IO;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Core;

/// <summary>Small encrypted pointer file in the global data folder holding the last signed-in
/// account's numeric userId, so a later launch can find the account before any network call.
/// </summary>
public sealed class AccountPointerStore
{
    /// <summary>
    /// The pointer lives in the global folder, not the account folder, because it is read before
    /// any account folder is selected.
    /// </summary>
    private static string StorePath() => Path.Combine(SettingsService.GetGlobalDataFolderPath(), "U9PKR.sysdat");

    /// <summary>Reads and decrypts the stored pointer. Returns null on any failure (file
    /// missing, decrypt failure, corrupt content) - callers must tolerate "unknown".</summary>
    public long? Read()
    {
        try
        {
            var path = StorePath();
            if (!File.Exists(path)) return null;

            var raw = File.ReadAllText(path);
            var json = EncryptionService.DecryptString(raw);
            if (string.IsNullOrWhiteSpace(json)) return null;

            // Invariant culture keeps the stored digits parseable whatever the machine's locale;
            // it matches the format Write uses.
            return long.TryParse(json.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var uid)
                ? uid
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Encrypts and persists the pointer. Best-effort: any failure is swallowed.</summary>
    public void Write(long userId)
    {
        try
        {
            var path = StorePath();
            var dir = Path.GetDirectoryName(path);
            // Creates the global folder on first write so WriteAllText doesn't fail on a fresh
            // install.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, EncryptionService.EncryptString(userId.ToString(CultureInfo.InvariantCulture)));
        }
        catch { /* best-effort */ }
    }

    /// <summary>Best-effort delete of the pointer, used on sign-out / account wipe so the next
    /// process can't re-select the previous account from this file.</summary>
    public void Clear()
    {
        try
        {
            var path = StorePath();
            if (File.Exists(path)) File.Delete(path);
        }
        catch { /* best-effort */ }
    }
}
