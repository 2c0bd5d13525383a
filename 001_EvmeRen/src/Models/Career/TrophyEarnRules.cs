/*
 * Maps trophy keys to earning conditions, each made of a metric and a numeric threshold, and
 * serves them from one shared table. Three fill methods write rows into one ordinal,
 * case-sensitive dictionary in the fixed order A, B, C, so a row written later replaces an earlier
 * row with the same key. All builds the table the first time it is read and keeps it in a static
 * field afterwards. For removes an optional "Trinket." prefix before the lookup and returns null
 * when nothing matches. UntrackedCount scans the built table for rows whose metric is
 * NotYetTracked.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Models.Career
{
    /// <summary>
    /// The class holds no state apart from the cached table. For and UntrackedCount both read
    /// through All, so whichever public member is used first pays for building the table.
    /// </summary>
    public static class TrophyEarnRules
    {
        /// <summary>
        /// Stays null until All's getter first runs, then holds the filled dictionary that every
        /// later read of All returns. Nothing else in the class assigns it, so the table is not
        /// rebuilt after that.
        /// </summary>
        static Dictionary<string, TrophyEarnCondition> _rules;

        /// <summary>
        /// The order of rows inside a method does not matter unless a key repeats, in which case
        /// the last assignment wins.
        /// </summary>
        static void AddRulesA(Dictionary<string, TrophyEarnCondition> m)
        {
            // ===== Dynasty badges (Apex / epics) =============================
            m["ChampionshipCup"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 1);
            // PodiumBlock below carries the same metric and threshold as this row. Each Rule call
            // makes its own condition object, so equal rows under different keys are still
            // separate instances.
            m["ChampionshipRing"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 3);
            // For GlobalRankAtMost rows the threshold is a rank number. In this block the values
            // run 1, 3, 100, 10, 3, 250, 1000, so rows are not kept in threshold order.
            m["TournamentMedal"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 100);
            m["MvpStar"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 10);
            m["PodiumBlock"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 3);
            m["VictoryLaurel"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 250);
            // TeamPennant sits among the rank rows but uses PlatformsLinked. The section headings
            // group keys by theme, not by metric, so read the metric on each row rather than
            // trusting the heading.
            m["TeamPennant"] = Rule(TrophyEarnMetric.PlatformsLinked, 4);
            m["BracketPlate"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 1000);

            // Prestige trophies (top end).
            m["SovereignCrown"] = Rule(TrophyEarnMetric.PrestigeTier, 10);
            // PrestigeTier thresholds in this block are 10, 5 and 1. The same tiers come back
            // under other keys later, for example TierCapstone in AddRulesC also uses tier 10.
            m["ArgentCrest"] = Rule(TrophyEarnMetric.PrestigeTier, 5);
            m["WarlordChalice"] = Rule(TrophyEarnMetric.PrestigeTier, 1);
            m["AscendantWings"] = Rule(TrophyEarnMetric.Level, 55);
            // The threshold parameter is a double, so the integer literal 100000 converts
            // implicitly to 100000.0. Every literal in these tables, up to 1000000, converts
            // exactly.
            m["EclipseSigil"] = Rule(TrophyEarnMetric.GameScore, 100000);
            m["TitanCore"] = Rule(TrophyEarnMetric.GamesAdded, 500);
            m["OracleMask"] = Rule(TrophyEarnMetric.GamesCompleted, 50);
            // VoidMonolith and GraphicsCard both ask for 1000 PlaytimeHours. Identical conditions
            // under different keys are allowed, because only the dictionary keys must be unique.
            m["VoidMonolith"] = Rule(TrophyEarnMetric.PlaytimeHours, 1000);

            // ===== Tactical: combat/weapons =================================
            m["CombatKnife"] = Rule(TrophyEarnMetric.GamesLaunched, 100);
            // DogTags needs one linked platform, the lowest PlatformsLinked threshold in the
            // tables. ChamberFlag in AddRulesC uses the same value.
            m["DogTags"] = Rule(TrophyEarnMetric.PlatformsLinked, 1);
            m["SkullEmblem"] = Rule(TrophyEarnMetric.GamesCompleted, 40);
            m["TacticalHelmet"] = Rule(TrophyEarnMetric.GamesLaunched, 60);
            m["FragGrenade"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 2500);
            // At one GamesLaunched, BrassRound has the smallest launch threshold. ShellCasing in
            // AddRulesC repeats it.
            m["BrassRound"] = Rule(TrophyEarnMetric.GamesLaunched, 1);
            m["ChevronInsignia"] = Rule(TrophyEarnMetric.Level, 10);
            m["SpecOpsPatch"] = Rule(TrophyEarnMetric.PlatformsLinked, 5);

            // ===== Peripherals / setup =================================
            m["MechKeyboard"] = Rule(TrophyEarnMetric.AppHours, 40);
            m["GamingMouse"] = Rule(TrophyEarnMetric.AppHours, 15);
            m["GamingHeadset"] = Rule(TrophyEarnMetric.PlaytimeHours, 100);
            // KeycapSet's threshold of 1 is the bottom of the LifetimeCrSpent ladder. Across the
            // three methods that ladder continues 1000, 2000, 2500, 5000, 10000, 25000, 50000 and
            // 100000.
            m["KeycapSet"] = Rule(TrophyEarnMetric.LifetimeCrSpent, 1);
            m["CaptureCard"] = Rule(TrophyEarnMetric.GameScore, 5000);
            m["UltrawideMonitor"] = Rule(TrophyEarnMetric.PlaytimeHours, 300);
            m["MacroDeck"] = Rule(TrophyEarnMetric.GamesAdded, 120);
            m["BroadcastMic"] = Rule(TrophyEarnMetric.AppHours, 80);

            // ===== PC Parts =================================
            m["GraphicsCard"] = Rule(TrophyEarnMetric.PlaytimeHours, 1000);
            m["ProcessorDie"] = Rule(TrophyEarnMetric.PlaytimeHours, 600);
            // MemoryStick here and MemoryCard in AddRulesC both use GamesAdded 400. Their keys
            // differ, so neither row replaces the other.
            m["MemoryStick"] = Rule(TrophyEarnMetric.GamesAdded, 400);
            m["NvmeDrive"] = Rule(TrophyEarnMetric.GamesAdded, 600);
            m["LiquidCooler"] = Rule(TrophyEarnMetric.PlaytimeHours, 2000);
            m["PowerSupply"] = Rule(TrophyEarnMetric.AppHours, 24);
            // At 10, Motherboard sits at the top of the PlatformsLinked ladder, and ArenaModel in
            // AddRulesB uses the same value.
            m["Motherboard"] = Rule(TrophyEarnMetric.PlatformsLinked, 10);
            m["CoolingFan"] = Rule(TrophyEarnMetric.LifetimeCrSpent, 2000);

            // ===== Grind: more combat & gear =================================
            m["BalisongBlade"] = Rule(TrophyEarnMetric.GamesCompleted, 15);
            m["ThrowingStar"] = Rule(TrophyEarnMetric.GamesCompleted, 25);
            // ArmoredGauntlet and DataShard share GameAchievements 100. NeonSkull and OpalDrop
            // likewise share 500.
            m["ArmoredGauntlet"] = Rule(TrophyEarnMetric.GameAchievements, 100);
            m["TacticalVisor"] = Rule(TrophyEarnMetric.GamesLaunched, 300);
            m["ReconDrone"] = Rule(TrophyEarnMetric.GamesAdded, 100);
            m["BreachCharge"] = Rule(TrophyEarnMetric.GamesCompleted, 10);
            m["SmokeCanister"] = Rule(TrophyEarnMetric.GamesLaunched, 120);
            m["WeaponLight"] = Rule(TrophyEarnMetric.GamesCompleted, 60);
            m["CircuitMedallion"] = Rule(TrophyEarnMetric.GameScore, 15000);
            m["HoloCube"] = Rule(TrophyEarnMetric.Level, 15);
            m["DataShard"] = Rule(TrophyEarnMetric.GameAchievements, 100);
            m["NeonSkull"] = Rule(TrophyEarnMetric.GameAchievements, 500);
            m["GlitchPrism"] = Rule(TrophyEarnMetric.Level, 45);
            m["ServerNode"] = Rule(TrophyEarnMetric.PlatformsLinked, 6);
            m["FirewallCrest"] = Rule(TrophyEarnMetric.PlatformsLinked, 8);
            // CodeSigil's Level 90 matches RuneStone in AddRulesC. Across the three methods, Level
            // thresholds range from 3 (PrecisionDriver) to 200 (VanguardCrest).
            m["CodeSigil"] = Rule(TrophyEarnMetric.Level, 90);
            m["RubyHeart"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 1000);
            // SapphireCore is the only CreditsHeld row in this method. The other CreditsHeld rows
            // use 50000 in AddRulesB and 10000, 100000 and 250000 in AddRulesC.
            m["SapphireCore"] = Rule(TrophyEarnMetric.CreditsHeld, 25000);
            m["EmeraldFacet"] = Rule(TrophyEarnMetric.GameScore, 10000);
            m["BrilliantDiamond"] = Rule(TrophyEarnMetric.GameScore, 50000);
            m["ObsidianShard"] = Rule(TrophyEarnMetric.Level, 25);
            m["AmethystGeode"] = Rule(TrophyEarnMetric.Level, 40);
            m["OpalDrop"] = Rule(TrophyEarnMetric.GameAchievements, 500);
            m["PrismStone"] = Rule(TrophyEarnMetric.GameAchievements, 1500);
            m["VaultHourglass"] = Rule(TrophyEarnMetric.PlaytimeHours, 100);
            m["FoundersIngot"] = Rule(TrophyEarnMetric.AppHours, 5);
            m["TitaniumBand"] = Rule(TrophyEarnMetric.AppHours, 500);
            m["RunePlate"] = Rule(TrophyEarnMetric.GamesAdded, 50);
            m["PhoenixQuill"] = Rule(TrophyEarnMetric.AppHours, 120);
            // MasterKey repeats EclipseSigil's GameScore of 100000 from earlier in this method.
            // GameScore thresholds across the tables run from 2500 (Webcam) to 1000000
            // (ArchAward).
            m["MasterKey"] = Rule(TrophyEarnMetric.GameScore, 100000);
            m["SeersLens"] = Rule(TrophyEarnMetric.AppHours, 200);
            m["SigilAmulet"] = Rule(TrophyEarnMetric.Level, 50);
            m["NeonBunnyMedallion"] = Rule(TrophyEarnMetric.PlatformsLinked, 5);
            // ApexNeonTrophy is one of four rank-1 rows. The others are ChampionshipCup here and
            // CheckeredFlag and ConfettiCannon in AddRulesC.
            m["ApexNeonTrophy"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 1);
            // This is the last row of AddRulesA. All calls AddRulesB next on the same dictionary,
            // so any row written there with this key would replace this one.
            m["RgbHexCore"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 10000);
        }

        /// <summary>
        /// This method runs after AddRulesA, so any key it shares with that method overrides it.
        /// </summary>
        static void AddRulesB(Dictionary<string, TrophyEarnCondition> m)
        {
            // ===== Mid tier ramp =================================
            m["RifleScope"] = Rule(TrophyEarnMetric.PlaytimeHours, 100);
            // These rows go into the same dictionary after AddRulesA, and the key alone decides
            // whether a row adds an entry or replaces one. With the indexer, a key that differs by
            // a single character simply becomes a new entry.
            m["RedDotSight"] = Rule(TrophyEarnMetric.GamesLaunched, 50);
            m["Suppressor"] = Rule(TrophyEarnMetric.GamesLaunched, 400);
            m["HolographicSight"] = Rule(TrophyEarnMetric.GameAchievements, 300);
            m["ExtendedMag"] = Rule(TrophyEarnMetric.GamesAdded, 250);
            m["DrumMag"] = Rule(TrophyEarnMetric.GamesAdded, 1000);
            m["Bipod"] = Rule(TrophyEarnMetric.PlaytimeHours, 200);
            m["AngledForegrip"] = Rule(TrophyEarnMetric.PlatformsLinked, 5);
            m["MuzzleBrake"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 25000);
            m["Katana"] = Rule(TrophyEarnMetric.GamesCompleted, 30);
            m["Machete"] = Rule(TrophyEarnMetric.GamesCompleted, 25);
            m["Tomahawk"] = Rule(TrophyEarnMetric.GamesAdded, 200);
            m["Kukri"] = Rule(TrophyEarnMetric.GamesCompleted, 50);
            m["Karambit"] = Rule(TrophyEarnMetric.GamesCompleted, 90);
            // Balisong and BalisongBlade in AddRulesA are separate keys, because the ordinal
            // comparer matches whole strings. They carry different thresholds: 120 and 15
            // GamesCompleted.
            m["Balisong"] = Rule(TrophyEarnMetric.GamesCompleted, 120);
            m["CombatDagger"] = Rule(TrophyEarnMetric.PlatformsLinked, 5);
            m["Cleaver"] = Rule(TrophyEarnMetric.GamesAdded, 150);
            m["Falchion"] = Rule(TrophyEarnMetric.Level, 40);
            m["RiotShield"] = Rule(TrophyEarnMetric.GamesAdded, 80);
            m["GasMask"] = Rule(TrophyEarnMetric.GamesAdded, 100);
            m["BallisticHelmet"] = Rule(TrophyEarnMetric.AppHours, 60);
            m["GameCartridge"] = Rule(TrophyEarnMetric.GamesAdded, 25);
            m["ArcadeJoystick"] = Rule(TrophyEarnMetric.GamesLaunched, 40);
            m["ArcadeToken"] = Rule(TrophyEarnMetric.GameAchievements, 50);
            m["CrtMonitor"] = Rule(TrophyEarnMetric.PlaytimeHours, 50);
            m["FloppyDisk"] = Rule(TrophyEarnMetric.GamesAdded, 15);
            m["RetroGamepad"] = Rule(TrophyEarnMetric.PlatformsLinked, 2);
            // Starship's 2500 PlaytimeHours falls between LiquidCooler's 2000 and HourglassRelic's
            // 3000. The PlaytimeHours ladder tops out at VertebraRelic's 5000 in AddRulesC.
            m["Starship"] = Rule(TrophyEarnMetric.PlaytimeHours, 2500);
            m["Satellite"] = Rule(TrophyEarnMetric.AppHours, 300);
            // WarpCore takes PrestigeTier 3, the same tier as ObsidianFeather in AddRulesC.
            // Obelisk further down uses tier 2.
            m["WarpCore"] = Rule(TrophyEarnMetric.PrestigeTier, 3);
            m["Rover"] = Rule(TrophyEarnMetric.GamesLaunched, 150);
            m["SpaceHelmet"] = Rule(TrophyEarnMetric.GamesCompleted, 20);
            m["Webcam"] = Rule(TrophyEarnMetric.GameScore, 2500);
            m["AudioMixer"] = Rule(TrophyEarnMetric.GameScore, 40000);
            m["BoomArm"] = Rule(TrophyEarnMetric.AppHours, 25);
            m["OnAirSign"] = Rule(TrophyEarnMetric.AppHours, 150);
            m["RacingWheel"] = Rule(TrophyEarnMetric.PlaytimeHours, 400);
            m["Turbocharger"] = Rule(TrophyEarnMetric.PlaytimeHours, 800);
            m["Piston"] = Rule(TrophyEarnMetric.GamesLaunched, 250);
            m["TorqueWrench"] = Rule(TrophyEarnMetric.AppHours, 10);
            m["Grimoire"] = Rule(TrophyEarnMetric.AppHours, 35);
            m["Censer"] = Rule(TrophyEarnMetric.Level, 35);
            // Obelisk and ObeliskAward are distinct keys with different metrics: PrestigeTier 2
            // and GlobalRankAtMost 10.
            m["Obelisk"] = Rule(TrophyEarnMetric.PrestigeTier, 2);
            m["EmberCore"] = Rule(TrophyEarnMetric.LifetimeCrSpent, 10000);
            m["FrostShard"] = Rule(TrophyEarnMetric.CreditsHeld, 50000);
            m["VaultDoor"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 100000);
            // ChampionBelt's rank threshold of 25 matches HexMedal in AddRulesC.
            m["ChampionBelt"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 25);
            m["ObeliskAward"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 10);
            m["EngravedPlaque"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 500);
            m["CubeAward"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 100);
            // RankPip and LockerNameplate both use Level 10, the same value as ChevronInsignia in
            // AddRulesA.
            m["RankPip"] = Rule(TrophyEarnMetric.Level, 10);
            m["SealCrest"] = Rule(TrophyEarnMetric.Level, 100);
            m["TeamJersey"] = Rule(TrophyEarnMetric.PlatformsLinked, 3);
            m["StadiumBanner"] = Rule(TrophyEarnMetric.PlatformsLinked, 7);
            m["SupporterScarf"] = Rule(TrophyEarnMetric.PlatformsLinked, 9);
            m["ArenaModel"] = Rule(TrophyEarnMetric.PlatformsLinked, 10);
            m["CaptainArmband"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 50);
            m["LockerNameplate"] = Rule(TrophyEarnMetric.Level, 10);
            m["TeamCrestPlate"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 5);
            // This is the last row of AddRulesB. AddRulesC runs next on the same dictionary.
            m["TicketStub"] = Rule(TrophyEarnMetric.Level, 5);
        }

        /// <summary>
        /// It runs last, so its rows win over any same key set earlier. It also holds the one
        /// NotTracked sentinel row.
        /// </summary>
        static void AddRulesC(Dictionary<string, TrophyEarnCondition> m)
        {
            // ===== Premium tier =================================
            m["LaserModule"] = Rule(TrophyEarnMetric.GamesLaunched, 500);
            // No fill method runs after this one, so for any key it shares with the earlier
            // methods, the metric and threshold set here are what All ends up holding.
            m["AmmoBelt"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 5000);
            m["ChamberFlag"] = Rule(TrophyEarnMetric.PlatformsLinked, 1);
            m["CleaningRod"] = Rule(TrophyEarnMetric.PlaytimeHours, 250);
            m["Bandolier"] = Rule(TrophyEarnMetric.GamesAdded, 750);
            m["ShellCasing"] = Rule(TrophyEarnMetric.GamesLaunched, 1);
            m["WarHammer"] = Rule(TrophyEarnMetric.Level, 60);
            m["BattleAxe"] = Rule(TrophyEarnMetric.GamesCompleted, 75);
            m["Glaive"] = Rule(TrophyEarnMetric.Level, 70);
            m["Sickle"] = Rule(TrophyEarnMetric.GamesCompleted, 100);
            m["Stiletto"] = Rule(TrophyEarnMetric.Level, 30);
            m["ThrowingKnives"] = Rule(TrophyEarnMetric.GamesLaunched, 750);
            m["Pauldron"] = Rule(TrophyEarnMetric.Level, 20);
            m["ExoFrame"] = Rule(TrophyEarnMetric.PlaytimeHours, 500);
            m["PlateCarrier"] = Rule(TrophyEarnMetric.GamesAdded, 300);
            m["Gauntlet"] = Rule(TrophyEarnMetric.GameAchievements, 250);
            m["Greave"] = Rule(TrophyEarnMetric.PlaytimeHours, 750);
            m["Breastplate"] = Rule(TrophyEarnMetric.GameScore, 25000);
            m["KneePad"] = Rule(TrophyEarnMetric.GamesLaunched, 200);
            m["TacticalGoggles"] = Rule(TrophyEarnMetric.PlatformsLinked, 3);
            m["ArmorPlate"] = Rule(TrophyEarnMetric.GameScore, 75000);
            m["Bracer"] = Rule(TrophyEarnMetric.GameAchievements, 750);
            m["Chainmail"] = Rule(TrophyEarnMetric.PlaytimeHours, 1500);
            m["Cuirass"] = Rule(TrophyEarnMetric.Level, 80);
            m["CoinSlot"] = Rule(TrophyEarnMetric.LifetimeCrSpent, 1000);
            m["CassetteTape"] = Rule(TrophyEarnMetric.PlaytimeHours, 50);
            m["LightGun"] = Rule(TrophyEarnMetric.GamesLaunched, 300);
            m["MemoryCard"] = Rule(TrophyEarnMetric.GamesAdded, 400);
            m["VhsTape"] = Rule(TrophyEarnMetric.AppHours, 24);
            m["ArcadeMarquee"] = Rule(TrophyEarnMetric.GameScore, 5000);
            m["PowerBrick"] = Rule(TrophyEarnMetric.AppHours, 72);
            m["RfSwitch"] = Rule(TrophyEarnMetric.PlatformsLinked, 2);
            m["DiscCaddy"] = Rule(TrophyEarnMetric.GamesCompleted, 15);
            m["OrbitalStation"] = Rule(TrophyEarnMetric.PlaytimeHours, 2000);
            m["Thruster"] = Rule(TrophyEarnMetric.GamesLaunched, 1000);
            m["DockingClamp"] = Rule(TrophyEarnMetric.PlatformsLinked, 7);
            m["FuelCell"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 50000);
            m["Telescope"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 1000);
            m["ProbeDrone"] = Rule(TrophyEarnMetric.GamesAdded, 150);
            m["SolarArray"] = Rule(TrophyEarnMetric.AppHours, 168);
            m["Asteroid"] = Rule(TrophyEarnMetric.GameScore, 250000);
            m["NavBeacon"] = Rule(TrophyEarnMetric.Level, 45);
            m["EscapePod"] = Rule(TrophyEarnMetric.PrestigeTier, 4);
            m["StreamDeck"] = Rule(TrophyEarnMetric.GamesLaunched, 400);
            m["ShotgunMic"] = Rule(TrophyEarnMetric.PlaytimeHours, 300);
            m["PopFilter"] = Rule(TrophyEarnMetric.Level, 15);
            m["RingLight"] = Rule(TrophyEarnMetric.GameScore, 15000);
            m["StudioHeadset"] = Rule(TrophyEarnMetric.PlaytimeHours, 400);
            m["GreenScreen"] = Rule(TrophyEarnMetric.GamesAdded, 200);
            m["Teleprompter"] = Rule(TrophyEarnMetric.GameAchievements, 400);
            m["XlrCable"] = Rule(TrophyEarnMetric.PlatformsLinked, 4);
            m["StudioMonitor"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 20000);
            m["ClapperBoard"] = Rule(TrophyEarnMetric.GamesCompleted, 30);
            m["StudioCaptureCard"] = Rule(TrophyEarnMetric.PlaytimeHours, 800);
            m["BrakeDisc"] = Rule(TrophyEarnMetric.GamesLaunched, 150);
            m["RollCage"] = Rule(TrophyEarnMetric.Level, 35);
            m["RacingHelmet"] = Rule(TrophyEarnMetric.GamesCompleted, 40);
            m["GearShifter"] = Rule(TrophyEarnMetric.GamesLaunched, 600);
            m["Tachometer"] = Rule(TrophyEarnMetric.PlaytimeHours, 200);
            m["SlickTire"] = Rule(TrophyEarnMetric.PlaytimeHours, 600);
            m["NitrousBottle"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 10000);
            m["Intercooler"] = Rule(TrophyEarnMetric.GamesAdded, 600);
            m["RacingSeat"] = Rule(TrophyEarnMetric.Level, 65);
            // CheckeredFlag uses GlobalRankAtMost 1, the smallest rank threshold in the tables.
            m["CheckeredFlag"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 1);
            m["PitBoard"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 500);
            m["ExhaustTip"] = Rule(TrophyEarnMetric.GameScore, 40000);
            m["PactSeal"] = Rule(TrophyEarnMetric.PrestigeTier, 6);
            m["RuneStone"] = Rule(TrophyEarnMetric.Level, 90);
            m["ScryingOrb"] = Rule(TrophyEarnMetric.GameAchievements, 1000);
            m["Athame"] = Rule(TrophyEarnMetric.GamesCompleted, 60);
            m["HourglassRelic"] = Rule(TrophyEarnMetric.PlaytimeHours, 3000);
            m["SigilRing"] = Rule(TrophyEarnMetric.PrestigeTier, 7);
            m["BoneTalisman"] = Rule(TrophyEarnMetric.GameScore, 500000);
            m["BlackCandelabrum"] = Rule(TrophyEarnMetric.AppHours, 336);
            m["AlchemyVial"] = Rule(TrophyEarnMetric.LifetimeCrSpent, 25000);
            m["WardPlate"] = Rule(TrophyEarnMetric.PlatformsLinked, 8);
            m["Reliquary"] = Rule(TrophyEarnMetric.PrestigeTier, 8);
            m["InkQuill"] = Rule(TrophyEarnMetric.GamesAdded, 2000);
            m["StormCoil"] = Rule(TrophyEarnMetric.GamesLaunched, 2000);
            m["VortexRing"] = Rule(TrophyEarnMetric.PlaytimeHours, 4000);
            m["EclipseDisc"] = Rule(TrophyEarnMetric.PrestigeTier, 9);
            m["MagmaChunk"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 100000);
            m["TidalOrb"] = Rule(TrophyEarnMetric.GamesAdded, 1500);
            m["PlasmaCell"] = Rule(TrophyEarnMetric.GameScore, 150000);
            m["VoidSliver"] = Rule(TrophyEarnMetric.Level, 120);
            m["SolarPrism"] = Rule(TrophyEarnMetric.LifetimeCrSpent, 50000);
            m["GlacierSpike"] = Rule(TrophyEarnMetric.CreditsHeld, 100000);
            m["ThunderRune"] = Rule(TrophyEarnMetric.GameAchievements, 2000);
            m["DustDevil"] = Rule(TrophyEarnMetric.GamesCompleted, 150);
            m["CinderMote"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 2500);
            m["AuroraPrism"] = Rule(TrophyEarnMetric.Level, 150);
            m["CipherLock"] = Rule(TrophyEarnMetric.CreditsHeld, 10000);
            m["CreditChip"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 500);
            m["BullionBar"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 250000);
            m["SealedBriefcase"] = Rule(TrophyEarnMetric.LifetimeCrSpent, 5000);
            m["BlackKeycard"] = Rule(TrophyEarnMetric.Level, 100);
            m["Strongbox"] = Rule(TrophyEarnMetric.CreditsHeld, 250000);
            m["LedgerBook"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 500000);
            m["CoinStack"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 25000);
            m["GemVial"] = Rule(TrophyEarnMetric.GameScore, 200000);
            m["SafeDial"] = Rule(TrophyEarnMetric.LifetimeCrSpent, 100000);
            m["WaxSeal"] = Rule(TrophyEarnMetric.Level, 110);
            // BondCertificate's 1000000 is the largest LifetimeCrEarned threshold. That ladder
            // starts at OathCoin's 100, further down this method.
            m["BondCertificate"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 1000000);
            m["MintToken"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 1000);
            m["DepositSlot"] = Rule(TrophyEarnMetric.LifetimeCrSpent, 2500);
            m["SteelLaurel"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 50);
            m["PodiumStep"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 250);
            m["HexMedal"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 25);
            m["CrestShield"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 5);
            m["PillarTrophy"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 750);
            m["CrystalSpire"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 2000);
            m["GauntletTrophy"] = Rule(TrophyEarnMetric.GamesCompleted, 200);
            m["BannerRod"] = Rule(TrophyEarnMetric.Level, 75);
            m["MinimalStatuette"] = Rule(TrophyEarnMetric.Level, 85);
            // TierCapstone repeats SovereignCrown's PrestigeTier 10, the highest tier used in
            // these tables.
            m["TierCapstone"] = Rule(TrophyEarnMetric.PrestigeTier, 10);
            m["ArchAward"] = Rule(TrophyEarnMetric.GameScore, 1000000);
            m["ConfettiCannon"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 1);
            // Setup/display-only dressing: deliberately no metric. Call sites
            // skip a condition carrying this sentinel.
            m["TrophyCaseKey"] = TrophyEarnCondition.NotTracked;
            // The NotTracked row above is the only row not made through Rule, so its contents come
            // from TrophyEarnCondition itself. For returns that entry like any other rather than
            // null, so the sentinel check has to happen after the lookup.
            m["RosterPlate"] = Rule(TrophyEarnMetric.PlatformsLinked, 6);
            m["FanFlag"] = Rule(TrophyEarnMetric.Level, 50);
            m["MascotEmblem"] = Rule(TrophyEarnMetric.GamesCompleted, 20);
            m["VictoryBell"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 10);
            m["FranchisePennant"] = Rule(TrophyEarnMetric.GamesAdded, 1200);
            m["Multimeter"] = Rule(TrophyEarnMetric.Level, 5);
            m["SolderingIron"] = Rule(TrophyEarnMetric.PlaytimeHours, 25);
            m["DigitalCaliper"] = Rule(TrophyEarnMetric.GamesAdded, 50);
            m["HexDriverSet"] = Rule(TrophyEarnMetric.GamesLaunched, 25);
            m["ThermalPaste"] = Rule(TrophyEarnMetric.PlaytimeHours, 10);
            m["AntiStaticStrap"] = Rule(TrophyEarnMetric.GamesAdded, 25);
            m["WireStrippers"] = Rule(TrophyEarnMetric.GameAchievements, 25);
            m["FlushCutters"] = Rule(TrophyEarnMetric.GameAchievements, 50);
            m["PrecisionDriver"] = Rule(TrophyEarnMetric.Level, 3);
            // CableTester needs one GamesCompleted, the lowest completion threshold. The
            // completion ladder runs up to GauntletTrophy's 200.
            m["CableTester"] = Rule(TrophyEarnMetric.GamesCompleted, 1);
            m["MagnifierLamp"] = Rule(TrophyEarnMetric.GameAchievements, 1500);
            m["PartsTray"] = Rule(TrophyEarnMetric.GamesAdded, 900);
            m["HeatGun"] = Rule(TrophyEarnMetric.PlaytimeHours, 900);
            m["BenchVise"] = Rule(TrophyEarnMetric.GamesLaunched, 1500);
            m["ChevronBar"] = Rule(TrophyEarnMetric.Level, 5);
            m["Capstone"] = Rule(TrophyEarnMetric.Level, 95);
            m["CommandStar"] = Rule(TrophyEarnMetric.Level, 130);
            m["ServiceBar"] = Rule(TrophyEarnMetric.AppHours, 48);
            m["UnitPatch"] = Rule(TrophyEarnMetric.PlatformsLinked, 9);
            m["ShoulderBoard"] = Rule(TrophyEarnMetric.PrestigeTier, 2);
            m["CollarDevice"] = Rule(TrophyEarnMetric.Level, 12);
            m["OathCoin"] = Rule(TrophyEarnMetric.LifetimeCrEarned, 100);
            m["CampaignRibbon"] = Rule(TrophyEarnMetric.GamesCompleted, 5);
            m["WingsBadge"] = Rule(TrophyEarnMetric.Level, 140);
            // MeritCross's 5000 is the largest GameAchievements threshold. The smallest is
            // WireStrippers' 25.
            m["MeritCross"] = Rule(TrophyEarnMetric.GameAchievements, 5000);
            m["SentinelSigil"] = Rule(TrophyEarnMetric.AppHours, 720);
            m["VanguardCrest"] = Rule(TrophyEarnMetric.Level, 200);
            m["RavenSkull"] = Rule(TrophyEarnMetric.GamesCompleted, 90);
            m["AntlerRack"] = Rule(TrophyEarnMetric.PlaytimeHours, 1200);
            m["CurvedTalon"] = Rule(TrophyEarnMetric.GlobalRankAtMost, 100);
            m["CarapaceShell"] = Rule(TrophyEarnMetric.GamesAdded, 350);
            m["WolfFang"] = Rule(TrophyEarnMetric.GamesCompleted, 10);
            m["SerpentScale"] = Rule(TrophyEarnMetric.GameScore, 300000);
            m["BoarTusk"] = Rule(TrophyEarnMetric.GamesLaunched, 900);
            m["ObsidianFeather"] = Rule(TrophyEarnMetric.PrestigeTier, 3);
            m["ChitinPlate"] = Rule(TrophyEarnMetric.GamesAdded, 800);
            m["SpiralHorn"] = Rule(TrophyEarnMetric.Level, 160);
            m["ClawSet"] = Rule(TrophyEarnMetric.GameAchievements, 3000);
            m["VertebraRelic"] = Rule(TrophyEarnMetric.PlaytimeHours, 5000);
            m["InsectMandible"] = Rule(TrophyEarnMetric.GamesCompleted, 120);
            m["PeltClasp"] = Rule(TrophyEarnMetric.Level, 18);
            // This is the last row written into the table. Once AddRulesC returns, All stores the
            // dictionary in _rules.
            m["BeetleShell"] = Rule(TrophyEarnMetric.GameScore, 400000);
        }

        /// <summary>
        /// The first read fills a new dictionary and caches it. Every later read returns that same
        /// instance without running the fill methods again.
        /// </summary>
        public static IReadOnlyDictionary<string, TrophyEarnCondition> All
        {
            get
            {
                // This is the fast path once the table is built. Because the test is only against
                // null, the table is not rebuilt while _rules holds a value.
                if (_rules != null) return _rules;

                // StringComparer.Ordinal makes lookups case-sensitive and independent of culture,
                // so "dogtags" does not find DogTags.
                var m = new Dictionary<string, TrophyEarnCondition>(StringComparer.Ordinal);
                // The fill methods' notes rely on the order A, B, C. Setting a key again through
                // the indexer replaces the earlier value instead of throwing, so the last method
                // to write a key decides its condition.
                AddRulesA(m);
                AddRulesB(m);
                AddRulesC(m);
                // The field is assigned only after all three fill methods have run, so the getter
                // does not store a partly filled dictionary.
                _rules = m;
                return _rules;
            }
        }

        /// <summary>Static accessor (intentionally NO Localizer usage).</summary>
        public static TrophyEarnCondition For(string artKey)
        {
            // Null, empty and whitespace-only keys return null before All is read, so they never
            // trigger the build.
            if (string.IsNullOrWhiteSpace(artKey)) return null;
            // Only the exact, case-sensitive prefix "Trinket." is removed, and only once.
            // "Trinket.DogTags" becomes "DogTags", but "trinket.DogTags" is looked up unchanged
            // and misses. Surrounding spaces are not trimmed, so " DogTags" also misses.
            var key = artKey.StartsWith("Trinket.", StringComparison.Ordinal)
                ? artKey.Substring("Trinket.".Length)
                : artKey;
            // A key with no row yields null, so a null result means blank input or an unknown key.
            // For example, For("Trinket.HoloCube") strips the prefix, finds HoloCube and returns
            // its Level 15 condition.
            return All.TryGetValue(key, out var c) ? c : null;
        }

        /// <summary>
        /// Number of rule entries whose metric is still unclassified (NotYetTracked).
        /// </summary>
        public static int UntrackedCount
        {
            // The count is recomputed on every read by scanning every entry, so each call costs
            // one pass over the table, and the first call also triggers the build.
            get
            {
                int n = 0;
                // No Rule row in the three fill methods passes NotYetTracked. Only an entry whose
                // condition was made outside Rule, such as the NotTracked sentinel, can add to
                // this count.
                foreach (var kv in All)
                    if (kv.Value.Metric == TrophyEarnMetric.NotYetTracked) n++;
                // The result is 0 when no entry's metric equals NotYetTracked.
                return n;
            }
        }

        // Local structural helpers — keep table rows readable and
        // localisation-free (this file is a pure static bearer of data).
        /// <summary>
        /// Wraps the metric and threshold in a new condition; every row of the three fill methods
        /// uses it.
        /// </summary>
        internal static TrophyEarnCondition Rule(TrophyEarnMetric metric, double threshold) => new TrophyEarnCondition(metric, threshold);
    }
}
