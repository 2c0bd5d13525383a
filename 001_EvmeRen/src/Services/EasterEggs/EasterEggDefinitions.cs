/*
 * Holds a fixed, in-memory catalog of Easter egg definitions and the lookups derived from it.
 * Thirty-four stand-alone eggs, a seven-entry quest chain and one master reward are built as
 * static data. They are joined in that order into All. From All, the key index, the
 * confidential-key list and the stand-alone key list are each computed once when the type is first
 * touched. Get resolves a key through that index, and BuildAchievements turns every definition
 * into a gallery Achievement whose rarity and tier come from its credit reward. After
 * initialization the shown code never changes these collections, so every caller sees the same
 * definition instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Services.EasterEggs;

/// <summary>
/// Static field and property initializers run top to bottom in declaration order. So SimpleEggs,
/// QuestParts and Master must appear before All, and All must appear before ByKey, ConfidentialKeys
/// and SimpleEggKeys. If a derived member is moved above its source, it would read null, and the
/// type initializer would fail with a TypeInitializationException on first use. The reward numbers
/// are const, so they are substituted where they are used and are not affected by this ordering.
/// Every definition is passed its credit, GameScore and XP amounts positionally, in that order,
/// followed by the confidential flag and the modal style.
/// </summary>
public static class EasterEggDefinitions
{
    // === PER-KEY REWARD CONSTANTS (edit here to rebalance) ====
    // Quick eggs:   CR  20 / GS  35 / XP 200
    // Secret eggs:  CR  35 / GS  60 / XP 400
    // Ultra-hard:   CR  60 / GS 100 / XP 800
    // Quest parts:  CR  25 / GS  40 / XP 250
    // Quest final:  CR 800 / GS 250 / XP 2000
    // MASTER:       CR 2000 / GS 500 / XP 3000
    const long QCr = 20, QGs = 35, QXp = 200;    // Quick
    /// <summary>
    /// The secret tier passes these values to the eggs such as Konami, ABACABB, BSOD, Zelda and the
    /// four click eggs. BuildAchievements derives rarity only from credits, with its lowest step at
    /// 60. So 35 credits maps to Uncommon and Bronze, exactly like the quick tier's 20, and the two
    /// tiers look the same in the gallery. Raising CCr to 60 or more would move every secret egg to
    /// Rare, and raising it to 250 would make them Epic and Silver. Changing these constants has no
    /// effect on the BILLGATES egg, because that egg passes literal 1, 1, 1.
    /// </summary>
    const long CCr = 35, CGs = 60, CXp = 400;    // Confidential
    /// <summary>
    /// The ultra-hard usage eggs use these values. DCr sits exactly on the Rare threshold in
    /// BuildAchievements, where the check is d.Cr &gt;= 60. Traced through the code: 60 fails the
    /// 2000 and 250 checks, passes the 60 check, and gives Rare with Bronze tier. Lowering DCr to
    /// 59 would quietly drop these eggs to Uncommon. Raising it to 250 would give Epic and Silver,
    /// because tier only changes at 250 and at 2000.
    /// </summary>
    const long DCr = 60, DGs = 100, DXp = 800;   // Ultra-hard
    /// <summary>
    /// Only quest parts 1 to 6 use these values. The final quest entry and Master pass their own
    /// literals, 800/250/2000 and 2000/500/3000, so editing these constants never changes those two
    /// rewards. With 25 credits, each part maps to Uncommon and Bronze. The final's 800 credits
    /// clears the 250 check and gives Epic and Silver. Master's 2000 hits the top check and gives
    /// Legendary and Gold.
    /// </summary>
    const long QuestCr = 25, QuestGs = 40, QuestXp = 250;


    /// <summary>
    /// Stable unlock keys. ONLY add new keys - never rename or remove one,
    /// or players will lose that egg.
    /// </summary>
    public const string MasterKey      = "EGG_MASTER";
    /// <summary>
    /// This string equals the first argument of the last QuestParts entry, so Get(QuestFinalKey)
    /// returns that definition. The matching is case-insensitive, and the second constructor
    /// argument, "quest:7", plays no part in it. In the same way, MasterKey matches the first
    /// argument given to Master. If either definition's first argument changes without this
    /// constant, Get with the constant returns null.
    /// </summary>
    public const string QuestFinalKey  = "EGG_QUEST_FINAL";
    /// <summary>
    /// The value is written by hand, not computed from QuestParts.Count. It currently equals that
    /// count because the list holds six parts plus the final, and it also matches the "/7" in each
    /// part's name and code label. If a part is added or removed, this number, the "/7" texts and
    /// the final's description all have to be changed together, or code that compares progress
    /// against this count will disagree with the list.
    /// </summary>
    public const int    QuestPartCount = 7;

    /// <summary>Looks up an egg by key (case-insensitive).</summary>
    public static EasterEggDef? Get(string key)
        => key != null && ByKey.TryGetValue(key, out var d) ? d : null;


    // ============================================================
    // CATALOG
    // ============================================================

    /// <summary>Stand-alone eggs.</summary>
    public static readonly IReadOnlyList<EasterEggDef> SimpleEggs = new List<EasterEggDef>
    {
        // ---- Konami arcade / NES classics ----
        new EasterEggDef("EGG_KONAMI", "EGG_KONAMI",
            "Thirty Lives", "You entered the most famous cheat code ever written.", "🎮",
            CCr, CGs, CXp, true, EggModalStyle.Nes,
            codeLabel: "↑ ↑ ↓ ↓ ← → ← → B A",
            modalFlavor: "30 LIVES GRANTED\nContra would be proud.",
            modalAction: "LET'S-A GO",
            trigger: "code",
            hunt: "On any page (not typing in a box), press the Konami Code: Up Up Down Down Left Right Left Right B A."),

        new EasterEggDef("EGG_IDDQD", "EGG_IDDQD",
            "Degreelessness Mode", "IDDQD - the DOOM god-mode incantation.", "😈",
            QCr, QGs, QXp, true, EggModalStyle.Doom,
            codeLabel: "GOD MODE ON",
            modalFlavor: "Degreelessness Mode.\nYou are now invulnerable (to boredom).",
            modalAction: "RIP AND TEAR",
            trigger: "code",
            hunt: "Type: iddqd"),

        new EasterEggDef("EGG_IDKFA", "EGG_IDKFA",
            "Very Happy Ammo", "IDKFA - all weapons, all keys, full armor.", "🔫",
            QCr, QGs, QXp, true, EggModalStyle.Doom,
            codeLabel: "FULL ARSENAL",
            modalFlavor: "All weapons. All keys. 200% armor.\nThe BFG hums quietly.",
            modalAction: "LOCK N LOAD",
            trigger: "code",
            hunt: "Type: idkfa"),

        new EasterEggDef("EGG_XYZZY", "EGG_XYZZY",
            "A Hollow Voice", "XYZZY - the magic word from Colossal Cave Adventure (1976).", "🕳\uFE0F",
            QCr, QGs, QXp, true, EggModalStyle.Terminal,
            codeLabel: "> XYZZY",
            modalFlavor: "A hollow voice says, 'Fool.'\n...but a secret opens anyway.",
            modalAction: "> LOOK",
            trigger: "code",
            hunt: "Type: xyzzy"),

        new EasterEggDef("EGG_SEGA", "EGG_SEGA",
            "SEEE-GAAA", "You summoned the Sega Genesis boot chant.", "🔵",
            QCr, QGs, QXp, true, EggModalStyle.Genesis,
            codeLabel: "SEEE-GAAA!",
            modalFlavor: "Genesis does what Nintendon't.",
            modalAction: "BLAST PROCESSING",
            trigger: "code",
            hunt: "Type: sega"),

        // ---- Real cheat codes ----
        new EasterEggDef("EGG_ABACABB", "EGG_ABACABB",
            "Fatality", "ABACABB - the Genesis Mortal Kombat blood code.", "🩸",
            CCr, CGs, CXp, true, EggModalStyle.Arcade,
            codeLabel: "FATALITY",
            modalFlavor: "Blood mode: ENABLED.\nFinish him.",
            modalAction: "FLAWLESS VICTORY",
            trigger: "code",
            hunt: "Type: abacabb"),

        new EasterEggDef("EGG_JUSTINBAILEY", "EGG_JUSTINBAILEY",
            "Suitless Samus", "JUSTIN BAILEY - the legendary Metroid password.", "🚀",
            QCr, QGs, QXp, true, EggModalStyle.Nes,
            codeLabel: "PASSWORD ACCEPTED",
            modalFlavor: "Samus removes her suit.\nMinds were blown in 1986.",
            modalAction: "BLAST OFF",
            trigger: "code",
            hunt: "Type: justinbailey"),

        new EasterEggDef("EGG_ROSEBUD", "EGG_ROSEBUD",
            "rosebud", "The Sims money cheat, straight from the year 2000.", "💸",
            QCr, QGs, QXp, true, EggModalStyle.Windows,
            codeLabel: "rosebud;!;!;!",
            modalFlavor: "Cha-ching. Not that YOU'D ever cheat...\nHere's some CR anyway.",
            modalAction: "MOTHERLODE",
            trigger: "code",
            hunt: "Type: rosebud"),

        // ---- Secret jokes ----
        new EasterEggDef("EGG_POWERGLOVE", "EGG_POWERGLOVE",
            "So Bad", "The Power Glove. It's so bad.", "🧤",
            QCr, QGs, QXp, true, EggModalStyle.Nes,
            codeLabel: "I LOVE THE POWER GLOVE",
            modalFlavor: "\"It's so bad.\"\n- The Wizard, 1989",
            modalAction: "SO RAD",
            trigger: "code",
            hunt: "Type: powerglove"),

        new EasterEggDef("EGG_ALLYOURBASE", "EGG_ALLYOURBASE",
            "All Your Base", "Zero Wing's finest translation.", "🛸",
            CCr, CGs, CXp, true, EggModalStyle.Arcade,
            codeLabel: "ALL YOUR BASE",
            modalFlavor: "ARE BELONG TO US.\nYou have no chance to survive make your time.",
            modalAction: "MOVE ZIG",
            trigger: "code",
            hunt: "Type: allyourbase"),

        new EasterEggDef("EGG_TETRIS", "EGG_TETRIS",
            "Tetris", "You cleared four lines at once.", "🟦",
            QCr, QGs, QXp, true, EggModalStyle.Arcade,
            codeLabel: "TETRIS!",
            modalFlavor: "Four lines. Korobeiniki intensifies.",
            modalAction: "NEXT PIECE",
            trigger: "code",
            hunt: "Type: tetris"),

        new EasterEggDef("EGG_PACMAN", "EGG_PACMAN",
            "Waka Waka", "You reached the Pac-Man kill screen.", "🟡",
            QCr, QGs, QXp, true, EggModalStyle.Arcade,
            codeLabel: "WAKA WAKA WAKA",
            modalFlavor: "Level 256: the screen splits in half.\nYou win anyway.",
            modalAction: "POWER PELLET",
            trigger: "code",
            hunt: "Type: pacman"),

        new EasterEggDef("EGG_LEET", "EGG_LEET",
            "Elite", "1337 h4x0r detected.", "💾",
            QCr, QGs, QXp, true, EggModalStyle.Terminal,
            codeLabel: "1337 H4X0R",
            modalFlavor: "y0u r 50 3l33t.\nBBS access: GRANTED.",
            modalAction: "L8R",
            trigger: "code",
            hunt: "Type: leet (or the digits 1337)"),

        new EasterEggDef("EGG_MODEM", "EGG_MODEM",
            "Handshake", "You dialed up to the information superhighway.", "📞",
            QCr, QGs, QXp, true, EggModalStyle.Windows,
            codeLabel: "CONNECTING AT 56K",
            modalFlavor: "SCREEEE... EEE-AWWW... KSSSHHHH...\nConnected. (Don't pick up the phone!)",
            modalAction: "STAY ONLINE",
            trigger: "code",
            hunt: "Type: modem"),

        new EasterEggDef("EGG_BSOD", "EGG_BSOD",
            "Fatal Exception", "A friendly blue screen, for old times' sake.", "🟦",
            CCr, CGs, CXp, true, EggModalStyle.Bsod,
            codeLabel: "A fatal exception 0E has occurred",
            modalFlavor: "* Press any key to continue _\n* Just kidding. Nothing is broken.",
            modalAction: "CTRL-ALT-DEL",
            trigger: "code",
            hunt: "Type: bsod"),

        new EasterEggDef("EGG_WIN95", "EGG_WIN95",
            "Safe To Turn Off", "It is now safe to turn off your computer.", "🖥\uFE0F",
            QCr, QGs, QXp, true, EggModalStyle.Windows,
            codeLabel: "It's now safe to turn off your computer.",
            modalFlavor: "Windows is shutting down...\n(Relax - EvmeRen isn't.)",
            modalAction: "POWER OFF",
            trigger: "code",
            hunt: "Type: win95"),

        new EasterEggDef("EGG_HADOUKEN", "EGG_HADOUKEN",
            "Hadouken", "Down, Down-Forward, Forward + Punch.", "🔥",
            QCr, QGs, QXp, true, EggModalStyle.Arcade,
            codeLabel: "HADOUKEN!",
            modalFlavor: "A fireball erupts across the screen.\nSHORYUKEN unlocked in spirit.",
            modalAction: "ROUND 2",
            trigger: "code",
            hunt: "Type: hadouken"),

        new EasterEggDef("EGG_WARP", "EGG_WARP",
            "Warp Zone", "Welcome to Warp Zone!", "🍄",
            QCr, QGs, QXp, true, EggModalStyle.Nes,
            codeLabel: "WELCOME TO WARP ZONE!",
            modalFlavor: "Worlds 2, 3, and 4 await.\nMind the pipe.",
            modalAction: "DOWN THE PIPE",
            trigger: "code",
            hunt: "Type: warp"),

        new EasterEggDef("EGG_GAMEGENIE", "EGG_GAMEGENIE",
            "Genie", "You entered a Game Genie code.", "🧞",
            QCr, QGs, QXp, true, EggModalStyle.Nes,
            codeLabel: "SXIOPO ... ACCEPTED",
            modalFlavor: "Infinite lives applied.\nYour cartridge feels... enhanced.",
            modalAction: "GRANT WISH",
            trigger: "code",
            hunt: "Type: gamegenie"),

        new EasterEggDef("EGG_ZELDA", "EGG_ZELDA",
            "It's Dangerous To Go Alone", "Take this.", "🗡\uFE0F",
            CCr, CGs, CXp, true, EggModalStyle.Nes,
            codeLabel: "IT'S DANGEROUS TO GO ALONE!",
            modalFlavor: "Take this. ⚔\n(The old man insists.)",
            modalAction: "TAKE IT",
            trigger: "code",
            hunt: "Type: zelda"),

        new EasterEggDef("EGG_GALAGA", "EGG_GALAGA",
            "Perfect", "You aced the Galaga bonus stage.", "👾",
            QCr, QGs, QXp, true, EggModalStyle.Arcade,
            codeLabel: "PERFECT!",
            modalFlavor: "Bonus stage: all 40 hits.\n+10000 points.",
            modalAction: "NEXT WAVE",
            trigger: "code",
            hunt: "Type: galaga"),

        new EasterEggDef("EGG_BILLGATES", "EGG_BILLGATES",
            "640K Ought To Be Enough", "You typed the name behind the beige box.", "💾",
            1, 1, 1, true, EggModalStyle.Dos,
            codeLabel: "C:\\> BILLGATES",
            modalFlavor: "640K ought to be enough for anybody.",
            modalAction: "> CONTINUE",
            trigger: "code",
            hunt: "Type: billgates"),

        new EasterEggDef("EGG_MARIO", "EGG_MARIO",
            "It's-a Me!", "You summoned gaming's most famous plumber.", "Ⓜ\uFE0F",
            QCr, QGs, QXp, true, EggModalStyle.Nes,
            codeLabel: "IT'S-A ME!",
            modalFlavor: "The world's most famous plumber leaps in.\nMamma mia - let's-a go!",
            modalAction: "LET'S-A GO",
            trigger: "code",
            hunt: "Type: mario"),

        new EasterEggDef("EGG_SUPERMARIO", "EGG_SUPERMARIO",
            "Super Star", "You grabbed the invincibility star.", "⭐",
            QCr, QGs, QXp, true, EggModalStyle.Nes,
            codeLabel: "SUPER!",
            modalFlavor: "You grabbed a Super Star!\nInvincible... for a few glorious seconds.",
            modalAction: "STAR POWER",
            trigger: "code",
            hunt: "Type: supermario (typing 'super mario' works too - the space is ignored)"),

        new EasterEggDef("EGG_LUIGI", "EGG_LUIGI",
            "Player Two", "The eternal second player, in green.", "🟢",
            QCr, QGs, QXp, true, EggModalStyle.Nes,
            codeLabel: "OKEY-DOKEY!",
            modalFlavor: "Player Two has entered the game.\nThe taller, greener, braver brother.",
            modalAction: "LUIGI TIME",
            trigger: "code",
            hunt: "Type: luigi"),

        new EasterEggDef("EGG_BOWSER", "EGG_BOWSER",
            "King Koopa", "You woke the big spiky boss.", "🐢",
            QCr, QGs, QXp, true, EggModalStyle.Nes,
            codeLabel: "GWAHAHA!",
            modalFlavor: "The King of the Koopas stomps in, breathing fire.\nAnother castle, another showdown.",
            modalAction: "BRING IT",
            trigger: "code",
            hunt: "Type: bowser"),

        // ---- Secret clicks ----
        new EasterEggDef("EGG_LOGO_JACKPOT", "EGG_LOGO_JACKPOT",
            "Jackpot", "You yanked the one-armed bandit.", "🎰",
            CCr, CGs, CXp, true, EggModalStyle.Arcade,
            codeLabel: "JACKPOT!",
            modalFlavor: "🍒 🍒 🍒\nThe machine coughs up its secrets.",
            modalAction: "CASH OUT",
            trigger: "click",
            hunt: "Career page > hero card: click the XP value (the 'X / X XP' row under the stats) 10 times quickly."),

        new EasterEggDef("EGG_VERSION_CRT", "EGG_VERSION_CRT",
            "Warm-Up", "You let the CRT warm up.", "📺",
            CCr, CGs, CXp, true, EggModalStyle.PowerOn,
            codeLabel: "CRT POWER ON",
            modalFlavor: "*fzzzt* *degauss*\nThe tube glows to life. Ahh, that smell.",
            modalAction: "DEGAUSS",
            trigger: "click",
            hunt: "Career page > hero card: click your GameScore (GS) tile 7 times."),

        new EasterEggDef("EGG_ONE_UP", "EGG_ONE_UP",
            "1-UP", "An extra life!", "🍄",
            CCr, CGs, CXp, true, EggModalStyle.Nes,
            codeLabel: "1-UP!",
            modalFlavor: "*bloop-bloop-bloop-bloop!*\nExtra life granted.",
            modalAction: "PLAY ON",
            trigger: "click",
            hunt: "Career page > hero card: click your Level tile 5 times."),

        new EasterEggDef("EGG_COIN_BOX", "EGG_COIN_BOX",
            "Coin Box", "Ka-ching.", "🪙",
            CCr, CGs, CXp, true, EggModalStyle.Nes,
            codeLabel: "ding ding ding",
            modalFlavor: "You bopped the ? block a few too many times.\nCoins everywhere.",
            modalAction: "GRAB EM",
            trigger: "click",
            hunt: "Career page > hero card: click your CR (Credits) tile 8 times."),

        // ---- Ultra-hard usage / meta challenges ----
        new EasterEggDef("EGG_WOW_OK", "EGG_WOW_OK",
            "Platform Juggler", "Five games, five platforms, one single day.", "🤹",
            DCr, DGs, DXp, true, EggModalStyle.WowOk,
            codeLabel: "WOAH.",
            modalFlavor: "You launched games from FIVE different platforms today.\nSomeone give this person a break.",
            modalAction: "WOW OK",
            trigger: "usage",
            hunt: "Launch 5 games from 5 different platforms (Steam, Epic, GOG, Xbox, EA, Retro, etc.) within one calendar day."),

        new EasterEggDef("EGG_TIME_TRAVELER", "EGG_TIME_TRAVELER",
            "88 MPH", "You toured the whole app in one sitting.", "⏰",
            DCr, DGs, DXp, true, EggModalStyle.Arcade,
            codeLabel: "88 MPH",
            modalFlavor: "Where we're going, we don't need roads.\nGreat Scott - you've seen it all!",
            modalAction: "ROADS?",
            trigger: "usage",
            hunt: "Visit 8 different pages in a single app session."),

        new EasterEggDef("EGG_HELLO_WORLD", "EGG_HELLO_WORLD",
            "First Program", "Hello, World!", "👋",
            CCr, CGs, CXp, true, EggModalStyle.Terminal,
            codeLabel: "> RUN",
            modalFlavor: "Hello, World!\nProgram compiled successfully. (10 PRINT is proud.)",
            modalAction: "> GOTO 10",
            trigger: "code",
            hunt: "Type: helloworld"),

        new EasterEggDef("EGG_ARCADE_ATTRACT", "EGG_ARCADE_ATTRACT",
            "Attract Mode", "You left the machine running. It started demoing itself.", "🕹\uFE0F",
            DCr, DGs, DXp, true, EggModalStyle.Arcade,
            codeLabel: "INSERT COIN",
            modalFlavor: "★ ATTRACT MODE ★\nHIGH SCORE: YOU\nThanks for hanging out this long.",
            modalAction: "PLAYER 1 START",
            trigger: "usage",
            hunt: "Keep the app open and in use for 2 hours of accumulated app time in one run."),
    };

    // ==================================================================
    // QUEST: a chain of parts, each revealing the next password.
    // ==================================================================

    /// <summary>
    /// The guided quest: six parts plus the final reward. The parts are
    /// not confidential, so they stay out of ConfidentialKeys.
    /// </summary>
    public static readonly IReadOnlyList<EasterEggDef> QuestParts = new List<EasterEggDef>
    {
        new EasterEggDef("EGG_QUEST_P1", "quest:1",
            "The Lost Cartridge - Part 1/7", "You unearthed a filthy, forgotten cartridge.", "🗺\uFE0F",
            QuestCr, QuestGs, QuestXp, false, EggModalStyle.Quest,
            codeLabel: "PART 1 / 7",
            modalFlavor: "You unearth a grimy game cartridge.\nThe label is caked in dust. Maybe if you... BLOW on it?",
            modalAction: "KEEP DIGGING",
            trigger: "quest",
            hunt: "Quest entry: type 'insertcartridge'. (Each part reveals the next password.)"),

        new EasterEggDef("EGG_QUEST_P2", "quest:2",
            "The Lost Cartridge - Part 2/7", "You blew the dust off. The title screen flickered to life.", "🗺\uFE0F",
            QuestCr, QuestGs, QuestXp, false, EggModalStyle.Quest,
            codeLabel: "PART 2 / 7",
            modalFlavor: "*pfffft* The dust clears! The title screen flickers.\nIt says: PRESS START.",
            modalAction: "PRESS ON",
            trigger: "quest",
            hunt: "Type 'blow' (revealed by Part 1)."),

        new EasterEggDef("EGG_QUEST_P3", "quest:3",
            "The Lost Cartridge - Part 3/7", "You pressed start. A menu appeared.", "🗺\uFE0F",
            QuestCr, QuestGs, QuestXp, false, EggModalStyle.Quest,
            codeLabel: "PART 3 / 7",
            modalFlavor: "The game boots! A menu appears with one option:\nSELECT a level.",
            modalAction: "CHOOSE",
            trigger: "quest",
            hunt: "Type 'start' (revealed by Part 2)."),

        new EasterEggDef("EGG_QUEST_P4", "quest:4",
            "The Lost Cartridge - Part 4/7", "You opened the level select.", "🗺\uFE0F",
            QuestCr, QuestGs, QuestXp, false, EggModalStyle.Quest,
            codeLabel: "PART 4 / 7",
            modalFlavor: "Level Select! A watery dungeon glimmers.\nEnter the WATER TEMPLE.",
            modalAction: "DIVE IN",
            trigger: "quest",
            hunt: "Type 'select' (revealed by Part 3)."),

        new EasterEggDef("EGG_QUEST_P5", "quest:5",
            "The Lost Cartridge - Part 5/7", "You dove into the dreaded Water Temple.", "🗺\uFE0F",
            QuestCr, QuestGs, QuestXp, false, EggModalStyle.Quest,
            codeLabel: "PART 5 / 7",
            modalFlavor: "It's pitch black in here. You are likely to be eaten by a GRUE.\nSpeak its name to banish the dark.",
            modalAction: "STRIKE MATCH",
            trigger: "quest",
            hunt: "Type 'watertemple' (revealed by Part 4)."),

        new EasterEggDef("EGG_QUEST_P6", "quest:6",
            "The Lost Cartridge - Part 6/7", "You banished the grue and reached the final boss.", "🗺\uFE0F",
            QuestCr, QuestGs, QuestXp, false, EggModalStyle.Quest,
            codeLabel: "PART 6 / 7",
            modalFlavor: "The final boss falls - but your last life flickers.\nBeg the machine: ONE MORE LIFE.",
            modalAction: "CONTINUE?",
            trigger: "quest",
            hunt: "Type 'grue' (revealed by Part 5)."),

        // ---- The final reward ----
        new EasterEggDef("EGG_QUEST_FINAL", "quest:7",
            "The Keeper Of The Lost Cartridge", "You completed all 7 parts of the Lost Cartridge quest.", "🏆",
            800, 250, 2000, true, EggModalStyle.Quest,
            codeLabel: "PART 7 / 7 - RESTORED",
            modalFlavor: "The cartridge is whole again. The screen blazes:\nYOU ARE THE KEEPER OF THE LOST CARTRIDGE.",
            modalAction: "GAME COMPLETE",
            trigger: "quest",
            hunt: "Type 'onemorelife' (revealed by Part 6) to complete the quest."),
    };

    /// <summary>
    /// The 100% Completionist Master Reward.
    /// </summary>
    public static readonly EasterEggDef Master = new EasterEggDef(
        "EGG_MASTER", "master",
        "The Grand Archivist", "You discovered every single secret hidden in EvmeRen.", "👑",
        2000, 500, 3000, true, EggModalStyle.Master,
        codeLabel: "100% SECRETS",
        modalFlavor: "Every code. Every click. Every clue.\nYou found them ALL.\nYou are a legend of the old ways.",
        modalAction: "NEW GAME+",
        trigger: "meta",
        hunt: "Awarded automatically once all 34 stand-alone eggs AND the 7-part quest are complete.");

    /// <summary>
    /// Every known definition (stand-alone eggs + quest parts + final
    /// quest + Master Reward).
    /// </summary>
    public static IReadOnlyList<EasterEggDef> All { get; } =
        SimpleEggs.Concat(QuestParts).Append(Master).ToList();

    /// <summary>
    /// OrdinalIgnoreCase lets Get match "egg_konami" or "Egg_Konami" to the EGG_KONAMI entry, and
    /// it compares characters without regard to culture. ToDictionary throws ArgumentException when
    /// two definitions share a key, and that includes keys that differ only in letter case. Because
    /// this happens inside the static initializer, a duplicate makes every member of the class
    /// throw TypeInitializationException, not only Get. All already ends with Master, so a simple
    /// egg or quest part can never reuse the key EGG_MASTER.
    /// </summary>
    static readonly Dictionary<string, EasterEggDef> ByKey =
        All.ToDictionary(d => d.Key, StringComparer.OrdinalIgnoreCase);

    /// <summary>Keys that must never be revealed (secret-summary count).</summary>
    public static IReadOnlyList<string> ConfidentialKeys { get; } =
        All.Where(d => d.Confidential).Select(d => d.Key).ToList();

    /// <summary>All keys belonging to the stand-alone eggs.</summary>
    public static IReadOnlyList<string> SimpleEggKeys { get; } =
        SimpleEggs.Select(d => d.Key).ToList();

    /// <summary>
    /// This is 34 with the current catalog, and it counts the stand-alone eggs only.
    /// ConfidentialKeys is larger: every stand-alone egg is flagged confidential, and so are the
    /// quest final and Master, which gives 36. Quest parts 1 to 6 pass false, so they are left out.
    /// Master's hunt text states 34 as plain text, so adding an egg changes this count but not that
    /// message. BuildAchievements, below, creates a new list of new Achievement objects on each
    /// call. It copies the confidential flag into IsHidden and files every entry under the "Hidden"
    /// category.
    /// </summary>
    public static int SimpleEggCount => SimpleEggs.Count;
    
    /// <summary>
    /// Catalog → Achievement objects for the Easter Eggs page gallery
    /// (separated category from normal achievements).
    /// </summary>
    public static List<EvmeRen.Models.Achievement> BuildAchievements()
        => All.Select(d => new EvmeRen.Models.Achievement
        {
            Id                  = d.Key,
            Name                = d.Name,
            Description         = d.Description,
            Icon                = d.Icon,
            Rarity              = d.Cr >= 2000 ? AchievementRarity.Legendary
                                : (d.Cr >= 250 ? AchievementRarity.Epic
                                : (d.Cr >= 60 ? AchievementRarity.Rare
                                : AchievementRarity.Uncommon)),
            Tier                = d.Cr >= 2000 ? AchievementTier.Gold
                                : (d.Cr >= 250 ? AchievementTier.Silver
                                : AchievementTier.Bronze),
            PointsAwarded       = d.Xp,
            GameScoreAwarded    = d.Gs,
            WalletCreditsAwarded = d.Cr,
            IsHidden            = d.Confidential,
            Category            = "Hidden",
        }).ToList();
}
