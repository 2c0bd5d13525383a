using System.IO;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers;

/// <summary>
/// Persists which feature spotlight has already been dismissed, so it presents once per install.
/// The id lives in a file in the app's data folder, written through <see cref="EncryptionService" />
/// so a hand edit cannot just flip it back.
///
/// A missing or unreadable file reads as "nothing dismissed yet". Any read/write error is
/// swallowed, so this never throws at the caller.
/// </summary>
public static class FeatureSpotlightGateStore
{
    private static readonly object _lock = new();

    /// <summary>Just the dismissed feature id.</summary>
    private sealed class GateState
    {
        public string DismissedFeatureId { get; set; } = "";
    }

    private static string FilePath => Path.Combine(
        SettingsService.GetDataFolderPath(),
        "QX7VB.sysdat");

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
            File.WriteAllText(path, EncryptionService.EncryptString(
                JsonSerializer.Serialize(state)));
        }
        catch { /* gate is best-effort; a save failure only means it re-shows */ }
    }

    /// <summary>Id of the last feature spotlight dismissed, or "" if none has been. The spotlight
    /// shows once per install: it is skipped whenever this matches the active id, and a new release
    /// redefines the active id rather than having to erase this file.</summary>
    public static string GetDismissedFeatureId()
    {
        lock (_lock)
        {
            return Read().DismissedFeatureId ?? "";
        }
    }

    /// <summary>Record that the spotlight with this id has been shown, so it does not re-present.</summary>
    public static void SetDismissedFeatureId(string featureId)
    {
        lock (_lock)
        {
            var s = Read();
            s.DismissedFeatureId = featureId ?? "";
            Write(s);
        }
    }
}
