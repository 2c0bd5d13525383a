/*
 * Looks up fixed flavor entries by art key and turns them into display strings. Each entry holds a
 * category word, a description sentence and a number. Five catalogue methods fill one shared
 * dictionary. The Entries property builds that dictionary on first use and keeps it in a static
 * field. For is the single lookup path: it rejects blank keys, removes a leading "Trinket." prefix
 * and returns null on a miss. CategoryFor and FindRateTextFor both call For and turn a miss into
 * the Artifact word or an empty string, so no call order is needed.
 */
namespace EvmeRen.Models.Career;

/// <summary>
/// Flavor attached to every catalogued trophy object or the fixed in-game trinkets.
///
/// Descriptions are stable per ArtKey, so the same object is always described the same way.
/// Category is shown as a plain-English word only.
/// </summary>
public static class TrophyObjectLore
{
    /// <summary>
    /// These twelve category words are the first argument of every entry, and each value equals its
    /// constant's name. Artifact is also the fallback that CategoryFor returns for a key with no
    /// entry. A caller therefore cannot tell an unknown key from an entry such as TitanCore, whose
    /// category really is Artifact.
    /// </summary>
    public const string Medal = "Medal";
    public const string Emblem = "Emblem";
    public const string Relic = "Relic";
    public const string Sigil = "Sigil";
    public const string Insignia = "Insignia";
    public const string Accessory = "Accessory";
    public const string Crest = "Crest";
    public const string Artifact = "Artifact";
    public const string Armament = "Armament";
    public const string Component = "Component";
    public const string Trophy = "Trophy";
    public const string Token = "Token";

    /// <summary>
    /// Holds the built catalogue. It stays null until the Entries getter first runs, and then keeps
    /// that same dictionary in this static field. Only that getter writes it.
    /// </summary>
    private static Dictionary<string, TrophyObjectLoreEntry>? _entries;

