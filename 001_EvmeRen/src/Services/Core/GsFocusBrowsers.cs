using System;
using System.Collections.Generic;

namespace EvmeRen.Services.Core;

/// <summary>
/// Browsers GS Focus may close when the player enables it. Browsers are
/// closed rather than frozen, each as a whole process tree; matching is by
/// exact process name, case-insensitive.
/// </summary>
public static class GsFocusBrowsers
{
    /// <summary>
    /// Names are given without ".exe", matching what Process.ProcessName returns.
    /// </summary>
    private static readonly string[] Names =
    {
        "chrome", "msedge", "firefox", "brave", "opera", "opera_gx",
        "operagx", "vivaldi", "chromium", "iexplore", "arc", "waterfox",
        "librewolf", "maxthon", "tor"
    };

    public static IReadOnlyList<string> All => Names;

    public static bool IsBrowser(string processName)
    {
        // Unlike the blocklist, an empty name is "not a browser" here, so nothing is closed on it.
        if (string.IsNullOrWhiteSpace(processName)) return false;
        foreach (var n in Names)
            if (string.Equals(n, processName, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
