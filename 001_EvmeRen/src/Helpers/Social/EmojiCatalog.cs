/*
 * Builds an in-memory emoji catalog from keyword-tagged string rows, grouped into eight categories
 * and built once, on first use, through a Lazy. Each row is split at its first space into a glyph
 * and a lower-cased keyword string. Flag rows are generated from two-letter country codes by
 * composing regional-indicator pairs. Categories projects the cached data into EmojiCategory
 * objects and translates each display name at read time, while All flattens every category in
 * declaration order. Search and ByGlyph both walk All, so they see entries in that same order and
 * rebuild the flattened list on every call.
 */
using EvmeRen.Models.Social;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Curated emoji data for the chat picker: categories + keyword-tagged entries.
/// </summary>
public static class EmojiCatalog
{
    /// <summary>
    /// BuildRaw runs on the first read of Value, not at type load, so every data array below is
    /// already initialized by then; the default Lazy&lt;T&gt; constructor uses
    /// ExecutionAndPublication mode, so concurrent first readers still get a single build.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<RawCategory>> Lazy =
        new(BuildRaw);

    /// <summary>
    /// A new list and new EmojiCategory objects are produced on every read, and Tr is called each
    /// time, so display names follow whatever language LocalizationManager reports at that moment
    /// rather than at build time.
    /// </summary>
    public static IReadOnlyList<EmojiCategory> Categories =>
        Lazy.Value.Select(c => new EmojiCategory
        {
            Key = c.Key,
            Icon = c.Icon,
            DisplayName = Tr(c.RawName),
            Emoji = c.Emoji,
        }).ToList();

    /// <summary>
    /// Flattens categories in BuildRaw order, for example every smiley before any animal, and
    /// allocates a fresh list each time it is read.
    /// </summary>
    public static IReadOnlyList<EmojiEntry> All =>
        Lazy.Value.SelectMany(c => c.Emoji).ToList();

    /// <summary>
    /// Returns matches in catalog order; the keyword parsing and matching rules live in
    /// SearchTerms.
    /// </summary>
    public static IReadOnlyList<EmojiEntry> Search(string query)
    {
        var terms = SearchTerms.Parse(query);
        // A query that parses to no terms returns the shared empty array without touching the
        // catalog.
        if (terms.IsEmpty) return Array.Empty<EmojiEntry>();
        // Ordinal comparison treats glyphs as exact code-unit sequences. If a glyph appeared in
        // several rows, only its first entry in category order would be returned.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var list = new List<EmojiEntry>();
        foreach (var emoji in All)
        {
            if (!terms.Matches(emoji.Keywords)) continue;
            // HashSet.Add returns false for a glyph already seen, so a later duplicate is dropped.
            if (seen.Add(emoji.Glyph)) list.Add(emoji);
        }
        return list;
    }

    /// <summary>
    /// Finds the first catalog entry whose glyph matches exactly. A string that differs only by a
    /// variation selector or joiner does not match.
    /// </summary>
    public static EmojiEntry? ByGlyph(string glyph)
    {
        // Null or empty input returns before All is read, so it never forces the catalog to build.
        if (string.IsNullOrEmpty(glyph)) return null;
        return All.FirstOrDefault(e => string.Equals(e.Glyph, glyph, StringComparison.Ordinal));
    }

    /// <summary>
    /// The English RawName, such as "Smileys &amp; People", is passed as the lookup key.
    /// </summary>
    private static string Tr(string key) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(key);

    /// <summary>
    /// The order of these entries sets the category order for the picker, for All and for Search
    /// results; each call supplies a key, a tab icon, an untranslated name and the rows to parse.
    /// </summary>
    private static IReadOnlyList<RawCategory> BuildRaw() => new List<RawCategory>
    {
        RawCat("smileys", "🙂", "Smileys & People", Smileys),
        RawCat("animals", "🐻", "Animals & Nature", Animals),
        RawCat("food", "🍔", "Food & Drink", Food),
        RawCat("activity", "🎮", "Activity", Activity),
        RawCat("travel", "🚗", "Travel & Places", Travel),
        RawCat("objects", "💡", "Objects", Objects),
        RawCat("symbols", "❤️", "Symbols", Symbols),
        RawCat("flags", "🏁", "Flags", Flags),
    };