    /// <summary>
    /// Adds the first group of entries to the dictionary passed in from Entries. Entries are
    /// written through the indexer, not Add. So a key that appears again, in this group or a later
    /// one, replaces the earlier entry without throwing. The group that runs last keeps its value.
    /// </summary>
    private static void AddCatalogA(Dictionary<string, TrophyObjectLoreEntry> m)
    {
        // Each entry is built by the target-typed constructor from three values: a category
        // constant, the description sentence and a number. The key is the exact string the ordinal
        // comparer matches. A caller must send "ChampionshipCup" with this casing;
        // "championshipcup" finds nothing.
        m["ChampionshipCup"] = new(Medal, "Struck once per board, for the single name standing at the top of it. The Archive has never had to mint two of the same one.", 0.4);
        m["ChampionshipRing"] = new(Medal, "Worn by players who took first on three separate boards, which the Archive treats as proof the first one was not luck.", 0.6);
        m["TournamentMedal"] = new(Medal, "Awarded at the hundredth place line, the boundary the Archive uses to separate the ranked from the recorded.", 8.2);
        m["MvpStar"] = new(Emblem, "Given for holding a top-three seat through a full week of challengers, not for reaching it once.", 3.1);
        // PodiumBlock here and PodiumStep in the fourth group are unrelated keys, even though both
        // use the Trophy category. A lookup never matches on a shared word or a prefix, only on
        // the whole key.
        m["PodiumBlock"] = new(Trophy, "A machined step cut from the same billet as the two above it, so third place weighs exactly what first does.", 2.4);
        m["VictoryLaurel"] = new(Emblem, "Issued for climbing fifty places on one board, a jump large enough that the Archive flags it for review.", 6.9);
        m["TeamPennant"] = new(Crest, "Raised when a player out-ranks ten people they actually know, which the Archive considers the harder kind of win.", 5.2);
        m["BracketPlate"] = new(Insignia, "Etched with ten board names, one line per leaderboard a player appears on at the same time.", 1.7);
        m["SovereignCrown"] = new(Relic, "The Archive's oldest reserved mark, held back for anyone who reaches Prestige Master. Most of its settings are still empty.", 0.1);
        m["ArgentCrest"] = new(Crest, "Cast at Prestige 5 from the melted-down marks of the four prestiges before it.", 0.5);
        m["WarlordChalice"] = new(Relic, "Handed over at the first prestige, when a player's level history stops being a line and becomes a record.", 1.9);
        m["AscendantWings"] = new(Emblem, "Fitted at Level 55, the point the Archive stopped calling a career early.", 4.6);
        m["EclipseSigil"] = new(Sigil, "Darkened glass cut for a hundred thousand GameScore, a total most libraries never reach.", 0.8);
        m["TitanCore"] = new(Artifact, "A dead core recovered from a five-hundred-game library spanning all ten platforms and retro besides.", 0.7);
        m["OracleMask"] = new(Relic, "Beaten iron worn by the players who finish things. The Archive logs fifty completions before it releases one.", 2.2);
        m["VoidMonolith"] = new(Artifact, "One thousand tracked hours, rendered as a single block with nothing written on it.", 1.1);
        m["SkullEmblem"] = new(Emblem, "Cast from the housing of a rig that ran a decade without a reformat, and kept as a reminder that hardware outlasts the people who swore by it.", 11.4);
        // CombatKnife and the CombatDagger entry in the second group are separate records.
        // Renaming one key means changing it here and in whatever sends that ArtKey, or For
        // returns null for it.
        m["CombatKnife"] = new(Armament, "Carried by players who finish campaigns rather than start them.", 14.8);
        m["FragGrenade"] = new(Armament, "Logged the first time a library gets cleared out in one sitting.", 9.3);
        m["SmokeCanister"] = new(Accessory, "Issued to players who go dark for a session and come back with the game finished.", 7.6);
        m["DogTags"] = new(Insignia, "Stamped with a player's first tracked session, whatever the game turned out to be.", 22.5);
        m["BreachCharge"] = new(Armament, "Marks the tenth game pulled out of a backlog that was not moving.", 12.1);
        m["SpecOpsPatch"] = new(Insignia, "Sewn for players active across every one of the ten platforms in a single month.", 3.4);
        m["ReconDrone"] = new(Component, "Retired hardware from the Archive's own library scans.", 5.8);
        m["TacticalHelmet"] = new(Accessory, "Scuffed on the left side, which is how it arrived and how it stays.", 10.2);
        m["TacticalVisor"] = new(Accessory, "The lens is scratched. The Archive does not replace lenses.", 8.7);
        m["ArmoredGauntlet"] = new(Accessory, "Plated for players who keep save backups running without being asked twice.", 6.3);
        m["WeaponLight"] = new(Component, "Still works. Nothing else recovered from that rig did.", 9.9);
        m["ThrowingStar"] = new(Armament, "Given for a game finished in under four hours, start to credits.", 4.9);
        // BalisongBlade and the plain Balisong key in the second group resolve independently.
        // Shortening one name to the other would point callers at a different entry.
        m["BalisongBlade"] = new(Armament, "Released when a player beats their own recorded time instead of someone else's.", 2.8);
        m["MechKeyboard"] = new(Accessory, "Pulled from a desk that logged more hours than most people log at work.", 18.4);
        m["GamingMouse"] = new(Accessory, "The coating is worn through at two contact points, which the Archive treats as the certificate.", 19.1);
        m["GamingHeadset"] = new(Accessory, "Earpads replaced three times, drivers never.", 16.7);
        m["UltrawideMonitor"] = new(Component, "Logged when a player records their rig for the first time.", 13.2);
        m["MacroDeck"] = new(Accessory, "Every key remapped, none of them labeled.", 6.4);
        m["KeycapSet"] = new(Accessory, "A set with one cap missing, replaced by something that does not match.", 8.1);
        m["BroadcastMic"] = new(Accessory, "Recovered from the first setup a player ever shared publicly.", 7.2);
        m["CoolingFan"] = new(Component, "Ran continuously through a six-hour session and survived it.", 11.8);
        m["ProcessorDie"] = new(Component, "A die pulled intact from a machine that finished a hundred games.", 5.1);
        m["GraphicsCard"] = new(Component, "Dust in the fins, thermal pads long dead, still logged as working.", 9.6);
        m["Motherboard"] = new(Component, "Traced by hand where a repair was done badly and held anyway.", 6.8);
        // Acronyms in keys take only an initial capital, as in NvmeDrive, RgbHexCore, CrtMonitor,
        // RfSwitch, VhsTape and XlrCable. Under ordinal matching, "NVMeDrive" or "XLRCable"
        // returns null from For.
        m["NvmeDrive"] = new(Component, "Holds the install history of a library nobody has finished auditing.", 12.4);
        m["PowerSupply"] = new(Component, "Rated for more than it ever had to deliver.", 10.7);
        m["LiquidCooler"] = new(Component, "Coolant clouded, loop intact.", 7.9);
        m["MemoryStick"] = new(Component, "One module out of a matched pair. The Archive never found the other.", 8.6);
        m["ServerNode"] = new(Component, "A retired blade from the machines that keep the boards honest.", 2.1);
        m["NeonSkull"] = new(Artifact, "Half bone, half plate. The Archive logged it as one object and has not revisited the decision.", 3.7);
        m["DataShard"] = new(Sigil, "A fragment of a session record that survived a drive failure.", 8.9);
        m["CodeSigil"] = new(Sigil, "Found by players who go looking through the parts of EvmeRen nobody advertises.", 1.4);
        m["GlitchPrism"] = new(Artifact, "Refracts wrong. The Archive kept it precisely because it does.", 2.6);
        m["FirewallCrest"] = new(Crest, "Issued to accounts that have never once been flagged.", 15.3);
        m["CircuitMedallion"] = new(Medal, "Etched with a working trace that goes nowhere.", 6.1);
        m["HoloCube"] = new(Artifact, "Six faces, five of which show a session that actually happened.", 3.9);
        // MemoryStickAlt is a key of its own, not a variant of MemoryStick. Asking for MemoryStick
        // never reaches this entry, and each key carries its own text and number.
        m["MemoryStickAlt"] = new(Component, "A duplicate record the Archive never resolved.", 4.4);
        m["BrilliantDiamond"] = new(Relic, "Cut for a hundred thousand credits banked and never spent.", 1.2);
        m["RubyHeart"] = new(Relic, "Held by players whose library is small and completely finished.", 4.3);
        m["EmeraldFacet"] = new(Relic, "Given at fifty thousand credits held at once, not earned in total.", 3.5);
        m["SapphireCore"] = new(Relic, "Cold to hold. Logged against a thousand hours of tracked play.", 2.9);
        m["AmethystGeode"] = new(Relic, "Split open in the Archive and found to contain a session count.", 5.6);
        m["OpalDrop"] = new(Relic, "Changes color depending on which platform you were playing when it was awarded.", 6.7);
        m["ObsidianShard"] = new(Artifact, "Volcanic glass, edge still sharp, recovered from a prestige reset.", 2.3);
        m["PrismStone"] = new(Sigil, "Splits a single account's history into ten platform-colored bands.", 4.8);
    }

