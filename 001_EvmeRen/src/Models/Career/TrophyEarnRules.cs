using System;
using System.Collections.Generic;

namespace EvmeRen.Models.Career
{
    /// <summary>
    /// Maps a trophy key, without the "Trinket." prefix, to the statistic and threshold that earn
    /// it. Thresholds are doubles, so whole-number rows such as 100 are stored as 100.0.
    /// </summary>
    public static class TrophyEarnRules
    {
        /// <summary>
        /// This stays null until All is first read, then holds the full table for the rest of the
        /// process.
        /// </summary>
        static Dictionary<string, TrophyEarnCondition> _rules;

        /// <summary>
        /// Rows here use liq. The order of rows inside a method does not matter unless a key
        /// repeats, in which case the last assignment wins.
        /// </summary>
        static void AddRulesA(Dictionary<string, TrophyEarnCondition> m)
        {
            // ===== Dynasty badges (Apex / epics) =============================
            m["ChampionshipCup"] = liq(TrophyEarnMetric.GlobalRankAtMost, 1);
            m["ChampionshipRing"] = liq(TrophyEarnMetric.GlobalRankAtMost, 3);
            m["TournamentMedal"] = liq(TrophyEarnMetric.GlobalRankAtMost, 100);
            m["MvpStar"] = liq(TrophyEarnMetric.GlobalRankAtMost, 10);
            // A threshold may be shared by several keys. PodiumBlock and ChampionshipRing both
            // need rank 3, and each key still resolves independently.
            m["PodiumBlock"] = liq(TrophyEarnMetric.GlobalRankAtMost, 3);
            m["VictoryLaurel"] = liq(TrophyEarnMetric.GlobalRankAtMost, 250);
            // Section headings group rows by theme, not by metric. A heading does not imply that
            // every row under it uses the same statistic.
            m["TeamPennant"] = liq(TrophyEarnMetric.PlatformsLinked, 4);
            m["BracketPlate"] = liq(TrophyEarnMetric.GlobalRankAtMost, 1000);

            // Prestige trophies (top end).
            m["SovereignCrown"] = liq(TrophyEarnMetric.PrestigeTier, 10);
            m["ArgentCrest"] = liq(TrophyEarnMetric.PrestigeTier, 5);
            m["WarlordChalice"] = liq(TrophyEarnMetric.PrestigeTier, 1);
            m["AscendantWings"] = liq(TrophyEarnMetric.Level, 55);
            m["EclipseSigil"] = liq(TrophyEarnMetric.GameScore, 100000);
            m["TitanCore"] = liq(TrophyEarnMetric.GamesAdded, 500);
            m["OracleMask"] = liq(TrophyEarnMetric.GamesCompleted, 50);
            m["VoidMonolith"] = liq(TrophyEarnMetric.PlaytimeHours, 1000);

            // ===== Tactical: combat/weapons =================================
            m["CombatKnife"] = liq(TrophyEarnMetric.GamesLaunched, 100);
            m["DogTags"] = liq(TrophyEarnMetric.PlatformsLinked, 1);
            m["SkullEmblem"] = liq(TrophyEarnMetric.GamesCompleted, 40);
            m["TacticalHelmet"] = liq(TrophyEarnMetric.GamesLaunched, 60);
            m["FragGrenade"] = liq(TrophyEarnMetric.LifetimeCrEarned, 2500);
            // A threshold of 1 on a count metric makes this reachable after a single game launch.
            m["BrassRound"] = liq(TrophyEarnMetric.GamesLaunched, 1);
            m["ChevronInsignia"] = liq(TrophyEarnMetric.Level, 10);
            m["SpecOpsPatch"] = liq(TrophyEarnMetric.PlatformsLinked, 5);

            // ===== Peripherals / setup =================================
            m["MechKeyboard"] = liq(TrophyEarnMetric.AppHours, 40);
            m["GamingMouse"] = liq(TrophyEarnMetric.AppHours, 15);
            m["GamingHeadset"] = liq(TrophyEarnMetric.PlaytimeHours, 100);
            // A threshold of 1 on LifetimeCrSpent means that any spend at all meets it.
            m["KeycapSet"] = liq(TrophyEarnMetric.LifetimeCrSpent, 1);
            m["CaptureCard"] = liq(TrophyEarnMetric.GameScore, 5000);
            m["UltrawideMonitor"] = liq(TrophyEarnMetric.PlaytimeHours, 300);
            m["MacroDeck"] = liq(TrophyEarnMetric.GamesAdded, 120);
            m["BroadcastMic"] = liq(TrophyEarnMetric.AppHours, 80);

            // ===== PC Parts =================================
            m["GraphicsCard"] = liq(TrophyEarnMetric.PlaytimeHours, 1000);
            m["ProcessorDie"] = liq(TrophyEarnMetric.PlaytimeHours, 600);
            m["MemoryStick"] = liq(TrophyEarnMetric.GamesAdded, 400);
            m["NvmeDrive"] = liq(TrophyEarnMetric.GamesAdded, 600);
            m["LiquidCooler"] = liq(TrophyEarnMetric.PlaytimeHours, 2000);
            m["PowerSupply"] = liq(TrophyEarnMetric.AppHours, 24);
            m["Motherboard"] = liq(TrophyEarnMetric.PlatformsLinked, 10);
            m["CoolingFan"] = liq(TrophyEarnMetric.LifetimeCrSpent, 2000);

            // ===== Grind: more combat & gear =================================
            m["BalisongBlade"] = liq(TrophyEarnMetric.GamesCompleted, 15);
            m["ThrowingStar"] = liq(TrophyEarnMetric.GamesCompleted, 25);
            m["ArmoredGauntlet"] = liq(TrophyEarnMetric.GameAchievements, 100);
            m["TacticalVisor"] = liq(TrophyEarnMetric.GamesLaunched, 300);
            m["ReconDrone"] = liq(TrophyEarnMetric.GamesAdded, 100);
            m["BreachCharge"] = liq(TrophyEarnMetric.GamesCompleted, 10);
            m["SmokeCanister"] = liq(TrophyEarnMetric.GamesLaunched, 120);
            m["WeaponLight"] = liq(TrophyEarnMetric.GamesCompleted, 60);
            m["CircuitMedallion"] = liq(TrophyEarnMetric.GameScore, 15000);
            m["HoloCube"] = liq(TrophyEarnMetric.Level, 15);
            // DataShard and ArmoredGauntlet share the same metric and threshold, so a player who
            // reaches 100 achievements meets both.
            m["DataShard"] = liq(TrophyEarnMetric.GameAchievements, 100);
            m["NeonSkull"] = liq(TrophyEarnMetric.GameAchievements, 500);
            m["GlitchPrism"] = liq(TrophyEarnMetric.Level, 45);
            m["ServerNode"] = liq(TrophyEarnMetric.PlatformsLinked, 6);
            m["FirewallCrest"] = liq(TrophyEarnMetric.PlatformsLinked, 8);
            m["CodeSigil"] = liq(TrophyEarnMetric.Level, 90);
            m["RubyHeart"] = liq(TrophyEarnMetric.LifetimeCrEarned, 1000);
            m["SapphireCore"] = liq(TrophyEarnMetric.CreditsHeld, 25000);
            m["EmeraldFacet"] = liq(TrophyEarnMetric.GameScore, 10000);
            m["BrilliantDiamond"] = liq(TrophyEarnMetric.GameScore, 50000);
            m["ObsidianShard"] = liq(TrophyEarnMetric.Level, 25);
            m["AmethystGeode"] = liq(TrophyEarnMetric.Level, 40);
            m["OpalDrop"] = liq(TrophyEarnMetric.GameAchievements, 500);
            m["PrismStone"] = liq(TrophyEarnMetric.GameAchievements, 1500);
            m["VaultHourglass"] = liq(TrophyEarnMetric.PlaytimeHours, 100);
            m["FoundersIngot"] = liq(TrophyEarnMetric.AppHours, 5);
            m["TitaniumBand"] = liq(TrophyEarnMetric.AppHours, 500);
            m["RunePlate"] = liq(TrophyEarnMetric.GamesAdded, 50);
            m["PhoenixQuill"] = liq(TrophyEarnMetric.AppHours, 120);
            m["MasterKey"] = liq(TrophyEarnMetric.GameScore, 100000);
            m["SeersLens"] = liq(TrophyEarnMetric.AppHours, 200);
            m["SigilAmulet"] = liq(TrophyEarnMetric.Level, 50);
            m["NeonBunnyMedallion"] = liq(TrophyEarnMetric.PlatformsLinked, 5);
            // This needs the same rank 1 as ChampionshipCup. Keys are not required to have
            // distinct conditions.
            m["ApexNeonTrophy"] = liq(TrophyEarnMetric.GlobalRankAtMost, 1);
            m["RgbHexCore"] = liq(TrophyEarnMetric.LifetimeCrEarned, 10000);
        }

