/*
 * Supplies fixed reference facts about gaming platforms and storefronts through one lookup,
 * TryGet. Five static dictionaries map short platform tokens to SystemFact records, each holding a
 * display name, a maker, release year, month and day, a flagship title and a prose history.
 * TryGet's isStorefront flag sends a key either to the storefront table alone or through the four
 * other tables in a fixed order, stopping at the first hit. Every table compares keys ordinally
 * without regard to case. Each is built once when the class is first used, and the shown code only
 * reads them after that.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Helpers.Platform
{
    // Offline facts for known systems and storefronts, looked up by platform key. Release dates and
    // manufacturers are factual (first shipped / launched date). Nothing here is scored, quoted, or
    // otherwise editorial in nature; it does not name specific scores, sales figures, or review outlets.

    public static class SystemFactbook
    {
        /// <summary>
        /// Console entries keyed by lowercase tokens, searched third by TryGet after _nintendo and
        /// _sony. One key here and one capitalised key in _stores are equal under
        /// OrdinalIgnoreCase, so the same token maps to two different records. Only TryGet's
        /// isStorefront argument decides which of the two a caller gets. If a key appeared twice
        /// inside this initializer, Dictionary.Add would throw while the static fields are being
        /// built. Every later use of SystemFactbook would then fail with a
        /// TypeInitializationException, so keys must stay unique within each table.
        /// </summary>
        private static readonly Dictionary<string, SystemFact> _microsoft =
            new Dictionary<string, SystemFact>(StringComparer.OrdinalIgnoreCase)
            {
                { "xbox", new SystemFact
                    {
                        FullName = "Xbox", Manufacturer = "Microsoft",
                        ReleaseYear = 2001, ReleaseMonth = 11, ReleaseDay = 15,
                        FlagshipTitle = "Halo: Combat Evolved",
                        History = "The original Xbox launched in North America in November 2001 as Microsoft's first entry into the console market, built on hardware that was essentially a customized PC. It was notable for shipping with a built-in hard drive at a time when that was rare for a console, and for its Ethernet port, both aimed squarely at supporting a strong online experience. Halo: Combat Evolved launched alongside it and became the console's defining game, credited with helping popularize console first-person shooters and their online multiplayer. Xbox Live launched in 2002 as a paid subscription service for online play, a model that shaped how console online services would be sold for years afterward. The original Xbox established the brand as a serious competitor to Sony and Nintendo despite entering the market well after both."
                    }
                },
                { "xbox360", new SystemFact
                    {
                        FullName = "Xbox 360", Manufacturer = "Microsoft",
                        ReleaseYear = 2005, ReleaseMonth = 11, ReleaseDay = 22,
                        FlagshipTitle = "Halo 3",
                        History = "The Xbox 360 launched in November 2005, a full year ahead of the PlayStation 3, giving Microsoft an early foothold in the generation. Early units suffered from a widely publicized hardware failure known as the 'Red Ring of Death,' which led Microsoft to extend warranty coverage for affected consoles. Xbox Live Arcade brought smaller, digitally distributed games to the platform, and the console's online multiplayer infrastructure became one of its strongest selling points. Halo 3, released in 2007, was a massive commercial and cultural event and remains one of the best-selling and most acclaimed games on the system. The generation also saw the rise of Gears of War and Mass Effect as major Xbox-associated franchises."
                    }
                },
                { "xboxone", new SystemFact
                    {
                        FullName = "Xbox One", Manufacturer = "Microsoft",
                        ReleaseYear = 2013, ReleaseMonth = 11, ReleaseDay = 22,
                        FlagshipTitle = "Halo 5: Guardians",
                        History = "The Xbox One launched in November 2013, initially bundled with the Kinect motion sensor and announced with an always-online and used-game restriction policy that Microsoft reversed before launch after strong public backlash. It sold behind the PlayStation 4 for most of the generation, and Microsoft later unbundled Kinect to lower the console's price. Mid-generation refreshes followed, including the slimmer Xbox One S and the more powerful Xbox One X, which Microsoft marketed as the most powerful console available at the time. Its library included Halo 5: Guardians, Forza Horizon and Gears of War 4. The generation also saw Microsoft begin investing heavily in cross-buy and backward-compatibility features that would carry into the next generation."
                    }
                },
                { "xboxseries", new SystemFact
                    {
                        FullName = "Xbox Series X|S", Manufacturer = "Microsoft",
                        ReleaseYear = 2020, ReleaseMonth = 11, ReleaseDay = 10,
                        FlagshipTitle = "Halo Infinite",
                        History = "The Xbox Series X and Series S launched together in November 2020, days before the PlayStation 5. The Series X is the higher-end model built for 4K gaming, while the Series S is a smaller, cheaper, digital-only console aimed at 1080p/1440p play - the first time Microsoft sold two console tiers with a real performance gap at launch. Both offer strong backward compatibility, running many Xbox One, Xbox 360 and even some original Xbox games. Xbox Game Pass, a subscription offering a large rotating library including first-party games on their release day, became central to how Microsoft positions the generation, blurring the line between buying a console and buying a game. Halo Infinite, which arrived in December 2021 after a widely reported delay from its original console-launch target, became the generation's flagship title for the franchise."
                    }
                }
            };

        /// <summary>
        /// _nintendo is the first table TryGet reads for non-storefront keys. If a token ever
        /// appeared both here and in _sony, _microsoft or _pcAndOther, this entry would win and the
        /// other would never be returned by TryGet. At present none of its keys collide with
        /// another console table. The entry whose FullName equals its Manufacturer sets no
        /// ReleaseYear, ReleaseMonth or ReleaseDay, so callers get whatever defaults SystemFact
        /// declares and must not assume every record carries a date.
        /// </summary>
        private static readonly Dictionary<string, SystemFact> _nintendo =
            new Dictionary<string, SystemFact>(StringComparer.OrdinalIgnoreCase)
            {
                { "switch", new SystemFact
                    {
                        FullName = "Nintendo Switch", Manufacturer = "Nintendo",
                        ReleaseYear = 2017, ReleaseMonth = 3, ReleaseDay = 3,
                        FlagshipTitle = "The Legend of Zelda: Breath of the Wild",
                        History = "The Nintendo Switch launched worldwide in March 2017 as a hybrid console, playable docked on a television or undocked as a handheld with detachable Joy-Con controllers on either side. The Legend of Zelda: Breath of the Wild launched alongside it and is widely credited with redefining open-world design for the series. Its library grew to include Mario Kart 8 Deluxe, Animal Crossing: New Horizons and Super Smash Bros. Ultimate, several of which became some of the best-selling games on any platform. Nintendo later released a handheld-only Switch Lite and an OLED-screen model rather than a full hardware generation change. It went on to become one of Nintendo's best-selling systems, surpassing the original Wii."
                    }
                },
                { "switch2", new SystemFact
                    {
                        FullName = "Nintendo Switch 2", Manufacturer = "Nintendo",
                        ReleaseYear = 2025, ReleaseMonth = 6, ReleaseDay = 5,
                        FlagshipTitle = "Mario Kart World",
                        History = "The Nintendo Switch 2 launched in June 2025 as the successor to the original Switch, keeping the same docked/handheld hybrid idea with a larger screen and more powerful hardware. Mario Kart World launched alongside it as the system's flagship title. The redesigned Joy-Con 2 controllers attach magnetically and can be used sideways as a mouse for some games, a new input option the original Joy-Con did not support. It is backward compatible with the large majority of original Switch cartridges and eShop purchases, letting owners carry an existing library forward. A social feature called GameChat lets friends talk and share their screen with each other directly from the console."
                    }
                },
                { "nintendo", new SystemFact
                    {
                        FullName = "Nintendo", Manufacturer = "Nintendo",
                        FlagshipTitle = "Super Mario Bros.",
                        History = "Nintendo was founded in Kyoto, Japan in 1889, originally producing handmade playing cards, long before it entered the electronics or video game business. It moved into toys and electronic games through the 20th century and became a video game company in earnest with the arcade hit Donkey Kong and, soon after, home consoles starting with the Famicom/NES. Mario, introduced in the early 1980s, became the company's most recognizable mascot, and Super Mario Bros. in particular is credited with defining the side-scrolling platformer genre. Beyond Mario, Nintendo is the creator of long-running franchises including The Legend of Zelda, Metroid and Pokemon (the latter co-developed with Game Freak). Across handhelds and home consoles, Nintendo has consistently prioritized original gameplay ideas over raw hardware power, a philosophy that runs through its entire console history."
                    }
                }
            };

        /// <summary>
        /// Catch-all table for computers, phones, a handheld PC and streaming services, reached
        /// only after _nintendo, _sony and _microsoft all miss. Example: TryGet("PC", false) fails
        /// three lookups, then matches the "pc" entry here on the fourth because OrdinalIgnoreCase
        /// folds case. Release fields differ per entry: "pc" sets none, one streaming entry sets
        /// only ReleaseYear, and the rest set all three. Code that renders a date must therefore
        /// cope with missing parts, and one entry here also has an empty FlagshipTitle.
        /// </summary>
        private static readonly Dictionary<string, SystemFact> _pcAndOther =
            new Dictionary<string, SystemFact>(StringComparer.OrdinalIgnoreCase)
            {
                { "pc", new SystemFact
                    {
                        FullName = "PC", Manufacturer = "Various",
                        FlagshipTitle = "Minecraft",
                        History = "Windows has been the dominant gaming PC platform for decades, but unlike a console it describes no single fixed piece of hardware - a PC's components can be individually upgraded, swapped or built from scratch. That open architecture enabled genres that grew up specifically on PC, including real-time strategy and early PC-first shooters such as Doom and Half-Life, along with a long-running modding culture that consoles could not easily support. Digital storefronts, above all Steam, reshaped how PC games are bought and updated, largely replacing physical discs. Minecraft, originally released for PC in 2011, went on to become one of the best-selling video games ever made and remains closely associated with the platform it started on. PC gaming spans everything from decades-old software still runnable today to the newest releases on the highest-end hardware available."
                    }
                },
                { "mac", new SystemFact
                    {
                        FullName = "macOS", Manufacturer = "Apple",
                        ReleaseYear = 2001, ReleaseMonth = 3, ReleaseDay = 24,
                        FlagshipTitle = "World of Warcraft",
                        History = "Modern macOS traces back to Mac OS X, which Apple released in 2001 on a new Unix-based foundation, replacing the classic Mac OS line. Mac gaming has historically had a far smaller library than Windows, in part because of a different underlying architecture and less consistent priority from major publishers over the years. Apple's 2020 transition to its own Apple Silicon chips required developers to rebuild or emulate existing titles, reshaping which older games would keep running. Blizzard Entertainment has been an unusually consistent supporter of native Mac clients, and World of Warcraft in particular has been playable natively on the platform since its 2004 launch. In more recent years, cloud gaming services and Apple's own gaming initiatives have modestly widened what is playable on a Mac without relying on Windows via a virtual machine or Boot Camp."
                    }
                },
                { "linux", new SystemFact
                    {
                        FullName = "Linux", Manufacturer = "Open source",
                        ReleaseYear = 1991, ReleaseMonth = 9, ReleaseDay = 17,
                        FlagshipTitle = "Team Fortress 2",
                        History = "Linux is a free, open-source operating system kernel first released by Linus Torvalds in 1991, with countless distributions built on top of it since. For years it had a reputation as a poor gaming platform, since most major publishers built and tested games for Windows only. Valve pushed to change that starting in 2012, bringing Steam and native Linux versions of its own games to the platform; Team Fortress 2 was among the earliest and most prominent titles to receive a native Linux port as part of that push. Valve later introduced Proton, a compatibility layer that lets a large share of Windows-only games run on Linux without a native port at all. The Steam Deck, a handheld gaming PC that runs a Linux-based operating system, has since renewed mainstream interest in Linux as a serious gaming platform rather than a niche one."
                    }
                },
                { "android", new SystemFact
                    {
                        FullName = "Android", Manufacturer = "Google",
                        ReleaseYear = 2008, ReleaseMonth = 9, ReleaseDay = 23,
                        FlagshipTitle = "Pokemon GO",
                        History = "Android is Google's mobile operating system, first shipping on a commercial phone in September 2008. Its open distribution model, centered on the Google Play Store but not exclusively limited to it, helped it become the most widely used mobile operating system in the world. Free-to-play games funded by in-app purchases became the dominant business model on the platform, a shift that reshaped how much of the games industry makes money. Pokemon GO's 2016 launch was a genuine global cultural moment, driving huge public interest in mobile augmented-reality gaming and getting people who had never considered themselves gamers to play outdoors. Android's huge, fragmented base of devices with differing hardware means developers routinely have to support a much wider range of performance levels than on a console or a single phone line."
                    }
                },
                { "ios", new SystemFact
                    {
                        FullName = "iOS", Manufacturer = "Apple",
                        ReleaseYear = 2007, ReleaseMonth = 6, ReleaseDay = 29,
                        FlagshipTitle = "Angry Birds",
                        History = "iOS is Apple's mobile operating system, launched alongside the original iPhone in June 2007. The App Store, which followed in 2008, created a centralized marketplace that turned mobile gaming into a mainstream category almost overnight. Touchscreen-only controls pushed developers toward new genres built around simple taps and swipes rather than physical buttons. Angry Birds became one of the platform's defining early hits, helping popularize both premium paid apps and, later, free-to-play mobile gaming worldwide. Apple's tight hardware and software control over iOS devices has made the platform relatively consistent for developers to target compared with Android's much wider range of hardware."
                    }
                },
                { "steamdeck", new SystemFact
                    {
                        FullName = "Steam Deck", Manufacturer = "Valve",
                        ReleaseYear = 2022, ReleaseMonth = 2, ReleaseDay = 25,
                        FlagshipTitle = "Portal 2",
                        History = "The Steam Deck is a handheld gaming PC made by Valve, released in February 2022. Unlike a traditional console it runs SteamOS, a Linux-based operating system, and plays the existing PC library sold on Steam rather than a set of console-style exclusives. Valve's Proton compatibility layer lets the large majority of the Steam catalog, including many Windows-only games, run on it without a native Linux release. A per-game 'Verified' or 'Playable' rating tells buyers in advance roughly how well a title is expected to run on the hardware before they try it. Since it has no true exclusive titles, it has no single signature game the way a console does; Valve's own Portal 2, a technically modest, broadly compatible classic, is commonly used to show the handheld off to new owners. Its release helped popularize the idea of a general-purpose handheld gaming PC and prompted several competitors to build similar devices."
                    }
                },
                { "stadia", new SystemFact
                    {
                        FullName = "Google Stadia", Manufacturer = "Google",
                        ReleaseYear = 2019, ReleaseMonth = 11, ReleaseDay = 19,
                        FlagshipTitle = "Gylt",
                        History = "Google Stadia was a cloud gaming service that streamed games to a browser, a Chromecast, or a phone rather than running them on local hardware, launching in November 2019. Because all processing happened on Google's servers, it depended on a fast, stable internet connection to play well. Gylt, a horror-adventure game from Tequila Works, launched as one of the service's few true exclusives, though Stadia generally struggled to attract major exclusive titles or a large player base. Google shut down the internal game-development studio it had built for Stadia within the service's first year of operation. The service was discontinued entirely in January 2023, with Google refunding customers for hardware and software purchases, and it is now frequently cited as a cautionary example in discussions of cloud gaming."
                    }
                },
                { "luna", new SystemFact
                    {
                        FullName = "Amazon Luna", Manufacturer = "Amazon",
                        ReleaseYear = 2020,
                        FlagshipTitle = string.Empty,
                        History = "Amazon Luna is a cloud gaming service that streams games to a browser, a Fire TV device, or a PC rather than requiring the hardware to run them locally, launching in 2020. Rather than selling individual games outright, it is built around subscription 'channels' - its own Luna+ channel plus add-on channels for select publishers - that bundle access to a rotating library of titles. Like other cloud services, its experience depends heavily on a fast, low-latency internet connection. It has continued operating on a smaller scale than some rival cloud services that have since shut down entirely, without becoming a mainstream way most people play games. Because it is built around a rotating, subscription-based library rather than exclusive titles of its own, it has no single signature game the way a console or a storefront with its own studio does."
                    }
                }
            };

        /// <summary>
        /// _sony is second in TryGet's console chain, checked right after _nintendo and before
        /// _microsoft. All of its tokens share a short "ps" prefix and none clash with keys in the
        /// other tables, so search order does not change their results today. The network service
        /// from the same maker is not here; it lives in _stores under its own key. Asking for that
        /// key with isStorefront false therefore returns false rather than falling through to the
        /// storefront table.
        /// </summary>
        private static readonly Dictionary<string, SystemFact> _sony =
            new Dictionary<string, SystemFact>(StringComparer.OrdinalIgnoreCase)
            {
                { "ps3", new SystemFact
                    {
                        FullName = "PlayStation 3", Manufacturer = "Sony",
                        ReleaseYear = 2006, ReleaseMonth = 11, ReleaseDay = 11,
                        FlagshipTitle = "The Last of Us",
                        History = "The PlayStation 3 launched in Japan in November 2006, built around the complex multi-core Cell processor Sony co-developed with IBM and Toshiba. It shipped with a Blu-ray drive at a time when Blu-ray and HD DVD were competing to become the standard next-generation disc format, and the PS3's install base is widely credited with helping Blu-ray win that fight. Early models offered backward compatibility with PlayStation 2 discs, a feature later revisions dropped to cut costs. PlayStation Network launched alongside the console as a free (if less full-featured than Xbox Live) online service. Its library grew to include Uncharted, God of War III and The Last of Us, the last of which is widely regarded as one of the generation's most acclaimed games."
                    }
                },
                { "ps4", new SystemFact
                    {
                        FullName = "PlayStation 4", Manufacturer = "Sony",
                        ReleaseYear = 2013, ReleaseMonth = 11, ReleaseDay = 15,
                        FlagshipTitle = "God of War",
                        History = "The PlayStation 4 launched in North America in November 2013, moving to a more conventional x86 architecture that made the console notably easier to develop for than the PS3's Cell processor. It went on to outsell its generation's rivals and became the best-selling console of its console generation. A Share button on its controller made capturing and posting screenshots and video a built-in feature rather than something requiring extra hardware. Sony leaned heavily on narrative-driven, cinematic first-party exclusives during this generation, including Uncharted 4, Horizon Zero Dawn, Marvel's Spider-Man and 2018's God of War, a soft reboot of the series that was widely praised and won Game of the Year at several major awards shows. A mid-generation PS4 Pro model later added support for 4K output and improved performance."
                    }
                },
                { "ps5", new SystemFact
                    {
                        FullName = "PlayStation 5", Manufacturer = "Sony",
                        ReleaseYear = 2020, ReleaseMonth = 11, ReleaseDay = 12,
                        FlagshipTitle = "Astro's Playroom",
                        History = "The PlayStation 5 launched in November 2020 alongside the Xbox Series X|S, built around a custom high-speed SSD that dramatically cut load times compared to the previous generation. It introduced the DualSense controller, notable for haptic feedback and adaptive triggers that can vary their resistance depending on in-game context. Sony sold two hardware variants at launch, a standard model with a disc drive and a cheaper Digital Edition without one. Astro's Playroom ships free with every console and doubles as a showcase for the DualSense's capabilities, making it the game most players actually experience first. The system is backward compatible with the large majority of PS4 titles and later added exclusives including Marvel's Spider-Man 2, God of War Ragnarok and a remake of Demon's Souls."
                    }
                },
                { "psvita", new SystemFact
                    {
                        FullName = "PlayStation Vita", Manufacturer = "Sony",
                        ReleaseYear = 2011, ReleaseMonth = 12, ReleaseDay = 17,
                        FlagshipTitle = "Persona 4 Golden",
                        History = "The PlayStation Vita launched in Japan in December 2011 as the successor to the PSP, built around an OLED touchscreen, a rear touch panel and dual analog sticks - a first for a Sony handheld. It was technically capable for its time but struggled commercially against the rise of smartphone gaming and, over its life, saw thinning support from major publishers. Persona 4 Golden, an expanded rerelease of the PS2 role-playing game, became one of the system's most celebrated titles and is frequently cited as the single best reason to own a Vita. Gravity Rush, a Vita original built around gravity-manipulation platforming, was another notable exclusive. Despite its commercial struggles, the Vita built a devoted following, particularly for its strong library of Japanese role-playing games and indie titles."
                    }
                }
            };

        /// <summary>
        /// Storefront and launcher entries. This is the only table TryGet reads when isStorefront
        /// is true, and it is never read otherwise. Keys are mixed-case and some contain dots, so
        /// callers must supply the same characters, though case does not matter: a key passed in
        /// all lowercase or all uppercase still matches. A key with a trailing space misses,
        /// because nothing trims it. Several entries omit ReleaseDay or ReleaseMonth, setting only
        /// a year or a year and month, and one entry has an empty FlagshipTitle.
        /// </summary>
        private static readonly Dictionary<string, SystemFact> _stores =
            new Dictionary<string, SystemFact>(StringComparer.OrdinalIgnoreCase)
            {
                { "Steam", new SystemFact
                    {
                        FullName = "Steam", Manufacturer = "Valve",
                        ReleaseYear = 2003, ReleaseMonth = 9, ReleaseDay = 12,
                        FlagshipTitle = "Half-Life 2",
                        History = "Steam is Valve's digital storefront and platform, launched in September 2003. It began as a way for Valve to patch its own games automatically before opening up to other publishers, and went on to become the dominant PC game storefront. It is credited with popularizing digital distribution and features that are now taken for granted, including automatic updates, cloud saves, and achievements. The Steam Workshop lets players share mods and other user-made content directly through the platform, extending the life of many games well past their original release. Half-Life 2, released the same year Steam launched and eventually required Steam for activation, is closely tied to the platform's early growth and remains one of PC gaming's most celebrated titles."
                    }
                },
                { "GOG", new SystemFact
                    {
                        FullName = "GOG", Manufacturer = "CD Projekt",
                        ReleaseYear = 2008, ReleaseMonth = 9,
                        FlagshipTitle = "The Witcher 3: Wild Hunt",
                        History = "GOG.com launched in 2008 under the name Good Old Games, built around selling older PC games patched to run on modern systems and sold entirely free of digital rights management. It later shortened its name to GOG.com as it expanded beyond back-catalog classics into selling new releases DRM-free as well. It is owned by CD Projekt, the studio behind the Witcher series and Cyberpunk 2077, both of which are sold DRM-free through the store. Its optional GOG Galaxy client adds features like automatic updates and cross-platform friends lists, but unlike most rival storefronts, nothing purchased on GOG requires it to install or play. The Witcher 3: Wild Hunt, CD Projekt's own flagship release, is closely associated with the platform's identity."
                    }
                },
                { "Epic", new SystemFact
                    {
                        FullName = "Epic Games Store", Manufacturer = "Epic Games",
                        ReleaseYear = 2018, ReleaseMonth = 12, ReleaseDay = 6,
                        FlagshipTitle = "Fortnite",
                        History = "The Epic Games Store launched in December 2018, funded in large part by the enormous success of Epic's own Fortnite. It pursued two main strategies to compete with the dominant Steam: signing timed-exclusive PC releases, and offering developers a smaller cut of sales revenue than the long-standing industry-standard split. It became well known for giving away a rotating selection of free games to any account holder on a regular schedule, a promotion that has run for years. A legal dispute between Epic and Apple over App Store fees, centered on Fortnite's mobile release, became one of the most closely watched cases in the industry over how much a dominant storefront should be allowed to charge developers. Fortnite itself remains one of the most-played games in the world and is closely tied to the store's identity and finances."
                    }
                },
                { "EA", new SystemFact
                    {
                        FullName = "EA app", Manufacturer = "Electronic Arts",
                        ReleaseYear = 2011,
                        FlagshipTitle = "The Sims",
                        History = "Electronic Arts' PC storefront began in 2011 as Origin, built to sell and manage EA's own games directly to players rather than relying solely on third-party stores. It was later rebranded as the EA app. A subscription tier, EA Play, bundles access to a library of EA's back-catalog games and time-limited early access to some new releases for a recurring fee. The Sims, one of the best-selling PC game franchises ever made, is closely associated with EA's PC output and has been central to the storefront's identity since launch. Unlike some other publisher-run stores, EA has continued to release many of its biggest titles on Steam as well as through its own storefront rather than keeping them exclusive."
                    }
                },
                { "Valdemex", new SystemFact
                    {
                        FullName = "Valdemex Connect", Manufacturer = "Valdemex",
                        ReleaseYear = 2012,
                        FlagshipTitle = "Assassin's Creed",
                        History = "Valdemex Connect, previously known as Renvito, is Valdemex's own launcher and digital storefront for its PC games, tying purchases and progress to a single Valdemex account across platforms. It also runs a rewards program that grants in-game items and other perks for completing challenges spread across Valdemex's various titles. Assassin's Creed, one of the publisher's flagship franchises, spans the majority of the service's history and remains closely identified with the platform. As with several other publisher-run storefronts, it exists in large part so Valdemex can sell directly to players without paying a cut to a third-party store. Many Valdemex games sold through Steam or the Epic Games Store still require a linked Valdemex Connect account to launch."
                    }
                },
                { "itch.io", new SystemFact
                    {
                        FullName = "itch.io", Manufacturer = "Itch Corp",
                        ReleaseYear = 2013,
                        FlagshipTitle = "Celeste",
                        History = "itch.io is an open marketplace for independent and hobbyist games, launched in 2013 by developer Leaf Corcoran. Unlike most storefronts, it lets any creator publish immediately with no approval process, and sellers can set a 'pay what you want' price, including free. It became the default home for game jams - short, timed community events where developers build a small game in just a few days - and many of those jam prototypes are still hosted there long afterward. Celeste, one of the most acclaimed indie platformers of its era, began life as a free four-day game-jam prototype posted on itch.io before its creators expanded it into the full commercial release. It remains a major hub for experimental, art-focused and niche games that more curated storefronts often will not carry."
                    }
                },
                { "Battle.net", new SystemFact
                    {
                        FullName = "Battle.net", Manufacturer = "Blizzard Entertainment",
                        ReleaseYear = 1996, ReleaseMonth = 12,
                        FlagshipTitle = "World of Warcraft",
                        History = "Battle.net is Blizzard Entertainment's online service and PC storefront, launched in December 1996 alongside Diablo as one of the earliest examples of built-in online multiplayer matchmaking bundled directly with a PC game. It grew to support Blizzard's other major franchises, including StarCraft, Warcraft and later Overwatch. World of Warcraft, launched in 2004, became the service's defining title and one of the most successful subscription-based games ever released. Battle.net later absorbed Blizzard's older standalone game launcher into a single client, and for a period also distributed select games published by Activision following the two companies' merger. It remains most closely identified with Blizzard's own catalog rather than functioning as a general-purpose PC storefront."
                    }
                },
                { "Riot", new SystemFact
                    {
                        FullName = "Riot Games", Manufacturer = "Riot Games",
                        ReleaseYear = 2009, ReleaseMonth = 10, ReleaseDay = 27,
                        FlagshipTitle = "League of Legends",
                        History = "Riot Games was founded in 2006 and built its identity around League of Legends, a free-to-play multiplayer online battle arena released in October 2009 that grew into one of the most-played competitive PC games in the world. The company later expanded beyond its original genre with titles such as the tactical shooter Valorant and the fighting game 2XKO. Riot unified its various games under a single Riot Client launcher rather than keeping them as separate standalone installs. League of Legends' competitive scene became one of the largest in esports, with its annual World Championship drawing a huge global audience each year. Riot's output remains built almost entirely around live-service, ongoing titles rather than traditional one-time releases."
                    }
                },
                { "PSN", new SystemFact
                    {
                        FullName = "PlayStation Network", Manufacturer = "Sony",
                        ReleaseYear = 2006, ReleaseMonth = 11,
                        FlagshipTitle = string.Empty,
                        History = "PlayStation Network is Sony's online service and digital storefront, launched alongside the PlayStation 3 in 2006 as a free alternative to Microsoft's paid Xbox Live subscription. It lets players buy digital games, message friends, and play online across PlayStation consoles, and it introduced the Trophies achievement system in 2008. A paid tier, PlayStation Plus, adds online multiplayer access, a monthly rotation of free games, and a larger catalog of older titles for subscribers. Because PSN spans every PlayStation console generation rather than belonging to just one, it has no signature game of its own the way an individual PlayStation console does - its identity is the account and network layer tying the whole PlayStation ecosystem together. It has also expanded over time to cover cloud saves, party chat, and cross-platform features shared across PS4, PS5 and earlier hardware."
                    }
                },
                { "Xbox", new SystemFact
                    {
                        FullName = "Xbox", Manufacturer = "Microsoft",
                        ReleaseYear = 2015, ReleaseMonth = 7,
                        FlagshipTitle = "Sea of Thieves",
                        History = "The Xbox storefront on PC, tied to the Xbox app and the Microsoft Store, lets players buy and play Xbox-published games on Windows using the same account as an Xbox console. It underpins Microsoft's 'Xbox Play Anywhere' initiative, where a single purchase can include both a PC and console copy of a supported game. Xbox Game Pass, a subscription offering a large rotating library including many first-party titles the day they release, has become central to how Microsoft sells its software on PC. Sea of Thieves, a multiplayer pirate adventure, became one of the platform's clearest Game Pass success stories, growing its audience substantially after joining the subscription rather than being sold as a standalone release alone. Unlike Steam or the Epic Games Store, the Xbox PC storefront is tightly tied to the wider Xbox console ecosystem rather than existing as a fully independent store."
                    }
                }
            };

        /// <summary>
        /// Reports whether a fact exists for the token and hands the record back through fact; when
        /// it returns false, fact is null. isStorefront splits the search into two separate
        /// domains. Storefront keys go to _stores alone. All other keys walk _nintendo, _sony,
        /// _microsoft and _pcAndOther in that order, and the first match is returned. Because every
        /// table ignores case, the caller's casing does not matter, but spelling, punctuation and
        /// surrounding whitespace must match exactly, since nothing normalizes the key.
        /// </summary>
        public static bool TryGet(string key, bool isStorefront, out SystemFact? fact)
        {
            // Dictionary.TryGetValue throws ArgumentNullException for a null key, so null is
            // stopped here before any table is read. Empty and whitespace-only strings are
            // rejected as well, even though they would simply miss. Example: TryGet("  ", true,
            // out f) returns false with f null without reading _stores.
            if (string.IsNullOrWhiteSpace(key))
            {
                // An out parameter must be assigned on every path before the method returns, so
                // this early exit sets fact to null explicitly.
                fact = null;
                // A blank key and an unknown key look the same to callers: both produce false with
                // a null fact.
                return false;
            }

            // Storefront mode returns the dictionary's own result directly. On a miss, TryGetValue
            // leaves fact at its default, null, so the false-with-null contract holds without
            // extra code. There is no fallback: TryGet("pc", true) returns false even though "pc"
            // exists in _pcAndOther.
            if (isStorefront)
                return _stores.TryGetValue(key, out fact);

            // Console lookups stop at the first table that holds the key, so the order of these
            // four lines sets precedence for any token found in more than one table. Each failed
            // TryGetValue resets fact to null before the next attempt, so a miss never leaves
            // behind a record from an earlier table.
            if (_nintendo.TryGetValue(key, out fact)) return true;
            // Read only after _nintendo misses, so a "ps"-prefixed token costs two hash lookups
            // before it resolves here.
            if (_sony.TryGetValue(key, out fact)) return true;
            // Read third. Its lowercase console key shares its letters with a key in _stores, but
            // reaching this line means isStorefront was false, so the console record is the one
            // returned for that token.
            if (_microsoft.TryGetValue(key, out fact)) return true;
            // Last resort in the chain. Keys for computers, phones and streaming services resolve
            // here only after three misses, as in the "PC" example, where the fourth lookup
            // succeeds.
            if (_pcAndOther.TryGetValue(key, out fact)) return true;

            // Reached only when none of the four console tables holds the key. Examples are a
            // storefront-only token passed with isStorefront false, a misspelled token, or one
            // padded with spaces. Setting fact to null here keeps the false-with-null pairing
            // explicit for callers that read fact without checking the return value.
            fact = null;
            return false;
        }
    }
}
