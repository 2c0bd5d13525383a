/*
 * Groups a set of games for a dashboard in two independent ways: by the developer's country,
 * resolved from a built-in case-insensitive name table, and by release decade. The region pass
 * takes each game's developer to LookupCountry, which tries an exact key and then the longest
 * whole-word key found by ContainsWord. It collects a game count, a playtime total and a developer
 * set for each country, then projects them into AtlasRegionData sorted by count. The era pass
 * turns each game into a year through ResolveReleaseYear, buckets the years by decade and picks
 * each decade's most common leading genre. Both public methods do all their work synchronously and
 * share only the read-only static map, so they can be called in any order.
 */
namespace EvmeRen.Services.Platform;

/// <summary>
/// Pure-data, offline service for the Gaming Atlas dashboard.
///
/// Computes:
///  - Per-country game counts and playtime from developer-country mapping
///  - Per-decade release-year spread
///
/// All data derived from the already-loaded games in allGames — no network calls needed.
/// </summary>
public class GamingAtlasService
{
    // ── Region dominance ──────────────────────────────────────────────────────

    public Task<List<AtlasRegionData>> GetRegionDataAsync(IEnumerable<EvmeRen.Models.GameData> allGames)
    {
        // The input is materialized once so it is walked a single time. A null sequence makes
        // ToList throw ArgumentNullException right here, directly from the call, because nothing
        // wraps this work in a running task.
        var games = allGames.ToList();
        // Keys are country strings taken from the map's values, or "UNKNOWN", so the default
        // case-sensitive comparer is enough. Each value holds the game count, the summed playtime
        // and the distinct developer names seen for that country. The playtime field holds minutes
        // until the projection below, despite its name.
        var bucket = new Dictionary<string, (int count, double hours, HashSet<string> devs)>();

        // Every game increments exactly one bucket's count, so the GameCount values in the result
        // always add up to the number of input games.
        foreach (var game in games)
        {
            // A blank or null developer skips the lookup entirely. Otherwise LookupCountry tries
            // an exact match first; for example "Capcom Vancouver" misses the exact test and then
            // matches the six-character key "Capcom", giving "Japan".
            var country = string.IsNullOrWhiteSpace(game.Developer)
                ? "UNKNOWN"
                : LookupCountry(game.Developer);

            // LookupCountry reports no match with an empty string, so unmatched developers share
            // the "UNKNOWN" bucket with blank ones. Unlike blank ones, their names are still
            // recorded in that bucket's developer list below.
            if (string.IsNullOrEmpty(country)) country = "UNKNOWN";
            // The tuple is a value type, so TryGetValue hands back a copy. A country seen for the
            // first time starts from zero counters and its own set, which is stored immediately.
            if (!bucket.TryGetValue(country, out var entry))
            {
                // The developer set ignores case, so "Capcom" and "CAPCOM" from two games count as
                // one developer, and the spelling met first is the one kept and later listed.
                entry = (0, 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                bucket[country] = entry;
            }
            // The counters change only on the local copy. The HashSet is a reference shared with
            // the stored tuple, so its Add persists on its own, but the two numbers do not.
            entry.count++;
            entry.hours += game.EffectivePlaytimeMinutes;   // accumulated in minutes, converted to hours below
            // Only non-blank names are recorded, so games without a developer add to the "UNKNOWN"
            // count and hours but never to its name list.
            if (!string.IsNullOrWhiteSpace(game.Developer)) entry.devs.Add(game.Developer!);
            // Writing the mutated copy back is what makes the counters stick. Without it every
            // bucket would stay at count 0 and hours 0 while its developer set still filled up.
            bucket[country] = entry;
        }

        // The minute total is divided by 60 and rounded to one decimal with Math.Round's default
        // to-even rule: 90 + 45 = 135 minutes, 135 / 60 = 2.25, rounded to 2.2 rather than 2.3.
        // Developer names are sorted with the default culture-aware string order. Buckets are
        // ordered by game count, largest first; OrderByDescending is stable, so countries with
        // equal counts keep the dictionary's enumeration order.
        var list = bucket
            .Select(kvp => new AtlasRegionData
            {
                Country = kvp.Key,
                GameCount = kvp.Value.count,
                TotalPlaytimeHours = Math.Round(kvp.Value.hours / 60.0, 1),
                Developers = kvp.Value.devs.OrderBy(d => d).ToList()
            })
            .OrderByDescending(r => r.GameCount)
            .ToList();

        // The list is fully built before this point, so the returned task is already complete and
        // awaiting it continues without yielding.
        return Task.FromResult(list);
    }

    // ── Era spread ────────────────────────────────────────────────────────────

    public Task<List<AtlasEraData>> GetEraDataAsync(IEnumerable<EvmeRen.Models.GameData> allGames)
    {
        // The input is materialized up front, as in the region pass, so the lazy query below reads
        // it once when the final ToList runs.
        var games = allGames.ToList();

        // Parse release year: prefer ReleaseYear string, fall back to ReleaseDate
        var decadeGroups = games
            .Select(g => new { Game = g, Year = ResolveReleaseYear(g) })
            .Where(x => x.Year.HasValue)
            .GroupBy(x => $"{x.Year!.Value / 10 * 10}s")
            .OrderBy(grp => grp.Key);

        // Only here does the chain above actually execute. Games with no resolvable year were
        // filtered out, so era counts can total less than the input while region counts cover
        // every game. Decade labels come from integer division: 1997 / 10 = 199, times 10 = 1990,
        // giving "1990s". The labels sort as strings, which matches chronological order while all
        // years have four digits; a year of 850 gives "850s", which sorts after "1990s".
        var result = decadeGroups
            .Select(grp =>
            {
                // Games inside a decade group keep their input order, and that order decides genre
                // ties below.
                var gamesInDecade = grp.Select(x => x.Game).ToList();
                // Only the first comma-separated entry of a genre counts, trimmed, so "Action,
                // RPG" votes for "Action". Grouping is case-sensitive, so "action" and "Action"
                // are counted apart. On a tie, GroupBy emits groups in order of first appearance
                // and the stable descending sort keeps that order, so the genre met first among
                // the decade's games wins. A decade where no game has a genre yields no groups,
                // FirstOrDefault returns null, and the label becomes "Unknown".
                var topGenreRaw = gamesInDecade
                    .Where(g => !string.IsNullOrWhiteSpace(g.Genre))
                    .GroupBy(g => g.Genre!.Split(',', StringSplitOptions.TrimEntries)[0])
                    .OrderByDescending(gg => gg.Count())
                    .Select(gg => gg.Key)
                    .FirstOrDefault() ?? "Unknown";
                // GameCount includes games with a blank genre even though they were left out of
                // the genre vote, so it can exceed the size of the winning genre's group by more
                // than the other genres account for.
                return new AtlasEraData
                {
                    Decade = grp.Key,
                    GameCount = gamesInDecade.Count,
                    TopGenre = topGenreRaw
                };
            })
            .ToList();

        // The result is already computed, so the task is complete on return, and any exception
        // raised while building it is thrown directly from the call instead of being stored in the
        // task.
        return Task.FromResult(result);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static int? ResolveReleaseYear(EvmeRen.Models.GameData g)
    {
        // Prefer ReleaseYear when it parses to a positive year.
        if (!string.IsNullOrWhiteSpace(g.ReleaseYear) &&
            int.TryParse(g.ReleaseYear, out var yr) && yr > 0)
            return yr;
        // Fallback: parse the full ReleaseDate string.
        var parsed = EvmeRen.Helpers.DateDisplayHelper.ParseLoose(g.ReleaseDate);
        // A ReleaseYear of "TBA", "0", "-5" or blank never reaches the early return and falls
        // through to ReleaseDate. When ParseLoose yields null, the null-conditional makes the year
        // null and the game is dropped from the era data entirely.
        return parsed?.Year;
    }

    /// <summary>
    /// Exact (case-insensitive) match first; otherwise the longest map key of at least
    /// six characters that appears as a whole word in the developer name wins.
    /// Returns an empty string when nothing matches.
    /// </summary>
    private static string LookupCountry(string developer)
    {
        // The map's comparer ignores case, so this lookup matches "capcom" to the "Capcom" entry.
        // It is also the only way keys shorter than six characters, such as "EA", "2K", "Sega" or
        // "Koei", can ever match, since the scan below skips them. Because the map's initializer
        // adds every entry, two keys differing only in case would throw while the static map is
        // built, and the first use of the class would fail.
        if (DeveloperCountryMap.TryGetValue(developer, out var exact))
            return exact;

        // The best key starts empty, so the first qualifying key is always longer and replaces it.
        var bestKey = string.Empty;
        // If no key qualifies, this stays empty and is returned as is; the region pass maps that
        // to "UNKNOWN".
        var bestCountry = string.Empty;
        // A full pass over the map, with one substring search per long key, runs again for every
        // game whose developer misses the exact lookup; nothing is cached between games, even for
        // a repeated developer name.
        foreach (var kvp in DeveloperCountryMap)
        {
            // Keys under six characters, such as "Rare", "Cave" or "King", never match inside a
            // longer developer name. "Capcom", at exactly six characters, still qualifies.
            if (kvp.Key.Length < 6) continue;
            // A key must appear as a whole word, so "Rebellions" does not match the key
            // "Rebellion", but "Rebellion Developments Ltd" contains both "Rebellion" and
            // "Rebellion Developments".
            if (!ContainsWord(developer, kvp.Key)) continue;
            // Only a strictly longer key replaces the current best, so the most specific name
            // wins. For example, "Valdemex Montreal Studio" contains both "Valdemex" (8
            // characters, France) and "Valdemex Montreal" (17 characters, Canada) and resolves to
            // Canada. Among matches of equal length, the key reached first in enumeration keeps
            // the slot.
            if (kvp.Key.Length > bestKey.Length)
            {
                bestKey = kvp.Key;
                bestCountry = kvp.Value;
            }
        }
        return bestCountry;
    }

    /// <summary>
    /// Searches case-insensitively for needle as a whole word. The characters just before and just
    /// after a hit must either not exist or not be letters or digits, so spaces, hyphens, dots,
    /// commas and apostrophes all count as boundaries. Callers pass only keys of six or more
    /// characters.
    /// </summary>
    private static bool ContainsWord(string haystack, string needle)
    {
        // The search position only ever moves forward, starting at the beginning of the developer
        // name.
        var start = 0;
        // The loop ends because every failed hit moves start forward by at least one character and
        // start is bounded by the haystack length.
        while (true)
        {
            // Each search begins at start. A hit that fails the boundary test restarts one
            // character later, so a later occurrence can still count: with needle "Remedy" in
            // "Remedyx Remedy", the hit at 0 fails because 'x' follows, and the search from 1
            // finds the hit at 8, which passes.
            var idx = haystack.IndexOf(needle, start, StringComparison.OrdinalIgnoreCase);
            // No further occurrence means no whole-word match anywhere in the remaining text.
            if (idx < 0) return false;
            // A hit at index 0 counts as a boundary with no character to inspect, which also keeps
            // the code from reading haystack[-1].
            var startsAtBoundary = idx == 0 || !char.IsLetterOrDigit(haystack[idx - 1]);
            // end is the index just past the hit; for "Capcom" at index 0 it is 6.
            var end = idx + needle.Length;
            // When end equals the haystack length the hit closes the string, and the >= test keeps
            // haystack[end] from being read out of range.
            var endsAtBoundary = end >= haystack.Length || !char.IsLetterOrDigit(haystack[end]);
            // Both sides must be boundaries; a hit passing only one, such as "Remedy" inside
            // "Remedyx", is rejected.
            if (startsAtBoundary && endsAtBoundary) return true;
            // Restarting one past the hit rather than past its end lets overlapping occurrences be
            // tried.
            start = idx + 1;
            // Once start reaches the haystack length no further occurrence of a non-empty needle
            // can exist, so the search stops with false.
            if (start >= haystack.Length) return false;
        }
    }

    // ── Curated developer → country map (offline, no API required) ───────────

    /// <summary>
    /// List is grouped by country for readability.
    /// </summary>
    private static readonly Dictionary<string, string> DeveloperCountryMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // ── JAPAN ────────────────────────────────────────────────────────
            { "FromSoftware",          "Japan" },
            { "Nintendo",              "Japan" },
            { "Nintendo EPD",          "Japan" },
            { "Capcom",                "Japan" },
            { "Square Enix",           "Japan" },
            { "Squaresoft",            "Japan" },
            { "Konami",                "Japan" },
            { "Bandai Namco",          "Japan" },
            { "Bandai Namco Studios",  "Japan" },
            { "Bandai Namco Entertainment", "Japan" },
            { "Namco",                 "Japan" },
            { "Sega",                  "Japan" },
            { "Sega Sammy",            "Japan" },
            { "Ryu Ga Gotoku Studio",  "Japan" },
            { "Sonic Team",            "Japan" },
            { "Atlus",                 "Japan" },
            { "PlatinumGames",         "Japan" },
            { "Platinum Games",        "Japan" },
            { "Team Ninja",            "Japan" },
            { "Koei Tecmo",            "Japan" },
            { "Tecmo",                 "Japan" },
            { "Koei",                  "Japan" },
            { "Omega Force",           "Japan" },
            { "Gust",                  "Japan" },
            { "Grasshopper Manufacture","Japan" },
            { "Tango Gameworks",       "Japan" },
            { "Level-5",               "Japan" },
            { "Game Freak",            "Japan" },
            { "HAL Laboratory",        "Japan" },
            { "Intelligent Systems",   "Japan" },
            { "Monolith Soft",         "Japan" },
            { "Retro Studios",         "USA"   },
            { "Arc System Works",      "Japan" },
            { "SNK",                   "Japan" },
            { "Spike Chunsoft",        "Japan" },
            { "Chunsoft",              "Japan" },
            { "Spike",                 "Japan" },
            { "Marvelous",             "Japan" },
            { "XSEED Games",           "USA"   },
            { "Falcom",                "Japan" },
            { "Nihon Falcom",          "Japan" },
            { "FromSoft",              "Japan" },
            { "tri-Ace",               "Japan" },
            { "tri-Crescendo",         "Japan" },
            { "CyberConnect2",         "Japan" },
            { "Tose",                  "Japan" },
            { "Shift Up",              "South Korea" },
            { "Mistwalker",            "Japan" },
            { "WayForward",            "USA"   },
            { "ArtPlay",               "Japan" },
            { "Inti Creates",          "Japan" },
            { "Vanillaware",           "Japan" },
            { "Toby Fox",              "USA"   },
            { "Sora Ltd",              "Japan" },
            { "Bandai",                "Japan" },
            { "Taito",                 "Japan" },
            { "D3 Publisher",          "Japan" },
            { "Aksys Games",           "USA"   },
            { "Compile Heart",         "Japan" },
            { "Idea Factory",          "Japan" },
            { "Cygames",               "Japan" },
            { "DeNA",                  "Japan" },
            { "GungHo",                "Japan" },
            { "Acquire",               "Japan" },
            { "FuRyu",                 "Japan" },
            { "Nippon Ichi Software",  "Japan" },
            { "NIS America",           "USA"   },
            { "Sandlot",               "Japan" },
            { "Camelot",               "Japan" },
            { "Game Arts",             "Japan" },
            { "Treasure",              "Japan" },
            { "Cave",                  "Japan" },
            { "Kojima Productions",    "Japan" },
            { "Comcept",               "Japan" },

            // ── POLAND ───────────────────────────────────────────────────────
            { "CD Projekt Red",        "Poland" },
            { "CD Projekt",            "Poland" },
            { "CDPR",                  "Poland" },
            { "Techland",              "Poland" },
            { "11 bit studios",        "Poland" },
            { "People Can Fly",        "Poland" },
            { "Flying Wild Hog",       "Poland" },
            { "Bloober Team",          "Poland" },
            { "The Astronauts",        "Poland" },
            { "Reikon Games",          "Poland" },
            { "Anshar Studios",        "Poland" },
            { "Dead Mage",             "USA"    },
            { "Vile Monarch",          "Poland" },
            { "Destructive Creations", "Poland" },
            { "CI Games",              "Poland" },
            { "Exor Studios",          "Poland" },
            { "Madmind Studio",        "Poland" },
            { "One More Level",        "Poland" },
            { "Superhot Team",         "Poland" },
            { "Ten Square Games",      "Poland" },
            { "Bigben Interactive",    "France" },

            // ── USA ──────────────────────────────────────────────────────────
            { "Valve",           "USA"    },
            { "Bethesda",        "USA"    },
            { "Bethesda Game Studios", "USA" },
            { "Bethesda Softworks",    "USA" },
            { "ZeniMax",         "USA"    },
            { "Blizzard Entertainment","USA"},
            { "Blizzard",        "USA"    },
            { "Activision",      "USA"    },
            { "Activision Blizzard",   "USA" },
            { "Infinity Ward",   "USA"    },
            { "Treyarch",        "USA"    },
            { "Sledgehammer Games","USA"  },
            { "Raven Software",  "USA"    },
            { "High Moon Studios","USA"   },
            { "Toys for Bob",    "USA"    },
            { "Vicarious Visions","USA"   },
            { "Riot Games",      "USA"    },
            { "Epic Games",      "USA"    },
            { "id Software",     "USA"    },
            { "Respawn Entertainment","USA"},
            { "Naughty Dog",     "USA"    },
            { "Insomniac Games", "USA"    },
            { "Santa Monica Studio","USA"  },
            { "Sony Santa Monica","USA"    },
            { "Sucker Punch Productions","USA"},
            { "Sucker Punch",    "USA"    },
            { "Bend Studio",     "USA"    },
            { "Sony Bend",       "USA"    },
            { "Sony Interactive Entertainment","USA"},
            { "PlayStation Studios","USA" },
            { "343 Industries",  "USA"    },
            { "Bungie",          "USA"    },
            { "The Coalition",   "Canada" },
            { "Obsidian Entertainment","USA"},
            { "inXile Entertainment","USA"},
            { "Double Fine Productions","USA"},
            { "Double Fine",     "USA"    },
            { "Compulsion Games","Canada" },
            { "Undead Labs",     "USA"    },
            { "World's Edge",    "USA"    },
            { "Xbox Game Studios","USA"   },
            { "Microsoft",       "USA"    },
            { "Microsoft Studios","USA"   },
            { "Turn 10 Studios", "USA"    },
            { "Rockstar Games",  "USA"    },
            { "Rockstar San Diego","USA"  },
            { "Rockstar North",  "UK"     },
            { "Rockstar Toronto","Canada" },
            { "Rockstar Leeds",  "UK"     },
            { "Take-Two Interactive","USA"},
            { "2K",              "USA"    },
            { "2K Games",        "USA"    },
            { "Firaxis Games",   "USA"    },
            { "Firaxis",         "USA"    },
            { "Gearbox Software","USA"    },
            { "Gearbox",         "USA"    },
            { "Volition",        "USA"    },
            { "Deep Silver Volition","USA"},
            { "Visceral Games",  "USA"    },
            { "EA",              "USA"    },
            { "Electronic Arts", "USA"    },
            { "Maxis",           "USA"    },
            { "BioWare Austin",  "USA"    },
            { "Motive Studio",   "Canada" },
            { "Ripple Effect Studios","USA"},
            { "Hidden Path Entertainment","USA"},
            { "Supergiant Games","USA"    },
            { "Iron Galaxy Studios","USA" },
            { "Iron Galaxy",     "USA"    },
            { "NetherRealm Studios","USA" },
            { "Midway",          "USA"    },
            { "WB Games",        "USA"    },
            { "Warner Bros. Games","USA"  },
            { "Monolith Productions","USA"},
            { "Avalanche Software","USA"  },
            { "Turtle Rock Studios","USA" },
            { "Certain Affinity","USA"    },
            { "Crystal Dynamics","USA"    },
            { "Eidos-Montreal",  "Canada" },
            { "Eidos Montreal",  "Canada" },
            { "Cryptic Studios", "USA"    },
            { "Carbine Studios", "USA"    },
            { "ArenaNet",        "USA"    },
            { "Ready at Dawn",   "USA"    },
            { "Telltale Games",  "USA"    },
            { "Robot Entertainment","USA" },
            { "Petroglyph Games","USA"    },
            { "Stainless Games", "UK"     },
            { "Concerned Ape",   "USA"    },
            { "ConcernedApe",    "USA"    },
            { "Re-Logic",        "USA"    },
            { "Mojang",          "Sweden" },
            { "Facepunch Studios","UK"    },
            { "Innersloth",      "USA"    },
            { "Klei Entertainment","Canada" },
            { "Klei",            "Canada" },
            { "Subset Games",    "USA"    },
            { "Motion Twin",     "France" },
            { "Evil Empire",     "France" },
            { "Thatgamecompany", "USA"    },
            { "Annapurna Interactive","USA"},
            { "Devolver Digital","USA"    },
            { "Croteam",         "Croatia"},
            { "Coffee Stain Publishing","Sweden"},
            { "Stunlock Studios","Sweden"  },
            { "Iron Gate",       "Sweden"  },
            { "Iron Gate Studio","Sweden"  },
            { "Endnight Games",  "UK"      },
            { "Sabotage Studio", "Canada"  },
            { "Edmund McMillen", "USA"     },
            { "Team Meat",       "USA"     },
            { "Mossmouth",       "USA"     },
            { "Yacht Club Games","USA"     },
            { "Heart Machine",   "USA"     },
            { "Mega Crit",       "USA"     },
            { "Mega Crit Games", "USA"     },
            { "Motion Blur",     "Turkey"  },
            { "Drinkbox Studios","Canada"  },
            { "Mountains",       "USA"     },
            { "Giant Sparrow",   "USA"     },
            { "Campo Santo",     "USA"     },
            { "Night School Studio","USA"  },
            { "Fullbright",      "USA"     },
            { "Galactic Cafe",   "USA"     },
            { "Crows Crows Crows","USA"    },
            { "Intercept Games", "USA"     },
            { "Hello Games",     "UK"      },
            { "Coatsink",        "UK"      },
            { "Ghost Story Games","USA"    },
            { "Irrational Games","USA"     },
            { "Volition Inc",    "USA"     },
            { "Hangar 13",       "USA" },
            { "Cloud Imperium Games",  "USA" },
            { "Wolfire Games",   "USA"     },

            // ── SCANDINAVIA (SWEDEN / DENMARK) ───────────────────────────────
            { "Tarsier Studios", "Sweden" },
            { "Frictional Games","Sweden" },
            { "Coldwood Interactive","Sweden"},
            { "Image & Form",    "Sweden" },
            { "Zoink Games",     "Sweden" },
            { "Hazelight Studios","Sweden" },
            { "Hazelight",       "Sweden" },
            { "Fatshark",        "Sweden" },
            { "Toadman Interactive","Sweden"},
            { "Sharkmob",        "Sweden" },
            { "Embark Studios",  "Sweden" },
            { "Goodbye Kansas",  "Sweden" },
            { "Neon Giant",      "Sweden" },
            { "The Outsiders",   "Sweden" },

            // ── CANADA ───────────────────────────────────────────────────────
            { "BioWare",         "Canada" },
            { "Valdemex Montreal","Canada" },
            { "Valdemex Toronto", "Canada" },
            { "Valdemex Quebec",  "Canada" },
            { "Beenox",          "Canada" },
            { "Relic Entertainment","Canada"},
            { "Relic",           "Canada" },
            { "Digital Extremes","Canada" },
            { "Behaviour Interactive","Canada"},
            { "Behaviour",       "Canada" },
            { "Capybara Games",  "Canada" },
            { "Cradle Games",    "Canada" },
            { "Valdemex Halifax", "Canada" },
            { "Phoenix Labs",    "Canada" },
            { "Blackbird Interactive","Canada"},
            { "Gibbon Interactive","Canada"},
            { "Red Barrels",     "Canada" },
            { "Borealys Games",  "Canada" },
            { "Thunder Lotus Games","Canada"},
            { "Cellar Door Games","Canada"},
            { "Brace Yourself Games","Canada"},
            { "Slick Entertainment","Canada"},

            // ── FRANCE ───────────────────────────────────────────────────────
            { "Valdemex",         "France" },
            { "Valdemex Paris",   "France" },
            { "Valdemex Annecy",   "France" },
            { "Valdemex Bordeaux","France" },
            { "Arkane Studios",  "France" },
            { "Arkane Lyon",     "France" },
            { "Dontnod Entertainment","France"},
            { "Don't Nod",       "France" },
            { "Asobo Studio",    "France" },
            { "Quantic Dream",   "France" },
            { "Amplitude Studios","France"},
            { "Spiders",         "France" },
            { "Cyanide Studio",  "France" },
            { "Cyanide",         "France" },
            { "Focus Entertainment","France"},
            { "Focus Home Interactive","France"},
            { "Sloclap",         "France" },
            { "Shiro Games",     "France" },
            { "The Game Bakers", "France" },
            { "Dotemu",          "France" },
            { "Lizardcube",      "France" },
            { "Passtech Games",  "France" },
            { "Sandfall Interactive","France"},
            { "Nacon",           "France" },
            { "Microids",        "France" },
            { "Eko Software",    "France" },
            { "Old Skull Games", "France" },
            { "Plug In Digital",  "France" },

            // ── UK ───────────────────────────────────────────────────────────
            { "Rare",                 "UK" },
            { "Playground Games",     "UK" },
            { "Ninja Theory",         "UK" },
            { "Creative Assembly",    "UK" },
            { "Frontier Developments","UK"},
            { "Team17",               "UK" },
            { "Supermassive Games",   "UK" },
            { "Codemasters",          "UK" },
            { "Rebellion Developments","UK"},
            { "Rebellion",            "UK" },
            { "Sumo Digital",         "UK" },
            { "Sports Interactive",   "UK" },
            { "Splash Damage",        "UK" },
            { "Traveller's Tales",    "UK" },
            { "TT Games",             "UK" },
            { "Slightly Mad Studios", "UK" },
            { "Sega HARDlight",       "UK" },
            { "Valdemex Reflections",  "UK" },
            { "Reflections",          "UK" },
            { "Ruffian Games",        "UK" },
            { "Lionhead Studios",     "UK" },
            { "Bullfrog Productions", "UK" },
            { "Bizarre Creations",    "UK" },
            { "Free Radical Design",  "UK" },
            { "Deep Silver Dambuster","UK" },
            { "Dambuster Studios",    "UK" },
            { "Roll7",                "UK" },
            { "Mediatonic",           "UK" },
            { "Media Molecule",       "UK" },
            { "Firesprite",           "UK" },
            { "Cloud Chamber",        "USA" },
            { "Mode 7",               "UK" },
            { "Mode 7 Games",         "UK" },
            { "Introversion Software","UK" },
            { "Mike Bithell",         "UK" },
            { "Bithell Games",        "UK" },
            { "Curve Games",          "UK" },
            { "Two Point Studios",    "UK" },
            { "Playtonic Games",      "UK" },
            { "Playtonic",            "UK" },
            { "Studio Gobo",          "UK" },
            { "Jagex",                "UK" },
            { "Fireproof Games",      "UK" },
            { "nDreams",              "UK" },
            { "Revolution Software",  "UK" },
            { "The Chinese Room",     "UK" },
            { "Bossa Studios",        "UK" },
            { "Ndemic Creations",     "UK" },
            { "Auroch Digital",       "UK" },
            { "Wushu Studios",        "UK" },

            // ── BELGIUM ──────────────────────────────────────────────────────
            { "Larian Studios",  "Belgium" },
            { "Larian",          "Belgium" },
            { "Appeal Studios",  "Belgium" },
            { "Fishing Cactus",  "Belgium" },

            // ── FINLAND ──────────────────────────────────────────────────────
            { "Remedy Entertainment","Finland"},
            { "Remedy",          "Finland" },
            { "Housemarque",     "Finland" },
            { "Rovio Entertainment","Finland"},
            { "Rovio",           "Finland" },
            { "Supercell",       "Finland" },
            { "Frozenbyte",      "Finland" },
            { "Colossal Order",  "Finland" },
            { "Next Games",      "Finland" },
            { "10tons",          "Finland" },
            { "Mainframe Industries","Finland"},
            { "Redhill Games",   "Finland" },

            // ── GERMANY / AUSTRIA ────────────────────────────────────────────
            { "Crytek",           "Germany" },
            { "Deck13",          "Germany" },
            { "Deck13 Interactive","Germany"},
            { "Piranha Bytes",    "Germany" },
            { "Blue Byte",        "Germany" },
            { "Valdemex Blue Byte","Germany" },
            { "Yager Development","Germany" },
            { "Yager",            "Germany" },
            { "Daedalic Entertainment","Germany"},
            { "Daedalic",         "Germany" },
            { "Kalypso Media",    "Germany" },
            { "King Art Games",   "Germany" },
            { "Mimimi Games",     "Germany" },
            { "THQ Nordic",       "Austria" },
            { "Embracer Group",   "Sweden"  },
            { "Egosoft",          "Germany" },
            { "Limbic Entertainment","Germany"},
            { "Black Forest Games","Germany"},
            { "Klonk Games",      "Germany" },
            { "InnoGames",        "Germany" },
            { "Sandbox Interactive","Germany"},
            { "Goodgame Studios", "Germany" },
            { "Studio Fizbin",    "Germany" },
            { "Megagon Industries","Germany"},

            // ── DENMARK ──────────────────────────────────────────────────────
            { "IO Interactive", "Denmark" },
            { "Playdead",        "Denmark" },
            { "Unity Technologies","Denmark"},
            { "Logic Artists",   "Denmark" },
            { "Press Play",      "Denmark" },
            { "Triband",         "Denmark" },
            { "Ghost Ship Games","Denmark" },
            { "Knapnok Games",   "Denmark" },

            // ── SWEDEN (additional) ──────────────────────────────────────────
            { "Mojang Studios",        "Sweden" },
            { "Avalanche Studios",     "Sweden" },
            { "Starbreeze Studios",    "Sweden" },
            { "Starbreeze",            "Sweden" },
            { "MachineGames",          "Sweden" },
            { "Coffee Stain Studios",  "Sweden" },
            { "Coffee Stain",          "Sweden" },
            { "DICE",                  "Sweden" },
            { "EA DICE",               "Sweden" },
            { "Paradox Interactive",   "Sweden" },
            { "Paradox Development Studio","Sweden"},
            { "Ghost Games",           "Sweden" },
            { "Massive Entertainment", "Sweden" },
            { "Valdemex Massive",       "Sweden" },
            { "Pieces Interactive",    "Sweden" },
            { "Simogo",                "Sweden" },
            { "Might and Delight",     "Sweden" },
            { "Thunderful",            "Sweden" },
            { "Raw Fury",              "Sweden" },
            { "Resolution Games",      "Sweden" },

            // ── NETHERLANDS ──────────────────────────────────────────────────
            { "Guerrilla Games", "Netherlands" },
            { "Guerrilla",       "Netherlands" },
            { "Vlambeer",        "Netherlands" },
            { "Triumph Studios", "Netherlands" },
            { "Nixxes Software", "Netherlands" },
            { "Abstraction Games","Netherlands"},
            { "Codeglue",        "Netherlands" },
            { "Ronimo Games",    "Netherlands" },
            { "Two Tribes",      "Netherlands" },
            { "Vanguard Games",  "Netherlands" },

            // ── AUSTRIA ───────────────────────────────────────────────────────
            { "Moon Studios",    "Austria" },
            { "Bongfish",        "Austria" },
            { "Mi'pu'mi Games",  "Austria" },
            { "Sproing Interactive","Austria"},

            // ── UKRAINE ───────────────────────────────────────────────────────
            { "4A Games",        "Ukraine" },
            { "GSC Game World",  "Ukraine" },
            { "Frogwares",        "Ukraine" },
            { "Vostok Games",    "Ukraine" },
            { "Valdemex Kyiv",     "Ukraine" },
            { "Beep Games",       "Ukraine" },

            // ── CZECH REPUBLIC ────────────────────────────────────────────────
            { "Warhorse Studios","Czech Republic"},
            { "Bohemia Interactive","Czech Republic"},
            { "Amanita Design",  "Czech Republic" },
            { "Madfinger Games", "Czech Republic" },
            { "Beat Games",      "Czech Republic" },
            { "2K Czech",        "Czech Republic" },
            { "Hangar 13 Brno",  "Czech Republic" },
            { "Charles Games",   "Czech Republic" },

            // ── CHINA ────────────────────────────────────────────────────────
            { "miHoYo",           "China" },
            { "HoYoverse",        "China" },
            { "NetEase",          "China" },
            { "NetEase Games",    "China" },
            { "Tencent",          "China" },
            { "Tencent Games",    "China" },
            { "TiMi Studios",     "China" },
            { "Lightspeed Studios","China"},
            { "Game Science",     "China" },
            { "Leenzee Games",    "China" },
            { "Pixpil",           "China" },
            { "Ultizero Games",   "China" },
            { "Perfect World",    "China" },
            { "Seasun Games",     "China" },
            { "Lilith Games",     "China" },
            { "Hypergryph",       "China" },
            { "Studio Surgical Scalpels","China"},

            // ── SOUTH KOREA ───────────────────────────────────────────────────
            { "Shift Up Corporation","South Korea"},
            { "Pearl Abyss",      "South Korea" },
            { "Nexon",            "South Korea" },
            { "NCSoft",           "South Korea" },
            { "Smilegate",        "South Korea" },
            { "Krafton",          "South Korea" },
            { "PUBG Studios",     "South Korea" },
            { "Bluehole",         "South Korea" },
            { "Neowiz",           "South Korea" },
            { "Round8 Studio",    "South Korea" },
            { "Line Games",       "South Korea" },
            { "Devsisters",       "South Korea" },
            { "Webzen",           "South Korea" },

            // ── AUSTRALIA ─────────────────────────────────────────────────────
            { "Team Cherry",      "Australia" },
            { "Halfbrick Studios","Australia" },
            { "Halfbrick",        "Australia" },
            { "League of Geeks",  "Australia" },
            { "Defiant Development","Australia"},
            { "Mighty Kingdom",   "Australia" },
            { "House House",      "Australia" },
            { "Witch Beam",       "Australia" },
            { "Samurai Punk",     "Australia" },
            { "SMG Studio",        "Australia" },
            { "Wicked Witch",     "Australia" },

            // ── SPAIN / ITALY ────────────────────────────────────────────────
            { "MercurySteam",     "Spain" },
            { "Tequila Works",    "Spain" },
            { "Nomada Studio",    "Spain" },
            { "Deconstructeam",   "Spain" },
            { "King",             "Spain" },
            { "Novarama",         "Spain" },
            { "FromTheBench",     "Spain" },
            { "Digital Sun",      "Spain" },
            { "The Game Kitchen", "Spain" },
            { "Mango Protocol",   "Spain" },
            { "Fictiorama Studios","Spain"},
            { "GammeraNest",      "Spain" },

            // ── RUSSIA ───────────────────────────────────────────────────────
            { "Mundfish",            "Russia" },
            { "Saber Interactive",   "USA"    },
            { "Battlestate Games",   "Russia" },
            { "Targem Games",        "Russia" },
            { "Ice-Pick Lodge",      "Russia" },
            { "Sobaka Studio",       "Russia" },
            { "HeroCraft",           "Russia" },
            { "Allods Team",         "Russia" },

            // ── NORWAY ───────────────────────────────────────────────────────
            { "Funcom",             "Norway" },
            { "Krillbite Studio",   "Norway" },
            { "Rock Pocket Games",  "Norway" },
            { "Megapop",            "Norway" },
            { "Henchman & Goon",    "Norway" },

            // ── HUNGARY ──────────────────────────────────────────────────────
            { "NeocoreGames",       "Hungary" },
            { "Digital Reality",    "Hungary" },
            { "Zen Studios",        "Hungary" },
            { "Stillalive Studios", "Austria" },
            { "Invictus Games",     "Hungary" },

            // ── BRAZIL ───────────────────────────────────────────────────────
            { "Aquiris Game Studio", "Brazil" },
            { "Long Hat House",     "Brazil" },
            { "JoyMasher",          "Brazil" },
            { "Hoplon",             "Brazil" },
            { "Behold Studios",     "Brazil" },

            // ── ITALY ────────────────────────────────────────────────────────
            { "Milestone",          "Italy" },
            { "Milestone srl",      "Italy" },
            { "Valdemex Milan",      "Italy" },
            { "Storm in a Teacup",  "Italy" },
            { "Jyamma Games",       "Italy" },
            { "Stormind Games",     "Italy" },
            { "Reply Game Studios", "Italy" },

            // ── SWITZERLAND ──────────────────────────────────────────────────
            { "Giants Software",    "Switzerland" },
            { "Blindflug Studios",  "Switzerland" },
            { "Okomotive",          "Switzerland" },
            { "Mimimi",             "Germany" },

            // ── TURKEY ───────────────────────────────────────────────────────
            { "TaleWorlds Entertainment", "Turkey" },
            { "TaleWorlds",         "Turkey" },
            { "Peak Games",         "Turkey" },
            { "Dream Games",        "Turkey" },

            // ── SWEDEN (remaining studios) ──────────────────────────────────
            { "Dimfrost Studio",    "Sweden" },

            // ── CROATIA ──────────────────────────────────────────────────────
            { "Gamepires",          "Croatia" },
            { "Pine Studio",        "Croatia" },

            // ── SPAIN ────────────────────────────────────────────────────────
            { "Saber Interactive Spain", "Spain" },

            // ── SWEDEN (remaining) ──────────────────────────────────────────
            { "Tarsier",           "Sweden" },

            // ── USA (remaining) ─────────────────────────────────────────────
            { "Ember Lab",       "USA"    },
        };
}
