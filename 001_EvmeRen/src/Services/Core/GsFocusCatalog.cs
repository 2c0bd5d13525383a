using System;
using System.Collections.Generic;
using EvmeRen.Models.GsFocus;

namespace EvmeRen.Services.Core;

/// <summary>
/// Curated catalog of apps GS Focus may act on. Every process touched is on
/// this list or in the player's own custom list.
///
/// Each entry carries its own default: apps that are safe to pause ship
/// enabled, while apps that are load-bearing while you play (voice chat,
/// music, overlays, RGB software) ship disabled and stay a switch away.
/// </summary>
public static class GsFocusCatalog
{
    /// <summary>
    /// Linear scan, exact case-insensitive match. Returns null for an empty name or for a name not
    /// in the catalog. Callers use null to mean "custom only".
    /// </summary>
    public static GsFocusCatalogEntry Find(string processName)
    {
        if (string.IsNullOrWhiteSpace(processName)) return null;
        foreach (var e in All)
            if (string.Equals(e.ProcessName, processName, StringComparison.OrdinalIgnoreCase)) return e;
        return null;
    }

    /// <summary>
    /// ProcessName must equal Process.ProcessName exactly: no ".exe", and spaces kept as they are
    /// ("Valdemex Connect"). Otherwise GetProcessesByName finds nothing. TypicalMemoryMb is a
    /// shipped estimate, not a measurement.
    /// </summary>
    public static IReadOnlyList<GsFocusCatalogEntry> All { get; } = new List<GsFocusCatalogEntry>
    {
        // DefaultOn=false → listed but off until the player switches it on.
        new() { ProcessName = "Discord",  DisplayName = "Discord",            DefaultOn = false, TypicalMemoryMb = 480, Why = "Off by default — freezing it drops voice chat" },
        new() { ProcessName = "Spotify",  DisplayName = "Spotify",            DefaultOn = false, TypicalMemoryMb = 310, Why = "Off by default — freezing it stops your music" },
        new() { ProcessName = "Slack",    DisplayName = "Slack",              DefaultOn = true,  TypicalMemoryMb = 520, Why = "Busy workspaces stay active in the background" },
        new() { ProcessName = "Teams",    DisplayName = "Microsoft Teams",    DefaultOn = true,  TypicalMemoryMb = 610, Why = "Heavy background sync you rarely need mid-game" },
        new() { ProcessName = "OneDrive", DisplayName = "OneDrive",           DefaultOn = true,  TypicalMemoryMb = 180, Why = "File syncing competes with game loading" },
        new() { ProcessName = "Zoom",     DisplayName = "Zoom",               DefaultOn = true,  TypicalMemoryMb = 340, Why = "Keeps camera and network services warm" },
        new() { ProcessName = "SearchApp",  DisplayName = "Windows Search UI",  DefaultOn = false, TypicalMemoryMb = 130, Why = "Off by default — affects the Start menu" },
        new() { ProcessName = "EpicGamesLauncher", DisplayName = "Epic Games Launcher", DefaultOn = true, TypicalMemoryMb = 340, Why = "Stays running after a game starts" },
        new() { ProcessName = "Battle.net",        DisplayName = "Battle.net",          DefaultOn = true, TypicalMemoryMb = 280, Why = "Stays running after a game starts" },
        new() { ProcessName = "Valdemex Connect", DisplayName = "Valdemex Connect", DefaultOn = true, TypicalMemoryMb = 260, Why = "Stays running after a game starts" },
        new() { ProcessName = "EADesktop", DisplayName = "EA app", DefaultOn = true, TypicalMemoryMb = 300, Why = "Stays running after a game starts" },
        new() { ProcessName = "steamwebhelper", DisplayName = "Steam Web Helper", DefaultOn = false, TypicalMemoryMb = 450, Why = "Off by default — can affect the Steam overlay" },
        new() { ProcessName = "iCUE",        DisplayName = "Corsair iCUE",       DefaultOn = false, TypicalMemoryMb = 220, Why = "Off by default — may pause your RGB lighting" },
        new() { ProcessName = "RazerSynapse", DisplayName = "Razer Synapse",     DefaultOn = false, TypicalMemoryMb = 200, Why = "Off by default — may pause your RGB lighting" },
        new() { ProcessName = "LGHUB",       DisplayName = "Logitech G HUB",     DefaultOn = false, TypicalMemoryMb = 190, Why = "Off by default — may pause your RGB lighting" },
        new() { ProcessName = "Adobe Desktop Service", DisplayName = "Adobe Creative Cloud", DefaultOn = true, TypicalMemoryMb = 290, Why = "Background updater you never need mid-game" },
        new() { ProcessName = "Wallpaper Engine",      DisplayName = "Wallpaper Engine",      DefaultOn = true, TypicalMemoryMb = 350, Why = "Animates your desktop while you play" },
    };
}