    /// <summary>
    /// Adds the second group, which runs after the first. Its writes go into the same dictionary,
    /// so any key repeated from the first group would end up with this group's value.
    /// </summary>
    private static void AddCatalogB(Dictionary<string, TrophyObjectLoreEntry> m)
    {
        // The order of lines inside a group has no effect on lookup. It only decides which value
        // survives if the same key is written twice.
        m["VaultDoor"] = new(Artifact, "Salvaged from the first credit vault EvmeRen ever sealed, and never opened since.", 1.6);
        m["MasterKey"] = new(Artifact, "Cut for an account that has held credits without spending them for a full year.", 2.7);
        m["VaultHourglass"] = new(Relic, "Runs against tracked hours rather than real ones, so it stops when you do.", 3.3);
        m["FoundersIngot"] = new(Relic, "Poured for the accounts that existed before the boards did.", 0.9);
        m["TitaniumBand"] = new(Insignia, "Unmarked on purpose. The Archive says the wearer knows what it is for.", 4.1);
        m["RunePlate"] = new(Sigil, "Recovered plate, half its inscription worn past reading.", 5.4);
        m["SigilAmulet"] = new(Sigil, "Worn by players who found something in EvmeRen that was not signposted.", 1.8);
        m["SeersLens"] = new(Relic, "Ground for reading session records rather than anything in front of you.", 2.5);
        m["NeonBunnyMedallion"] = new(Medal, "A private joke the Archive minted anyway, and now cannot unmint.", 3.2);
        m["ApexNeonTrophy"] = new(Trophy, "Lit in a color the Archive uses for exactly one thing: finishing first.", 1.3);
        m["RgbHexCore"] = new(Component, "Still cycling. Nobody has found the header it was meant to plug into.", 7.4);
        m["RifleScope"] = new(Accessory, "Glass from a rig that logged a hundred hours in shooters and nothing else.", 9.8);
        m["RedDotSight"] = new(Accessory, "Battery long dead, reticle still holding zero.", 13.6);
        m["Suppressor"] = new(Accessory, "Issued to players who play with the overlay off and tell nobody.", 5.9);
        m["HolographicSight"] = new(Accessory, "Logged against a hundred achievements taken out of one game.", 4.2);
        m["ExtendedMag"] = new(Component, "Marks a library crossing two hundred and fifty titles.", 11.2);
        m["DrumMag"] = new(Component, "Marks a library crossing one thousand, which the Archive audits by hand.", 1.5);
        m["Bipod"] = new(Accessory, "Given for a single unbroken session past the six-hour line.", 6.6);
        m["AngledForegrip"] = new(Accessory, "Worn smooth where five platforms were linked one after another.", 8.4);
        m["MuzzleBrake"] = new(Component, "Carbon-scored from twenty-five thousand credits earned at the controller.", 3.8);
        m["Katana"] = new(Armament, "Folded steel, kept for players who finish what they start rather than shelve it.", 7.1);
        m["Machete"] = new(Armament, "Used on backlogs. The edge shows it.", 9.4);
        m["Tomahawk"] = new(Armament, "Awarded for uninstalling fifty games that were actually finished first.", 5.7);
        m["Kukri"] = new(Armament, "Forward-weighted, for a game taken down in under four hours.", 6.2);
        m["Karambit"] = new(Armament, "Released when a player beats a time they set themselves.", 2.4);
        // Balisong here and BalisongBlade in the first group are two distinct keys with different
        // categories and numbers.
        m["Balisong"] = new(Armament, "Given for a verified run, not a claimed one.", 1.7);
        m["CombatDagger"] = new(Armament, "Carried by players active on all ten platforms inside one month.", 3.6);
        m["Cleaver"] = new(Armament, "Blunt on purpose. For hiding a hundred games you are never going back to.", 4.7);
        m["Falchion"] = new(Armament, "Handed over at Level 40, when the Archive stops tracking a player as new.", 8.3);
        m["RiotShield"] = new(Accessory, "Scored across the face from twenty-five save folders protected without incident.", 6.8);
        m["GasMask"] = new(Accessory, "Issued the first time a player pulls a save back out of a backup.", 4.5);
        m["BallisticHelmet"] = new(Accessory, "Ninety days of automatic backups, none of them skipped.", 5.3);
        m["GameCartridge"] = new(Artifact, "Label half gone, contacts cleaned once by someone who knew how.", 10.6);
        m["ArcadeJoystick"] = new(Accessory, "Ball top replaced, microswitches original.", 8.8);
        m["ArcadeToken"] = new(Token, "Struck for a hundred retro achievements, in a currency nothing accepts.", 4.9);
        m["CrtMonitor"] = new(Component, "Still has burn-in from a title nobody has been able to identify.", 3.4);
        m["FloppyDisk"] = new(Artifact, "Five hundred ROMs imported. This held eight of them.", 2.8);
        m["RetroGamepad"] = new(Accessory, "Cable repaired at the strain relief, which is where they always go.", 7.7);
        m["Starship"] = new(Artifact, "Logged at two and a half thousand tracked hours. The Archive rounds down.", 1.1);
        m["Satellite"] = new(Component, "Thirty days of continuous uptime, panels pitted the whole way.", 6.4);
        m["WarpCore"] = new(Relic, "Drawn at the third prestige, when a career stops being measurable in levels.", 1.4);
        m["Rover"] = new(Artifact, "A hundred different games, tracked across terrain it was not built for.", 5.6);
        m["SpaceHelmet"] = new(Accessory, "Visor scratched from the inside. Awarded for a full completion.", 4.0);
        m["Webcam"] = new(Accessory, "Recovered from the first rig a player ever showed anyone.", 8.2);
        m["AudioMixer"] = new(Accessory, "Faders worn on three channels, untouched on the rest.", 5.1);
        m["BoomArm"] = new(Accessory, "Bent once and never straightened, which is how it holds position.", 6.9);
        m["OnAirSign"] = new(Accessory, "Twenty-five hours lit. The Archive counts lit time, not stream time.", 2.9);
        m["RacingWheel"] = new(Accessory, "Rim leather worn through at ten and two.", 7.3);
        m["Turbocharger"] = new(Component, "Logged when a player first records what they actually built.", 9.1);
        m["Piston"] = new(Component, "Two hundred and fifty launches, all of them from EvmeRen.", 8.5);
        m["TorqueWrench"] = new(Accessory, "Calibrated once, for the player who changed the app's colors to their own.", 12.7);
        m["Grimoire"] = new(Relic, "A hundred game descriptions read end to end, which almost nobody does.", 2.2);
        m["Censer"] = new(Relic, "The Archive will not say what this one is for.", 0.7);
        // Obelisk and ObeliskAward differ only by a suffix and are looked up separately. For does
        // no partial or fuzzy matching, so a trimmed or mistyped key gets null.
        m["Obelisk"] = new(Sigil, "Raised at the second prestige and left unmarked.", 2.6);
        m["EmberCore"] = new(Relic, "Ten thousand credits spent rather than hoarded.", 6.1);
        m["FrostShard"] = new(Relic, "Fifty thousand credits held at once, and the discipline that took.", 3.0);
        m["ChampionBelt"] = new(Trophy, "Plated for a month held at the top of a board, not a day.", 0.5);
        m["ObeliskAward"] = new(Trophy, "Cut for a top-ten finish across a full season.", 2.0);
        m["EngravedPlaque"] = new(Trophy, "Names the event, the date and nothing else.", 1.2);
        m["CubeAward"] = new(Trophy, "Five boards in one season, one face per board and one left blank.", 1.6);
        // RankPip is a plain key with no prefix. Both "RankPip" and "Trinket.RankPip" reach this
        // entry through For.
        m["RankPip"] = new(Insignia, "The first mark the Archive issues, at Level 10.", 24.8);
        m["SealCrest"] = new(Crest, "Pressed at Level 100. Very few of these exist.", 0.3);
        m["TeamJersey"] = new(Crest, "Numbered for the tenth friend added, not the first.", 13.9);
        m["StadiumBanner"] = new(Crest, "Sewn at a hundred friends, by which point the Archive stops counting.", 1.9);
        m["SupporterScarf"] = new(Accessory, "Five hundred messages sent, most of them about nothing.", 4.6);
        m["ArenaModel"] = new(Artifact, "Built from twenty-five sessions played alongside the same person.", 3.1);
        m["CaptainArmband"] = new(Insignia, "Given the first time a player out-ranks someone they know.", 9.7);
        m["LockerNameplate"] = new(Insignia, "Engraved when a player claims a handle that is theirs alone.", 11.5);
        m["TeamCrestPlate"] = new(Crest, "Ten friends beaten on one board, all in the same season.", 2.3);
        m["TicketStub"] = new(Token, "Torn at the door of the EvmeRen Discord and kept.", 16.2);
        m["BrassRound"] = new(Token, "The first unlock a player ever posts, whatever it happened to be.", 27.4);
        m["ChevronInsignia"] = new(Insignia, "One stripe per fifty levels, added rather than replaced.", 6.5);
        m["PhoenixQuill"] = new(Relic, "Issued to accounts that came back after being written off.", 1.0);
    }

