/*
 * Holds a fixed, in-memory table of retro gaming platforms and answers lookups against it by id,
 * by ROM file extension, and by display name, short code or alias. The constructor calls
 * BuildCatalog once, which creates every entry through MakePlatform in a fixed order. It then
 * derives two case-insensitive dictionaries from that list. The list order is state that every
 * query depends on: it decides SortOrder values, which platform owns an extension in the extension
 * dictionary, the order of GetByExtension results, and which platform FindByAlias returns when
 * several match. The class itself changes none of these after construction.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

/// <summary>
/// Built-in catalog of all platforms EvmeRen can identify from a ROM extension.
/// Each entry maps one or more file extensions to a platform definition.
/// </summary>
public class RetroPlatformCatalog
{
    /// <summary>
    /// Master list in catalog order, built once by BuildCatalog; both dictionaries below are
    /// derived from it and hold references to the same RetroPlatform objects.
    /// </summary>
    private readonly List<RetroPlatform> _platforms;
    /// <summary>
    /// Id lookup with a case-insensitive comparer, so "NES" and "nes" reach the same entry.
    /// </summary>
    private readonly Dictionary<string, RetroPlatform> _byId;
    /// <summary>
    /// Maps each dot-prefixed extension to a single platform, the first one in catalog order that
    /// lists it; an extension shared by many platforms, such as ".bin", keeps only that first owner
    /// here.
    /// </summary>
    private readonly Dictionary<string, RetroPlatform> _byExtension;

    /// <summary>
    /// Exposes the master list in catalog order, which is also ascending SortOrder, without copying
    /// it.
    /// </summary>
    public IReadOnlyList<RetroPlatform> Platforms => _platforms;

    /// <summary>
    /// Builds everything eagerly, so a newly constructed catalog is ready for every query and no
    /// other setup call is needed.
    /// </summary>
    public RetroPlatformCatalog()
    {
        // The list has to exist before the two dictionaries because both are filled from it.
        _platforms = BuildCatalog();
        // ToDictionary throws ArgumentException on a duplicate key, so an entry whose id equals
        // another one ignoring letter case makes the constructor fail; the ids in BuildCatalog are
        // all distinct.
        _byId = _platforms.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        _byExtension = new Dictionary<string, RetroPlatform>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in _platforms)
            foreach (var ext in p.Extensions)
            {
                // Accepts extensions written with or without the dot, so "nes" and ".nes" become
                // the same key; the entries in BuildCatalog already carry the dot.
                var normalized = ext.StartsWith('.') ? ext : "." + ext;
                // First writer wins instead of an indexer overwrite. For example, gb lists both
                // ".gb" and ".gbc" and comes before gbc, so gb owns both keys. ".iso" goes to gc,
                // which precedes wii, ps2 and the CD systems. Reordering BuildCatalog changes
                // these owners.
                if (!_byExtension.ContainsKey(normalized)) _byExtension[normalized] = p;
            }
    }

    /// <summary>
    /// Returns null rather than throwing for an unknown id; matching ignores case through the
    /// dictionary's comparer, and a null id makes TryGetValue throw ArgumentNullException.
    /// </summary>
    public RetroPlatform? GetById(string id)
        => _byId.TryGetValue(id, out var p) ? p : null;

    /// <summary>
    /// Returns every platform that lists the given file extension (e.g. ".nes" → NES).
    /// Some extensions map to multiple platforms (e.g. .bin); the list is empty if the extension is unknown.
    /// </summary>
    public IReadOnlyList<RetroPlatform> GetByExtension(string extension)
    {
        // Adds the leading dot the same way the constructor does, so "bin" and ".bin" give the
        // same result. An empty string becomes "." and matches nothing, giving an empty list, and
        // a null extension throws on StartsWith.
        var normalizedExt = extension.StartsWith('.') ? extension : "." + extension;
        // Scans the whole list on every call, since all matching platforms are wanted and
        // _byExtension holds only one per extension. Each stored extension is normalized the same
        // way before the case-insensitive comparison. Results keep catalog order, so ".gb" returns
        // gb then gbc, and ".iso" returns gc first, then wii and the later platforms that list it.
        // ToList gives each caller a new list.
        return _platforms
            .Where(p => p.Extensions.Any(e =>
                string.Equals(e.StartsWith('.') ? e : "." + e, normalizedExt, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// Compares the full name, the short code and then each alias, all ignoring case, and returns
    /// the first platform in catalog order that matches any of them, or null. For example,
    /// "megadrive" matches genesis through its "Megadrive" alias, and "ps one" matches psx.
    /// Matching is on whole strings only, so "Mega-Drive" or a name with extra spaces finds
    /// nothing.
    /// </summary>
    public RetroPlatform? FindByAlias(string name)
        => _platforms.FirstOrDefault(p =>
            string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.ShortCode, name, StringComparison.OrdinalIgnoreCase) ||
            p.Aliases.Any(a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Creates the platform list in a fixed order grouped by manufacturer. That order matters
    /// because it drives SortOrder, first-wins extension ownership in the constructor and the
    /// first-match rule in FindByAlias.
    /// </summary>
    private static List<RetroPlatform> BuildCatalog()
    {
        // Counter passed by ref to every MakePlatform call; each call raises it by 10 before
        // storing it, so entries get 10, 20, 30 and so on.
        int sort = 0;
        // The collection initializer evaluates its elements left to right, so SortOrder follows
        // the written order: nes gets 10, snes 20, and scummvm, the 45th entry, gets 450. The
        // entries whose default core is "[STD]" each also pass a standaloneId (citra, dolphin,
        // cemu, pcsx2, dosbox or scummvm), and MakePlatform stores both values without checking
        // them. Extensions here are written lowercase with a leading dot, although the lookups
        // accept either form.
        var list = new List<RetroPlatform>
        {
            // ---- Nintendo ----
            MakePlatform(ref sort, "nes",      "Nintendo Entertainment System", "NES",    "Nintendo",    1983, 3,
                [".nes",".unf",".fds",".nsf"], "fceumm",
                ["nestopia","mesen","quicknes"],
                ["NES","Famicom","FC","Nintendo","Nintendo Entertainment System","Fami"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "snes",     "Super Nintendo", "SNES",   "Nintendo",    1990, 4,
                [".sfc",".smc",".fig",".swc",".bs"], "snes9x",
                ["bsnes","mesen-s"],
                ["SNES","Super Nintendo","Super Nintendo Entertainment System","Super Famicom","SFC"],
                boxArtAspectRatio: BoxArtAspectRatio.Landscape),

            MakePlatform(ref sort, "n64",      "Nintendo 64", "N64",    "Nintendo",    1996, 5,
                [".n64",".z64",".v64",".ndd"], "mupen64plus_next",
                ["parallel_n64"],
                ["N64","Nintendo 64","Nintendo64","Ultra 64"],
                boxArtAspectRatio: BoxArtAspectRatio.Landscape),

            MakePlatform(ref sort, "gb",       "Game Boy", "GB",     "Nintendo",    1989, 4,
                [".gb",".gbc"], "gambatte",
                ["mgba","sameboy"],
                ["GB","Game Boy","GameBoy","DMG"],
                boxArtAspectRatio: BoxArtAspectRatio.Square),

            MakePlatform(ref sort, "gbc",      "Game Boy Color", "GBC",    "Nintendo",    1998, 5,
                [".gbc",".gb"], "gambatte",
                ["mgba","sameboy"],
                ["GBC","Game Boy Color","GameBoy Color","CGB"],
                boxArtAspectRatio: BoxArtAspectRatio.Square),

            MakePlatform(ref sort, "gba",      "Game Boy Advance", "GBA",    "Nintendo",    2001, 6,
                [".gba",".agb",".mb"], "mgba",
                ["vba_next","gpsp"],
                ["GBA","Game Boy Advance","GameBoy Advance","AGB"],
                boxArtAspectRatio: BoxArtAspectRatio.Square),

            MakePlatform(ref sort, "vb",       "Virtual Boy", "VB",     "Nintendo",    1995, 5,
                [".vb",".vboy"], "mednafen_vb", [],
                ["VB","Virtual Boy","VirtualBoy"],
                boxArtAspectRatio: BoxArtAspectRatio.Square),

            MakePlatform(ref sort, "nds",      "Nintendo DS", "NDS",    "Nintendo",    2004, 7,
                [".nds",".dsi"], "desmume",
                ["melonds"],
                ["NDS","Nintendo DS","DS","DSi"],
                requiresBios: true,
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "3ds",      "Nintendo 3DS", "3DS",    "Nintendo",    2011, 8,
                [".3ds",".cia",".cxi",".app"], "[STD]", [],
                ["3DS","Nintendo 3DS","N3DS","CTR"],
                standaloneId: "citra",
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "gc",       "GameCube", "GC",     "Nintendo",    2001, 6,
                [".iso",".rvz",".gcm",".gcz",".ciso",".dol"], "[STD]", [],
                ["GC","GameCube","Gamecube","NGC","DOL"],
                standaloneId: "dolphin",
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "wii",      "Wii", "Wii",    "Nintendo",    2006, 7,
                [".iso",".wbfs",".rvz",".wad",".ciso",".gcz"], "[STD]", [],
                ["Wii","Nintendo Wii","RVL"],
                standaloneId: "dolphin",
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "wiiu",     "Wii U", "WiiU",    "Nintendo",    2012, 8,
                [".wud",".wux",".rpx",".wua"], "[STD]", [],
                ["Wii U","WiiU","Nintendo Wii U","WUP"],
                standaloneId: "cemu",
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            // ---- Sega ----
            MakePlatform(ref sort, "sms",      "Sega Master System", "SMS",    "Sega",        1985, 3,
                [".sms",".sg"], "genesis_plus_gx",
                ["picodrive"],
                ["SMS","Sega Master System","Master System","Mark III"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "genesis",  "Sega Genesis", "GEN",    "Sega",        1988, 4,
                [".md",".gen",".bin",".smd"], "genesis_plus_gx",
                ["picodrive","blastem"],
                ["Genesis","Mega Drive","Megadrive","GEN","MD","Sega Genesis","Sega Mega Drive"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "gg",       "Sega Game Gear", "GG",     "Sega",        1990, 4,
                [".gg"], "genesis_plus_gx",
                ["smsplus"],
                ["GG","Game Gear","GameGear","Sega Game Gear"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "segacd",   "Sega CD", "SCD",    "Sega",        1991, 4,
                [".chd",".cue",".iso",".bin"], "genesis_plus_gx",
                ["picodrive"],
                ["Sega CD","Mega CD","MCD","SCD"],
                requiresBios: true, supportsMultiDisc: true,
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "32x",      "Sega 32X", "32X",    "Sega",        1994, 4,
                [".32x",".bin",".md"], "picodrive", [],
                ["32X","Sega 32X","Super 32X","Mega 32X"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "saturn",   "Sega Saturn", "SAT",    "Sega",        1994, 5,
                [".chd",".cue",".iso",".bin",".mdf"], "mednafen_saturn",
                ["yabause","kronos"],
                ["Saturn","Sega Saturn","SAT","SS"],
                requiresBios: true, supportsMultiDisc: true,
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "dreamcast","Sega Dreamcast", "DC",     "Sega",        1998, 6,
                [".chd",".cdi",".gdi",".cue",".iso",".bin"], "flycast",
                ["redream"],
                ["Dreamcast","Sega Dreamcast","DC"],
                requiresBios: true, supportsMultiDisc: true,
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            // ---- Sony ----
            MakePlatform(ref sort, "psx",      "PlayStation", "PS1",    "Sony",        1994, 5,
                [".chd",".cue",".bin",".iso",".img",".pbp",".mdf",".ecm"], "swanstation",
                ["mednafen_psx","pcsx_rearmed","duckstation"],
                ["PS1","PlayStation","PSX","PS One","PlayStation 1","Sony PlayStation"],
                requiresBios: true, supportsMultiDisc: true,
                boxArtAspectRatio: BoxArtAspectRatio.Square),

            MakePlatform(ref sort, "ps2",      "PlayStation 2", "PS2",    "Sony",        2000, 6,
                [".iso",".chd",".bin",".gz",".cso"], "[STD]", [],
                ["PS2","PlayStation 2","Sony PlayStation 2"],
                standaloneId: "pcsx2",
                requiresBios: true, supportsMultiDisc: true,
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "psp",      "PlayStation Portable", "PSP",    "Sony",        2004, 7,
                [".iso",".cso",".pbp",".chd"], "ppsspp", [],
                ["PSP","PlayStation Portable","Sony PSP"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            // ---- NEC ----
            MakePlatform(ref sort, "tg16",     "TurboGrafx-16", "TG16",   "NEC",         1987, 4,
                [".pce",".sgx",".cue",".chd"], "mednafen_pce",
                ["mednafen_pce_fast"],
                ["TG16","TurboGrafx-16","TurboGrafx","PC Engine","PCE","TG-16"],
                boxArtAspectRatio: BoxArtAspectRatio.Square),

            MakePlatform(ref sort, "tgcd",     "TurboGrafx-CD", "TGCD",   "NEC",         1988, 4,
                [".chd",".cue",".iso",".bin"], "mednafen_pce",
                ["mednafen_pce_fast"],
                ["TGCD","TurboGrafx-CD","PC Engine CD","PC Engine CD-ROM","PCECD"],
                requiresBios: true, supportsMultiDisc: true,
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "pcfx",     "NEC PC-FX", "PCFX",   "NEC",         1994, 5,
                [".chd",".cue",".iso",".bin"], "mednafen_pcfx", [],
                ["PCFX","PC-FX","NEC PC-FX"],
                requiresBios: true, supportsMultiDisc: true,
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            // ---- SNK ----
            MakePlatform(ref sort, "neogeo",   "Neo Geo", "NEOGEO",  "SNK",         1990, 4,
                [".zip",".7z"], "fbneo",
                ["fbalpha"],
                ["Neo Geo","NeoGeo","Neo-Geo","SNK Neo Geo","AES","MVS","Neo Geo AES","Neo Geo MVS"],
                supportsMultiDisc: true,
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "neogeocd", "Neo Geo CD", "NEOCD",  "SNK",         1994, 5,
                [".chd",".cue",".iso",".bin"], "neocd", [],
                ["Neo Geo CD","NeoGeo CD","NGCD"],
                requiresBios: true, supportsMultiDisc: true,
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "ngp",      "Neo Geo Pocket", "NGP",    "SNK",         1998, 5,
                [".ngp",".ngc",".ngpc"], "mednafen_ngp", [],
                ["NGP","Neo Geo Pocket","Neo Geo Pocket Color","NGPC"],
                boxArtAspectRatio: BoxArtAspectRatio.Square),

            // ---- Atari ----
            MakePlatform(ref sort, "atari2600","Atari 2600", "2600",  "Atari",       1977, 2,
                [".a26",".bin",".rom"], "stella", [],
                ["Atari 2600","2600","VCS","Atari VCS"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "atari5200","Atari 5200", "5200",  "Atari",       1982, 2,
                [".a52",".bin",".rom"], "atari800", [],
                ["Atari 5200","5200"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "atari7800","Atari 7800", "7800",  "Atari",       1986, 3,
                [".a78",".bin",".rom"], "prosystem", [],
                ["Atari 7800","7800","ProSystem"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "lynx",     "Atari Lynx", "LYNX",   "Atari",       1989, 4,
                [".lnx",".o"], "handy",
                ["mednafen_lynx"],
                ["Lynx","Atari Lynx"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "jaguar",   "Atari Jaguar", "JAG",    "Atari",       1993, 5,
                [".j64",".jag",".rom",".abs",".cof",".bin"], "virtualjaguar", [],
                ["Jaguar","Atari Jaguar","Jag"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            // ---- Arcade ----
            MakePlatform(ref sort, "arcade",   "Arcade (MAME)", "ARCADE",  "Various",     1978, 1,
                [".zip",".7z",".chd"], "mame",
                ["fbneo","fbalpha2012"],
                ["Arcade","MAME","FBNeo","FinalBurn","CPS1","CPS2","CPS3"],
                supportsMultiDisc: true,
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            // ---- Handheld ----
            MakePlatform(ref sort, "ws",       "WonderSwan", "WS",     "Bandai",      1999, 5,
                [".ws",".wsc",".pc2"], "mednafen_wswan", [],
                ["WonderSwan","WonderSwan Color","WS","WSC","Bandai WonderSwan"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            // ---- Obscure & Historical ----
            MakePlatform(ref sort, "3do",      "3DO", "3DO",    "Panasonic",   1993, 5,
                [".chd",".cue",".iso",".bin"], "opera", [],
                ["3DO","3DO Interactive","Panasonic 3DO","Goldstar 3DO"],
                requiresBios: true, supportsMultiDisc: true,
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "coleco",   "ColecoVision", "COLECO","Coleco",     1982, 2,
                [".col",".cv",".bin",".rom"], "bluemsx", [],
                ["ColecoVision","Coleco","CV"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "intv",     "Intellivision", "INTV",    "Mattel",      1979, 2,
                [".int",".bin",".rom"], "freeintv", [],
                ["Intellivision","INTV","Mattel Intellivision"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "vectrex",  "Vectrex", "VEC",    "GCE",         1982, 2,
                [".vec",".gam",".bin"], "vecx", [],
                ["Vectrex","VEC","GCE Vectrex"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "msx",      "MSX", "MSX",    "Microsoft/ASCII", 1983, 3,
                [".rom",".mx1",".mx2",".dsk",".cas"], "bluemsx",
                ["fmsx"],
                ["MSX","MSX2","MSX2+","MSX turboR"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "c64",      "Commodore 64", "C64",    "Commodore",   1982, 3,
                [".d64",".t64",".tap",".prg",".p00",".crt",".g64"], "vice_x64", [],
                ["C64","Commodore 64","CBM64","VIC-64"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "amiga",    "Amiga", "AMIGA",  "Commodore",   1985, 3,
                [".adf",".adz",".dms",".ipf",".hdf",".lha",".slave"], "puae", [],
                ["Amiga","Commodore Amiga","A500","A1200","A600"],
                boxArtAspectRatio: BoxArtAspectRatio.Square),

            MakePlatform(ref sort, "zx",       "ZX Spectrum", "ZX",     "Sinclair",    1982, 3,
                [".tzx",".tap",".sna",".z80",".szx",".dsk",".trd",".scl"], "fuse", [],
                ["ZX Spectrum","ZX","Spectrum","Sinclair ZX Spectrum","Speccy"],
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            // ---- Computer Gaming (PC/DOS/ScummVM) ----
            MakePlatform(ref sort, "dos",      "DOS", "DOS",    "IBM/Microsoft", 1981, 2,
                [".exe", ".com", ".bat", ".conf", ".dosz"], "[STD]", [],
                ["DOS", "MS-DOS", "PC DOS", "IBM PC"],
                standaloneId: "dosbox",
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),

            MakePlatform(ref sort, "scummvm",  "ScummVM", "SCUMM", "LucasArts", 1987, 3,
                [".scummvm", ".svm"], "[STD]", [],
                ["ScummVM", "SCUMM", "LucasArts", "Sierra"],
                standaloneId: "scummvm",
                boxArtAspectRatio: BoxArtAspectRatio.Portrait),
        };
        // The returned list becomes _platforms directly, with no sorting or deduplication
        // afterwards, so its order is the catalog order everywhere.
        return list;
    }

    /// <summary>
    /// Turns the positional arguments into a RetroPlatform, storing the arrays as given and
    /// deriving the rest. ConsoleArtKey and ClearLogoKey both reuse the id, IsEnabled is always
    /// true, and SortOrder takes the counter after adding 10, since a compound assignment yields
    /// the new total. Optional parameters default to no BIOS, no multi-disc, no standalone emulator
    /// and Portrait box art, so an entry that passes Portrait explicitly ends up the same as one
    /// that omits it.
    /// </summary>
    private static RetroPlatform MakePlatform(
        ref int sort,
        string id, string name, string shortCode, string manufacturer, int releaseYear, int generation,
        string[] extensions, string defaultCore, string[] altCores, string[] aliases,
        bool requiresBios = false, bool supportsMultiDisc = false,
        string? standaloneId = null,
        BoxArtAspectRatio boxArtAspectRatio = BoxArtAspectRatio.Portrait) =>
        new()
        {
            Id = id, Name = name, ShortCode = shortCode, Manufacturer = manufacturer,
            ReleaseYear = releaseYear, Generation = generation,
            Extensions = extensions, DefaultCore = defaultCore,
            AlternateCores = altCores, StandaloneEmulatorId = standaloneId,
            RequiresBios = requiresBios, SupportsMultiDisc = supportsMultiDisc,
            ConsoleArtKey = id, ClearLogoKey = id,
            Aliases = aliases, SortOrder = sort += 10, IsEnabled = true,
            BoxArtAspectRatio = boxArtAspectRatio,
        };
}
