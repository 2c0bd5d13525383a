using System;
using System.IO;
using System.Linq;

namespace EvmeRen.Helpers.SaveBackup;

/// <summary>
/// A snapshot is protected when its folder holds the marker file; the pruner never deletes a
/// protected snapshot. Pure file-system state, so it travels with the folder.
/// </summary>
public static class SaveProtectStore
{
    public const string MarkerFileName = ".evmeren-protected";

    public static bool IsMarkerFile(string filePath)
        => string.Equals(Path.GetFileName(filePath), MarkerFileName, StringComparison.OrdinalIgnoreCase);

    public static bool IsProtected(string snapshotFolder)
    {
        try { return !string.IsNullOrWhiteSpace(snapshotFolder) && File.Exists(Path.Combine(snapshotFolder, MarkerFileName)); }
        catch { return false; }
    }

    public static void SetProtected(string snapshotFolder, bool isProtected)
    {
        if (string.IsNullOrWhiteSpace(snapshotFolder) || !Directory.Exists(snapshotFolder)) return;
        string marker = Path.Combine(snapshotFolder, MarkerFileName);
        if (isProtected)
            File.WriteAllText(marker, DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        else if (File.Exists(marker))
            File.Delete(marker);
    }

    public static int CountProtected(string gameFolder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(gameFolder) || !Directory.Exists(gameFolder)) return 0;
            return Directory.GetDirectories(gameFolder).Count(IsProtected);
        }
        catch { return 0; }
    }
}