    /// <summary>
    /// Rows that Parse rejects come back as null and are filtered out; the e! only removes the
    /// nullable annotation after that filter.
    /// </summary>
    private static RawCategory RawCat(string key, string icon, string rawName, string[] rows) => new()
    {
        Key = key,
        Icon = icon,
        RawName = rawName,
        Emoji = rows.Select(Parse).Where(e => e != null).Select(e => e!).ToList(),
    };

    /// <summary>Row format: "&lt;emoji&gt; keyword keyword...". Keywords are stored lower-cased.</summary>
    private static EmojiEntry? Parse(string row)
    {
        // Blank or whitespace-only rows yield null, and RawCat drops them.
        if (string.IsNullOrWhiteSpace(row)) return null;
        // Only the first space splits the row, so any multi-code-point glyph stays whole as long
        // as it contains no ASCII space.
        var sp = row.IndexOf(' ');
        // sp is -1 when the row has no space and 0 when the row starts with one; both cases
        // produce an entry whose glyph is the trimmed row and whose keywords are empty.
        if (sp <= 0) return new EmojiEntry { Glyph = row.Trim(), Keywords = "" };
        // For example "😎 sunglasses cool" yields Glyph "😎" and Keywords "sunglasses cool";
        // invariant lower-casing keeps stored keywords independent of the current culture.
        return new EmojiEntry
        {
            Glyph = row[..sp],
            Keywords = row[(sp + 1)..].Trim().ToLowerInvariant(),
        };
    }

    private static string[] BuildFlagRows()
    {
        // Generic flags come first, so they lead the Flags category ahead of the country flags.
        var list = new List<string>(GenericFlags);
        // Each country becomes a row like "<flag> france flag", so every country flag also matches
        // the keyword "flag".
        foreach (var (cc, names) in FlagCountries)
            list.Add($"{FlagGlyph(cc)} {names} flag");
        return list.ToArray();
    }

    /// <summary>Regional-indicator pair for a 2-letter ISO country code.</summary>
    private static string FlagGlyph(string cc)
    {
        // 0x1F1E6 is regional indicator A, and the letter's offset from 'a' selects the rest; for
        // example 'f' gives 0x1F1E6 + 5 = 0x1F1EB. Lower-casing first makes "FR" and "fr" produce
        // the same pair.
        static string Ri(char c) => char.ConvertFromUtf32(0x1F1E6 + (char.ToLowerInvariant(c) - 'a'));
        // Only the first two characters are used, and a code shorter than two characters throws
        // IndexOutOfRangeException.
        return Ri(cc[0]) + Ri(cc[1]);
    }

    /// <summary>
    /// Mutable holder for the cached build; RawName stays untranslated so that Categories can
    /// translate it on each read.
    /// </summary>
    private sealed class RawCategory
    {
        public string Key = "";
        public string Icon = "";
        public string RawName = "";
        public List<EmojiEntry> Emoji = new();
    }

    // ── Data (emoji + space-separated keywords) ──