    /// <summary>
    /// Adds the third group. The dictionary it receives carries the ordinal comparer set up in
    /// Entries, so the same case-sensitive matching applies to these keys.
    /// </summary>
    private static void AddCatalogC(Dictionary<string, TrophyObjectLoreEntry> m)
    {
        m["AlchemyVial"] = new(Relic, "Sealed by a player who kept refining one run until the numbers stopped moving.", 6.2);
        m["AmmoBelt"] = new(Armament, "Counted round by round against the shots the Archive logged, and never restocked.", 8.7);
        m["AntiStaticStrap"] = new(Component, "Worn by the sort of player who opens the case before they open a support ticket.", 11.4);
        m["AntlerRack"] = new(Relic, "Logged by the Archive as recovered rather than made. It does not say from where.", 4.8);
        m["ArcadeMarquee"] = new(Artifact, "Cut from a cabinet that ran on coins before EvmeRen ran on credits.", 5.1);
        // ArchAward, ObeliskAward and CubeAward share a suffix but nothing else. Each needs its
        // exact full key.
        m["ArchAward"] = new(Trophy, "Struck for a finish the Archive rated highly enough to build a frame around.", 3.4);
        m["ArmorPlate"] = new(Armament, "Rated for the kind of hits the Archive has already recorded you taking.", 9.6);
        m["Asteroid"] = new(Artifact, "Logged, numbered, and quietly assigned to an account rather than to a sky.", 2.3);
        m["Athame"] = new(Armament, "Kept for ceremony rather than use. The edge has never once been dulled.", 3.9);
        m["AuroraPrism"] = new(Relic, "Splits a session record into the colors the Archive files it under.", 4.4);
        m["Bandolier"] = new(Armament, "Loaded once, for a run the Archive still lists as unfinished.", 7.8);
        m["BannerRod"] = new(Component, "The pole outlasted three banners, so the Archive kept the pole.", 12.7);
        m["BattleAxe"] = new(Armament, "Heavy, badly balanced, and still the tool the Archive credits with the win.", 6.5);
        m["BeetleShell"] = new(Relic, "Recovered whole, which the Archive notes is rarer than recovering it at all.", 3.1);
        m["BenchVise"] = new(Component, "Holds a part still while the Archive decides whether the repair counted.", 10.2);
        m["BlackCandelabrum"] = new(Artifact, "Lit for the sessions that ran on past the point anyone was watching.", 2.8);
        m["BlackKeycard"] = new(Token, "Opens exactly one door inside the Archive. Nobody has said which.", 1.4);
        m["BoarTusk"] = new(Relic, "Taken, not traded. Filed under things that were earned the hard way.", 5.6);
        m["BondCertificate"] = new(Token, "Issued against credits the Archive is holding rather than paying out.", 4.0);
        m["BoneTalisman"] = new(Sigil, "Carried by players who finish what they start, and by nobody else.", 3.7);
        m["Bracer"] = new(Accessory, "Scuffed along one edge, the way a thing gets when it is genuinely used.", 13.9);
        m["BrakeDisc"] = new(Component, "Pulled from a rig on its fastest recorded lap, then retired the same day.", 7.2);
        m["Breastplate"] = new(Armament, "Dented dead center, which the Archive treats as proof rather than damage.", 6.8);
        m["BullionBar"] = new(Token, "Poured from credits nobody spent. Heavier than what it is worth.", 1.9);
        m["CableTester"] = new(Component, "Finds the one bad line in a rig, which is usually the whole story.", 9.1);
        m["CampaignRibbon"] = new(Insignia, "Awarded for a campaign the Archive followed from first session to last.", 14.3);
        m["Capstone"] = new(Artifact, "Set last, on a stack the Archive spent a very long time building.", 2.6);
        m["CaptureCard"] = new(Component, "Records what happened so the Archive never has to take your word for it.", 11.8);
        m["CarapaceShell"] = new(Relic, "Shed rather than broken. The Archive prefers the ones that were outgrown.", 4.5);
        m["CassetteTape"] = new(Artifact, "Holds a save the Archive can no longer read and refuses to throw away.", 6.0);
        m["Chainmail"] = new(Armament, "Every ring closed by hand, the way a long run is put together.", 5.3);
        m["ChamberFlag"] = new(Component, "Says the weapon is clear. The Archive puts one in every piece it retires.", 8.4);
        m["CheckeredFlag"] = new(Emblem, "Waved once, for the run the Archive still measures the others against.", 3.6);
        m["ChevronBar"] = new(Insignia, "One bar for each rank held. The Archive adds them and never takes them back.", 15.7);
        m["ChitinPlate"] = new(Relic, "Harder than it looks, which the Archive has noted about several of its holders.", 5.9);
        m["CinderMote"] = new(Artifact, "Still warm. The Archive has stopped trying to explain that.", 2.1);
        m["CipherLock"] = new(Component, "Sealed over a record the Archive keeps but does not publish.", 3.3);
        m["ClapperBoard"] = new(Artifact, "Marks the start of something worth recording, and nothing else.", 7.5);
        m["ClawSet"] = new(Relic, "Recovered as a complete set, which the Archive says almost never happens.", 2.9);
        m["CleaningRod"] = new(Component, "For the players who maintain a rig instead of replacing it.", 10.6);
        m["CoinSlot"] = new(Artifact, "Cut out of a machine that took coins. The Archive kept the part that took them.", 6.7);
        m["CoinStack"] = new(Token, "Counted, banded, and logged against an account that stopped spending.", 12.2);
        m["CollarDevice"] = new(Insignia, "Worn at the throat, where the Archive puts the marks it wants seen first.", 4.7);
        m["CommandStar"] = new(Insignia, "Given for calling a run rather than playing it.", 2.4);
        m["ConfettiCannon"] = new(Artifact, "Fired exactly once, for a result the Archive rated worth the mess.", 8.9);
        m["CreditChip"] = new(Token, "One credit, struck as a physical thing so that somebody could hold it.", 16.4);
        m["CrestShield"] = new(Crest, "Blank through the center, waiting on a record the Archive has not closed.", 9.3);
        m["CrystalSpire"] = new(Relic, "Grown slowly, against an account that added a little every single day.", 3.8);
        m["Cuirass"] = new(Armament, "Fitted to one player and useless to anybody else.", 5.0);
        m["CurvedTalon"] = new(Relic, "Filed by the Archive under recovered, with the location left blank.", 4.2);
        m["DepositSlot"] = new(Component, "Takes credits in. There is no matching part that gives them back.", 7.1);
        m["DigitalCaliper"] = new(Component, "Measures to a tolerance the Archive says most players will never need.", 8.2);
        m["DiscCaddy"] = new(Artifact, "Held a library back when a library was a shelf.", 11.1);
        m["DockingClamp"] = new(Component, "Holds something large in place while the Archive works out what it is.", 3.5);
        m["DustDevil"] = new(Artifact, "Sealed mid-turn. The Archive has never agreed on how.", 1.7);
    }

