/*
 * Maps a free-form hardware name, such as a GPU, drive, monitor or peripheral description, to one
 * brand entry from a fixed table. Match upper-cases the name once and splits it into a set of
 * alphanumeric tokens with Tokenize. It then walks the table in order and runs three kinds of test
 * for each brand: raw substrings, whole tokens, and model-number prefixes checked by
 * HasModelPrefix. The first entry that passes any test is returned, so the order of the table
 * settles every conflict. The only shared state is the static table, which these methods only
 * read.
 */
namespace EvmeRen.Helpers.Rig;

public static class RigBrandCatalog
{
    /// <summary>
    /// Returns the first catalog entry whose patterns fit hardwareName, or null when the name is
    /// blank or nothing fits. All three checks run for one brand before the next brand is tried, so
    /// a prefix hit on an early brand beats a substring hit on a later one.
    /// </summary>
    public static RigBrand? Match(string? hardwareName)
    {
        // Null, empty or whitespace-only names return null before anything is allocated.
        if (string.IsNullOrWhiteSpace(hardwareName)) return null;

        // Every needle, word and prefix in the table is uppercase and compared ordinally, so
        // upper-casing the input here is what makes matching case-insensitive; a lowercase table
        // entry would never match.
        var upper = hardwareName.ToUpperInvariant();
        // The token set is built once and shared by the Words and ModelPrefixes checks of every
        // brand.
        var words = Tokenize(upper);

        // Table order decides ties: "ASUS TUF GeForce RTX 4070" hits nvidia's GEFORCE substring
        // before the asus entry is reached, and "ASUS ROG Strix" returns rog because the rog entry
        // sits above asus.
        foreach (var brand in All)
        {
            // Substring test on the whole upper-cased name, so a needle also fires inside longer
            // words and can span spaces, as "COOLER MASTER" does.
            foreach (var needle in brand.Contains)
                if (upper.Contains(needle, StringComparison.Ordinal)) return brand;

            // Whole-token test: "HP" matches the token HP but not a token such as HPE, because a
            // token must equal the word exactly.
            foreach (var word in brand.Words)
                if (words.Contains(word))
                    return brand;

            // Model-number test for names that carry only a part number, such as a bare
            // ST2000DM008 caught by the ST prefix.
            foreach (var prefix in brand.ModelPrefixes)
                if (HasModelPrefix(words, prefix)) return brand;
        }
        // No entry fitted; RigBrandLogo then falls back to RigBrandNameExtractor.
        return null;
    }

    /// <summary>
    /// Splits the upper-cased name into a set of maximal runs of letters and digits; every other
    /// character, including '_', '.', '-' and spaces, ends a token. "WD_BLACK SN850X" gives {WD,
    /// BLACK, SN850X}, so the WD word check also fires on it.
    /// </summary>
    private static HashSet<string> Tokenize(string upper)
    {
        // Ordinal comparison keeps token lookups consistent with the ordinal substring checks;
        // duplicate tokens collapse, which is harmless because only membership is asked.
        var set = new HashSet<string>(StringComparer.Ordinal);
        var buf = new System.Text.StringBuilder(upper.Length);
        foreach (var c in upper)
        {
            // A separator flushes only when the buffer holds something, so runs of separators or a
            // leading separator yield no empty tokens.
            if (char.IsLetterOrDigit(c)) buf.Append(c);
            else if (buf.Length > 0) { set.Add(buf.ToString()); buf.Clear(); }
        }
        // Flushes the final token when the name ends on a letter or digit.
        if (buf.Length > 0) set.Add(buf.ToString());
        return set;
    }

    /// <summary>
    /// True when some token is the prefix followed at once by a digit and then at least one more
    /// character. With prefix "WD", "WD40EFRX" passes (length 8 ≥ 4, starts with WD, '4' is a
    /// digit), while "WDS500G" fails on 'S' and is caught instead by the separate WDS prefix.
    /// </summary>
    private static bool HasModelPrefix(HashSet<string> words, string prefix)
    {
        foreach (var w in words)
        {
            // Requires two characters past the prefix, so a token like "CT1" is too short for CT,
            // and the index read below always stays in range.
            if (w.Length < prefix.Length + 2) continue;
            if (!w.StartsWith(prefix, StringComparison.Ordinal)) continue;
            // The digit check keeps words that merely begin with the same letters apart, so STRIX
            // does not count as an ST model.
            if (char.IsDigit(w[prefix.Length])) return true;
        }
        return false;
    }

