namespace EvmeRen.Helpers.Retro;

/// <summary>
/// The libretro system name of each catalog platform ("Nintendo - Game Boy"): the folder name of
/// libretro-thumbnails and the file name of the libretro-database DATs. Platforms libretro does
/// not cover have no entry.
/// </summary>
public static class LibretroSystemNames
{
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["nes"] = "Nintendo - Nintendo Entertainment System",
        ["snes"] = "Nintendo - Super Nintendo Entertainment System",
        ["n64"] = "Nintendo - Nintendo 64",
        ["gb"] = "Nintendo - Game Boy",
        ["gbc"] = "Nintendo - Game Boy Color",
        ["gba"] = "Nintendo - Game Boy Advance",
        ["vb"] = "Nintendo - Virtual Boy",
        ["nds"] = "Nintendo - Nintendo DS",
        ["3ds"] = "Nintendo - Nintendo 3DS",
        ["gc"] = "Nintendo - GameCube",
        ["wii"] = "Nintendo - Wii",
        ["wiiu"] = "Nintendo - Wii U",
        ["sms"] = "Sega - Master System - Mark III",
        ["genesis"] = "Sega - Mega Drive - Genesis",
        ["gg"] = "Sega - Game Gear",
        ["segacd"] = "Sega - Mega-CD - Sega CD",
        ["32x"] = "Sega - 32X",
        ["saturn"] = "Sega - Saturn",
        ["dreamcast"] = "Sega - Dreamcast",
        ["psx"] = "Sony - PlayStation",
        ["ps2"] = "Sony - PlayStation 2",
        ["psp"] = "Sony - PlayStation Portable",
        ["tg16"] = "NEC - PC Engine - TurboGrafx 16",
        ["tgcd"] = "NEC - PC Engine CD - TurboGrafx-CD",
        ["pcfx"] = "NEC - PC-FX",
        ["neogeo"] = "SNK - Neo Geo",
        ["neogeocd"] = "SNK - Neo Geo CD",
        ["ngp"] = "SNK - Neo Geo Pocket",
        ["atari2600"] = "Atari - 2600",
        ["atari5200"] = "Atari - 5200",
        ["atari7800"] = "Atari - 7800",
        ["lynx"] = "Atari - Lynx",
        ["jaguar"] = "Atari - Jaguar",
        ["arcade"] = "MAME",
        ["ws"] = "Bandai - WonderSwan",
        ["3do"] = "The 3DO Company - 3DO",
        ["coleco"] = "Coleco - ColecoVision",
        ["intv"] = "Mattel - Intellivision",
        ["vectrex"] = "GCE - Vectrex",
        ["msx"] = "Microsoft - MSX",
        ["c64"] = "Commodore - 64",
        ["amiga"] = "Commodore - Amiga",
        ["zx"] = "Sinclair - ZX Spectrum",
        ["dos"] = "DOS",
        ["scummvm"] = "ScummVM",
    };

    public static bool TryGet(string? platformId, out string systemName)
    {
        if (!string.IsNullOrEmpty(platformId) && Names.TryGetValue(platformId, out var name))
        {
            systemName = name;
            return true;
        }
        systemName = string.Empty;
        return false;
    }
}