    /// <summary>
    /// Adds the fourth group. No group reads or removes entries; they only write. The final
    /// catalogue is the union of all five groups, with later writes winning on equal keys.
    /// </summary>
    private static void AddCatalogD(Dictionary<string, TrophyObjectLoreEntry> m)
    {
        m["EclipseDisc"] = new(Relic, "Reads as black until it is turned, which the Archive considers the point.", 2.2);
        m["EscapePod"] = new(Artifact, "Launched from a run that could not be saved, carrying the record out.", 3.0);
        m["ExhaustTip"] = new(Component, "Blued by heat rather than by finish. The Archive can tell the difference.", 9.4);
        m["ExoFrame"] = new(Armament, "Carries weight the player no longer has to. Logged as assistance, not advantage.", 4.6);
        m["FanFlag"] = new(Emblem, "Flown for a team the holder does not play for and follows anyway.", 13.2);
        m["FlushCutters"] = new(Component, "Trims a lead flat to the board, which the Archive files under care taken.", 8.8);
        m["FranchisePennant"] = new(Emblem, "Stitched for a run of seasons rather than a single result.", 6.9);
        m["FuelCell"] = new(Component, "Still holding charge, against a session that ended a long time ago.", 7.7);
        // Gauntlet, GauntletTrophy on the next line and ArmoredGauntlet in the first group are
        // three separate keys. They also carry three different categories: Armament, Trophy and
        // Accessory.
        m["Gauntlet"] = new(Armament, "Fitted to the hand that logged the hours, and shaped by them.", 10.1);
        m["GauntletTrophy"] = new(Trophy, "Struck for clearing a run the Archive expected nobody to clear.", 1.5);
        m["GearShifter"] = new(Component, "Worn smooth at the top, exactly where a thumb would sit.", 8.0);
        m["GemVial"] = new(Relic, "Holds cuttings too small to set and too good to discard.", 5.2);
        m["GlacierSpike"] = new(Relic, "Recovered from a run that took months, and reads like it.", 3.2);
        m["Glaive"] = new(Armament, "Long reach, single edge, and the Archive credits it with a clean finish.", 4.9);
        m["Greave"] = new(Armament, "Protects the part of a player that gives out first.", 11.6);
        m["GreenScreen"] = new(Component, "Puts the holder anywhere except where they actually are.", 7.3);
        m["HeatGun"] = new(Component, "For repairs the Archive rates as brave rather than sensible.", 6.4);
        m["HexDriverSet"] = new(Component, "Complete, which the Archive notes is unusual for a set anyone uses.", 12.9);
        m["HexMedal"] = new(Medal, "Six sides, one for each thing the Archive counted before it struck this.", 5.8);
        // HourglassRelic and VaultHourglass in the second group are separate keys, both filed
        // under Relic.
        m["HourglassRelic"] = new(Relic, "Measures tracked time only, so it sits still while the holder does.", 3.6);
        m["InkQuill"] = new(Relic, "Signed the first line of a record that is still open.", 2.7);
        m["InsectMandible"] = new(Relic, "Recovered intact. The Archive lists the specimen and not the encounter.", 4.1);
        m["Intercooler"] = new(Component, "Keeps a rig honest under load, which is when records are usually made.", 8.5);
        m["KneePad"] = new(Accessory, "Worn through on one side, in the way that tells you which side.", 14.7);
        m["LaserModule"] = new(Component, "Aligned once and never touched again, on the Archive's own advice.", 6.1);
        m["LedgerBook"] = new(Artifact, "The Archive in the form it took before it was software.", 2.0);
        m["LightGun"] = new(Armament, "Only works on the kind of screen nobody makes any more.", 5.7);
        m["MagmaChunk"] = new(Relic, "Cooled on the outside. The Archive advises against testing the inside.", 3.4);
        m["MagnifierLamp"] = new(Component, "For work at a scale the Archive says most players never attempt.", 9.9);
        m["MascotEmblem"] = new(Emblem, "Adopted rather than assigned, which is why it stuck.", 15.1);
        m["MemoryCard"] = new(Artifact, "Holds one save the Archive has copied and still keeps the original of.", 12.4);
        m["MeritCross"] = new(Medal, "Given for consistency, which the Archive rates above any single result.", 7.0);
        m["MinimalStatuette"] = new(Trophy, "Everything decorative removed, on the grounds that the record speaks.", 4.3);
        m["MintToken"] = new(Token, "The proof strike the Archive keeps back from every run of credits.", 2.5);
        m["Multimeter"] = new(Component, "Answers one question at a time, which the Archive appreciates.", 10.8);
        m["NavBeacon"] = new(Component, "Still transmitting, on a channel the Archive stopped monitoring.", 3.9);
        m["NitrousBottle"] = new(Component, "Half full, from a run that did not need the other half.", 6.6);
        m["OathCoin"] = new(Token, "Handed over rather than spent. The Archive records who holds it.", 4.0);
        m["ObsidianFeather"] = new(Relic, "Too heavy to have come off anything that flew.", 1.8);
        m["OrbitalStation"] = new(Artifact, "Scaled down from something the Archive insists was once full size.", 2.3);
        m["PactSeal"] = new(Sigil, "Pressed into a record that two accounts agreed to and neither can edit.", 3.7);
        m["PartsTray"] = new(Component, "Sorted, labeled, and never once put back wrong.", 11.2);
        m["Pauldron"] = new(Armament, "Takes the weight of everything else the holder is carrying.", 8.3);
        m["PeltClasp"] = new(Accessory, "Fastens something the Archive has chosen not to describe.", 5.5);
        m["PillarTrophy"] = new(Trophy, "Tall, plain, and struck for a total rather than a moment.", 6.3);
        m["PitBoard"] = new(Component, "Held out once a lap, with the only number that mattered.", 7.9);
        m["PlasmaCell"] = new(Component, "Charged past its rating, which the Archive has logged as deliberate.", 4.4);
        m["PlateCarrier"] = new(Armament, "Empty. The plates went into the record and the carrier came back.", 9.2);
        m["PodiumStep"] = new(Trophy, "The step itself, cut out and kept by whoever stood on it.", 5.0);
        m["PopFilter"] = new(Component, "Takes the hard edges off a voice the Archive has hours of.", 13.5);
        m["PowerBrick"] = new(Component, "Rated for far more than the rig it was actually asked to run.", 16.8);
        m["PrecisionDriver"] = new(Component, "One size, used constantly, and never the wrong one.", 12.1);
        m["ProbeDrone"] = new(Component, "Sent out to look at something and logged what it found before it stopped.", 3.8);
        m["RacingHelmet"] = new(Accessory, "Scored across the visor, which the Archive notes happens at speed.", 8.6);
        m["RacingSeat"] = new(Component, "Shaped to one driver over a very large number of laps.", 7.4);
        m["RavenSkull"] = new(Relic, "Recovered clean. The Archive files it under things that were already finished.", 2.6);
    }