        /// <summary>
        /// Rows here use lir. This method runs after AddRulesA, so any key it shares with that
        /// method overrides it.
        /// </summary>
        static void AddRulesB(Dictionary<string, TrophyEarnCondition> m)
        {
            // ===== Mid tier ramp =================================
            m["RifleScope"] = lir(TrophyEarnMetric.PlaytimeHours, 100);
            m["RedDotSight"] = lir(TrophyEarnMetric.GamesLaunched, 50);
            m["Suppressor"] = lir(TrophyEarnMetric.GamesLaunched, 400);
            m["HolographicSight"] = lir(TrophyEarnMetric.GameAchievements, 300);
            m["ExtendedMag"] = lir(TrophyEarnMetric.GamesAdded, 250);
            m["DrumMag"] = lir(TrophyEarnMetric.GamesAdded, 1000);
            m["Bipod"] = lir(TrophyEarnMetric.PlaytimeHours, 200);
            m["AngledForegrip"] = lir(TrophyEarnMetric.PlatformsLinked, 5);
            m["MuzzleBrake"] = lir(TrophyEarnMetric.LifetimeCrEarned, 25000);
            m["Katana"] = lir(TrophyEarnMetric.GamesCompleted, 30);
            m["Machete"] = lir(TrophyEarnMetric.GamesCompleted, 25);
            m["Tomahawk"] = lir(TrophyEarnMetric.GamesAdded, 200);
            m["Kukri"] = lir(TrophyEarnMetric.GamesCompleted, 50);
            m["Karambit"] = lir(TrophyEarnMetric.GamesCompleted, 90);
            m["Balisong"] = lir(TrophyEarnMetric.GamesCompleted, 120);
            m["CombatDagger"] = lir(TrophyEarnMetric.PlatformsLinked, 5);
            m["Cleaver"] = lir(TrophyEarnMetric.GamesAdded, 150);
            m["Falchion"] = lir(TrophyEarnMetric.Level, 40);
            m["RiotShield"] = lir(TrophyEarnMetric.GamesAdded, 80);
            m["GasMask"] = lir(TrophyEarnMetric.GamesAdded, 100);
            m["BallisticHelmet"] = lir(TrophyEarnMetric.AppHours, 60);
            m["GameCartridge"] = lir(TrophyEarnMetric.GamesAdded, 25);
            m["ArcadeJoystick"] = lir(TrophyEarnMetric.GamesLaunched, 40);
            m["ArcadeToken"] = lir(TrophyEarnMetric.GameAchievements, 50);
            m["CrtMonitor"] = lir(TrophyEarnMetric.PlaytimeHours, 50);
            m["FloppyDisk"] = lir(TrophyEarnMetric.GamesAdded, 15);
            m["RetroGamepad"] = lir(TrophyEarnMetric.PlatformsLinked, 2);
            m["Starship"] = lir(TrophyEarnMetric.PlaytimeHours, 2500);
            m["Satellite"] = lir(TrophyEarnMetric.AppHours, 300);
            m["WarpCore"] = lir(TrophyEarnMetric.PrestigeTier, 3);
            m["Rover"] = lir(TrophyEarnMetric.GamesLaunched, 150);
            m["SpaceHelmet"] = lir(TrophyEarnMetric.GamesCompleted, 20);
            m["Webcam"] = lir(TrophyEarnMetric.GameScore, 2500);
            m["AudioMixer"] = lir(TrophyEarnMetric.GameScore, 40000);
            m["BoomArm"] = lir(TrophyEarnMetric.AppHours, 25);
            m["OnAirSign"] = lir(TrophyEarnMetric.AppHours, 150);
            m["RacingWheel"] = lir(TrophyEarnMetric.PlaytimeHours, 400);
            m["Turbocharger"] = lir(TrophyEarnMetric.PlaytimeHours, 800);
            m["Piston"] = lir(TrophyEarnMetric.GamesLaunched, 250);
            m["TorqueWrench"] = lir(TrophyEarnMetric.AppHours, 10);
            m["Grimoire"] = lir(TrophyEarnMetric.AppHours, 35);
            m["Censer"] = lir(TrophyEarnMetric.Level, 35);
            m["Obelisk"] = lir(TrophyEarnMetric.PrestigeTier, 2);
            m["EmberCore"] = lir(TrophyEarnMetric.LifetimeCrSpent, 10000);
            m["FrostShard"] = lir(TrophyEarnMetric.CreditsHeld, 50000);
            m["VaultDoor"] = lir(TrophyEarnMetric.LifetimeCrEarned, 100000);
            m["ChampionBelt"] = lir(TrophyEarnMetric.GlobalRankAtMost, 25);
            m["ObeliskAward"] = lir(TrophyEarnMetric.GlobalRankAtMost, 10);
            m["EngravedPlaque"] = lir(TrophyEarnMetric.GlobalRankAtMost, 500);
            m["CubeAward"] = lir(TrophyEarnMetric.GlobalRankAtMost, 100);
            m["RankPip"] = lir(TrophyEarnMetric.Level, 10);
            // Level thresholds across the three tables range from 3 up to 200, at VanguardCrest.
            // Nothing here caps the level a row may ask for.
            m["SealCrest"] = lir(TrophyEarnMetric.Level, 100);
            m["TeamJersey"] = lir(TrophyEarnMetric.PlatformsLinked, 3);
            m["StadiumBanner"] = lir(TrophyEarnMetric.PlatformsLinked, 7);
            m["SupporterScarf"] = lir(TrophyEarnMetric.PlatformsLinked, 9);
            m["ArenaModel"] = lir(TrophyEarnMetric.PlatformsLinked, 10);
            m["CaptainArmband"] = lir(TrophyEarnMetric.GlobalRankAtMost, 50);
            m["LockerNameplate"] = lir(TrophyEarnMetric.Level, 10);
            m["TeamCrestPlate"] = lir(TrophyEarnMetric.GlobalRankAtMost, 5);
            m["TicketStub"] = lir(TrophyEarnMetric.Level, 5);
        }

