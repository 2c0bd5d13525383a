using System;
using System.IO;

namespace EvmeRen.Helpers;

/// <summary>Files shipped beside the program (Assets\...), resolved against the install folder.</summary>
public static class ResourceHelper
{
    /// <summary>
    /// The on-disk path of a shipped file or folder, given relative to the install folder with
    /// either separator; a trailing separator is kept for folders.
    /// </summary>
    public static string GetOverridePath(string relativePath)
    {
        string relative = (relativePath ?? string.Empty)
            .Replace('\\', Path.DirectorySeparatorChar)
            .Replace('/', Path.DirectorySeparatorChar)
            .TrimStart(Path.DirectorySeparatorChar);
        return Path.Combine(AppContext.BaseDirectory, relative);
    }
}