    /// <summary>
    /// Adds the fifth group, the last to run. If a key here repeats one from an earlier group, this
    /// entry is the one For returns.
    /// </summary>
    private static void AddCatalogE(Dictionary<string, TrophyObjectLoreEntry> m)
    {
        m["Reliquary"] = new(Relic, "Built to hold one thing. The Archive will not say whether it still does.", 2.4);
        m["RfSwitch"] = new(Component, "Chose between two inputs on a set that only ever had one worth watching.", 6.8);
        m["RingLight"] = new(Component, "Leaves a ring in the eyes of anyone the Archive has on camera.", 11.9);
        m["RollCage"] = new(Component, "Never tested, which the Archive records as the best possible result.", 5.4);
        m["RosterPlate"] = new(Insignia, "Names everyone who was there, in the order the Archive logged them.", 7.6);
        m["RuneStone"] = new(Sigil, "Cut marks that predate the Archive's own records and match them anyway.", 3.1);
        m["SafeDial"] = new(Component, "Turns freely. The mechanism behind it was removed years ago.", 4.7);
        m["ScryingOrb"] = new(Relic, "Shows a session record if you hold it at the correct angle.", 2.8);
        m["SealedBriefcase"] = new(Artifact, "Logged into the Archive unopened, and logged out the same way.", 1.6);
        m["SentinelSigil"] = new(Sigil, "Marks an account the Archive checks on rather than watches.", 3.5);
        m["SerpentScale"] = new(Relic, "One scale. The Archive has never recorded a second from the same source.", 4.0);
        m["ServiceBar"] = new(Insignia, "One bar for each stretch of time served without a break in the record.", 14.2);
        m["ShellCasing"] = new(Component, "Kept from the round that ended a run the Archive had followed for weeks.", 9.7);
        m["ShotgunMic"] = new(Component, "Hears one thing clearly by ignoring everything on either side of it.", 8.1);
        m["ShoulderBoard"] = new(Insignia, "Worn where rank is meant to be read at a distance.", 10.4);
        m["Sickle"] = new(Armament, "A harvest tool the Archive keeps filing under armament anyway.", 5.9);
        m["SigilRing"] = new(Sigil, "Presses a mark into anything the holder signs off on.", 6.2);
        m["SlickTire"] = new(Component, "No tread at all, which on the right surface is the fastest thing there is.", 7.2);
        m["SolarArray"] = new(Component, "Still folded. The Archive logged it as delivered, never as deployed.", 3.3);
        m["SolarPrism"] = new(Relic, "Warm on one face and cold on the other, in a room with no window.", 2.9);
        m["SolderingIron"] = new(Component, "Tip worn to a point by somebody who fixed things rather than replaced them.", 12.6);
        m["SpiralHorn"] = new(Relic, "Wound tighter than anything the Archive can account for.", 3.7);
        // SteelLaurel here and VictoryLaurel in the first group use different categories, Trophy
        // and Emblem. CategoryFor gives different words for them.
        m["SteelLaurel"] = new(Trophy, "The old shape in an honest material, struck for a first-place finish.", 4.5);
        m["Stiletto"] = new(Armament, "Narrow enough that the Archive lists it as a tool for exactly one job.", 5.1);
        m["StormCoil"] = new(Component, "Discharges on its own schedule. The Archive keeps it in its own case.", 2.2);
        m["StreamDeck"] = new(Component, "Every key bound, and the labels rubbed off all of them.", 13.8);
        m["Strongbox"] = new(Artifact, "Holds credits the Archive has recorded and the holder has not touched.", 6.0);
        m["StudioCaptureCard"] = new(Component, "Rated for a feed the Archive says nobody has ever pushed it with.", 8.9);
        m["StudioHeadset"] = new(Accessory, "Padding compressed flat, which the Archive reads as hours rather than age.", 15.4);
        m["StudioMonitor"] = new(Component, "Honest to a fault, which is the entire reason it was bought.", 9.0);
        m["Tachometer"] = new(Component, "Needle still resting at the highest reading it ever took.", 7.8);
        m["TacticalGoggles"] = new(Accessory, "Scratched across the left lens, on the side the holder leads with.", 10.9);
        m["Teleprompter"] = new(Component, "Scrolls at the speed the reader actually talks, and no faster.", 5.6);
        m["Telescope"] = new(Component, "Pointed at one fixed thing for long enough that the mount seized.", 4.2);
        m["ThermalPaste"] = new(Component, "One application, spread properly, on a rig that never once ran hot.", 16.1);
        m["ThrowingKnives"] = new(Armament, "A matched set, and the Archive notes that none of them are missing.", 6.5);
        m["Thruster"] = new(Component, "Fired long enough to change the outcome and then shut down cleanly.", 3.9);
        m["ThunderRune"] = new(Sigil, "Cut for a result that arrived faster than the Archive could log it.", 2.6);
        m["TidalOrb"] = new(Relic, "Heavier at some hours than others, on a cycle nobody has matched to anything.", 3.0);
        m["TierCapstone"] = new(Artifact, "Closes off one tier of the Archive so the next one can be started.", 4.8);
        m["TrophyCaseKey"] = new(Token, "Opens a case that is already open, for a holder who has filled it.", 1.3);
        m["UnitPatch"] = new(Insignia, "Sewn on rather than pinned, because it was not coming off.", 12.3);
        m["VanguardCrest"] = new(Crest, "Given to whoever the Archive recorded arriving first.", 3.4);
        m["VertebraRelic"] = new(Relic, "One piece of something the Archive has never assembled.", 2.1);
        m["VhsTape"] = new(Artifact, "Recorded over twice. The Archive can still hear what was underneath.", 7.1);
        m["VictoryBell"] = new(Artifact, "Rung once per win, and the Archive counts the rings rather than the wins.", 5.3);
        m["VoidSliver"] = new(Relic, "Reads as absent on every instrument the Archive has pointed at it.", 1.9);
        m["VortexRing"] = new(Relic, "Holds its shape without anything holding it, which remains unexplained.", 2.7);
        m["WardPlate"] = new(Sigil, "Hung over a record the Archive would rather nobody edited.", 4.1);
        m["WarHammer"] = new(Armament, "Blunt, slow, and credited by the Archive with ending a very long run.", 6.7);
        m["WaxSeal"] = new(Sigil, "Broken cleanly, so the Archive can tell it was opened by the right account.", 8.4);
        m["WingsBadge"] = new(Insignia, "Earned rather than issued, which the Archive says is the whole distinction.", 9.5);
        m["WireStrippers"] = new(Component, "Set to one gauge and left there for years.", 11.3);
        m["WolfFang"] = new(Relic, "Recovered singly. The Archive has stopped speculating about the rest.", 3.6);
        // This is the last entry written. No group checks whether a key already exists before
        // writing, so a repeat anywhere would pass unnoticed and the later value would win.
        m["XlrCable"] = new(Component, "Locks at both ends, because the Archive has lost recordings to cables that did not.", 13.0);
    }