        /// <summary>
        /// Rows here use lis. It runs last, so its rows win over any same key set earlier. It also
        /// holds the one NotTracked sentinel row.
        /// </summary>
        static void AddRulesC(Dictionary<string, TrophyEarnCondition> m)
        {
            // ===== Premium tier =================================
            m["LaserModule"] = lis(TrophyEarnMetric.GamesLaunched, 500);
            m["AmmoBelt"] = lis(TrophyEarnMetric.LifetimeCrEarned, 5000);
            m["ChamberFlag"] = lis(TrophyEarnMetric.PlatformsLinked, 1);
            m["CleaningRod"] = lis(TrophyEarnMetric.PlaytimeHours, 250);
            m["Bandolier"] = lis(TrophyEarnMetric.GamesAdded, 750);
            m["ShellCasing"] = lis(TrophyEarnMetric.GamesLaunched, 1);
            m["WarHammer"] = lis(TrophyEarnMetric.Level, 60);
            m["BattleAxe"] = lis(TrophyEarnMetric.GamesCompleted, 75);
            m["Glaive"] = lis(TrophyEarnMetric.Level, 70);
            m["Sickle"] = lis(TrophyEarnMetric.GamesCompleted, 100);
            m["Stiletto"] = lis(TrophyEarnMetric.Level, 30);
            m["ThrowingKnives"] = lis(TrophyEarnMetric.GamesLaunched, 750);
            m["Pauldron"] = lis(TrophyEarnMetric.Level, 20);
            m["ExoFrame"] = lis(TrophyEarnMetric.PlaytimeHours, 500);
            m["PlateCarrier"] = lis(TrophyEarnMetric.GamesAdded, 300);
            m["Gauntlet"] = lis(TrophyEarnMetric.GameAchievements, 250);
            m["Greave"] = lis(TrophyEarnMetric.PlaytimeHours, 750);
            m["Breastplate"] = lis(TrophyEarnMetric.GameScore, 25000);
            m["KneePad"] = lis(TrophyEarnMetric.GamesLaunched, 200);
            m["TacticalGoggles"] = lis(TrophyEarnMetric.PlatformsLinked, 3);
            m["ArmorPlate"] = lis(TrophyEarnMetric.GameScore, 75000);
            m["Bracer"] = lis(TrophyEarnMetric.GameAchievements, 750);
            m["Chainmail"] = lis(TrophyEarnMetric.PlaytimeHours, 1500);
            m["Cuirass"] = lis(TrophyEarnMetric.Level, 80);
            m["CoinSlot"] = lis(TrophyEarnMetric.LifetimeCrSpent, 1000);
            m["CassetteTape"] = lis(TrophyEarnMetric.PlaytimeHours, 50);
            m["LightGun"] = lis(TrophyEarnMetric.GamesLaunched, 300);
            m["MemoryCard"] = lis(TrophyEarnMetric.GamesAdded, 400);
            m["VhsTape"] = lis(TrophyEarnMetric.AppHours, 24);
            m["ArcadeMarquee"] = lis(TrophyEarnMetric.GameScore, 5000);
            m["PowerBrick"] = lis(TrophyEarnMetric.AppHours, 72);
            m["RfSwitch"] = lis(TrophyEarnMetric.PlatformsLinked, 2);
            m["DiscCaddy"] = lis(TrophyEarnMetric.GamesCompleted, 15);
            m["OrbitalStation"] = lis(TrophyEarnMetric.PlaytimeHours, 2000);
            m["Thruster"] = lis(TrophyEarnMetric.GamesLaunched, 1000);
            m["DockingClamp"] = lis(TrophyEarnMetric.PlatformsLinked, 7);
            m["FuelCell"] = lis(TrophyEarnMetric.LifetimeCrEarned, 50000);
            m["Telescope"] = lis(TrophyEarnMetric.GlobalRankAtMost, 1000);
            m["ProbeDrone"] = lis(TrophyEarnMetric.GamesAdded, 150);
            m["SolarArray"] = lis(TrophyEarnMetric.AppHours, 168);
            m["Asteroid"] = lis(TrophyEarnMetric.GameScore, 250000);
            m["NavBeacon"] = lis(TrophyEarnMetric.Level, 45);
            m["EscapePod"] = lis(TrophyEarnMetric.PrestigeTier, 4);
            m["StreamDeck"] = lis(TrophyEarnMetric.GamesLaunched, 400);
            m["ShotgunMic"] = lis(TrophyEarnMetric.PlaytimeHours, 300);
            m["PopFilter"] = lis(TrophyEarnMetric.Level, 15);
            m["RingLight"] = lis(TrophyEarnMetric.GameScore, 15000);
            m["StudioHeadset"] = lis(TrophyEarnMetric.PlaytimeHours, 400);
            m["GreenScreen"] = lis(TrophyEarnMetric.GamesAdded, 200);
            m["Teleprompter"] = lis(TrophyEarnMetric.GameAchievements, 400);
            m["XlrCable"] = lis(TrophyEarnMetric.PlatformsLinked, 4);
            m["StudioMonitor"] = lis(TrophyEarnMetric.LifetimeCrEarned, 20000);
            m["ClapperBoard"] = lis(TrophyEarnMetric.GamesCompleted, 30);
            m["StudioCaptureCard"] = lis(TrophyEarnMetric.PlaytimeHours, 800);
            m["BrakeDisc"] = lis(TrophyEarnMetric.GamesLaunched, 150);
            m["RollCage"] = lis(TrophyEarnMetric.Level, 35);
            m["RacingHelmet"] = lis(TrophyEarnMetric.GamesCompleted, 40);
            m["GearShifter"] = lis(TrophyEarnMetric.GamesLaunched, 600);
            m["Tachometer"] = lis(TrophyEarnMetric.PlaytimeHours, 200);
            m["SlickTire"] = lis(TrophyEarnMetric.PlaytimeHours, 600);
            m["NitrousBottle"] = lis(TrophyEarnMetric.LifetimeCrEarned, 10000);
            m["Intercooler"] = lis(TrophyEarnMetric.GamesAdded, 600);
            m["RacingSeat"] = lis(TrophyEarnMetric.Level, 65);
            m["CheckeredFlag"] = lis(TrophyEarnMetric.GlobalRankAtMost, 1);
            m["PitBoard"] = lis(TrophyEarnMetric.GlobalRankAtMost, 500);
            m["ExhaustTip"] = lis(TrophyEarnMetric.GameScore, 40000);
            m["PactSeal"] = lis(TrophyEarnMetric.PrestigeTier, 6);
            m["RuneStone"] = lis(TrophyEarnMetric.Level, 90);
            m["ScryingOrb"] = lis(TrophyEarnMetric.GameAchievements, 1000);
            m["Athame"] = lis(TrophyEarnMetric.GamesCompleted, 60);
            m["HourglassRelic"] = lis(TrophyEarnMetric.PlaytimeHours, 3000);
            m["SigilRing"] = lis(TrophyEarnMetric.PrestigeTier, 7);
            m["BoneTalisman"] = lis(TrophyEarnMetric.GameScore, 500000);
            m["BlackCandelabrum"] = lis(TrophyEarnMetric.AppHours, 336);
            m["AlchemyVial"] = lis(TrophyEarnMetric.LifetimeCrSpent, 25000);
            m["WardPlate"] = lis(TrophyEarnMetric.PlatformsLinked, 8);
            m["Reliquary"] = lis(TrophyEarnMetric.PrestigeTier, 8);
            m["InkQuill"] = lis(TrophyEarnMetric.GamesAdded, 2000);
            m["StormCoil"] = lis(TrophyEarnMetric.GamesLaunched, 2000);
            m["VortexRing"] = lis(TrophyEarnMetric.PlaytimeHours, 4000);
            m["EclipseDisc"] = lis(TrophyEarnMetric.PrestigeTier, 9);
            m["MagmaChunk"] = lis(TrophyEarnMetric.LifetimeCrEarned, 100000);
            m["TidalOrb"] = lis(TrophyEarnMetric.GamesAdded, 1500);
            m["PlasmaCell"] = lis(TrophyEarnMetric.GameScore, 150000);
            m["VoidSliver"] = lis(TrophyEarnMetric.Level, 120);
            m["SolarPrism"] = lis(TrophyEarnMetric.LifetimeCrSpent, 50000);
            m["GlacierSpike"] = lis(TrophyEarnMetric.CreditsHeld, 100000);
            m["ThunderRune"] = lis(TrophyEarnMetric.GameAchievements, 2000);
            m["DustDevil"] = lis(TrophyEarnMetric.GamesCompleted, 150);
            m["CinderMote"] = lis(TrophyEarnMetric.LifetimeCrEarned, 2500);
            m["AuroraPrism"] = lis(TrophyEarnMetric.Level, 150);
            m["CipherLock"] = lis(TrophyEarnMetric.CreditsHeld, 10000);
            m["CreditChip"] = lis(TrophyEarnMetric.LifetimeCrEarned, 500);
            m["BullionBar"] = lis(TrophyEarnMetric.LifetimeCrEarned, 250000);
            m["SealedBriefcase"] = lis(TrophyEarnMetric.LifetimeCrSpent, 5000);
            m["BlackKeycard"] = lis(TrophyEarnMetric.Level, 100);
            m["Strongbox"] = lis(TrophyEarnMetric.CreditsHeld, 250000);
            m["LedgerBook"] = lis(TrophyEarnMetric.LifetimeCrEarned, 500000);
            m["CoinStack"] = lis(TrophyEarnMetric.LifetimeCrEarned, 25000);
            m["GemVial"] = lis(TrophyEarnMetric.GameScore, 200000);
            m["SafeDial"] = lis(TrophyEarnMetric.LifetimeCrSpent, 100000);
            m["WaxSeal"] = lis(TrophyEarnMetric.Level, 110);
            // This is the largest LifetimeCrEarned threshold in the table, at 1,000,000. The value
            // is held as a double, so it is represented exactly.
            m["BondCertificate"] = lis(TrophyEarnMetric.LifetimeCrEarned, 1000000);
            m["MintToken"] = lis(TrophyEarnMetric.LifetimeCrEarned, 1000);
            m["DepositSlot"] = lis(TrophyEarnMetric.LifetimeCrSpent, 2500);
            m["SteelLaurel"] = lis(TrophyEarnMetric.GlobalRankAtMost, 50);
            m["PodiumStep"] = lis(TrophyEarnMetric.GlobalRankAtMost, 250);
            m["HexMedal"] = lis(TrophyEarnMetric.GlobalRankAtMost, 25);
            m["CrestShield"] = lis(TrophyEarnMetric.GlobalRankAtMost, 5);
            m["PillarTrophy"] = lis(TrophyEarnMetric.GlobalRankAtMost, 750);
            m["CrystalSpire"] = lis(TrophyEarnMetric.GlobalRankAtMost, 2000);
            m["GauntletTrophy"] = lis(TrophyEarnMetric.GamesCompleted, 200);
            m["BannerRod"] = lis(TrophyEarnMetric.Level, 75);
            m["MinimalStatuette"] = lis(TrophyEarnMetric.Level, 85);
            // TierCapstone and SovereignCrown both need PrestigeTier 10, the highest prestige
            // threshold used in the table.
            m["TierCapstone"] = lis(TrophyEarnMetric.PrestigeTier, 10);
            m["ArchAward"] = lis(TrophyEarnMetric.GameScore, 1000000);
            m["ConfettiCannon"] = lis(TrophyEarnMetric.GlobalRankAtMost, 1);
            // Setup/display-only dressing: deliberately no metric. Call sites
            // skip a condition carrying this sentinel.
            m["TrophyCaseKey"] = TrophyEarnCondition.NotTracked;
            // Rows after the sentinel are unaffected by it. The sentinel applies to its own key
            // only.
            m["RosterPlate"] = lis(TrophyEarnMetric.PlatformsLinked, 6);
            m["FanFlag"] = lis(TrophyEarnMetric.Level, 50);
            m["MascotEmblem"] = lis(TrophyEarnMetric.GamesCompleted, 20);
            m["VictoryBell"] = lis(TrophyEarnMetric.GlobalRankAtMost, 10);
            m["FranchisePennant"] = lis(TrophyEarnMetric.GamesAdded, 1200);
            m["Multimeter"] = lis(TrophyEarnMetric.Level, 5);
            m["SolderingIron"] = lis(TrophyEarnMetric.PlaytimeHours, 25);
            m["DigitalCaliper"] = lis(TrophyEarnMetric.GamesAdded, 50);
            m["HexDriverSet"] = lis(TrophyEarnMetric.GamesLaunched, 25);
            m["ThermalPaste"] = lis(TrophyEarnMetric.PlaytimeHours, 10);
            m["AntiStaticStrap"] = lis(TrophyEarnMetric.GamesAdded, 25);
            m["WireStrippers"] = lis(TrophyEarnMetric.GameAchievements, 25);
            m["FlushCutters"] = lis(TrophyEarnMetric.GameAchievements, 50);
            m["PrecisionDriver"] = lis(TrophyEarnMetric.Level, 3);
            m["CableTester"] = lis(TrophyEarnMetric.GamesCompleted, 1);
            m["MagnifierLamp"] = lis(TrophyEarnMetric.GameAchievements, 1500);
            m["PartsTray"] = lis(TrophyEarnMetric.GamesAdded, 900);
            m["HeatGun"] = lis(TrophyEarnMetric.PlaytimeHours, 900);
            m["BenchVise"] = lis(TrophyEarnMetric.GamesLaunched, 1500);
            m["ChevronBar"] = lis(TrophyEarnMetric.Level, 5);
            m["Capstone"] = lis(TrophyEarnMetric.Level, 95);
            m["CommandStar"] = lis(TrophyEarnMetric.Level, 130);
            m["ServiceBar"] = lis(TrophyEarnMetric.AppHours, 48);
            m["UnitPatch"] = lis(TrophyEarnMetric.PlatformsLinked, 9);
            m["ShoulderBoard"] = lis(TrophyEarnMetric.PrestigeTier, 2);
            m["CollarDevice"] = lis(TrophyEarnMetric.Level, 12);
            m["OathCoin"] = lis(TrophyEarnMetric.LifetimeCrEarned, 100);
            m["CampaignRibbon"] = lis(TrophyEarnMetric.GamesCompleted, 5);
            m["WingsBadge"] = lis(TrophyEarnMetric.Level, 140);
            m["MeritCross"] = lis(TrophyEarnMetric.GameAchievements, 5000);
            m["SentinelSigil"] = lis(TrophyEarnMetric.AppHours, 720);
            m["VanguardCrest"] = lis(TrophyEarnMetric.Level, 200);
            m["RavenSkull"] = lis(TrophyEarnMetric.GamesCompleted, 90);
            m["AntlerRack"] = lis(TrophyEarnMetric.PlaytimeHours, 1200);
            m["CurvedTalon"] = lis(TrophyEarnMetric.GlobalRankAtMost, 100);
            m["CarapaceShell"] = lis(TrophyEarnMetric.GamesAdded, 350);
            m["WolfFang"] = lis(TrophyEarnMetric.GamesCompleted, 10);
            m["SerpentScale"] = lis(TrophyEarnMetric.GameScore, 300000);
            m["BoarTusk"] = lis(TrophyEarnMetric.GamesLaunched, 900);
            m["ObsidianFeather"] = lis(TrophyEarnMetric.PrestigeTier, 3);
            m["ChitinPlate"] = lis(TrophyEarnMetric.GamesAdded, 800);
            m["SpiralHorn"] = lis(TrophyEarnMetric.Level, 160);
            m["ClawSet"] = lis(TrophyEarnMetric.GameAchievements, 3000);
            // This is the largest PlaytimeHours threshold, at 5000, compared with 1000 for
            // VoidMonolith and GraphicsCard.
            m["VertebraRelic"] = lis(TrophyEarnMetric.PlaytimeHours, 5000);
            m["InsectMandible"] = lis(TrophyEarnMetric.GamesCompleted, 120);
            m["PeltClasp"] = lis(TrophyEarnMetric.Level, 18);
            m["BeetleShell"] = lis(TrophyEarnMetric.GameScore, 400000);
        }