    /// <summary>
    /// The brand table that Match walks from top to bottom. File names the bundled logo image and
    /// Wide, where set, a wide variant, and RigBrandLogo uses both. Contains, Words and
    /// ModelPrefixes feed the three tests and must be uppercase. Chip makers sit first, so a board
    /// partner's GPU name containing GEFORCE or RADEON resolves to the chip brand. A sub-brand must
    /// stay above its parent, as rog does above asus, to win. A needle shared by two entries goes
    /// to the higher one.
    /// </summary>
    public static readonly RigBrand[] All =
    {
        new() { File = "nvidia",       Contains = ["NVIDIA", "GEFORCE", "QUADRO"], Words = ["RTX", "GTX"] },
        new() { File = "amd",          Contains = ["RADEON", "RYZEN", "THREADRIPPER", "ATHLON"], Words = ["AMD"] },
        new() { File = "intel",        Contains = ["INTEL", "XEON", "PENTIUM", "CELERON"], Words = ["CORE", "ARC"] },

        new() { File = "rog",          Wide = "rog",          Contains = ["REPUBLIC OF GAMERS"], Words = ["ROG"] },
        new() { File = "asus",         Contains = ["ASUSTEK", "ASUS"], Words = ["TUF"] },
        new() { File = "gigabyte",     Wide = "gigabyte",     Contains = ["GIGABYTE", "AORUS"] },
        new() { File = "asrock",       Contains = ["ASROCK"] },
        new() { File = "msi",          Contains = ["MICRO-STAR", "MICRO STAR"], Words = ["MSI"] },
        new() { File = "evga",         Words = ["EVGA"] },
        new() { File = "nzxt",         Words = ["NZXT"] },
        new() { File = "coolermaster", Contains = ["COOLER MASTER", "COOLERMASTER"] },
        new() { File = "biostar",      Contains = ["BIOSTAR"] },
        new() { File = "supermicro",   Contains = ["SUPERMICRO", "SUPER MICRO"] },
        new() { File = "colorful",     Contains = ["COLORFUL"] },
        new() { File = "foxconn",      Contains = ["FOXCONN", "HON HAI"] },
        new() { File = "ecs",          Wide = "ecs",          Contains = ["ELITEGROUP"], Words = ["ECS"] },
        new() { File = "pegatron",     Contains = ["PEGATRON"] },
        new() { File = "framework",    Contains = ["FRAMEWORK"] },
        new() { File = "fujitsu",      Contains = ["FUJITSU"] },

        new() { File = "teamgroup",    Wide = "teamgroup",    Contains = ["TEAMGROUP", "TEAM GROUP", "T-FORCE", "TFORCE"], Words = ["TEAM"] },
        new() { File = "gskill",       Contains = ["G.SKILL", "G SKILL", "GSKILL", "TRIDENT", "RIPJAWS"] },
        new() { File = "hyperx",       Contains = ["HYPERX"] },
        new() { File = "kingston",     Contains = ["KINGSTON"], Words = ["FURY"] },
        new() { File = "corsair",      Wide = "corsair",      Contains = ["CORSAIR", "VENGEANCE", "DOMINATOR"] },
        new() { File = "crucial",      Contains = ["CRUCIAL", "BALLISTIX"], ModelPrefixes = ["CT"] },
        new() { File = "patriot",      Contains = ["PATRIOT"], Words = ["VIPER"] },
        new() { File = "mushkin",      Wide = "mushkin",      Contains = ["MUSHKIN"] },
        new() { File = "siliconpower", Contains = ["SILICON POWER", "SILICONPOWER"] },
        new() { File = "kingmax",      Contains = ["KINGMAX"] },
        new() { File = "thermaltake",  Contains = ["THERMALTAKE", "TOUGHRAM"] },
        new() { File = "pny",          Words = ["PNY"] },
        new() { File = "adata",        Contains = ["ADATA", "A-DATA"], Words = ["XPG"] },
        new() { File = "transcend",    Contains = ["TRANSCEND"] },
        new() { File = "samsung",      Contains = ["SAMSUNG"], ModelPrefixes = ["MZ"] },
        new() { File = "westinghouse", Contains = ["WESTINGHOUSE"] },

        new() { File = "wd",           Contains = ["WESTERN DIGITAL", "WD_BLACK", "WD BLACK", "WD BLUE", "WD RED", "WD GREEN"], Words = ["WDC", "WD"], ModelPrefixes = ["WD", "WDS"] },
        new() { File = "sandisk",      Contains = ["SANDISK"] },
        new() { File = "seagate",      Wide = "seagate",      Contains = ["SEAGATE", "BARRACUDA", "FIRECUDA", "IRONWOLF", "SKYHAWK"], Words = ["EXOS"], ModelPrefixes = ["ST"] },
        new() { File = "toshiba",      Contains = ["TOSHIBA"] },
        new() { File = "kioxia",       Contains = ["KIOXIA"], ModelPrefixes = ["KBG", "KXG"] },
        new() { File = "skhynix",      Contains = ["SK HYNIX", "SKHYNIX", "HYNIX"], ModelPrefixes = ["HFM", "HFS"] },
        new() { File = "micron",       Contains = ["MICRON"], ModelPrefixes = ["MTFD"] },
        new() { File = "solidigm",     Wide = "solidigm",     Contains = ["SOLIDIGM"] },
        new() { File = "fikwot",       Contains = ["FIKWOT"] },
        new() { File = "avolusion",    Contains = ["AVOLUSION"] },
        new() { File = "hikvision",    Contains = ["HIKVISION", "HIKSEMI"] },
        new() { File = "norelsys",     Contains = ["NORELSYS", "NORELSYSTEMS"] },

        new() { File = "dell",         Contains = ["DELL", "ALIENWARE"] },
        new() { File = "acer",         Contains = ["ACER", "PREDATOR", "NITRO"] },
        new() { File = "benq",         Contains = ["BENQ", "ZOWIE"] },
        new() { File = "aoc",          Words = ["AOC"] },
        new() { File = "viewsonic",    Contains = ["VIEWSONIC"] },
        new() { File = "philips",      Contains = ["PHILIPS"] },
        new() { File = "lenovo",       Contains = ["LENOVO", "THINKPAD", "THINKVISION"] },
        new() { File = "lg",           Contains = ["LG ELECTRONICS", "ULTRAGEAR", "ULTRAWIDE"], Words = ["LG", "LGD"] },
        new() { File = "hp",           Contains = ["HEWLETT", "OMEN "], Words = ["HP", "HPN"] },
        new() { File = "skg",          Words = ["SKG"] },
        new() { File = "sceptre",      Contains = ["SCEPTRE"] },
        new() { File = "koorui",       Contains = ["KOORUI"] },
        new() { File = "innocn",       Contains = ["INNOCN"] },
        new() { File = "ktc",          Words = ["KTC"] },
        new() { File = "pixio",        Contains = ["PIXIO"] },
        new() { File = "titanarmy",    Contains = ["TITAN ARMY", "TITANARMY"] },
        new() { File = "hkc",          Words = ["HKC"] },
        new() { File = "iiyama",       Contains = ["IIYAMA"] },
        new() { File = "nec",          Words = ["NEC"] },
        new() { File = "eizo",         Contains = ["EIZO"], Words = ["FLEXSCAN"] },
        new() { File = "vizio",        Contains = ["VIZIO"] },
        new() { File = "tcl",          Words = ["TCL"] },
        new() { File = "hisense",      Contains = ["HISENSE"] },
        new() { File = "sony",         Contains = ["BRAVIA"], Words = ["SONY"] },
        new() { File = "sharp",        Words = ["SHARP"] },
        new() { File = "insignia",     Contains = ["INSIGNIA"] },
        new() { File = "onn",          Words = ["ONN"] },
        new() { File = "planar",       Contains = ["PLANAR"] },
        new() { File = "aopen",        Contains = ["AOPEN"] },
        new() { File = "nixeus",       Contains = ["NIXEUS"] },
        new() { File = "arzopa",       Contains = ["ARZOPA"] },
        new() { File = "monoprice",    Contains = ["MONOPRICE"] },
        new() { File = "xiaomi",       Contains = ["XIAOMI", "REDMI"] },
        new() { File = "huawei",       Contains = ["HUAWEI"] },

        new() { File = "logitech",     Contains = ["LOGITECH", "LOGICOOL"], Words = ["BRIO", "STREAMCAM", "LITRA"] },
        new() { File = "razer",        Contains = ["RAZER"] },
        new() { File = "steelseries",  Contains = ["STEELSERIES", "STEEL SERIES"], Words = ["ARCTIS", "SENSEI"] },
        new() { File = "elgato",       Contains = ["ELGATO"] },
        new() { File = "sennheiser",   Contains = ["SENNHEISER", "EPOS"] },
        new() { File = "audiotechnica", Contains = ["AUDIO-TECHNICA", "AUDIO TECHNICA", "AUDIOTECHNICA"] },
        new() { File = "jabra",        Contains = ["JABRA"] },
        new() { File = "bose",         Contains = ["BOSE"] },
        new() { File = "focusrite",    Contains = ["FOCUSRITE", "SCARLETT"] },
        new() { File = "creative",     Contains = ["CREATIVE", "SOUND BLASTER", "SOUNDBLASTER"] },
        new() { File = "realtek",      Contains = ["REALTEK"] },
        new() { File = "microsoft",    Contains = ["MICROSOFT", "XBOX CONTROLLER"] },
        new() { File = "astro",        Contains = ["ASTRO GAMING"], Words = ["ASTRO"] },
        new() { File = "turtlebeach",  Contains = ["TURTLE BEACH", "TURTLEBEACH"] },
        new() { File = "bluemic",      Contains = ["BLUE YETI", "BLUE SNOWBALL", "YETI"] },
        new() { File = "rode",         Contains = ["RODE NT", "RODECASTER"], Words = ["RODE"] },
        new() { File = "shure",        Contains = ["SHURE"] },
        new() { File = "jbl",          Words = ["JBL"] },
        new() { File = "beats",        Contains = ["BEATS BY", "BEATSX"], Words = ["BEATS"] },
        new() { File = "anker",        Contains = ["ANKER", "SOUNDCORE"] },
        new() { File = "tplink",       Contains = ["TP-LINK", "TPLINK", "TP LINK", "ARCHER"] },
        new() { File = "netgear",      Contains = ["NETGEAR", "NIGHTHAWK"] },
        new() { File = "roccat",       Contains = ["ROCCAT"] },
        new() { File = "thrustmaster", Contains = ["THRUSTMASTER"] },
        new() { File = "fanatec",      Contains = ["FANATEC"] },
        new() { File = "wacom",        Contains = ["WACOM", "INTUOS", "CINTIQ"] },
        new() { File = "avermedia",    Contains = ["AVERMEDIA", "AVER MEDIA"] },
        new() { File = "behringer",    Contains = ["BEHRINGER"] },
        new() { File = "presonus",     Contains = ["PRESONUS", "AUDIOBOX"] },
        new() { File = "antlion",      Contains = ["ANTLION", "MODMIC"] },
        new() { File = "redragon",     Contains = ["REDRAGON"] },
        new() { File = "madcatz",      Contains = ["MAD CATZ", "MADCATZ"] },
        new() { File = "nintendo",     Contains = ["NINTENDO", "JOY-CON", "SWITCH PRO CONTROLLER"] },
        new() { File = "valve",        Contains = ["VALVE", "STEAM CONTROLLER", "STEAM DECK", "INDEX HMD"] },
        new() { File = "xppen",        Contains = ["XP-PEN", "XPPEN"] },
        new() { File = "huion",        Contains = ["HUION"] },
        new() { File = "keychron",     Contains = ["KEYCHRON"] },
        new() { File = "ducky",        Contains = ["DUCKY CHANNEL"], Words = ["DUCKY"] },
        new() { File = "glorious",     Contains = ["GLORIOUS"] },
        new() { File = "cougar",       Contains = ["COUGAR"] },
        new() { File = "genius",       Contains = ["GENIUS"] },
        new() { File = "nahimic",      Contains = ["NAHIMIC"] },
    };
}
