/*
 * Builds the fixed catalogue of emulator presets and picks one for a given executable. All creates
 * a fresh list on every call, so Custom, RetroArch and DetectFromExe each rebuild the whole
 * catalogue before searching it, and a caller that changes a returned preset does not affect later
 * calls. Each preset pairs a key and display name with a launch-argument template and the
 * executable file names it is recognised by. List order decides which preset wins a name match,
 * and the custom entry is the fallback when nothing fits.
 */
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models.Retro;

namespace EvmeRen.Helpers.Retro;

public static class EmulatorPresets
{
    /// <summary>
    /// Order matters: RetroArch comes first, the standalone emulators next and the custom entry
    /// last, and DetectFromExe stops at the first match in this order.
    /// </summary>
    public static IReadOnlyList<EmulatorPreset> All()
    {
        var list = new List<EmulatorPreset>();

        // This is the only preset of type RetroArch and the only template with a {core} token next
        // to {rom}; the brace tokens stay literal in the string here.
        list.Add(new EmulatorPreset
        {
            Key = "retroarch",
            DisplayName = "RetroArch (libretro)",
            Type = EmulatorType.RetroArch,
            DefaultArgs = "-L \"{core}\" \"{rom}\"",
            ExeNames = new[] { "retroarch.exe" },
        });
        // Listing several ExeNames lets one preset match different builds of the same emulator.
        list.Add(new EmulatorPreset
        {
            Key = "dolphin",
            DisplayName = "Dolphin  -  GameCube / Wii",
            Type = EmulatorType.Standalone,
            DefaultArgs = "-b -e \"{rom}\"",
            ExeNames = new[] { "Dolphin.exe", "DolphinQt2.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "pcsx2",
            DisplayName = "PCSX2  -  PlayStation 2",
            Type = EmulatorType.Standalone,
            DefaultArgs = "-batch -fullscreen \"{rom}\"",
            ExeNames = new[] { "pcsx2-qt.exe", "pcsx2.exe", "pcsx2-qtx64-avx2.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "duckstation",
            DisplayName = "DuckStation  -  PlayStation 1",
            Type = EmulatorType.Standalone,
            DefaultArgs = "-batch -fullscreen \"{rom}\"",
            ExeNames = new[] { "duckstation-qt-x64-ReleaseLTCG.exe", "duckstation-qt.exe", "duckstation.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "rpcs3",
            DisplayName = "RPCS3  -  PlayStation 3",
            Type = EmulatorType.Standalone,
            DefaultArgs = "\"{rom}\" --no-gui",
            ExeNames = new[] { "rpcs3.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "ppsspp",
            DisplayName = "PPSSPP  -  PSP",
            Type = EmulatorType.Standalone,
            DefaultArgs = "\"{rom}\" --fullscreen",
            ExeNames = new[] { "PPSSPPWindows64.exe", "PPSSPPWindows.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "cemu",
            DisplayName = "Cemu  -  Wii U",
            Type = EmulatorType.Standalone,
            DefaultArgs = "-g \"{rom}\" -f",
            ExeNames = new[] { "Cemu.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "ryujinx",
            DisplayName = "Ryujinx  -  Switch",
            Type = EmulatorType.Standalone,
            DefaultArgs = "\"{rom}\"",
            ExeNames = new[] { "Ryujinx.exe", "Ryujinx.Ava.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "citra",
            DisplayName = "Lime3DS / Citra  -  3DS",
            Type = EmulatorType.Standalone,
            DefaultArgs = "\"{rom}\"",
            ExeNames = new[] { "lime3ds-gui.exe", "citra-qt.exe", "citra.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "melonds",
            DisplayName = "melonDS  -  Nintendo DS",
            Type = EmulatorType.Standalone,
            DefaultArgs = "\"{rom}\"",
            ExeNames = new[] { "melonDS.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "mgba",
            DisplayName = "mGBA  -  Game Boy / GBA",
            Type = EmulatorType.Standalone,
            DefaultArgs = "-f \"{rom}\"",
            ExeNames = new[] { "mGBA.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "snes9x",
            DisplayName = "Snes9x  -  SNES",
            Type = EmulatorType.Standalone,
            DefaultArgs = "-fullscreen \"{rom}\"",
            ExeNames = new[] { "snes9x-x64.exe", "snes9x.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "mesen",
            DisplayName = "Mesen  -  NES / SNES",
            Type = EmulatorType.Standalone,
            DefaultArgs = "\"{rom}\"",
            ExeNames = new[] { "Mesen.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "stella",
            DisplayName = "Stella  -  Atari 2600",
            Type = EmulatorType.Standalone,
            DefaultArgs = "\"{rom}\"",
            ExeNames = new[] { "Stella.exe" },
        });
        list.Add(new EmulatorPreset
        {
            Key = "flycast",
            DisplayName = "Flycast  -  Dreamcast",
            Type = EmulatorType.Standalone,
            DefaultArgs = "\"{rom}\"",
            ExeNames = new[] { "flycast.exe" },
        });
        // Unlike the others, this template uses {name} and {dir} tokens instead of {rom}.
        list.Add(new EmulatorPreset
        {
            Key = "mame",
            DisplayName = "MAME  -  Arcade",
            Type = EmulatorType.Standalone,
            DefaultArgs = "\"{name}\" -rompath \"{dir}\"",
            ExeNames = new[] { "mame.exe", "mame64.exe" },
        });
        // Flagged IsCustom and given no ExeNames here, so Custom() finds it by the flag rather
        // than by key.
        list.Add(new EmulatorPreset
        {
            Key = "custom",
            DisplayName = "Custom / Other emulator",
            Type = EmulatorType.Standalone,
            DefaultArgs = "\"{rom}\"",
            IsCustom = true,
        });

        return list;
    }

    /// <summary>
    /// First throws InvalidOperationException when nothing matches, so All must keep an IsCustom
    /// entry.
    /// </summary>
    public static EmulatorPreset Custom() => All().First(p => p.IsCustom);

    /// <summary>
    /// Found by the literal key "retroarch", so renaming that key in All would make First throw.
    /// </summary>
    public static EmulatorPreset RetroArch() => All().First(p => p.Key == "retroarch");

    /// <summary>
    /// Only the file name is compared, not the folder, and case is ignored. Example:
    /// "D:\Emu\DOLPHIN.EXE" gives "DOLPHIN.EXE", which equals "Dolphin.exe" ignoring case, so the
    /// dolphin preset is returned.
    /// </summary>
    public static EmulatorPreset DetectFromExe(string? executablePath)
    {
        // Null, empty or whitespace paths skip the scan and go straight to the custom preset.
        if (string.IsNullOrWhiteSpace(executablePath)) return Custom();
        var fileName = System.IO.Path.GetFileName(executablePath);
        foreach (var preset in All())
        {
            if (preset.ExeNames.Any(n => string.Equals(n, fileName, System.StringComparison.OrdinalIgnoreCase)))
                return preset;
        }
        // An executable not listed under any preset, such as a renamed build, gets the custom
        // preset rather than null.
        return Custom();
    }
}
