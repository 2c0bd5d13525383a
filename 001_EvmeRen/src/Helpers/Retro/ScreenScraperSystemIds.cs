using System;
using System.Collections.Generic;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// ScreenScraper’s numeric system ids (systemeid / systemid) per EvmeRen
/// platform id.
///
/// The map is exposed read-only so a test can check it against the bundled
/// platform catalog (every mapped platform id must exist). Platforms without
/// an entry simply skip enrichment.
/// </summary>
public static class ScreenScraperSystemIds
{
    // Platforms with a known ScreenScraper system; unknown platforms are left
    // out (never guessed).
    private static readonly Dictionary<string, int> Map =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // Nintendo
            ["nes"] = 3, ["snes"] = 4, ["n64"] = 14, ["gb"] = 9, ["gbc"] = 10,
            ["gba"] = 12, ["vb"] = 11, ["nds"] = 15, ["3ds"] = 17, ["gc"] = 13,
            ["wii"] = 16, ["wiiu"] = 18,

            // Sega
            ["genesis"] = 1, ["sms"] = 2, ["gg"] = 21, ["segacd"] = 20,
            ["32x"] = 19, ["dreamcast"] = 23, ["saturn"] = 22,

            // Sony
            ["psx"] = 57, ["ps2"] = 58, ["psp"] = 61,

            // NEC / SNK / others
            ["tg16"] = 31, ["tgcd"] = 114, ["pcfx"] = 72,
            ["arcade"] = 75, ["mame"] = 75, ["neogeo"] = 142, ["neogeocd"] = 70,
            ["ngp"] = 82, ["3do"] = 29,
            ["atari2600"] = 26, ["atari5200"] = 40, ["atari7800"] = 41,
            ["lynx"] = 28, ["jaguar"] = 27, ["coleco"] = 48, ["intv"] = 115,
            ["vectrex"] = 102, ["msx"] = 113, ["c64"] = 66, ["amiga"] = 64,
            ["zx"] = 76, ["ws"] = 45, ["dos"] = 135, ["scummvm"] = 123,
        };

    /// <summary>
    /// Number of mapped platform ids; "arcade" and "mame" both map to 75, so this counts keys, not
    /// distinct systems.
    /// </summary>
    public static int Count => Map.Count;

    public static bool TryGet(string platformId, out int systemId)
    {
        // Null or blank ids return false before the lookup, since Dictionary.TryGetValue throws on
        // a null key; the lookup itself ignores case.
        if (!string.IsNullOrWhiteSpace(platformId) && Map.TryGetValue(platformId, out var id))
        {
            systemId = id;
            return true;
        }

        // systemId is 0 whenever this returns false; callers should check the result, not the
        // value.
        systemId = 0;
        return false;
    }
}
