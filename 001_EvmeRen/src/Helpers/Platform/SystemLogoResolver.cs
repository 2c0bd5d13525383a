/*
 * Maps a platform or store name, given as a stored token and an optional display name, to a logo.
 * Two case-insensitive tables drive the mapping. One maps storefront names to pack URIs of store
 * art, and the other maps many platform aliases to console art keys, which Resolve turns into URIs
 * under the console art folder. Resolve and TryResolveKey share one precedence order: the token as
 * a store, then the display as a store, then the token as a platform, then the display as a
 * platform. TryResolveKey returns the canonical store name or the console key instead of a URI, so
 * callers can tell store marks from console art.
 */
namespace EvmeRen.Helpers.Platform;

/// <summary>
/// Both tables are filled once at type initialization and are only read afterwards.
/// </summary>
public static class SystemLogoResolver
{
    /// <summary>
    /// A console art URI is this prefix, then the key from SystemArtKey, then ".png". For example,
    /// key "snes" ends in consoles/snes.png.
    /// </summary>
    private const string ConsoleArtPrefix = "pack://application:,,,/img/consoles/";

    // Maps a platform / store token plus the friendly display name to a pack:// URI for that
    // platform's logo. Storefront / launcher logos come before console logos so a game flagged
    // "Steam" renders the Steam mark.
    private static readonly Dictionary<string, string> Storefronts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Steam"] = "pack://application:,,,/img/steam-smallbutton.png",
        ["Epic"] = "pack://application:,,,/img/epicgameslogo2.png",
        ["GOG"] = "pack://application:,,,/img/goglogo.png",
        ["Xbox"] = "pack://application:,,,/img/xboxlogo.png",
        ["EA"] = "pack://application:,,,/img/EAgold.png",
        ["Valdemex"] = "pack://application:,,,/img/oldVallaraButton.png",
        ["itch"] = "pack://application:,,,/img/itchbutton.png",
        ["itch.io"] = "pack://application:,,,/img/itchbutton.png",
        ["Battlenet"] = "pack://application:,,,/img/BNET.png",
        ["Battle.net"] = "pack://application:,,,/img/BNET.png",
        ["Riot"] = "pack://application:,,,/img/riotbutton.png",
        ["PSN"] = "pack://application:,,,/img/psbuttoncolored.png",
        ["PlayStation Network"] = "pack://application:,,,/img/psbuttoncolored.png",
    };

    // Every alias here maps onto a console art key. Anything not listed here or in Storefronts
    // has no platform art.
    private static readonly Dictionary<string, string> SystemArtKey = new(StringComparer.OrdinalIgnoreCase)
    {
        // Nintendo.
        ["nes"] = "nes", ["famicom"] = "nes", ["fc"] = "nes", ["fami"] = "nes",
        ["nintendo entertainment system"] = "nes",

        ["snes"] = "snes", ["super nintendo"] = "snes",
        ["super nintendo entertainment system"] = "snes", ["super famicom"] = "snes", ["sfc"] = "snes",

        ["n64"] = "n64", ["nintendo 64"] = "n64", ["nintendo64"] = "n64", ["ultra 64"] = "n64",

        ["gb"] = "gb", ["game boy"] = "gb", ["gameboy"] = "gb", ["dmg"] = "gb",
        ["gbc"] = "gbc", ["game boy color"] = "gbc", ["gameboy color"] = "gbc", ["cgb"] = "gbc",
        ["gba"] = "gba", ["game boy advance"] = "gba", ["gameboy advance"] = "gba", ["agb"] = "gba",

        ["vb"] = "vb", ["virtual boy"] = "vb", ["virtualboy"] = "vb",

        ["nds"] = "nds", ["nintendo ds"] = "nds", ["ds"] = "nds", ["dsi"] = "nds",
        ["3ds"] = "3ds", ["nintendo 3ds"] = "3ds", ["n3ds"] = "3ds", ["ctr"] = "3ds",

        ["gc"] = "gc", ["gamecube"] = "gc", ["ngc"] = "gc", ["dol"] = "gc",
        ["nintendo gamecube"] = "gc",

        ["wii"] = "wii", ["nintendo wii"] = "wii", ["rvl"] = "wii",
        ["wii u"] = "wiiu", ["wiiu"] = "wiiu", ["nintendo wii u"] = "wiiu", ["wup"] = "wiiu",

        ["nintendo"] = "nintendo",
        ["nintendo switch"] = "switch", ["switch"] = "switch",
        ["nintendo switch 2"] = "switch2", ["switch 2"] = "switch2",

        // Sega.
        ["sms"] = "sms", ["sega master system"] = "sms", ["master system"] = "sms", ["mark iii"] = "sms",

        ["genesis"] = "genesis", ["mega drive"] = "genesis", ["megadrive"] = "genesis", ["gen"] = "genesis",
        ["md"] = "genesis", ["sega genesis"] = "genesis", ["sega mega drive"] = "genesis",
        ["sega mega drive/genesis"] = "genesis",

        ["gg"] = "gg", ["game gear"] = "gg", ["gamegear"] = "gg", ["sega game gear"] = "gg",

        ["sega cd"] = "segacd", ["mega cd"] = "segacd", ["mcd"] = "segacd", ["scd"] = "segacd",
        ["segacd"] = "segacd",

        ["32x"] = "32x", ["sega 32x"] = "32x", ["super 32x"] = "32x", ["mega 32x"] = "32x",

        ["saturn"] = "saturn", ["sega saturn"] = "saturn", ["sat"] = "saturn", ["ss"] = "saturn",

        ["dreamcast"] = "dreamcast", ["sega dreamcast"] = "dreamcast", ["dc"] = "dreamcast",

        // Sony.
        ["ps1"] = "psx", ["playstation"] = "psx", ["psx"] = "psx", ["ps one"] = "psx",
        ["playstation 1"] = "psx", ["sony playstation"] = "psx",

        ["ps2"] = "ps2", ["playstation 2"] = "ps2", ["sony playstation 2"] = "ps2",
        ["ps3"] = "ps3", ["playstation 3"] = "ps3", ["sony playstation 3"] = "ps3",
        ["ps4"] = "ps4", ["playstation 4"] = "ps4", ["sony playstation 4"] = "ps4",
        ["ps5"] = "ps5", ["playstation 5"] = "ps5", ["sony playstation 5"] = "ps5",

        ["psp"] = "psp", ["playstation portable"] = "psp", ["sony psp"] = "psp",
        ["vita"] = "psvita", ["psvita"] = "psvita", ["ps vita"] = "psvita", ["playstation vita"] = "psvita",

        // NEC.
        ["tg16"] = "tg16", ["turbografx-16"] = "tg16", ["turbografx"] = "tg16",
        ["pc engine"] = "tg16", ["pce"] = "tg16", ["tg-16"] = "tg16",

        ["tgcd"] = "tgcd", ["turbografx-cd"] = "tgcd", ["pc engine cd"] = "tgcd",
        ["pc engine cd-rom"] = "tgcd", ["pcecd"] = "tgcd",

        ["pcfx"] = "pcfx", ["pc-fx"] = "pcfx", ["nec pc-fx"] = "pcfx",

        // SNK.
        ["neo geo"] = "neogeo", ["neogeo"] = "neogeo", ["neo-geo"] = "neogeo", ["snk neo geo"] = "neogeo",
        ["aes"] = "neogeo", ["mvs"] = "neogeo", ["neo geo aes"] = "neogeo", ["neo geo mvs"] = "neogeo",

        ["neo geo cd"] = "neogeocd", ["neogeo cd"] = "neogeocd", ["ngcd"] = "neogeocd",

        ["ngp"] = "ngp", ["neo geo pocket"] = "ngp", ["neo geo pocket color"] = "ngp", ["ngpc"] = "ngp",

        // Atari.
        ["atari 2600"] = "atari2600", ["2600"] = "atari2600", ["vcs"] = "atari2600",
        ["atari vcs"] = "atari2600", ["atari2600"] = "atari2600",

        ["atari 5200"] = "atari5200", ["5200"] = "atari5200", ["atari5200"] = "atari5200",

        ["atari 7800"] = "atari7800", ["7800"] = "atari7800", ["prosystem"] = "atari7800",
        ["atari7800"] = "atari7800",

        ["lynx"] = "lynx", ["atari lynx"] = "lynx",

        ["jaguar"] = "jaguar", ["atari jaguar"] = "jaguar", ["jag"] = "jaguar",

        // Arcade and other emulation roots.
        ["arcade"] = "arcade", ["mame"] = "arcade", ["fbneo"] = "arcade", ["finalburn"] = "arcade",
        ["cps1"] = "arcade", ["cps2"] = "arcade", ["cps3"] = "arcade",

        ["wonderswan"] = "ws", ["wonderswan color"] = "ws", ["ws"] = "ws", ["wsc"] = "ws",
        ["bandai wonderswan"] = "ws",

        ["3do"] = "3do", ["3do interactive"] = "3do", ["panasonic 3do"] = "3do", ["goldstar 3do"] = "3do",

        // Standalone consoles.
        ["colecovision"] = "coleco", ["coleco"] = "coleco", ["cv"] = "coleco",
        ["intellivision"] = "intv", ["intv"] = "intv", ["mattel intellivision"] = "intv",

        ["vectrex"] = "vectrex", ["vec"] = "vectrex", ["gce vectrex"] = "vectrex",

        // MSX.
        ["msx"] = "msx", ["msx2"] = "msx", ["msx2+"] = "msx", ["msx turbor"] = "msx",

        // Microcomputers.
        ["c64"] = "c64", ["commodore 64"] = "c64", ["cbm64"] = "c64", ["vic-64"] = "c64",
        ["amiga"] = "amiga", ["commodore amiga"] = "amiga", ["a500"] = "amiga", ["a1200"] = "amiga",
        ["a600"] = "amiga",
        ["zx spectrum"] = "zx", ["zx"] = "zx", ["spectrum"] = "zx", ["sinclair zx spectrum"] = "zx",
        ["speccy"] = "zx",

        // PC platforms and middleware.
        ["dos"] = "dos", ["ms-dos"] = "dos", ["pc dos"] = "dos", ["ibm pc"] = "dos",
        ["scummvm"] = "scummvm", ["scumm"] = "scummvm",

        // Microsoft.
        ["xbox (original)"] = "xbox", ["original xbox"] = "xbox",
        ["xbox 360"] = "xbox360",
        ["xbox one"] = "xboxone",
        ["xbox series x"] = "xboxseries", ["xbox series s"] = "xboxseries",
        ["xbox series x|s"] = "xboxseries", ["xbox series x/s"] = "xboxseries", ["xbox series"] = "xboxseries",

        // Computers, mobile and handheld PCs.
        ["pc"] = "pc", ["windows"] = "pc", ["microsoft windows"] = "pc",
        ["pc (microsoft windows)"] = "pc", ["pc dos/windows"] = "pc",
        ["mac"] = "mac", ["macos"] = "mac", ["mac os"] = "mac", ["os x"] = "mac",
        ["linux"] = "linux",
        ["android"] = "android", ["ios"] = "ios",
        ["steam deck"] = "steamdeck", ["steamdeck"] = "steamdeck",

        // Cloud.
        ["google stadia"] = "stadia", ["stadia"] = "stadia",
        ["amazon luna"] = "luna", ["luna"] = "luna",
    };

    /// <summary>
    /// Returns an empty string, never null, when nothing matches. Both store lookups run before
    /// either platform lookup. So token "PS2" with display "Steam" gives the Steam mark, and token
    /// "Xbox" always gives the store logo; original-console art needs an alias such as "original
    /// xbox".
    /// </summary>
    public static string Resolve(string? storedToken, string? friendlyDisplay = null)
    {
        // Null becomes empty and surrounding spaces are trimmed, since the tables ignore case but
        // not whitespace. For example, " Mega Drive " still matches.
        string token = (storedToken ?? string.Empty).Trim();
        // An empty display skips both of its lookups.
        string display = (friendlyDisplay ?? string.Empty).Trim();

        // Storefront token first (several are also valid platform names we want to match as stores).
        if (token.Length > 0 && Storefronts.TryGetValue(token, out var storefront))
            return storefront;

        // Display-name fallback.
        if (display.Length > 0 && Storefronts.TryGetValue(display, out var storefrontByDisplay))
            return storefrontByDisplay;

        // A platform with a dedicated console graphic resolves through here.
        if (token.Length > 0 && SystemArtKey.TryGetValue(token, out string? tokenKey))
            return ConsoleArtPrefix + tokenKey + ".png";

        // Reached only when the token matched nothing. For example, token "custom" with display
        // "Sega Mega Drive/Genesis" ends in consoles/genesis.png.
        if (display.Length > 0 && SystemArtKey.TryGetValue(display, out string? displayKey))
            return ConsoleArtPrefix + displayKey + ".png";

        // This is also the result for null or whitespace-only inputs, since a length check guards
        // each lookup.
        return string.Empty;
    }

    /// <summary>
    /// Resolves a store name (token outranks display) or a platform name to its art key.
    /// Unknown input returns false with empty outputs.
    /// </summary>
    public static bool TryResolveKey(string? storedToken, string? friendlyDisplay,
        out string key, out bool isStorefront)
    {
        // Uses the same trimming and precedence as Resolve, so Resolve returns a non-empty URI
        // exactly when this method returns true.
        string token = (storedToken ?? string.Empty).Trim();
        string display = (friendlyDisplay ?? string.Empty).Trim();

        // ContainsKey is enough here because a store match reports its canonical name, not its
        // URI.
        if (token.Length > 0 && Storefronts.ContainsKey(token))
        {
            // The name comes from the trimmed input, not from the table. Token "steam" returns
            // "steam", while "itch" returns "itch.io" and "battlenet" returns "Battle.net".
            key = CanonicalStorefrontKey(token);
            isStorefront = true;
            return true;
        }
        // A display-name store match is used when the token is empty or not a store, and it still
        // outranks a platform token.
        if (display.Length > 0 && Storefronts.ContainsKey(display))
        {
            key = CanonicalStorefrontKey(display);
            isStorefront = true;
            return true;
        }
        // Aliases collapse to one key: "Mega Drive", "md" and "gen" all return "genesis", and
        // "sfc" returns "snes".
        if (token.Length > 0 && SystemArtKey.TryGetValue(token, out string? tokenKey))
        {
            key = tokenKey;
            isStorefront = false;
            return true;
        }
        // The display platform match is the last lookup before failure.
        if (display.Length > 0 && SystemArtKey.TryGetValue(display, out string? displayKey))
        {
            key = displayKey;
            isStorefront = false;
            return true;
        }

        // On failure both outputs are still set: key is empty, never null, and isStorefront is
        // false.
        key = string.Empty;
        isStorefront = false;
        return false;
    }

    /// <summary>
    /// Folds three alias spellings into one name per store, compared case-insensitively: "itch"
    /// becomes "itch.io", "Battlenet" becomes "Battle.net", and "PlayStation Network" becomes
    /// "PSN".
    /// </summary>
    private static string CanonicalStorefrontKey(string raw)
    {
        if (string.Equals(raw, "itch", StringComparison.OrdinalIgnoreCase)) return "itch.io";
        if (string.Equals(raw, "Battlenet", StringComparison.OrdinalIgnoreCase)) return "Battle.net";
        if (string.Equals(raw, "PlayStation Network", StringComparison.OrdinalIgnoreCase)) return "PSN";
        // Every other store name is returned as given, casing included, so "GOG" and "gog" each
        // come back exactly as typed.
        return raw;
    }
}
