using System.IO;
using EvmeRen.Services.Server;

namespace EvmeRen.Services.Core;

/// <summary>
/// Reads the user id stored in <c>L6DB2.sysdat</c> under the global data folder.
/// </summary>
public static class LegacyAccountBootstrap
{
    /// <summary>
    /// Returns the user id read from <c>L6DB2.sysdat</c>, or <c>null</c> on any
    /// failure.
    /// </summary>
    public static long? TryReadRootUserId()
    {
        try
        {
            // Despite the name, appDir is the full file path, not a folder.
            var appDir = Path.Combine(SettingsService.GetGlobalDataFolderPath(), "L6DB2.sysdat");
            return L6DB2Cache.TryReadUserIdFromFile(appDir);
        }
        catch
        {
            // Every failure, including a missing settings folder, returns null rather than
            // throwing.
            return null;
        }
    }
}
