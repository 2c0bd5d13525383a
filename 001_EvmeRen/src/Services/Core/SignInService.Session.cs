using System;
using System.IO;

namespace EvmeRen.Services.Core;

/// <summary>What the start-up sign-in gate asks of the saved record.</summary>
public partial class SignInService
{
    /// <summary>
    /// True when this device has a saved record with a session token, so the gate can be skipped
    /// and the session restored.
    /// </summary>
    public bool HasSavedSession()
    {
        try
        {
            if (!File.Exists(StorePath)) return false;
            var inner = EvmeRen.Services.Security.EncryptionService.DecryptStableLocal(File.ReadAllText(StorePath));
            if (inner == null) return false;
            var lines = inner.Split('\n');
            // Same layout and device check as LoadSaved: line 2 holds the access token, line 4 the
            // machine ID.
            return lines.Length >= 5
                && lines[2].Length > 0
                && string.Equals(lines[4], MachineIdentity.GetMachineId(), StringComparison.Ordinal);
        }
        catch { return false; }
    }

    /// <summary>
    /// The remembered email or username and password for pre-filling the gate; saveLogin is true
    /// when a password was remembered. False, with empty values, when nothing is saved.
    /// </summary>
    public bool TryGetSavedLogin(out string emailOrUsername, out string password, out bool saveLogin)
    {
        var saved = LoadSaved();
        emailOrUsername = saved?.EmailOrUsername ?? string.Empty;
        password = saved?.SavedPassword ?? string.Empty;
        saveLogin = saved?.SavedPassword != null;
        return saved != null;
    }
}