        /// <summary>
        /// This is the single source every lookup and count goes through. For and UntrackedCount
        /// both read it, so the first call to either one triggers the build.
        /// </summary>
        public static IReadOnlyDictionary<string, TrophyEarnCondition> All
        {
            get
            {
                // The table is built on the first read and cached. Every later read returns that
                // same dictionary instance without rebuilding.
                if (_rules != null) return _rules;

                // Ordinal comparison makes every lookup exact and case-sensitive, so table keys
                // must match the art key's spelling and casing exactly.
                var m = new Dictionary<string, TrophyEarnCondition>(StringComparer.Ordinal);
                // The three fill methods run in this fixed order and assign through the indexer.
                // If a key is repeated, the later row silently replaces the earlier one instead of
                // throwing. A row added to AddRulesA therefore loses to the same key in AddRulesB
                // or AddRulesC.
                AddRulesA(m);
                AddRulesB(m);
                AddRulesC(m);
                // The field is set only after all three fill methods have finished, so the cached
                // table is never exposed half-filled through this path.
                _rules = m;
                return _rules;
            }
        }

        /// <summary>Static accessor (intentionally NO Localizer usage).</summary>
        public static TrophyEarnCondition For(string artKey)
        {
            // Null, empty or whitespace-only keys return null rather than throwing. Callers must
            // treat null as "no rule", the same result an unknown key gives.
            if (string.IsNullOrWhiteSpace(artKey)) return null;
            // Only one leading "Trinket." is removed, and the match is ordinal and case-sensitive.
            // "Trinket.Katana" becomes "Katana", but "trinket.Katana" is looked up unchanged and
            // misses. "Trinket." alone becomes an empty key, which no row uses, so it returns
            // null.
            var key = artKey.StartsWith("Trinket.", StringComparison.Ordinal)
                ? artKey.Substring("Trinket.".Length)
                : artKey;
            // A missing key gives null, not a default condition, so a trophy with no row is
            // indistinguishable from a blank key.
            return All.TryGetValue(key, out var c) ? c : null;
        }