    /// <summary>
    /// Builds the catalogue on first read and returns the cached instance after that. Every public
    /// lookup comes through here. The first call to For, CategoryFor or FindRateTextFor with a
    /// non-blank key pays for building every entry; later calls only do a dictionary lookup.
    /// </summary>
    private static Dictionary<string, TrophyObjectLoreEntry> Entries
    {
        get
        {
            // Once the field is set, the same dictionary comes back on every read, and the five
            // groups are not run again.
            if (_entries is not null) return _entries;

            // The ordinal comparer makes keys case-sensitive and independent of culture. "DogTags"
            // matches, while "dogtags" or "DOGTAGS" do not, under any current culture.
            var m = new Dictionary<string, TrophyObjectLoreEntry>(StringComparer.Ordinal);
            // The groups run in the fixed order A, B, C, D, E. Because each writes through the
            // indexer, a key that appears in two groups keeps the entry from the later group.
            AddCatalogA(m);
            AddCatalogB(m);
            AddCatalogC(m);
            AddCatalogD(m);
            AddCatalogE(m);
            // The getter stores m in the field only after all five groups have written to it.
            _entries = m;
            return _entries;
        }
    }

    /// <summary>Lore for an object's ArtKey, or null for anything the catalogue does not describe.</summary>
    /// <remarks>Keys prefixed with "Trinket." are looked up without that prefix.</remarks>
    public static TrophyObjectLoreEntry? For(string artKey)
    {
        // IsNullOrWhiteSpace covers null, the empty string and keys made only of whitespace. Such
        // input returns null here, before Entries is read, so it never triggers the catalogue
        // build.
        if (string.IsNullOrWhiteSpace(artKey)) return null;

        // Removes one leading "Trinket." so trinket keys share entries with catalogue keys:
        // "Trinket.DogTags" becomes "DogTags". The check is ordinal, so "trinket.DogTags" keeps
        // its prefix and misses. Only one prefix is removed, so "Trinket.Trinket.DogTags" becomes
        // "Trinket.DogTags" and also misses. A bare "Trinket." passes the blank check, becomes an
        // empty key that no entry uses, and yields null.
        string key = artKey.StartsWith("Trinket.", StringComparison.Ordinal)
            ? artKey["Trinket.".Length..]
            : artKey;

        // TryGetValue turns a miss into null instead of throwing KeyNotFoundException. The key is
        // not trimmed, so " DogTags" with a leading space also misses.
        return Entries.TryGetValue(key, out TrophyObjectLoreEntry? entry) ? entry : null;
    }

    /// <summary>Category word for an object, defaulting to Artifact for anything unknown.</summary>
    public static string CategoryFor(string artKey) => For(artKey)?.Category ?? Artifact;

    /// <summary>
    /// Plain-English statement of how widespread an object is.
    /// </summary>
    public static string FindRateTextFor(string artKey)
    {
        // Goes through For, so the blank-key and prefix rules are the same here. "Trinket.RankPip"
        // and "RankPip" produce identical text.
        TrophyObjectLoreEntry? entry = For(artKey);
        if (entry is null)
        {
            // A missing entry gives an empty string rather than null. Callers get no sentence at
            // all for unknown or blank keys, and can tell that case only by the empty result.
            return string.Empty;
        }
        // The "0.#" format shows at most one decimal digit and drops a zero fraction. A FindRate
        // of 8.2 gives "8.2% of players have one", 4.0 gives "4% of players have one", and 0.1
        // keeps its leading zero as "0.1%". Extra digits round to one place. The invariant culture
        // keeps a full stop as the decimal separator, so 8.2 never shows as "8,2".
        return $"{entry.FindRate.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}% of players have one";
    }
}