    private static readonly string[] Smileys =
    {
        "😀 grin happy smile face", "😃 smiley happy joy face", "😄 smile happy laugh face",
        "😁 beam grin happy face", "😆 laugh satisfied happy", "😅 sweat laugh nervous",
        "🤣 rofl laugh rolling floor", "😂 joy tears laugh cry funny", "🙂 slight smile",
        "🙃 upside down silly", "😉 wink flirt", "😊 blush smile happy", "😇 innocent angel halo",
        "🥰 love hearts adore", "😍 heart eyes love", "🤩 star struck excited wow",
        "😘 kiss blow love", "😗 kiss", "😋 yum tasty tongue", "😛 tongue playful",
        "🤪 zany crazy silly", "🤨 raised eyebrow suspicious", "🧐 monocle inspect",
        "🤓 nerd glasses geek", "😎 sunglasses cool", "🥳 party celebrate birthday",
        "😏 smirk sly", "😒 unamused meh annoyed", "😞 disappointed sad", "😔 pensive sad",
        "😢 cry sad tear", "😭 sob cry bawling sad", "😤 triumph huff angry",
        "😠 angry mad", "😡 rage furious mad angry", "🤬 cursing swearing angry",
        "🤯 mind blown shocked exploding", "😳 flushed embarrassed shocked",
        "🥵 hot heat sweating", "🥶 cold freezing", "😱 scream fear shocked",
        "😨 fearful scared", "😰 anxious worried sweat", "🤗 hug hugging",
        "🤔 thinking hmm think", "🤫 shush quiet secret", "🤥 lying liar pinocchio",
        "😶 no mouth speechless", "😴 sleep sleeping zzz tired", "🤒 sick thermometer ill",
        "🤢 nauseated sick gross", "🤮 vomit sick", "🥴 woozy dizzy drunk",
        "😵 dizzy knocked out", "🤠 cowboy hat", "🥸 disguise glasses",
        "👻 ghost boo halloween", "💀 skull dead", "👽 alien ufo", "🤖 robot bot",
        "💩 poop pile funny", "👋 wave hello hi bye", "🤚 raised hand stop",
        "👌 ok perfect", "🤌 pinched fingers italian", "✌️ victory peace",
        "🤞 crossed fingers luck", "🤟 love you gesture", "🤘 rock horns",
        "👍 thumbs up like yes good", "👎 thumbs down dislike no bad",
        "👊 fist bump punch", "👏 clap applause bravo", "🙌 raised hands celebrate praise",
        "🙏 pray thanks please namaste", "💪 muscle strong flex",
        "🫡 salute respect", "🫶 heart hands love", "👀 eyes look watch", "🧠 brain smart mind",
        "👶 baby", "🧑 person adult", "👨 man", "👩 woman", "🧔 beard person", "👮 police officer cop",
        "🕵️ detective spy", "🧑‍🚀 astronaut space", "🦸 superhero hero", "🧙 wizard mage",
    };

    /// <summary>
    /// Each data array follows the same row format that Parse expects: one glyph, a space, then
    /// space-separated keywords.
    /// </summary>
    private static readonly string[] Animals =
    {
        "🐶 dog puppy pet", "🐱 cat kitten pet", "🐭 mouse", "🐹 hamster", "🐰 rabbit bunny",
        "🦊 fox", "🐻 bear", "🐼 panda", "🐨 koala", "🐯 tiger", "🦁 lion", "🐮 cow", "🐷 pig",
        "🐸 frog", "🐵 monkey", "🙈 see no evil monkey", "🐔 chicken", "🐧 penguin", "🐦 bird",
        "🦆 duck", "🦅 eagle", "🦉 owl", "🦇 bat", "🐺 wolf", "🐗 boar", "🐴 horse", "🦄 unicorn",
        "🐝 bee honey", "🐛 bug caterpillar", "🦋 butterfly", "🐌 snail slow", "🐞 ladybug",
        "🐜 ant", "🕷️ spider", "🐢 turtle", "🐍 snake", "🦎 lizard", "🦖 dinosaur trex",
        "🐙 octopus", "🦑 squid", "🦐 shrimp", "🦀 crab", "🐡 pufferfish", "🐠 tropical fish",
        "🐬 dolphin", "🐳 whale", "🦈 shark", "🐊 crocodile", "🐘 elephant", "🦏 rhino",
        "🐪 camel", "🦒 giraffe", "🐎 racehorse", "🐖 pig face", "🐑 sheep", "🐐 goat",
        "🌵 cactus", "🌲 evergreen tree", "🌳 tree", "🌴 palm tree", "🌱 seedling plant grow",
        "🌿 herb leaf", "🍀 four leaf clover luck", "🍁 maple leaf autumn", "🍂 fallen leaves autumn",
        "🌺 hibiscus flower", "🌻 sunflower", "🌹 rose flower love", "🌷 tulip flower",
        "🌸 cherry blossom sakura", "💐 bouquet flowers",
        "🌍 earth globe world", "🌙 moon crescent night", "⭐ star", "🌟 glowing star sparkle",
        "✨ sparkles shine magic", "⚡ lightning bolt zap fast", "🔥 fire lit hot flame",
        "🌈 rainbow", "☀️ sun sunny", "⛅ partly cloudy", "🌧️ rain", "❄️ snowflake cold snow",
        "🌊 wave ocean water",
    };