        /// <summary>
        /// Number of rule entries whose metric is still unclassified (NotYetTracked).
        /// </summary>
        public static int UntrackedCount
        {
            get
            {
                // This counts only rows whose metric is NotYetTracked. The TrophyCaseKey row is
                // set to the NotTracked sentinel rather than built with a metric here, so this
                // count does not decide whether that row is included.
                int n = 0;
                // Each access walks the whole table, so the cost grows with the number of rows. It
                // is computed fresh every time rather than cached.
                foreach (var kv in All)
                    if (kv.Value.Metric == TrophyEarnMetric.NotYetTracked) n++;
                return n;
            }
        }

        // Local structural helpers — keep table rows readable and
        // localisation-free (this file is a pure static bearer of data).
        internal static TrophyEarnCondition liq(TrophyEarnMetric metric, double threshold) => new TrophyEarnCondition(metric, threshold);
        /// <summary>
        /// liq, lir and lis are identical: each wraps the metric and threshold in a new condition.
        /// Which one a row uses changes nothing at runtime and only marks which fill method the row
        /// sits in.
        /// </summary>
        internal static TrophyEarnCondition lir(TrophyEarnMetric metric, double threshold) => new TrophyEarnCondition(metric, threshold);
        internal static TrophyEarnCondition lis(TrophyEarnMetric metric, double threshold) => new TrophyEarnCondition(metric, threshold);
    }
}
