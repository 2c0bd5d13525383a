/*
 * Builds the executable path, argument string and working directory that start an emulator on a
 * ROM. Build returns null when either path is missing. Arguments come from the first available of
 * three sources: the caller's override, the emulator's template, or a default. For the RetroArch
 * type the default is a core flag plus the ROM, and for other types it is the quoted ROM alone.
 * Core names come from the override, then the emulator's per-platform map, then the platform
 * catalog.
 */
using System.IO;
using EvmeRen.Models.Retro;

namespace EvmeRen.Helpers;

public class LaunchCommand
{
    public string ExecutablePath { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string? WorkingDirectory { get; set; }
}

public static class LaunchCommandBuilder
{
    public static LaunchCommand? Build(RetroGame game, EmulatorConfig emulator, string? coreOverride = null, string? argsOverride = null)
    {
        if (string.IsNullOrEmpty(emulator.ExecutablePath)) return null;
        if (string.IsNullOrEmpty(game.RomPath)) return null;

        var cmd = new LaunchCommand
        {
            ExecutablePath = emulator.ExecutablePath,
            WorkingDirectory = emulator.WorkingDirectory ?? Path.GetDirectoryName(emulator.ExecutablePath),
        };

        if (!string.IsNullOrEmpty(argsOverride))
        {
            // Only {rom} is substituted here, wrapped in quotes; a {core} placeholder in the
            // override stays literal.
            cmd.Arguments = argsOverride.Replace("{rom}", $"\"{game.RomPath}\"");
            return cmd;
        }

        if (!string.IsNullOrEmpty(emulator.ArgsTemplate))
        {
            // Non-RetroArch emulators get the bare core name. For RetroArch, core "x" with no
            // cores dir and executable C:\RA\ra.exe becomes C:\RA\cores\x_libretro.dll. With no
            // core found, {core} is replaced by an empty string.
            var core = coreOverride ?? GetCoreForPlatform(emulator, game.PlatformId) ?? "";
            if (!string.IsNullOrEmpty(core) && emulator.Type == EmulatorType.RetroArch)
            {
                var coresDir = emulator.RetroArchCoresDir ?? Path.Combine(Path.GetDirectoryName(emulator.ExecutablePath) ?? "", "cores");
                core = Path.Combine(coresDir, core + "_libretro.dll");
            }
            cmd.Arguments = emulator.ArgsTemplate
                .Replace("{rom}", $"\"{game.RomPath}\"")
                .Replace("{core}", core);
            return cmd;
        }

        if (emulator.Type == EmulatorType.RetroArch)
        {
            var core = coreOverride ?? GetCoreForPlatform(emulator, game.PlatformId);
            if (!string.IsNullOrEmpty(core))
            {
                var coresDir = emulator.RetroArchCoresDir ?? Path.Combine(Path.GetDirectoryName(emulator.ExecutablePath) ?? "", "cores");
                var corePath = Path.Combine(coresDir, core + "_libretro.dll");
                cmd.Arguments = $"-L \"{corePath}\" \"{game.RomPath}\"";
            }
            else
            {
                // With no core known, RetroArch is started with the ROM alone.
                cmd.Arguments = $"\"{game.RomPath}\"";
            }
        }
        else
        {
            cmd.Arguments = $"\"{game.RomPath}\"";
        }

        return cmd;
    }

    private static string? GetCoreForPlatform(EmulatorConfig emulator, string platformId)
    {
        if (emulator.DefaultCoresByPlatform.TryGetValue(platformId, out var mapped) && !string.IsNullOrEmpty(mapped))
            return mapped;

        try
        {
            var catalog = App.Services?.GetService<EvmeRen.Services.Retro.RetroPlatformCatalog>();
            var platform = catalog?.GetById(platformId);
            // The literal "[STD]" value is never returned as a core.
            if (platform != null && !string.IsNullOrEmpty(platform.DefaultCore) && platform.DefaultCore != "[STD]")
                return platform.DefaultCore;
        }
        catch { }

        return null;
    }
}