    private static readonly string[] Food =
    {
        "🍏 green apple", "🍎 apple red", "🍐 pear", "🍊 tangerine orange", "🍋 lemon",
        "🍌 banana", "🍉 watermelon", "🍇 grapes", "🍓 strawberry", "🫐 blueberries",
        "🍒 cherries", "🍑 peach", "🥭 mango", "🍍 pineapple", "🥥 coconut", "🥝 kiwi",
        "🍅 tomato", "🥑 avocado", "🥦 broccoli", "🥕 carrot", "🌽 corn", "🌶️ hot pepper spicy",
        "🥔 potato", "🍞 bread", "🥐 croissant", "🥨 pretzel", "🧀 cheese", "🥚 egg",
        "🍳 cooking fried egg", "🥞 pancakes", "🥓 bacon", "🍔 hamburger burger", "🍟 fries chips",
        "🍕 pizza", "🌭 hot dog", "🥪 sandwich", "🌮 taco", "🌯 burrito", "🥗 salad",
        "🍝 spaghetti pasta", "🍜 ramen noodles", "🍣 sushi", "🍤 shrimp fried", "🍚 rice",
        "🍦 ice cream soft serve", "🍩 doughnut donut", "🍪 cookie", "🎂 birthday cake",
        "🍰 cake slice", "🧁 cupcake", "🍫 chocolate", "🍬 candy sweet", "🍿 popcorn movie",
        "🧂 salt", "☕ coffee hot drink", "🍵 tea", "🧋 bubble tea boba", "🥤 cup straw soda",
        "🍺 beer", "🍻 cheers beers", "🍷 wine", "🥂 champagne celebrate cheers", "🍸 cocktail",
        "🥛 milk glass",
    };

    private static readonly string[] Activity =
    {
        "⚽ soccer football", "🏀 basketball", "🏈 american football", "⚾ baseball", "🎾 tennis",
        "🏐 volleyball", "🏉 rugby", "🎱 pool 8 ball billiards", "🏓 ping pong table tennis",
        "🏸 badminton", "🥅 goal net", "🏒 hockey", "🥊 boxing glove", "🥋 martial arts",
        "⛳ golf", "🏹 bow arrow archery", "🎣 fishing", "🤿 diving", "🛹 skateboard",
        "🛼 roller skate", "⛷️ ski", "🏂 snowboard", "🏋️ weightlifting gym", "🤼 wrestling",
        "🤸 cartwheel gymnastics", "🤺 fencing", "🏇 horse racing", "🧘 yoga meditation",
        "🏄 surfing", "🏊 swimming", "🚴 cycling bike", "🧗 climbing", "🎮 video game controller gaming",
        "🕹️ joystick arcade", "🎲 dice game", "🧩 puzzle piece", "🎯 dart bullseye target",
        "🎳 bowling", "🎪 circus tent", "🎨 art palette paint", "🎬 clapper film movie",
        "🎤 microphone sing karaoke", "🎧 headphones music", "🎼 musical score", "🎹 piano keyboard",
        "🥁 drum", "🎷 saxophone", "🎸 guitar", "🎺 trumpet", "🎻 violin", "🏆 trophy win champion",
        "🥇 first place gold medal", "🥈 second place silver medal", "🥉 third place bronze medal",
        "🏅 medal award", "🎖️ military medal", "🎗️ ribbon", "🎫 ticket", "🎟️ admission tickets",
        "🎁 gift present", "🎉 party popper celebrate congrats", "🎊 confetti ball celebrate",
        "🎈 balloon", "🪄 magic wand",
    };

