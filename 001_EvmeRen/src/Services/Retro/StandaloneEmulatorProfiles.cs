/*
 * Builds the built-in configurations for standalone emulators and maps known executable file names
 * to their standalone IDs. Every call to GetSeededProfiles and GetKnownExecutableNames builds new
 * objects, so callers can change the results without affecting later calls. DetectStandaloneId
 * returns a short ID, and passing that ID to GetProfileById gives the matching seeded profile,
 * whose Id carries a "standalone_" prefix.
 */
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

/// <summary>
/// Provides seeded EmulatorConfig profiles for standalone emulators.
/// </summary>
public static class StandaloneEmulatorProfiles
{
    /// <summary>
    /// Gets all known standalone emulator profiles that can be auto-seeded.
    /// </summary>
    public static IReadOnlyList<EmulatorConfig> GetSeededProfiles()
    {
        var profiles = new List<EmulatorConfig>();

        // Placeholders such as {rom}, {dir}, {name} and {gameid} are kept in the args template as
        // literal text. Listing several platform IDs maps each of them to the same emulator.
        profiles.Add(MakeProfile("dolphin", "Dolphin", "dolphin", "-b -e \"{rom}\"", new[] { "gc", "wii" }));
        profiles.Add(MakeProfile("pcsx2", "PCSX2", "pcsx2", "-batch -fullscreen \"{rom}\"", new[] { "ps2" }));
        profiles.Add(MakeProfile("cemu", "Cemu", "cemu", "-g \"{rom}\" -f", new[] { "wiiu" }));
        // The ID stays "citra" while the display name is Lime3DS. The executable map uses "citra"
        // too, so the two must stay in step.
        profiles.Add(MakeProfile("citra", "Lime3DS", "lime3ds", "\"{rom}\"", new[] { "3ds" }));
        profiles.Add(MakeProfile("ppsspp", "PPSSPP", "ppsspp", "\"{rom}\" --fullscreen", new[] { "psp" }));
        profiles.Add(MakeProfile("dosbox", "DOSBox Staging", "dosbox", "-conf \"{rom}\"", new[] { "dos" }));
        profiles.Add(MakeProfile("scummvm", "ScummVM", "scummvm", "-p \"{dir}\" --fullscreen {gameid}", new[] { "scummvm" }));
        profiles.Add(MakeProfile("mame", "MAME", "mame", "\"{name}\" -rompath \"{dir}\"", new[] { "arcade" }));

        return profiles;
    }

    /// <summary>
    /// Gets a profile by its standalone emulator ID.
    /// </summary>
    public static EmulatorConfig? GetProfileById(string standaloneId)
    {
        // This rebuilds the whole profile list on every lookup. The prefix is added here, so
        // callers pass the short ID, for example "dolphin".
        return GetSeededProfiles().FirstOrDefault(p =>
            string.Equals(p.Id, "standalone_" + standaloneId, System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Gets known executable names and their standalone ID mapping for drag-and-drop detection.
    /// </summary>
    public static Dictionary<string, string> GetKnownExecutableNames()
    {
        // Keys compare without regard to case, so "CEMU.EXE" also resolves to "cemu".
        return new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["Dolphin.exe"] = "dolphin",
            ["DolphinQt2.exe"] = "dolphin",
            ["pcsx2-qt.exe"] = "pcsx2",
            ["pcsx2.exe"] = "pcsx2",
            ["pcsx2-qtx64-avx2.exe"] = "pcsx2",
            ["Cemu.exe"] = "cemu",
            ["lime3ds-gui.exe"] = "citra",
            ["lime3ds-cli.exe"] = "citra",
            ["citra-qt.exe"] = "citra",
            ["PPSSPPWindows.exe"] = "ppsspp",
            ["PPSSPPWindows64.exe"] = "ppsspp",
            ["dosbox.exe"] = "dosbox",
            ["dosbox-staging.exe"] = "dosbox",
            ["scummvm.exe"] = "scummvm",
            ["mame.exe"] = "mame",
            ["mame64.exe"] = "mame",
        };
    }

    /// <summary>
    /// Attempts to detect which standalone emulator an executable belongs to.
    /// Returns the standalone ID or null.
    /// </summary>
    public static string? DetectStandaloneId(string executablePath)
    {
        // Only the file name is matched, so "C:\Emu\mame64.exe" becomes "mame64.exe", which maps
        // to "mame". Unknown names give null.
        var fileName = System.IO.Path.GetFileName(executablePath);
        var map = GetKnownExecutableNames();
        return map.TryGetValue(fileName, out var id) ? id : null;
    }

    private static EmulatorConfig MakeProfile(string standaloneId, string displayName,
        string exeHint, string argsTemplate, string[] platformIds)
    {
        var profile = new EmulatorConfig
        {
            Id = "standalone_" + standaloneId,
            Name = displayName,
            Type = EmulatorType.Standalone,
            ArgsTemplate = argsTemplate,
            KillOnExit = true,
        };

        // Each platform gets the standalone ID as its default core, so for Dolphin both "gc" and
        // "wii" map to "dolphin". A repeated platform ID just overwrites its earlier entry.
        foreach (var pid in platformIds)
        {
            profile.DefaultCoresByPlatform[pid] = standaloneId;
        }

        return profile;
    }
}
