using System;
using System.Linq;

namespace EvmeRen.Services.Core;

/// <summary>
/// Hard floor for anything GS Focus is allowed to freeze. No per-game override
/// or custom entry routes around this list.
/// Matching is name-based and case-insensitive: a process whose name contains
/// any entry is blocked. An empty or unknown name is treated as blocked.
/// </summary>
public static class GsFocusBlocklist
{
    /// <summary>
    /// Entries are substrings, so a short one also blocks any name that contains it. "vgc" matches
    /// any process with those letters anywhere, and "System" matches every name containing it.
    /// </summary>
    private static readonly string[] Blocked =
    {
        // Kernel anti-cheat + the services that spawn into every game.
        "EasyAntiCheat", "BEService", "BEDaisy", "vgc", "vgtray", "vgk",
        "FACEIT", "ESEA", "PnkBstrA", "PnkBstrB", "GameGuard", "xhunter", "mhyprot",

        // GPU/driver suites.
        "nvcontainer", "NVDisplay", "nvsphelper", "RadeonSoftware", "AMDRSServ",
        "atieclxx", "igfxEM", "igfxHK", "audiodg", "RtkAudUService",

        // Peripheral / audio middleware with game-coupled state.
        "NahimicService", "SteelSeriesEngine", "HidHide", "DS4Windows", "ViGEmBus",
        "XboxGipSvc", "steaminput",

        // Security software and Windows core — a frozen one of these ends the session, not the game.
        "MsMpEng", "MpDefenderCoreService", "SecurityHealthService", "avp", "avgui", "bdagent", "ekrn",
        "csrss", "wininit", "winlogon", "services", "lsass", "smss", "dwm",
        "explorer", "svchost", "System", "Registry", "fontdrvhost", "sihost", "ctfmon",

        // Ourselves. Never.
        "EvmeRen", "EvmeRenSetup", "msedgewebview2"
    };

    /// <summary>
    /// Exposes the length only; callers never get the list itself, so it can't be changed from
    /// outside.
    /// </summary>
    public static int Count => Blocked.Length;

    public static bool IsBlocked(string processName)
    {
        // Fails closed. A process whose name can't be read is never frozen.
        if (string.IsNullOrWhiteSpace(processName)) return true; // unknown ⇒ treat as blocked
        foreach (string b in Blocked)
            if (processName.Contains(b, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