    private static readonly string[] Travel =
    {
        "🚗 car automobile", "🚕 taxi", "🚙 suv", "🚌 bus", "🏎️ racing car fast", "🚓 police car",
        "🚑 ambulance",
        "🚒 fire engine", "🚚 truck delivery", "🚜 tractor", "🛵 scooter", "🏍️ motorcycle",
        "🚲 bicycle bike", "🛴 kick scooter", "🚂 train locomotive", "🚄 bullet train",
        "🚇 metro subway", "✈️ airplane flight travel", "🛫 departure takeoff", "🛬 arrival landing",
        "🚀 rocket launch space fast", "🛸 flying saucer ufo", "🚁 helicopter", "⛵ sailboat",
        "🚤 speedboat", "🛳️ cruise ship", "⚓ anchor", "🗺️ world map", "🧭 compass",
        "🏔️ mountain snow", "🌋 volcano", "🏕️ camping tent", "🏖️ beach", "🏝️ desert island",
        "🏙️ cityscape city", "🌃 night city stars", "🌆 sunset city dusk", "🌉 bridge night",
        "🗽 statue of liberty", "🗼 tokyo tower", "🏰 castle", "⛩️ shrine", "🕌 mosque",
        "⛪ church", "🏠 house home", "🏡 house garden home", "🏢 office building", "🏥 hospital",
        "🏦 bank", "🏨 hotel", "🏫 school", "🏭 factory", "🗿 moai statue", "🎡 ferris wheel",
        "🎢 roller coaster", "⛲ fountain",
    };

    private static readonly string[] Objects =
    {
        "⌚ watch time", "📱 mobile phone cell", "💻 laptop computer", "🖥️ desktop computer",
        "🖨️ printer", "⌨️ keyboard", "🖱️ computer mouse", "💾 floppy disk save",
        "💿 cd disc", "📀 dvd", "📷 camera photo", "📸 camera flash photo", "📹 video camera",
        "🎥 movie camera", "📞 telephone call", "☎️ telephone", "📺 television tv", "📻 radio",
        "🔋 battery", "🔌 plug electric",
        "💡 light bulb idea", "🔦 flashlight torch", "🕯️ candle", "🧯 fire extinguisher",
        "🛢️ oil drum", "💵 dollar money cash", "💰 money bag rich", "💳 credit card",
        "💎 gem diamond", "⚖️ balance scale justice", "🔧 wrench tool fix", "🔨 hammer tool",
        "🪛 screwdriver tool", "🔩 nut bolt", "⚙️ gear settings cog", "🧰 toolbox", "🧲 magnet",
        "🔫 water pistol", "💊 pill medicine", "🩹 bandage plaster",
        "🚪 door", "🪑 chair seat", "🛏️ bed sleep", "🚿 shower",
        "🛁 bathtub", "🧹 broom clean", "🧺 basket laundry", "🔑 key", "🔒 lock locked secure",
        "🔓 unlock open", "🔔 bell notification", "🔕 mute bell silent", "📢 loudspeaker announce",
        "📣 megaphone cheer", "📌 pushpin pin", "📎 paperclip", "✂️ scissors cut", "📏 ruler measure",
        "📐 triangle ruler", "🗑️ trash bin delete", "📦 package box shipping", "📬 mailbox mail",
        "✉️ envelope email mail", "📝 memo note write", "📖 open book read", "📚 books library",
        "📰 newspaper news", "🗞️ rolled newspaper", "🔍 magnifying glass search", "🔬 microscope science",
        "🔭 telescope", "🧪 test tube science", "⏰ alarm clock", "⏳ hourglass waiting time",
        "📅 calendar date", "📊 bar chart stats", "📈 chart increasing up growth", "📉 chart decreasing down loss",
        "🖊️ pen write", "✏️ pencil write",
    };

