/*
 * Translates a library genre tag into an IGDB filter field and value, checking the genre table
 * before the theme table, and lists the library tags that share that IGDB value. Map yields null
 * for empty or unknown tags. Synonyms builds on Map and includes the trimmed input whenever that
 * input is non-empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvmeRen.Services.Pulse
{
    public static class PulseGenreToIgdb
    {
        /// our library genre -> IGDB term
        private static readonly Dictionary<string, string> Genres =
            new(StringComparer.OrdinalIgnoreCase)
        {
            ["adventure"] = "Adventure",
            ["indie"] = "Indie",
            ["racing"] = "Racing",
            ["rpg"] = "Role-playing (RPG)",
            ["role-playing"] = "Role-playing (RPG)",
            ["role playing"] = "Role-playing (RPG)",
            ["roleplaying"] = "Role-playing (RPG)",
            ["simulation"] = "Simulator",
            ["simulator"] = "Simulator",
            ["sports"] = "Sport",
            ["sport"] = "Sport",
            ["strategy"] = "Strategy",
            ["shooter"] = "Shooter",
            ["fps"] = "Shooter",
            ["first-person shooter"] = "Shooter",
            ["puzzle"] = "Puzzle",
            ["platformer"] = "Platform",
            ["platform"] = "Platform",
            ["fighting"] = "Fighting",
            ["arcade"] = "Arcade",
            ["tactical"] = "Tactical",
            ["moba"] = "MOBA",
            ["music"] = "Music",
            ["rhythm"] = "Music",
            ["visual novel"] = "Visual Novel",
            ["point-and-click"] = "Point-and-click",
            ["point and click"] = "Point-and-click",
            ["card game"] = "Card & Board Game",
            ["board game"] = "Card & Board Game",
            ["hack and slash"] = "Hack and slash/Beat 'em up",
            ["beat 'em up"] = "Hack and slash/Beat 'em up",
            ["real time strategy"] = "Real Time Strategy (RTS)",
            ["rts"] = "Real Time Strategy (RTS)",
            ["turn-based strategy"] = "Turn-based strategy (TBS)",
            ["casual"] = "Arcade",
        };

        /// Themes that our library also uses as genre-like tags.
        private static readonly Dictionary<string, string> Themes =
            new(StringComparer.OrdinalIgnoreCase)
        {
            ["action"] = "Action",
            ["horror"] = "Horror",
            ["survival horror"] = "Horror",
            ["survival"] = "Survival",
            ["stealth"] = "Stealth",
            ["open world"] = "Open world",
            ["sandbox"] = "Sandbox",
            ["fantasy"] = "Fantasy",
            ["sci-fi"] = "Science fiction",
            ["science fiction"] = "Science fiction",
            ["war"] = "Warfare",
            ["warfare"] = "Warfare",
            ["mystery"] = "Mystery",
            ["thriller"] = "Thriller",
            ["comedy"] = "Comedy",
            ["party"] = "Party",
            ["educational"] = "Educational",
        };

        /// <summary>
        /// Field is "genres" or "themes", matching the table Name came from; Name is the IGDB
        /// value.
        /// </summary>
        public sealed record Filter(string Field, string Name);

        /// null → no filter, so every genre is mixed.
        public static Filter Map(string libraryGenre)
        {
            // Lookups are case-insensitive after trimming, so " RPG " maps like "rpg".
            string g = (libraryGenre ?? string.Empty).Trim();
            if (g.Length == 0) return null;
            if (Genres.TryGetValue(g, out var name)) return new Filter("genres", name);
            if (Themes.TryGetValue(g, out name)) return new Filter("themes", name);
            return null;   // unknown tag → mixed pool beats an empty screen
        }
        /// <summary>
        /// Example: "fps" maps to Shooter in Genres, so the result holds shooter, fps and
        /// first-person shooter; an empty or blank tag gives an empty list.
        /// </summary>
        public static IReadOnlyList<string> Synonyms(string libraryGenre)
        {
            string g = (libraryGenre ?? string.Empty).Trim();
            if (g.Length == 0) return Array.Empty<string>();
            var filter = Map(g);
            var list = new List<string>();
            if (filter is not null)
            {
                // Scans only the table Map matched, so a value found through genres never collects
                // theme keys.
                var map = filter.Field == "genres" ? Genres : Themes;
                foreach (var kv in map)
                    if (string.Equals(kv.Value, filter.Name, StringComparison.OrdinalIgnoreCase)
                        && !list.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                        list.Add(kv.Key);
            }
            // Adds the input only when no collected key matches it case-insensitively: an unknown
            // tag like "roguelike" gives just that tag, and "  FPS " is not added again beside
            // "fps".
            if (!list.Contains(g, StringComparer.OrdinalIgnoreCase)) list.Add(g);
            return list;
        }
    }
}
