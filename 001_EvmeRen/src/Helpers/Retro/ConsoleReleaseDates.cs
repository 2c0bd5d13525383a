/*
 * Maps a platform id to a fixed first-release year, month and day. TryGet looks the id up
 * case-insensitively in a static table that is built once, when the class is first used. A null id
 * is replaced with an empty string, which matches no key. In that case the call returns false
 * instead of throwing, and the out date keeps its default value with every field zero. Callers
 * receive a struct copy with init-only fields, so they cannot change the private table through it.
 */
using System.Collections.Generic;

namespace EvmeRen.Helpers.Retro
{
    /// <summary>Best-known first-release date for a console.</summary>
    public readonly struct ConsoleReleaseDate
    {
        /// <summary>
        /// Set in every entry of the table; the values here range from 1972 (arcade) to 2012
        /// (wiiu).
        /// </summary>
        public int Year { get; init; }
        /// <summary>
        /// Either 1 to 12, or 0 when only the year is recorded, as for atari7800, arcade, intv and
        /// scummvm; in this table a 0 month always comes with a 0 day.
        /// </summary>
        public int Month { get; init; }
        /// <summary>
        /// Set to 0 when the day is not recorded; for example, 32x holds year 1994, month 11 and
        /// day 0. Because of these zeros, a value cannot go straight into new DateTime(Year, Month,
        /// Day), which throws for a zero month or day, so code that builds a DateTime has to handle
        /// them first.
        /// </summary>
        public int Day { get; init; }
    }

    /// <summary>Release dates per console.</summary>
    public static class ConsoleReleaseDates
    {
        /// <summary>Returns true when the platform id has a known release date.</summary>
        public static bool TryGet(string platformId, out ConsoleReleaseDate date) => _dates.TryGetValue(platformId ?? string.Empty, out date);

        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "NES" and "nes" find the same entry. The
        /// indexer-style initializer overwrites a repeated key silently instead of throwing, so a
        /// duplicate id would quietly replace the earlier date; each id currently appears once. An
        /// id not listed here makes TryGet return false.
        /// </summary>
        private static readonly Dictionary<string, ConsoleReleaseDate> _dates = new(System.StringComparer.OrdinalIgnoreCase)
        {
            ["nes"] = new ConsoleReleaseDate { Year = 1983, Month = 7, Day = 15 },
            ["snes"] = new ConsoleReleaseDate { Year = 1990, Month = 11, Day = 21 },
            ["n64"] = new ConsoleReleaseDate { Year = 1996, Month = 6, Day = 23 },
            ["gb"] = new ConsoleReleaseDate { Year = 1989, Month = 4, Day = 21 },
            ["gbc"] = new ConsoleReleaseDate { Year = 1998, Month = 10, Day = 21 },
            ["gba"] = new ConsoleReleaseDate { Year = 2001, Month = 3, Day = 21 },
            ["vb"] = new ConsoleReleaseDate { Year = 1995, Month = 7, Day = 21 },
            ["nds"] = new ConsoleReleaseDate { Year = 2004, Month = 11, Day = 21 },
            ["3ds"] = new ConsoleReleaseDate { Year = 2011, Month = 2, Day = 26 },
            ["gc"] = new ConsoleReleaseDate { Year = 2001, Month = 9, Day = 14 },
            ["wii"] = new ConsoleReleaseDate { Year = 2006, Month = 11, Day = 19 },
            ["wiiu"] = new ConsoleReleaseDate { Year = 2012, Month = 11, Day = 18 },
            ["sms"] = new ConsoleReleaseDate { Year = 1985, Month = 10, Day = 20 },
            ["genesis"] = new ConsoleReleaseDate { Year = 1988, Month = 10, Day = 29 },
            ["gg"] = new ConsoleReleaseDate { Year = 1990, Month = 10, Day = 6 },
            ["segacd"] = new ConsoleReleaseDate { Year = 1991, Month = 12, Day = 12 },
            ["32x"] = new ConsoleReleaseDate { Year = 1994, Month = 11, Day = 0 },
            ["saturn"] = new ConsoleReleaseDate { Year = 1994, Month = 11, Day = 22 },
            ["dreamcast"] = new ConsoleReleaseDate { Year = 1998, Month = 11, Day = 27 },
            ["psx"] = new ConsoleReleaseDate { Year = 1994, Month = 12, Day = 3 },
            ["ps2"] = new ConsoleReleaseDate { Year = 2000, Month = 3, Day = 4 },
            ["psp"] = new ConsoleReleaseDate { Year = 2004, Month = 12, Day = 12 },
            ["tg16"] = new ConsoleReleaseDate { Year = 1987, Month = 10, Day = 30 },
            ["tgcd"] = new ConsoleReleaseDate { Year = 1988, Month = 12, Day = 4 },
            ["pcfx"] = new ConsoleReleaseDate { Year = 1994, Month = 12, Day = 23 },
            ["neogeo"] = new ConsoleReleaseDate { Year = 1990, Month = 4, Day = 26 },
            ["neogeocd"] = new ConsoleReleaseDate { Year = 1994, Month = 9, Day = 9 },
            ["ngp"] = new ConsoleReleaseDate { Year = 1998, Month = 10, Day = 28 },
            ["atari2600"] = new ConsoleReleaseDate { Year = 1977, Month = 9, Day = 11 },
            ["atari5200"] = new ConsoleReleaseDate { Year = 1982, Month = 11, Day = 0 },
            ["atari7800"] = new ConsoleReleaseDate { Year = 1986, Month = 0, Day = 0 },
            ["lynx"] = new ConsoleReleaseDate { Year = 1989, Month = 9, Day = 0 },
            ["jaguar"] = new ConsoleReleaseDate { Year = 1993, Month = 11, Day = 0 },
            ["arcade"] = new ConsoleReleaseDate { Year = 1972, Month = 0, Day = 0 },
            ["ws"] = new ConsoleReleaseDate { Year = 1999, Month = 3, Day = 4 },
            ["3do"] = new ConsoleReleaseDate { Year = 1993, Month = 10, Day = 4 },
            ["coleco"] = new ConsoleReleaseDate { Year = 1982, Month = 8, Day = 0 },
            ["intv"] = new ConsoleReleaseDate { Year = 1979, Month = 0, Day = 0 },
            ["vectrex"] = new ConsoleReleaseDate { Year = 1982, Month = 11, Day = 0 },
            ["msx"] = new ConsoleReleaseDate { Year = 1983, Month = 6, Day = 27 },
            ["c64"] = new ConsoleReleaseDate { Year = 1982, Month = 8, Day = 0 },
            ["amiga"] = new ConsoleReleaseDate { Year = 1985, Month = 7, Day = 23 },
            ["zx"] = new ConsoleReleaseDate { Year = 1982, Month = 4, Day = 23 },
            ["dos"] = new ConsoleReleaseDate { Year = 1981, Month = 8, Day = 12 },
            ["scummvm"] = new ConsoleReleaseDate { Year = 2001, Month = 0, Day = 0 },
        };
    }
}