    private static readonly string[] Symbols =
    {
        "❤️ red heart love", "🧡 orange heart", "💛 yellow heart", "💚 green heart", "💙 blue heart",
        "💜 purple heart", "🖤 black heart", "🤍 white heart", "💔 broken heart sad",
        "❣️ heart exclamation", "💕 two hearts love", "💞 revolving hearts", "💓 beating heart",
        "💗 growing heart", "💖 sparkling heart", "💘 heart arrow cupid", "💝 heart ribbon gift",
        "💯 hundred perfect score", "💢 anger symbol", "💥 collision boom", "💫 dizzy star",
        "💦 sweat droplets water", "💨 dash wind fast", "🕳️ hole", "💬 speech balloon comment",
        "💭 thought balloon", "🗯️ anger balloon", "♨️ hot springs",
        "✅ check mark done yes correct", "☑️ ballot check", "✔️ check mark", "❌ cross mark no wrong",
        "❎ cross mark button", "➕ plus add", "➖ minus subtract", "➗ divide", "✖️ multiply",
        "♾️ infinity forever", "‼️ double exclamation", "⁉️ exclamation question", "❓ question mark",
        "❔ white question mark", "❗ exclamation mark", "⚠️ warning caution", "🚫 prohibited no",
        "⛔ no entry stop", "🔞 no one under eighteen", "☢️ radioactive", "☣️ biohazard",
        "⭕ hollow red circle", "🔴 red circle", "🟠 orange circle", "🟡 yellow circle",
        "🟢 green circle", "🔵 blue circle", "🟣 purple circle", "⚫ black circle", "⚪ white circle",
        "🟥 red square", "🟩 green square", "🔶 large orange diamond", "🔷 large blue diamond",
        "🔺 red triangle up", "🔻 red triangle down", "♻️ recycle", "⚜️ fleur de lis", "🔱 trident",
        "📛 name badge", "🔰 beginner", "⚕️ medical symbol", "♿ accessible wheelchair", "🚻 restroom",
        "🆗 ok button", "🆕 new button", "🆓 free button", "🔝 top arrow up", "🔙 back arrow",
        "🔜 soon arrow", "⏩ fast forward", "⏪ rewind", "▶️ play button", "⏸️ pause button",
        "⏹️ stop button", "🔀 shuffle", "🔁 repeat loop", "🔊 speaker loud volume",
        "🔇 muted speaker silent", "🎵 musical note music",
    };

    /// <summary>
    /// These rows are already complete and are copied as-is into the front of the Flags category.
    /// </summary>
    private static readonly string[] GenericFlags =
    {
        "🏁 chequered flag finish race", "🚩 triangular flag", "🎌 crossed flags", "🏴 black flag",
        "🏳️ white flag surrender", "🏳️‍🌈 rainbow flag pride", "🏴‍☠️ pirate flag",
    };

    /// <summary>
    /// Codes are two ASCII letters, as FlagGlyph requires, and the names become that flag's search
    /// keywords.
    /// </summary>
    private static readonly (string Code, string Names)[] FlagCountries =
    {
        ("us", "united states usa america"), ("gb", "united kingdom uk britain england"),
        ("de", "germany deutschland"), ("fr", "france"), ("es", "spain espana"),
        ("it", "italy italia"), ("pt", "portugal"), ("nl", "netherlands holland dutch"),
        ("se", "sweden"), ("no", "norway"), ("dk", "denmark"), ("fi", "finland"),
        ("pl", "poland"), ("cz", "czechia czech republic"), ("hu", "hungary"),
        ("ro", "romania"), ("bg", "bulgaria"), ("gr", "greece"), ("tr", "turkey turkiye"),
        ("ru", "russia"), ("ua", "ukraine"), ("il", "israel"), ("sa", "saudi arabia"),
        ("ir", "iran"), ("in", "india"), ("pk", "pakistan"), ("bd", "bangladesh"),
        ("cn", "china"), ("tw", "taiwan"), ("jp", "japan"), ("kr", "south korea"),
        ("th", "thailand"), ("vn", "vietnam"), ("my", "malaysia"), ("id", "indonesia"),
        ("ph", "philippines"), ("br", "brazil brasil"), ("mx", "mexico"),
    };

    /// <summary>
    /// Static initializers run in textual order, so this line must stay after GenericFlags and
    /// FlagCountries; placed earlier, BuildFlagRows would read them while they are still null.
    /// </summary>
    private static readonly string[] Flags = BuildFlagRows();
}
