/*
 * Supplies the trophy side of the career profile page view model: fourteen static builders
 * describe themed cabinets of locked trinkets with their unlock wording, and a lazily built
 * collection of six room doors drives a view that shows either the doors or one open room. Opening
 * goes through OpenRoomCommand or OpenRoom, which check the door's availability before setting
 * ActiveRoom, whose setter then raises notifications for every room-derived property. Those
 * properties all read the door that matches _activeRoom. The queue text reads
 * ArtifactOwnershipService.Instance on each access and turns its pending count and next release
 * time into one status line, and RefreshRoomDoors drops the cached doors so the next read rebuilds
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Media;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Career;
using EvmeRen.Services.Career;

namespace EvmeRen.ViewModels.Pages;

public sealed partial class CareerProfilePageViewModel
{
    /// <summary>
    /// Forwards to LocalizationManager.Tr so the door and queue strings below stay short; each call
    /// translates at the moment it runs, so text captured in a stored object keeps the language
    /// that was active when it was built.
    /// </summary>
    private static string Tr(string text) => LocalizationManager.Tr(text);

    /// <summary>
    /// Each builder returns a new cabinet on every call from a title, a flavour line, a shelf
    /// accent colour and a shelf of Locked entries. The requirement wording is only text here;
    /// nothing in this file checks it. Entries keep the order they are passed in, not threshold
    /// order: this shelf has six, with Level 60 before 75 games and Level 30 fifth.
    /// </summary>
    private static TrophyCabinet BuildHeavyArmsCabinet() => new(
        "HEAVY ARMS",
        "Nothing subtle on this shelf.",
        TrophySteel,
        Shelf(
            Locked("War Hammer", "Reach Level 60.", "Trinket.WarHammer", TrophySteel),
            Locked("Battle Axe", "Complete 75 games.", "Trinket.BattleAxe", TrophyRed),
            Locked("Glaive", "Reach Level 70.", "Trinket.Glaive", TrophyViolet),
            Locked("Sickle", "Complete 100 games.", "Trinket.Sickle", TrophyGreen),
            Locked("Stiletto", "Reach Level 30.", "Trinket.Stiletto", TrophySteel),
            Locked("Throwing Knives", "Launch 750 games through EvmeRen.", "Trinket.ThrowingKnives", TrophyBronze)));

    /// <summary>
    /// Twelve entries. The key passed with each entry is "Trinket." plus the display name with
    /// spaces and hyphens removed, so "Exo-Frame" becomes "Trinket.ExoFrame".
    /// </summary>
    private static TrophyCabinet BuildOperatorCabinet() => new(
        "OPERATOR LOADOUT",
        "Everything worn into a long campaign.",
        TrophyBlue,
        Shelf(
            Locked("Pauldron", "Reach Level 20.", "Trinket.Pauldron", TrophySteel),
            Locked("Exo-Frame", "Track 500 hours of playtime.", "Trinket.ExoFrame", TrophyCyan),
            Locked("Plate Carrier", "Add 300 games to your library.", "Trinket.PlateCarrier", TrophyGreen),
            Locked("Gauntlet", "Unlock 250 achievements.", "Trinket.Gauntlet", TrophyBlue),
            Locked("Greave", "Track 750 hours of playtime.", "Trinket.Greave", TrophySteel),
            Locked("Breastplate", "Earn 25,000 GameScore.", "Trinket.Breastplate", TrophyIce),
            Locked("Knee Pad", "Launch 200 games through EvmeRen.", "Trinket.KneePad", TrophyBronze),
            Locked("Tactical Goggles", "Link three platforms.", "Trinket.TacticalGoggles", TrophyCyan),
            Locked("Armor Plate", "Earn 75,000 GameScore.", "Trinket.ArmorPlate", TrophyIce),
            Locked("Bracer", "Unlock 750 achievements.", "Trinket.Bracer", TrophyBlue),
            Locked("Chainmail", "Track 1,500 hours of playtime.", "Trinket.Chainmail", TrophySteel),
            Locked("Cuirass", "Reach Level 80.", "Trinket.Cuirass", TrophyViolet)));

    /// <summary>
    /// Nine entries. Acronyms in a name are written in title case in the key, so "VHS Tape" becomes
    /// "Trinket.VhsTape" and "RF Switch" becomes "Trinket.RfSwitch".
    /// </summary>
    private static TrophyCabinet BuildCartridgeEraCabinet() => new(
        "CARTRIDGE ERA",
        "Hardware that refused to die.",
        TrophyAmber,
        Shelf(
            Locked("Coin Slot", "Spend 1,000 CR in the store.", "Trinket.CoinSlot", TrophyAmber),
            Locked("Cassette Tape", "Track 50 hours of playtime.", "Trinket.CassetteTape", TrophyBronze),
            Locked("Light Gun", "Launch 300 games through EvmeRen.", "Trinket.LightGun", TrophyRed),
            Locked("Memory Card", "Add 400 games to your library.", "Trinket.MemoryCard", TrophySteel),
            Locked("VHS Tape", "Spend one full day inside EvmeRen.", "Trinket.VhsTape", TrophyBronze),
            Locked("Arcade Marquee", "Earn 5,000 GameScore.", "Trinket.ArcadeMarquee", TrophyAmber),
            Locked("Power Brick", "Spend three full days inside EvmeRen.", "Trinket.PowerBrick", TrophySteel),
            Locked("RF Switch", "Link two platforms.", "Trinket.RfSwitch", TrophyBronze),
            Locked("Disc Caddy", "Complete 15 games.", "Trinket.DiscCaddy", TrophyCyan)));

    /// <summary>
    /// Ten entries, mixing playtime, launch, platform, CR, leaderboard, library, GameScore, level
    /// and prestige conditions on a single shelf.
    /// </summary>
    private static TrophyCabinet BuildOrbitCabinet() => new(
        "ORBIT",
        "Built for the distance.",
        TrophyCyan,
        Shelf(
            Locked("Orbital Station", "Track 2,000 hours of playtime.", "Trinket.OrbitalStation", TrophyCyan),
            Locked("Thruster", "Launch 1,000 games through EvmeRen.", "Trinket.Thruster", TrophyRed),
            Locked("Docking Clamp", "Link seven platforms.", "Trinket.DockingClamp", TrophySteel),
            Locked("Fuel Cell", "Earn 50,000 CR.", "Trinket.FuelCell", TrophyGreen),
            Locked("Telescope", "Reach the top 1,000 of any global leaderboard.", "Trinket.Telescope", TrophyIce),
            Locked("Probe Drone", "Add 150 games to your library.", "Trinket.ProbeDrone", TrophyCyan),
            Locked("Solar Array", "Spend seven full days inside EvmeRen.", "Trinket.SolarArray", TrophyAmber),
            Locked("Asteroid", "Earn 250,000 GameScore.", "Trinket.Asteroid", TrophySteel),
            Locked("Nav Beacon", "Reach Level 45.", "Trinket.NavBeacon", TrophyBlue),
            Locked("Escape Pod", "Reach Prestige 4.", "Trinket.EscapePod", TrophyViolet)));

    /// <summary>
    /// Eleven entries. The first and last use the same accent as the cabinet itself, and three of
    /// the eleven are playtime thresholds of 300, 400 and 800 hours.
    /// </summary>
    private static TrophyCabinet BuildControlRoomCabinet() => new(
        "CONTROL ROOM",
        "The desk behind the broadcast.",
        TrophyPink,
        Shelf(
            Locked("Stream Deck", "Launch 400 games through EvmeRen.", "Trinket.StreamDeck", TrophyPink),
            Locked("Shotgun Mic", "Track 300 hours of playtime.", "Trinket.ShotgunMic", TrophySteel),
            Locked("Pop Filter", "Reach Level 15.", "Trinket.PopFilter", TrophySteel),
            Locked("Ring Light", "Earn 15,000 GameScore.", "Trinket.RingLight", TrophyAmber),
            Locked("Studio Headset", "Track 400 hours of playtime.", "Trinket.StudioHeadset", TrophyPink),
            Locked("Green Screen", "Add 200 games to your library.", "Trinket.GreenScreen", TrophyGreen),
            Locked("Teleprompter", "Unlock 400 achievements.", "Trinket.Teleprompter", TrophyBlue),
            Locked("XLR Cable", "Link four platforms.", "Trinket.XlrCable", TrophySteel),
            Locked("Studio Monitor", "Earn 20,000 CR.", "Trinket.StudioMonitor", TrophyGreen),
            Locked("Clapper Board", "Complete 30 games.", "Trinket.ClapperBoard", TrophyBronze),
            Locked("Studio Capture Card", "Track 800 hours of playtime.", "Trinket.StudioCaptureCard", TrophyPink)));

    /// <summary>
    /// Twelve entries. "Finish first on any global leaderboard" appears here for Checkered Flag and
    /// again on the Clubhouse shelf for Confetti Cannon, so a single condition is worded on two
    /// trinkets.
    /// </summary>
    private static TrophyCabinet BuildGarageCabinet() => new(
        "GARAGE",
        "Parts off a machine that was pushed hard.",
        TrophyRed,
        Shelf(
            Locked("Brake Disc", "Launch 150 games through EvmeRen.", "Trinket.BrakeDisc", TrophyRed),
            Locked("Roll Cage", "Reach Level 35.", "Trinket.RollCage", TrophySteel),
            Locked("Racing Helmet", "Complete 40 games.", "Trinket.RacingHelmet", TrophyRed),
            Locked("Gear Shifter", "Launch 600 games through EvmeRen.", "Trinket.GearShifter", TrophySteel),
            Locked("Tachometer", "Track 200 hours of playtime.", "Trinket.Tachometer", TrophyAmber),
            Locked("Slick Tire", "Track 600 hours of playtime.", "Trinket.SlickTire", TrophySteel),
            Locked("Nitrous Bottle", "Earn 10,000 CR.", "Trinket.NitrousBottle", TrophyGreen),
            Locked("Intercooler", "Add 600 games to your library.", "Trinket.Intercooler", TrophyCyan),
            Locked("Racing Seat", "Reach Level 65.", "Trinket.RacingSeat", TrophyViolet),
            Locked("Checkered Flag", "Finish first on any global leaderboard.", "Trinket.CheckeredFlag", TrophyIce),
            Locked("Pit Board", "Reach the top 500 of any global leaderboard.", "Trinket.PitBoard", TrophySteel),
            Locked("Exhaust Tip", "Earn 40,000 GameScore.", "Trinket.ExhaustTip", TrophyBronze)));

    /// <summary>
    /// Twelve entries, including the Prestige 6, 7 and 8 steps. Prestige 6 sits first and Prestige
    /// 8 eleventh, which again shows that shelf order does not follow the thresholds.
    /// </summary>
    private static TrophyCabinet BuildTheOrderCabinet() => new(
        "THE ORDER",
        "Recovered from people who took their record-keeping seriously.",
        TrophyViolet,
        Shelf(
            Locked("Pact Seal", "Reach Prestige 6.", "Trinket.PactSeal", TrophyViolet),
            Locked("Rune Stone", "Reach Level 90.", "Trinket.RuneStone", TrophyViolet),
            Locked("Scrying Orb", "Unlock 1,000 achievements.", "Trinket.ScryingOrb", TrophyBlue),
            Locked("Athame", "Complete 60 games.", "Trinket.Athame", TrophySteel),
            Locked("Hourglass Relic", "Track 3,000 hours of playtime.", "Trinket.HourglassRelic", TrophyAmber),
            Locked("Sigil Ring", "Reach Prestige 7.", "Trinket.SigilRing", TrophyViolet),
            Locked("Bone Talisman", "Earn 500,000 GameScore.", "Trinket.BoneTalisman", TrophySteel),
            Locked("Black Candelabrum", "Spend fourteen full days inside EvmeRen.", "Trinket.BlackCandelabrum", TrophyBronze),
            Locked("Alchemy Vial", "Spend 25,000 CR in the store.", "Trinket.AlchemyVial", TrophyGreen),
            Locked("Ward Plate", "Link eight platforms.", "Trinket.WardPlate", TrophyIce),
            Locked("Reliquary", "Reach Prestige 8.", "Trinket.Reliquary", TrophyViolet),
            Locked("Ink Quill", "Add 2,000 games to your library.", "Trinket.InkQuill", TrophyCyan)));

    /// <summary>
    /// Thirteen entries spanning small and very large targets, from 2,500 CR earned up to Level 150
    /// and 4,000 hours tracked.
    /// </summary>
    private static TrophyCabinet BuildElementsCabinet() => new(
        "ELEMENTS",
        "Contained, mounted, and still not entirely safe.",
        TrophyCyan,
        Shelf(
            Locked("Storm Coil", "Launch 2,000 games through EvmeRen.", "Trinket.StormCoil", TrophyCyan),
            Locked("Vortex Ring", "Track 4,000 hours of playtime.", "Trinket.VortexRing", TrophyIce),
            Locked("Eclipse Disc", "Reach Prestige 9.", "Trinket.EclipseDisc", TrophyViolet),
            Locked("Magma Chunk", "Earn 100,000 CR.", "Trinket.MagmaChunk", TrophyRed),
            Locked("Tidal Orb", "Add 1,500 games to your library.", "Trinket.TidalOrb", TrophyBlue),
            Locked("Plasma Cell", "Earn 150,000 GameScore.", "Trinket.PlasmaCell", TrophyCyan),
            Locked("Void Sliver", "Reach Level 120.", "Trinket.VoidSliver", TrophyViolet),
            Locked("Solar Prism", "Spend 50,000 CR in the store.", "Trinket.SolarPrism", TrophyAmber),
            Locked("Glacier Spike", "Hold 100,000 CR at once.", "Trinket.GlacierSpike", TrophyIce),
            Locked("Thunder Rune", "Unlock 2,000 achievements.", "Trinket.ThunderRune", TrophyBlue),
            Locked("Dust Devil", "Complete 150 games.", "Trinket.DustDevil", TrophyBronze),
            Locked("Cinder Mote", "Earn 2,500 CR.", "Trinket.CinderMote", TrophyRed),
            Locked("Aurora Prism", "Reach Level 150.", "Trinket.AuroraPrism", TrophyViolet)));

    /// <summary>
    /// Fourteen entries that separate CR earned, CR spent in the store and CR held at once as three
    /// different kinds of condition. For example, Credit Chip asks for 500 earned, Deposit Slot for
    /// 2,500 spent and Cipher Lock for 10,000 held.
    /// </summary>
    private static TrophyCabinet BuildVaultFloorCabinet() => new(
        "THE VAULT FLOOR",
        "Everything here is counted twice.",
        TrophySteel,
        Shelf(
            Locked("Cipher Lock", "Hold 10,000 CR at once.", "Trinket.CipherLock", TrophySteel),
            Locked("Credit Chip", "Earn your first 500 CR.", "Trinket.CreditChip", TrophyGreen),
            Locked("Bullion Bar", "Earn 250,000 CR.", "Trinket.BullionBar", TrophySteel),
            Locked("Sealed Briefcase", "Spend 5,000 CR in the store.", "Trinket.SealedBriefcase", TrophyBronze),
            Locked("Black Keycard", "Reach Level 100.", "Trinket.BlackKeycard", TrophyViolet),
            Locked("Strongbox", "Hold 250,000 CR at once.", "Trinket.Strongbox", TrophyIce),
            Locked("Ledger Book", "Earn 500,000 CR.", "Trinket.LedgerBook", TrophySteel),
            Locked("Coin Stack", "Earn 25,000 CR.", "Trinket.CoinStack", TrophyGreen),
            Locked("Gem Vial", "Earn 200,000 GameScore.", "Trinket.GemVial", TrophyCyan),
            Locked("Safe Dial", "Spend 100,000 CR in the store.", "Trinket.SafeDial", TrophyBronze),
            Locked("Wax Seal", "Reach Level 110.", "Trinket.WaxSeal", TrophyViolet),
            Locked("Bond Certificate", "Earn 1,000,000 CR.", "Trinket.BondCertificate", TrophyIce),
            Locked("Mint Token", "Earn 1,000 CR.", "Trinket.MintToken", TrophyBronze),
            Locked("Deposit Slot", "Spend 2,500 CR in the store.", "Trinket.DepositSlot", TrophyGreen)));

    /// <summary>
    /// Eleven entries, most of them leaderboard ranks: top 2,000, 750, 250, 50, 25 and 5, plus
    /// Level, games, Prestige Master and GameScore targets.
    /// </summary>
    private static TrophyCabinet BuildAwardsRoomCabinet() => new(
        "THE AWARDS ROOM",
        "Handed out for finishing ahead of somebody.",
        TrophyIce,
        Shelf(
            Locked("Steel Laurel", "Reach the top 50 of any global leaderboard.", "Trinket.SteelLaurel", TrophyIce),
            Locked("Podium Step", "Reach the top 250 of any global leaderboard.", "Trinket.PodiumStep", TrophySteel),
            Locked("Hex Medal", "Reach the top 25 of any global leaderboard.", "Trinket.HexMedal", TrophyIce),
            Locked("Crest Shield", "Reach the top 5 of any global leaderboard.", "Trinket.CrestShield", TrophyViolet),
            Locked("Pillar Trophy", "Reach the top 750 of any global leaderboard.", "Trinket.PillarTrophy", TrophyBronze),
            Locked("Crystal Spire", "Reach the top 2,000 of any global leaderboard.", "Trinket.CrystalSpire", TrophyCyan),
            Locked("Gauntlet Trophy", "Complete 200 games.", "Trinket.GauntletTrophy", TrophyRed),
            Locked("Banner Rod", "Reach Level 75.", "Trinket.BannerRod", TrophySteel),
            Locked("Minimal Statuette", "Reach Level 85.", "Trinket.MinimalStatuette", TrophySteel),
            Locked("Tier Capstone", "Reach Prestige Master.", "Trinket.TierCapstone", TrophyViolet),
            Locked("Arch Award", "Earn 1,000,000 GameScore.", "Trinket.ArchAward", TrophyIce)));

    /// <summary>
    /// Seven entries, the shortest shelf apart from Heavy Arms. Trophy Case Key is worded as
    /// earning fifty objects, which counts trinkets rather than play.
    /// </summary>
    private static TrophyCabinet BuildClubhouseCabinet() => new(
        "CLUBHOUSE",
        "Kept from nights that went well.",
        TrophyBlue,
        Shelf(
            Locked("Confetti Cannon", "Finish first on any global leaderboard.", "Trinket.ConfettiCannon", TrophyPink),
            Locked("Trophy Case Key", "Earn fifty objects.", "Trinket.TrophyCaseKey", TrophyIce),
            Locked("Roster Plate", "Link six platforms.", "Trinket.RosterPlate", TrophySteel),
            Locked("Fan Flag", "Reach Level 50.", "Trinket.FanFlag", TrophyBlue),
            Locked("Mascot Emblem", "Complete 20 games.", "Trinket.MascotEmblem", TrophyGreen),
            Locked("Victory Bell", "Reach the top 10 of any global leaderboard.", "Trinket.VictoryBell", TrophyIce),
            Locked("Franchise Pennant", "Add 1,200 games to your library.", "Trinket.FranchisePennant", TrophyBlue)));

    /// <summary>
    /// Fourteen entries with the lowest thresholds in the file, such as Level 3, 10 hours and the
    /// first completed game, alongside a few large ones like 1,500 launches.
    /// </summary>
    private static TrophyCabinet BuildBenchCabinet() => new(
        "THE BENCH",
        "Tools off a desk that builds its own machines.",
        TrophyGreen,
        Shelf(
            Locked("Multimeter", "Reach Level 5.", "Trinket.Multimeter", TrophyGreen),
            Locked("Soldering Iron", "Track 25 hours of playtime.", "Trinket.SolderingIron", TrophyRed),
            Locked("Digital Caliper", "Add 50 games to your library.", "Trinket.DigitalCaliper", TrophySteel),
            Locked("Hex Driver Set", "Launch 25 games through EvmeRen.", "Trinket.HexDriverSet", TrophyBronze),
            Locked("Thermal Paste", "Track 10 hours of playtime.", "Trinket.ThermalPaste", TrophyCyan),
            Locked("Anti-Static Strap", "Add 25 games to your library.", "Trinket.AntiStaticStrap", TrophyBlue),
            Locked("Wire Strippers", "Unlock 25 achievements.", "Trinket.WireStrippers", TrophyGreen),
            Locked("Flush Cutters", "Unlock 50 achievements.", "Trinket.FlushCutters", TrophySteel),
            Locked("Precision Driver", "Reach Level 3.", "Trinket.PrecisionDriver", TrophyBronze),
            Locked("Cable Tester", "Complete your first game.", "Trinket.CableTester", TrophyGreen),
            Locked("Magnifier Lamp", "Unlock 1,500 achievements.", "Trinket.MagnifierLamp", TrophyBlue),
            Locked("Parts Tray", "Add 900 games to your library.", "Trinket.PartsTray", TrophySteel),
            Locked("Heat Gun", "Track 900 hours of playtime.", "Trinket.HeatGun", TrophyRed),
            Locked("Bench Vise", "Launch 1,500 games through EvmeRen.", "Trinket.BenchVise", TrophySteel)));

    /// <summary>
    /// Thirteen entries. Chevron Bar repeats the "Reach Level 5." wording that Multimeter uses on
    /// the Bench shelf, and Vanguard Crest's Level 200 is the highest level target in the file.
    /// </summary>
    private static TrophyCabinet BuildCommandCabinet() => new(
        "COMMAND",
        "Rank, marked in metal.",
        TrophyIce,
        Shelf(
            Locked("Chevron Bar", "Reach Level 5.", "Trinket.ChevronBar", TrophyBronze),
            Locked("Capstone", "Reach Level 95.", "Trinket.Capstone", TrophyViolet),
            Locked("Command Star", "Reach Level 130.", "Trinket.CommandStar", TrophyIce),
            Locked("Service Bar", "Spend two full days inside EvmeRen.", "Trinket.ServiceBar", TrophySteel),
            Locked("Unit Patch", "Link nine platforms.", "Trinket.UnitPatch", TrophyBlue),
            Locked("Shoulder Board", "Reach Prestige 2.", "Trinket.ShoulderBoard", TrophyViolet),
            Locked("Collar Device", "Reach Level 12.", "Trinket.CollarDevice", TrophyBronze),
            Locked("Oath Coin", "Earn 100 CR.", "Trinket.OathCoin", TrophyGreen),
            Locked("Campaign Ribbon", "Complete 5 games.", "Trinket.CampaignRibbon", TrophyRed),
            Locked("Wings Badge", "Reach Level 140.", "Trinket.WingsBadge", TrophyIce),
            Locked("Merit Cross", "Unlock 5,000 achievements.", "Trinket.MeritCross", TrophyBlue),
            Locked("Sentinel Sigil", "Spend thirty full days inside EvmeRen.", "Trinket.SentinelSigil", TrophySteel),
            Locked("Vanguard Crest", "Reach Level 200.", "Trinket.VanguardCrest", TrophyViolet)));

    /// <summary>
    /// Fifteen entries, the largest shelf in the file; its Prestige 3 entry fills the gap between
    /// the Prestige 2 and 4 entries on other shelves.
    /// </summary>
    private static TrophyCabinet BuildNaturalHistoryCabinet() => new(
        "NATURAL HISTORY",
        "Collected rather than made.",
        TrophyBronze,
        Shelf(
            Locked("Raven Skull", "Complete 90 games.", "Trinket.RavenSkull", TrophySteel),
            Locked("Antler Rack", "Track 1,200 hours of playtime.", "Trinket.AntlerRack", TrophyBronze),
            Locked("Curved Talon", "Reach the top 100 of any global leaderboard.", "Trinket.CurvedTalon", TrophyIce),
            Locked("Carapace Shell", "Add 350 games to your library.", "Trinket.CarapaceShell", TrophyCyan),
            Locked("Wolf Fang", "Complete 10 games.", "Trinket.WolfFang", TrophyRed),
            Locked("Serpent Scale", "Earn 300,000 GameScore.", "Trinket.SerpentScale", TrophyGreen),
            Locked("Boar Tusk", "Launch 900 games through EvmeRen.", "Trinket.BoarTusk", TrophyBronze),
            Locked("Obsidian Feather", "Reach Prestige 3.", "Trinket.ObsidianFeather", TrophyViolet),
            Locked("Chitin Plate", "Add 800 games to your library.", "Trinket.ChitinPlate", TrophySteel),
            Locked("Spiral Horn", "Reach Level 160.", "Trinket.SpiralHorn", TrophyViolet),
            Locked("Claw Set", "Unlock 3,000 achievements.", "Trinket.ClawSet", TrophyBlue),
            Locked("Vertebra Relic", "Track 5,000 hours of playtime.", "Trinket.VertebraRelic", TrophySteel),
            Locked("Insect Mandible", "Complete 120 games.", "Trinket.InsectMandible", TrophyGreen),
            Locked("Pelt Clasp", "Reach Level 18.", "Trinket.PeltClasp", TrophyBronze),
            Locked("Beetle Shell", "Earn 400,000 GameScore.", "Trinket.BeetleShell", TrophyCyan)));
    /// <summary>
    /// Built once and cached in _trophyRoomDoors. Availability, ArmoryFoundCount and the translated
    /// strings are read only at build time, so they stay fixed until RefreshRoomDoors clears the
    /// cache. The Armory alone passes ArmoryFoundCount and 60 in the slots where the other five
    /// pass 0 and ArtifactsPerRoom, and it has an empty closed-room message where the others carry
    /// text.
    /// </summary>
    public ObservableCollection<TrophyRoomDoor> TrophyRoomDoors => _trophyRoomDoors ??= new ObservableCollection<TrophyRoomDoor>
    {
        new(TrophyRoomId.Armory, Tr("THE ARMORY"), Tr("Modern military hardware, recovered piece by piece."), "TrophyRoom.Armory", RoomArmoryAccent, TrophyRoomAvailability.IsOpen(TrophyRoomId.Armory), ArmoryFoundCount, 60, string.Empty),
        new(TrophyRoomId.VeteransHall, Tr("THE VETERANS' HALL"), Tr("The gear of the last great war, kept the way it was carried."), "TrophyRoom.VeteransHall", RoomVeteransAccent, TrophyRoomAvailability.IsOpen(TrophyRoomId.VeteransHall), 0, ArtifactsPerRoom, Tr("Fifty pieces are still being logged out of the crates. The Veterans' Hall opens once The Armory is fully stocked.")),
        new(TrophyRoomId.Blacksite, Tr("THE BLACKSITE"), Tr("Next-generation hardware that officially does not exist."), "TrophyRoom.Blacksite", RoomBlacksiteAccent, TrophyRoomAvailability.IsOpen(TrophyRoomId.Blacksite), 0, ArtifactsPerRoom, Tr("The program is still classified. The Blacksite opens after The Veterans' Hall.")),
        new(TrophyRoomId.Keep, Tr("THE KEEP"), Tr("Iron, oath and old magic from a hall that remembers."), "TrophyRoom.Keep", RoomKeepAccent, TrophyRoomAvailability.IsOpen(TrophyRoomId.Keep), 0, ArtifactsPerRoom, Tr("The forge is still lit and the hall is not ready for visitors.")),
        new(TrophyRoomId.Observatory, Tr("THE OBSERVATORY"), Tr("Salvage from the long dark, logged and locked down."), "TrophyRoom.Observatory", RoomObservatoryAccent, TrophyRoomAvailability.IsOpen(TrophyRoomId.Observatory), 0, ArtifactsPerRoom, Tr("The salvage manifest is still being written.")),
        new(TrophyRoomId.Arcade, Tr("THE ARCADE"), Tr("Where all of this started. Cabinets, cartridges and quarters."), "TrophyRoom.Arcade", RoomArcadeAccent, TrophyRoomAvailability.IsOpen(TrophyRoomId.Arcade), 0, ArtifactsPerRoom, Tr("The floor is dark and the cabinets are still cold."))
    };
    /// <summary>
    /// Null means the door list is shown. A value means that room is open. Only OpenRoom and
    /// CloseRoom can change it.
    /// </summary>
    public TrophyRoomId? ActiveRoom
    {
        get => _activeRoom;
        private set
        {
            // Returning on an unchanged value stops repeated opens of the same room from
            // re-raising ten notifications.
            if (_activeRoom == value) return;
            _activeRoom = value;
            // Every property named below has no backing field and is computed from _activeRoom, so
            // it has to be notified here. The two queue properties do not depend on the room, but
            // raising them here refreshes their text whenever a room is opened or closed.
            OnChanged(nameof(ActiveRoom));
            OnChanged(nameof(IsShowingDoors));
            OnChanged(nameof(IsShowingRoom));
            OnChanged(nameof(ActiveRoomTitle));
            OnChanged(nameof(ActiveRoomTagline));
            OnChanged(nameof(ActiveRoomCountText));
            OnChanged(nameof(ActiveRoomSetsText));
            OnChanged(nameof(ActiveRoomAccent));
            OnChanged(nameof(HasArtifactsWaiting));
            OnChanged(nameof(ArtifactQueueText));
        }
    }
    /// <summary>
    /// Exactly one of this and IsShowingRoom is true at any time, since both test the same field.
    /// </summary>
    public bool IsShowingDoors => _activeRoom == null;
    public bool IsShowingRoom => _activeRoom != null;
    /// <summary>
    /// Does a linear search of TrophyRoomDoors on each read. This can rebuild the collection if it
    /// was cleared, and it returns null when no room is open or when no door carries that id.
    /// </summary>
    private TrophyRoomDoor? ActiveDoor { get { if (_activeRoom == null) return null; foreach (var door in TrophyRoomDoors) { if (door.RoomId == _activeRoom.Value) return door; } return null; } }
    public string ActiveRoomTitle => ActiveDoor?.Title ?? string.Empty;
    public string ActiveRoomTagline => ActiveDoor?.Tagline ?? string.Empty;
    /// <summary>
    /// The door is looked up twice here, once for the null test and once for CountText; the
    /// translated word is appended after a single space.
    /// </summary>
    public string ActiveRoomCountText => ActiveDoor == null ? string.Empty : $"{ActiveDoor.CountText} {Tr("RECOVERED")}";
    public string ActiveRoomSetsText
    {
        get
        {
            // Sets are tracked only for the Armory, so every other room, and the door list, gets
            // an empty string.
            if (_activeRoom != TrophyRoomId.Armory) return string.Empty;
            // Counts the complete sets, so with 3 of 10 complete the result is "3 / 10 SETS".
            int complete = 0; foreach (var set in ArmorySets) if (set.IsComplete) complete++;
            return $"{complete} / {ArmorySets.Count} {Tr("SETS")}";
        }
    }
    /// <summary>
    /// Falls back to the Armory accent when no room is open or no door matches, so bindings never
    /// receive a missing colour.
    /// </summary>
    public System.Windows.Media.Color ActiveRoomAccent => ActiveDoor?.AccentColor ?? RoomArmoryAccent;

    /// <summary>
    /// Reads the shared service on each access. From this file, only a change to ActiveRoom raises
    /// a notification for it.
    /// </summary>
    public bool HasArtifactsWaiting => ArtifactOwnershipService.Instance.PendingCount > 0;

    public string ArtifactQueueText
    {
        get
        {
            var service = ArtifactOwnershipService.Instance;
            int waiting = service.PendingCount;
            // A pending count of zero or less hides the line completely, matching
            // HasArtifactsWaiting.
            if (waiting <= 0) return string.Empty;

            // One has its own translated phrase, and every other count goes through a template
            // with {0}, so a translation needs both forms.
            string countText = waiting == 1
                ? Tr("1 WAITING TO BE RECOVERED")
                : string.Format(Tr("{0} WAITING TO BE RECOVERED"), waiting);

            // Joins the count and arrival parts with two spaces, a middle dot and two spaces. For
            // example, 3 waiting and 1 hour 25 minutes left gives "3 WAITING TO BE RECOVERED  ·
            // NEXT IN 1H 25M".
            return $"{countText}  ·  {NextArrivalText(service)}";
        }
    }

    /// <summary>
    /// The checks run in a fixed order: an immediate release wins first, then an unknown due time,
    /// then a due time already past, then hours-and-minutes, then minutes only.
    /// </summary>
    private static string NextArrivalText(ArtifactOwnershipService service)
    {
        // The service's own release flag is checked before the clock, so "ARRIVING NOW" shows even
        // if the due time still lies ahead.
        if (service.CanReleaseNow)
        {
            return Tr("ARRIVING NOW");
        }

        // A null due time with items pending yields the vague "on its way" text rather than a
        // countdown.
        var due = service.NextReleaseUtc;
        if (due is null)
        {
            return Tr("NEXT ONE ON ITS WAY");
        }

        // Both sides are UTC, so the difference does not depend on the local time zone.
        var remaining = due.Value - DateTime.UtcNow;
        // A due time at or before now reads as arriving, so the countdown never shows zero or a
        // negative value.
        if (remaining <= TimeSpan.Zero)
        {
            return Tr("ARRIVING NOW");
        }

        // Hours are truncated and Minutes is the 0 to 59 component. For example, 90 minutes gives
        // TotalHours 1.5, so the text reads "NEXT IN 1H 30M".
        if (remaining.TotalHours >= 1)
        {
            // The template is translated before formatting, so a translated text must keep both
            // {0} and {1} placeholders.
            return string.Format(Tr("NEXT IN {0}H {1}M"), (int)remaining.TotalHours, remaining.Minutes);
        }

        // Truncation alone would show 0 for anything under a minute, so the floor of 1 turns 40
        // seconds into "NEXT IN 1M".
        return string.Format(Tr("NEXT IN {0}M"), Math.Max(1, (int)remaining.TotalMinutes));
    }
    /// <summary>
    /// Created once on first read. A door parameter opens its room only when the door is marked
    /// available, and an unavailable door matches neither case, so nothing happens. A bare
    /// TrophyRoomId goes straight to OpenRoom, which checks availability itself, and any other
    /// parameter type is ignored.
    /// </summary>
    public RelayCommand OpenRoomCommand => _openRoomCommand ??= new RelayCommand(parameter => { switch (parameter) { case TrophyRoomDoor door when door.IsAvailable: OpenRoom(door.RoomId); break; case TrophyRoomId roomId: OpenRoom(roomId); break; } });
    /// <summary>
    /// Ignores its parameter and always returns to the door list.
    /// </summary>
    public RelayCommand CloseRoomCommand => _closeRoomCommand ??= new RelayCommand(_ => CloseRoom());
    /// <summary>
    /// Uses the first door with a matching id. An id with no door, or a closed door, leaves
    /// ActiveRoom unchanged.
    /// </summary>
    public void OpenRoom(TrophyRoomId roomId) { foreach (var door in TrophyRoomDoors) { if (door.RoomId != roomId) continue; if (!door.IsAvailable) return; ActiveRoom = roomId; return; } }
    /// <summary>
    /// Setting null shows the doors again and, through the setter, empties the title, tagline,
    /// count and sets texts.
    /// </summary>
    public void CloseRoom() => ActiveRoom = null;
    /// <summary>
    /// Clears the cache and notifies, so bindings read the property again and get a fresh
    /// collection that re-evaluates availability, ArmoryFoundCount and translations. ActiveRoom
    /// stays as it was.
    /// </summary>
    public void RefreshRoomDoors() { _trophyRoomDoors = null; OnChanged(nameof(TrophyRoomDoors)); }
}
