using System;
using System.IO;

namespace EvmeRen.Services.Core;

/// <summary>Checks, before an update runs, that the program may write where it is installed.</summary>
public static class UpdateInstallValidator
{
    /// <summary>
    /// True when a file can be created and removed in <paramref name="installDir"/>; otherwise
    /// false with the reason for the user.
    /// </summary>
    public static bool IsInstalledPathWritable(string installDir, out string reason)
    {
        reason = string.Empty;
        if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
        {
            reason = "The install folder could not be found.";
            return false;
        }
        string probe = Path.Combine(installDir, $".write_probe_{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            reason = $"No permission to write to \"{installDir}\".";
        }
        catch (IOException ex)
        {
            reason = $"\"{installDir}\" cannot be written: {ex.Message}";
        }
        return false;
    }
}
