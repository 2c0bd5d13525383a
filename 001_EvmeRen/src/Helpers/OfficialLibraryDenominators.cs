/*
 * Looks up a fixed integer per console from a table keyed by "console|region", where keys match
 * case-insensitively. It falls back to the NTSC-U entry for the same console, and returns 0 or
 * false when the console is blank or unknown.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Helpers
{
    public static class OfficialLibraryDenominators
    {
        /// <summary>
        /// Every key pairs a console with NTSC-U, so any other region is answered by the fallback
        /// lookup below.
        /// </summary>
        private static readonly Dictionary<string, int> Seed = new(StringComparer.OrdinalIgnoreCase)
        {
            ["NES|NTSC-U"] = 677,
            ["SNES|NTSC-U"] = 717,
            ["N64|NTSC-U"] = 296,
            ["Genesis|NTSC-U"] = 715,
            ["Master System|NTSC-U"] = 114,
            ["PS1|NTSC-U"] = 1300,
            ["PS2|NTSC-U"] = 1850,
            ["PS3|NTSC-U"] = 1100,
            ["GameCube|NTSC-U"] = 653,
            ["Wii|NTSC-U"] = 1200,
            ["Wii U|NTSC-U"] = 160,
            ["Game Boy Advance|NTSC-U"] = 1000,
            ["3DS|NTSC-U"] = 520,
            ["Dreamcast|NTSC-U"] = 254,
            ["Atari 2600|NTSC-U"] = 530,
            ["XBOX|NTSC-U"] = 999,
            ["XBOX 360|NTSC-U"] = 1250,

            ["Arcade|NTSC-U"] = 5000
        };

        public static int GetSeed(string console, string region)
        {
            if (string.IsNullOrWhiteSpace(console)) return 0;
            // Example: GetSeed("snes", "PAL") misses "snes|PAL", then matches "SNES|NTSC-U"
            // ignoring case and returns 717.
            var reg = string.IsNullOrWhiteSpace(region) ? "NTSC-U" : region;
            if (Seed.TryGetValue(console + "|" + reg, out var hit)) return hit;
            if (Seed.TryGetValue(console + "|NTSC-U", out var baseHit)) return baseHit;
            // An unknown console yields 0 rather than an exception, so callers must treat 0 as "no
            // value".
            return 0;
        }

        public static bool HasSeed(string console)
        {
            if (string.IsNullOrWhiteSpace(console)) return false;
            // Only the NTSC-U key is checked, which matches the only region the table holds.
            return Seed.ContainsKey(console + "|NTSC-U");
        }
    }
}
