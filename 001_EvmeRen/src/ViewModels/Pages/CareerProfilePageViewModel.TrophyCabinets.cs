/*
 * Drives the trophy side of the career profile page: equipping a profile theme through the server,
 * building accent brushes, and assembling the trophy cabinets, room totals and showcase shelves
 * that the page binds to. A theme equip waits for the server's answer. Only on success does it
 * record the activity, nudge achievement progress and run Apply on the UI dispatcher thread.
 * Cabinets are built lazily on first read, after the earn evaluator has been given a snapshot of
 * the current profile values, because each trinket slot reads its earned state from that evaluator
 * while it is being built. The first two cabinets feed the hero corner displays and the rest are
 * copied into the grid list. The found and total texts are recomputed from the open room doors on
 * each read.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Models;
using EvmeRen.Models.Career;
using EvmeRen.Services.Career;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Pages;

public sealed partial class CareerProfilePageViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Puts the chosen theme on (paid or in-loop ones belong to their owner). The choice only counts
    /// once the server has recorded it, so the profile, the hub and the leaderboard never drift apart.
    /// </summary>
    private async Task EquipThemeAsync(ThemePickerItem? item)
    {
        // A null selection does nothing and leaves the current status text as it was.
        if (item is null) return;

        // Locked themes never reach the server; the status text explains the gate instead, so
        // RequiredPrestige 3 reads as unlocking at Prestige 3, while 0 falls back to the plain
        // locked message.
        if (!item.IsUnlocked)
        {
            ThemePickerStatus = item.RequiredPrestige > 0
                ? string.Format(L("This theme unlocks at Prestige {0}. Keep playing and prestige to unlock it."), item.RequiredPrestige)
                : L("This theme is locked.");
            return;
        }
        // Choosing the theme already worn just closes the picker, skipping a server round trip
        // that would change nothing.
        if (item.IsEquipped) { CloseThemePicker(); return; }

        try
        {
            // The service is resolved on every call from the app's service provider; if the
            // provider or the registration is missing, the player gets a message instead of an
            // exception.
            var svc = App.Services?.GetService<EvmeRen.Services.Profile.ThemeService>();
            if (svc is null) { ThemePickerStatus = L("Profile themes are unavailable right now."); return; }

            // Nothing local changes until this result comes back Ok, which keeps the equipped
            // theme in step with what the server has recorded.
            var result = await svc.EquipAsync(item.Key);
            if (!result.Ok)
            {
                // A refused equip maps the error code to player copy and stops here, so no
                // activity is recorded, no achievement refresh fires and Apply does not run.
                ThemePickerStatus = FriendlyThemeError(result.Error, item);
                return;
            }

            // Only reached after a successful equip, so the activity feed lists themes that were
            // actually applied.
            EvmeRen.Services.Server.ActivityEvents.RecordThemeApplied(item.DisplayName);

            // The "Seasonal Star" achievement keys off the LIVE catalog origin, which is NOT contained
            // in the profile snapshot the server echoes back - so EquipAsync's in-place cache update on
            // the achievements thin slice is a no-op and the progress bar would never read 1/1. Firing
            // the refresh here closes that gap. Best-effort.
            try { EvmeRen.Services.Career.AchievementProgressSignals.ThemeApplied(); } catch { }

            // Apply touches UI state, so it runs directly when already on the dispatcher thread
            // and is otherwise marshalled there with a blocking Invoke, meaning this method waits
            // until Apply has finished.
            if (_ui.CheckAccess()) Apply(); else _ui.Invoke((Action)Apply);
        }
        catch { ThemePickerStatus = L("We couldn't apply that theme. Please try again."); }
    }

    /// <summary>Turns a server error code into copy a player can act on.</summary>
    private string FriendlyThemeError(string? code, ThemePickerItem item)
    {
        // Null or unrecognised codes fall through to the generic retry message; prestige_too_low
        // reuses the wording of the local lock check so both paths read alike.
        return code switch
        {
            "prestige_too_low" => item.RequiredPrestige > 0
                ? string.Format(L("This theme unlocks at Prestige {0}. Keep playing and prestige to unlock it."), item.RequiredPrestige)
                : L("This theme is locked."),
            "not_signed_in" => L("Please sign in to change your profile theme."),
            "unknown_theme" => L("That theme isn't available."),
            "network" => L("We couldn't reach the server. Please check your connection and try again."),
            _ => L("We couldn't apply that theme. Please try again.")
        };
    }

    /// <summary>
    /// Builds the frozen accent brush: a factor above 1 lifts each channel towards white,
    /// a factor below 1 darkens it.
    /// </summary>
    private static Brush BuildAccentBrush(string? hex, double factor)
    {
        Color c;
        // A null, blank or unparsable hex falls back to the same green, written out as bytes in
        // the catch so both fallback paths give the same colour.
        try { c = (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(hex) ? "#00C853" : hex); }
        catch { c = Color.FromRgb(0x00, 0xC8, 0x53); }

        // Factors within 0.001 of 1 leave the colour untouched, so rounding noise in a near-1
        // factor does not shift the channels.
        if (Math.Abs(factor - 1.0) > 0.001)
        {
            // Lightening moves each channel part of its distance to 255, while darkening scales
            // it: the fallback green (0,200,83) at 1.2 becomes (51,211,117), and at 0.5 becomes
            // (0,100,41) because the byte cast drops the fraction of 41.5.
            c = factor > 1
                ? Color.FromRgb(Lift(c.R, factor), Lift(c.G, factor), Lift(c.B, factor))
                : Color.FromRgb(
                    (byte)(c.R * factor),
                    (byte)(c.G * factor),
                    (byte)(c.B * factor));
        }

        var brush = new SolidColorBrush(c);
        // Freezing makes the brush immutable, which lets WPF share it and read it from threads
        // other than the one that created it.
        brush.Freeze();
        return brush;
    }

    /// <summary>Push a channel towards white by <c>factor</c>, never past 255.</summary>
    private static byte Lift(byte v, double factor)
    {
        // Adds (factor - 1) of the gap to white; for example v=200 at factor 1.2 gives 200 +
        // 55*0.2 = 211.
        var lifted = v + (255 - v) * (factor - 1);
        // Factors above 2 overshoot white, for example v=100 at factor 3 gives 410, so the clamp
        // caps it at 255 before the byte cast.
        return (byte)Math.Clamp(lifted, 0, 255);
    }

    // The two hero cases keep indices 0/1 (the two corner display cases); the rest live in their own grid tile.
    public ObservableCollection<TrophyCabinet> TrophyCabinets
    {
        get
        {
            // Built once and cached in _trophyCabinets; later reads return the same collection,
            // and its slots keep the earned state they had when they were built.
            if (_trophyCabinets != null) return _trophyCabinets;
            // Measured trinkets resolve against the live profile snapshot.
            TrophyObjectEarnEvaluator.SetSnapshot(BuildEarnSnapshot());
            // Must run after SetSnapshot, since each slot asks the evaluator about its key during
            // construction.
            _trophyCabinets = BuildAllCabinets();
            return _trophyCabinets;
        }
    }

    /// <summary>
    /// Earns/refreshes the trinkets from the profile saved on this device. No-op for a genuinely empty
    /// profile, so a fresh signup can't pre-award.
    /// </summary>
    public void EvaluateObjectAwards()
    {
        // Any failure while reading the profile or evaluating is swallowed, so a trophy problem
        // cannot break the caller.
        try
        {
            var snap = BuildEarnSnapshot();
            // A profile counts as ready when any of level, games added, app hours or playtime
            // hours is positive; a fresh account with all four at zero returns here before the
            // evaluator receives a snapshot.
            bool profileReady = snap.Level > 0 || snap.GamesAdded > 0 || snap.AppHours > 0 || snap.PlaytimeHours > 0;
            if (!profileReady) return;
            // The snapshot is handed over before Evaluate runs, so the award service judges
            // against current values.
            TrophyObjectEarnEvaluator.SetSnapshot(snap);
            TrophyObjectAwardService.Instance.Evaluate();
        }
        catch { }
    }

    /// <summary>Live snapshot of the card profile the trophy gates read, for the award service.</summary>
    private TrophyEarnSnapshot BuildEarnSnapshot()
    {
        // Linked platforms are counted from the connection cards' current state; a card in any
        // other state adds nothing.
        int platformsLinked = 0;
        foreach (var card in ConnectionPlatforms) if (card.State == PlatformCardState.Linked) platformsLinked++;
        // Arguments are positional, so their order must match the TrophyEarnSnapshot constructor;
        // app time is converted from minutes to hours here, so 90 minutes becomes 1.5.
        return new TrophyEarnSnapshot(
            Level, PrestigeTier, TotalGamesAdded, GamesLaunched, BacklogCompleted,
            TotalPlaytimeHours, TimeInAppMinutes / 60.0, LifetimeCrEarned, LifetimeCrSpent, Cr, AllTimeGameScore,
            platformsLinked, LifetimeGameAchievements, GlobalRank);
    }

    /// <summary>
    /// The order of this list matters. Honors lands at index 0 and Legends at index 1, which the
    /// hero properties read, and each later entry becomes a grid cabinet in the same order: 33 of
    /// the 35 listed.
    /// </summary>
    private static ObservableCollection<TrophyCabinet> BuildAllCabinets() => new()
    {
        BuildHonorsCabinet(), BuildLegendsCabinet(), BuildTacticalCabinet(), BuildBattleStationCabinet(),
        BuildSiliconCabinet(), BuildArsenalCabinet(), BuildCyberCabinet(), BuildGemsCabinet(),
        BuildVaultCabinet(), BuildNeonCabinet(), BuildMarksmanCabinet(), BuildEdgedCabinet(),
        BuildFieldArmorCabinet(), BuildArcadeCabinet(), BuildDeepSpaceCabinet(), BuildStudioCabinet(),
        BuildPitLaneCabinet(), BuildArcaneCabinet(), BuildSilverwareCabinet(), BuildTeamColorsCabinet(),
        BuildSidearmCabinet(), BuildHeavyArmsCabinet(), BuildOperatorCabinet(), BuildCartridgeEraCabinet(),
        BuildOrbitCabinet(), BuildControlRoomCabinet(), BuildGarageCabinet(), BuildTheOrderCabinet(),
        BuildElementsCabinet(), BuildVaultFloorCabinet(), BuildAwardsRoomCabinet(), BuildClubhouseCabinet(),
        BuildBenchCabinet(), BuildCommandCabinet(), BuildNaturalHistoryCabinet()
    };

    // The two hero corner displays - indices 0/1.
    public TrophyCabinet TrophyHeroLeftCabinet => TrophyCabinets[0];
    /// <summary>
    /// Both hero properties index into TrophyCabinets, so reading either one triggers the lazy
    /// build if it has not happened yet.
    /// </summary>
    public TrophyCabinet TrophyHeroRightCabinet => TrophyCabinets[1];

    // Every other cabinet, arranged into the third "cabinets" tile.
    public ObservableCollection<TrophyCabinet> TrophyGridCabinets
    {
        get
        {
            // Cached after the first read; it copies references from index 2 onward once, so the
            // grid holds the same cabinet objects as TrophyCabinets but sees no later additions to
            // it.
            if (_trophyGridCabinets != null) return _trophyGridCabinets;
            _trophyGridCabinets = new ObservableCollection<TrophyCabinet>();
            for (int i = 2; i < TrophyCabinets.Count; i++) _trophyGridCabinets.Add(TrophyCabinets[i]);
            return _trophyGridCabinets;
        }
    }

    // Backs the found / total summary and the remaining count.
    public string TrophyTotalCountText
    {
        get
        {
            // Recomputed on every read from the room doors, so nothing here is cached between
            // reads.
            var (earned, total) = OpenRoomTotals();
            return earned + " / " + total;
        }
    }

    public string TrophyRemainingText
    {
        get
        {
            var (earned, total) = OpenRoomTotals();
            // Clamped at zero so a found count above the total never shows a negative number.
            int left = total - earned;
            if (left < 0) left = 0;
            return left + " " + Tr("STILL OUT THERE");
        }
    }

    // Sums the found / total counts over the rooms that are open.
    private (int Earned, int Total) OpenRoomTotals()
    {
        int earned = 0, total = 0;
        // Only available doors contribute; for example doors at 3 of 8 open, 5 of 8 open and 2 of
        // 8 closed give (8, 16), shown as "8 / 16" with 8 remaining.
        foreach (var door in TrophyRoomDoors)
        {
            if (!door.IsAvailable) continue;            // a closed room does not count
            earned += door.FoundCount;
            total += door.TotalCount;
        }
        return (earned, total);
    }

    // ---- ACHIEVEMENT SHOWCASE ---------------------------------------------
    // Three showcase shelves (achievements, challenges, ranks), each holding three slots.
    // Each shelf starts with empty slots; LoadShowcaseAsync fills them.
    public ObservableCollection<TrophyShowcaseSlot> ShowcaseAchievements =>
        _showcaseAchievements ??= NewShowcaseShelf(ShowcaseSlotKind.Achievement);

    /// <summary>
    /// Like the achievements shelf, created on first read through ??= and reused on every later
    /// read.
    /// </summary>
    public ObservableCollection<TrophyShowcaseSlot> ShowcaseChallenges =>
        _showcaseChallenges ??= NewShowcaseShelf(ShowcaseSlotKind.Challenge);

    public ObservableCollection<TrophyShowcaseSlot> ShowcaseRanks =>
        _showcaseRanks ??= NewShowcaseShelf(ShowcaseSlotKind.LeaderboardRank);

    private ObservableCollection<TrophyShowcaseSlot> NewShowcaseShelf(ShowcaseSlotKind kind)
    {
        var shelf = new ObservableCollection<TrophyShowcaseSlot>();
        // Three placeholder slots of the shelf's kind go in first, so bindings have something to
        // show while the load runs.
        for (int i = 0; i < 3; i++) shelf.Add(EmptyShowcaseSlot(kind));
        // Started without awaiting, so the shelf is returned straight away and filled in when the
        // load completes.
        LoadShowcaseAsync();
        return shelf;
    }

    /// <summary>
    /// Wraps the given slots in an observable collection, keeping the order they were passed in.
    /// </summary>
    private static ObservableCollection<TrophyTrinketSlot> Shelf(params TrophyTrinketSlot[] slots) => new(slots);

    /// <summary>
    /// Every trinket factory below ends up here, so earned state always comes from
    /// TrophyObjectEarnEvaluator for the given key, never from which factory a cabinet happens to
    /// use.
    /// </summary>
    private static TrophyTrinketSlot Measured(string name, string detail, string key, Color glow, bool secret)
    {
        // Whether the trinket is earned comes from the earn evaluator's current snapshot.
        bool seedEarned = TrophyObjectEarnEvaluator.IsEarned(key);

        // A SECRET the player has not earned hides BOTH the name and the description, so the case reads as
        // empty rather than spoiling the find.
        if (secret && !seedEarned)
        {
            // The real name and detail are dropped; the key and glow are kept so the slot still
            // maps to its trinket, with earned false and secret true.
            return new TrophyTrinketSlot(
                "???",
                "A secret object. Keep exploring EvmeRen to uncover it.",
                "Undiscovered",
                key,
                false,
                true,
                glow);
        }

        // Non-secret slots always show their real copy; an earned secret also reaches this line
        // and keeps its secret flag.
        return new TrophyTrinketSlot(name, detail, seedEarned ? "Earned" : "Not yet earned",
            key, seedEarned, secret, glow);
    }

    /// <summary>
    /// This goes through the evaluator just as Locked does, so a slot built with Earned shows as
    /// not yet earned until the evaluator reports its key.
    /// </summary>
    private static TrophyTrinketSlot Earned(string name, string detail, string date, string key, Color glow) =>
        Measured(name, detail, key, glow, false);

    /// <summary>
    /// Likewise, a Locked slot shows as earned as soon as the evaluator reports its key.
    /// </summary>
    private static TrophyTrinketSlot Locked(string name, string detail, string key, Color glow) =>
        Measured(name, detail, key, glow, false);

    // A secret with its own copy, shown once earned; until then it reads as redacted.
    private static TrophyTrinketSlot SecretFound(string name, string detail, string date, string key, Color glow) =>
        Measured(name, detail, key, glow, secret: true);

    // A secret slot. Two arities:
    //   key only    -> the generic "Hidden Find" copy.
    //   name+detail -> its own copy, shown once earned.
    private static TrophyTrinketSlot SecretHidden(string key, Color glow)
    {
        // All generic hidden finds share this copy, which only appears once the key is earned;
        // before that, Measured shows the ??? placeholder.
        return Measured("Hidden Find", "A secret object, uncovered by exploring EvmeRen.", key, glow, secret: true);
    }

    /// <summary>
    /// Same path as SecretFound: secret is true, so the given name and detail stay hidden until the
    /// key is earned.
    /// </summary>
    private static TrophyTrinketSlot SecretHidden(string name, string detail, string key, Color glow) =>
        Measured(name, detail, key, glow, secret: true);


    /// <summary>
    /// Each builder passes title, subtitle, accent colour and a shelf. The key string, not the
    /// display name, is what the evaluator looks up, so rewording a trinket's text leaves its
    /// earned state alone, while changing a key changes which entry it reads.
    /// </summary>
    private static TrophyCabinet BuildHonorsCabinet() => new("LEADERBOARD HONORS", "Earned by where you finish against the world.", TrophyIce, Shelf(
        Locked("Championship Cup", "Reach #1 on any global leaderboard.", "Trinket.ChampionshipCup", TrophyIce),
        Locked("Champion's Ring", "Take first place on three different leaderboards.", "Trinket.ChampionshipRing", TrophyIce),
        Earned("Tournament Medal", "Place in the top 100 of any global leaderboard.", "07/14/2026", "Trinket.TournamentMedal", TrophyBronze),
        Earned("MVP Star", "Hold a top-3 position for a full week.", "06/02/2026", "Trinket.MvpStar", TrophyIce),
        Locked("Podium Block", "Finish in the top 3 of any global leaderboard.", "Trinket.PodiumBlock", TrophySteel),
        Earned("Victory Laurel", "Climb 50 places on a single leaderboard.", "05/21/2026", "Trinket.VictoryLaurel", TrophySteel),
        Locked("Squad Pennant", "Out-rank ten friends on the same board.", "Trinket.TeamPennant", TrophyBlue),
        Locked("Bracket Plate", "Appear on ten different leaderboards at once.", "Trinket.BracketPlate", TrophySteel)));

    /// <summary>
    /// Slot glow colours are set per slot and can differ from the cabinet accent; Argent Crest
    /// glows steel inside a violet cabinet.
    /// </summary>
    private static TrophyCabinet BuildLegendsCabinet() => new("LEGENDARY RELICS", "The rarest pieces in the collection.", TrophyViolet, Shelf(
        Locked("Sovereign Crown", "Reach Prestige Master.", "Trinket.SovereignCrown", TrophyViolet),
        Locked("Argent Crest", "Reach Prestige 5.", "Trinket.ArgentCrest", TrophySteel),
        Locked("Warlord's Chalice", "Reach Prestige 1.", "Trinket.WarlordChalice", TrophyViolet),
        Earned("Ascendant Wings", "Reach Level 55.", "07/28/2026", "Trinket.AscendantWings", TrophyIce),
        Locked("Eclipse Sigil", "Earn 100,000 GameScore.", "Trinket.EclipseSigil", TrophyViolet),
        Locked("Titan Core", "Own 500 games across all ten platforms.", "Trinket.TitanCore", TrophyCyan),
        Earned("Oracle Mask", "Complete 50 games.", "06/30/2026", "Trinket.OracleMask", TrophyBlue),
        Locked("Void Monolith", "Log 1,000 tracked hours.", "Trinket.VoidMonolith", TrophyViolet)));

    /// <summary>
    /// Several keys do not echo the display name, for example Death's Head reads
    /// Trinket.SkullEmblem, so match slots by key rather than by name.
    /// </summary>
    private static TrophyCabinet BuildTacticalCabinet() => new("TACTICAL KIT", "Earned by getting in and playing.", TrophyGreen, Shelf(
        Earned("Combat Knife", "Launch 100 game sessions through EvmeRen.", "05/02/2026", "Trinket.CombatKnife", TrophySteel),
        Earned("Dog Tags", "Link your first platform account.", "03/11/2026", "Trinket.DogTags", TrophySteel),
        Locked("Death's Head", "Finish a game at 100% completion.", "Trinket.SkullEmblem", TrophyRed),
        Earned("Breacher Helmet", "Play 25 different games.", "06/12/2026", "Trinket.TacticalHelmet", TrophyGreen),
        Locked("Frag Grenade", "Earn 500 CR in a single day.", "Trinket.FragGrenade", TrophyGreen),
        Earned("Brass Round", "Launch your very first game through EvmeRen.", "03/09/2026", "Trinket.BrassRound", TrophyBronze),
        Earned("Sergeant Chevrons", "Reach Level 10.", "03/24/2026", "Trinket.ChevronInsignia", TrophySteel),
        Locked("Spec-Ops Patch", "Link five platform accounts.", "Trinket.SpecOpsPatch", TrophyGreen)));

    private static TrophyCabinet BuildBattleStationCabinet() => new("BATTLE STATION", "Earned by making the app and the rig your own.", TrophyPink, Shelf(
        Earned("Mechanical Keyboard", "Set up your keyboard controls.", "04/18/2026", "Trinket.MechKeyboard", TrophyPink),
        Earned("Gaming Mouse", "Customize your accent color.", "03/15/2026", "Trinket.GamingMouse", TrophyPink),
        Earned("Gaming Headset", "Log 100 tracked hours.", "05/30/2026", "Trinket.GamingHeadset", TrophyBlue),
        Locked("Doubleshot Keycap", "Buy your first item from the store.", "Trinket.KeycapSet", TrophyPink),
        Locked("Capture Card", "Share a card from any page.", "Trinket.CaptureCard", TrophyCyan),
        Locked("Ultrawide Monitor", "Get your rig onto the Best Rig leaderboard.", "Trinket.UltrawideMonitor", TrophyBlue),
        Earned("Macro Deck", "Pin ten games to your library.", "06/22/2026", "Trinket.MacroDeck", TrophyPink),
        Locked("Broadcast Mic", "Turn on the in-game overlay.", "Trinket.BroadcastMic", TrophyAmber)));

    /// <summary>
    /// Shelf sizes vary by cabinet: this one holds eight, Field Armor and Neon three, Marksman's
    /// Kit and Edged Steel nine.
    /// </summary>
    private static TrophyCabinet BuildSiliconCabinet() => new("SILICON", "Earned by what you built and what it can do.", TrophyCyan, Shelf(
        Locked("Flagship GPU", "Place in the top 100 of the Best Rig leaderboard.", "Trinket.GraphicsCard", TrophyCyan),
        Earned("Processor Die", "Register your rig's hardware.", "04/02/2026", "Trinket.ProcessorDie", TrophyCyan),
        Earned("Memory Stick", "Run EvmeRen on 32 GB of memory or more.", "04/02/2026", "Trinket.MemoryStick", TrophyBlue),
        Locked("NVMe Drive", "Keep 1 TB of games installed at once.", "Trinket.NvmeDrive", TrophySteel),
        Locked("Liquid Cooler", "Play a four-hour session in one sitting.", "Trinket.LiquidCooler", TrophyIce),
        Earned("Power Supply", "Keep EvmeRen running for 24 hours total.", "04/26/2026", "Trinket.PowerSupply", TrophyGreen),
        Locked("Motherboard", "Add games from all ten platforms.", "Trinket.Motherboard", TrophyCyan),
        Locked("RGB Fan", "Own five store backgrounds.", "Trinket.CoolingFan", TrophyPink)));

    /// <summary>
    /// This Balisong uses Trinket.BalisongBlade while Edged Steel's uses Trinket.Balisong, so the
    /// two slots are looked up independently.
    /// </summary>
    private static TrophyCabinet BuildArsenalCabinet() => new("ARSENAL", "Earned the hard way, one run at a time.", TrophyRed, Shelf(
        Locked("Balisong", "Set a personal best on any speedrun.", "Trinket.BalisongBlade", TrophyRed),
        Locked("Throwing Star", "Beat your own record three times over.", "Trinket.ThrowingStar", TrophySteel),
        Earned("Armored Gauntlet", "Unlock 100 achievements.", "06/08/2026", "Trinket.ArmoredGauntlet", TrophySteel),
        Locked("Tactical Visor", "Finish a run without a single reset.", "Trinket.TacticalVisor", TrophyIce),
        Earned("Recon Drone", "Add 100 games to your library.", "05/14/2026", "Trinket.ReconDrone", TrophyGreen),
        Locked("Breach Charge", "Clear ten games out of your backlog.", "Trinket.BreachCharge", TrophyRed),
        Earned("Smoke Canister", "Play a game you had not touched in a year.", "07/06/2026", "Trinket.SmokeCanister", TrophyAmber),
        Locked("Weapon Light", "Finish a game you had abandoned.", "Trinket.WeaponLight", TrophyAmber)));

    // All secret slots: each stays redacted until its trinket is earned.
    private static TrophyCabinet BuildCyberCabinet() => new("CYBERTECH", "Hidden finds. Nothing here is announced.", TrophyCyan, Shelf(
        SecretFound("Circuit Medallion", "Found a hidden easter egg.", "07/03/2026", "Trinket.CircuitMedallion", TrophyGreen),
        SecretHidden("Trinket.HoloCube", TrophyCyan),
        SecretHidden("Trinket.DataShard", TrophyViolet),
        SecretFound("Neon Skull", "Found a hidden easter egg.", "06/18/2026", "Trinket.NeonSkull", TrophyPink),
        SecretHidden("Trinket.GlitchPrism", TrophyCyan),
        SecretHidden("Trinket.ServerNode", TrophyBlue),
        SecretHidden("Trinket.FirewallCrest", TrophyGreen),
        SecretHidden("Trinket.CodeSigil", TrophyCyan)));

    /// <summary>
    /// Level thresholds recur across cabinets under separate keys, such as Level 40 here and in
    /// Edged Steel, so each slot is resolved on its own key.
    /// </summary>
    private static TrophyCabinet BuildGemsCabinet() => new("GEMSTONES", "Cut from milestones worth showing off.", TrophyBlue, Shelf(
        Earned("Ruby Heart", "Earn your first 1,000 CR.", "03/15/2026", "Trinket.RubyHeart", TrophyRed),
        Locked("Sapphire Core", "Bank 25,000 CR.", "Trinket.SapphireCore", TrophyBlue),
        Earned("Emerald Facet", "Earn 10,000 GameScore.", "05/19/2026", "Trinket.EmeraldFacet", TrophyGreen),
        Locked("Brilliant Diamond", "Earn 50,000 GameScore.", "Trinket.BrilliantDiamond", TrophyIce),
        Earned("Obsidian Shard", "Reach Level 25.", "05/04/2026", "Trinket.ObsidianShard", TrophyViolet),
        Locked("Amethyst Geode", "Reach Level 40.", "Trinket.AmethystGeode", TrophyViolet),
        Locked("Opal Drop", "Unlock 500 achievements.", "Trinket.OpalDrop", TrophyCyan),
        Locked("Prism Stone", "Earn an achievement on every linked platform.", "Trinket.PrismStone", TrophyIce)));

    /// <summary>
    /// Every slot here resolves its earned state when the cabinet is built, so a new evaluator
    /// snapshot after the first TrophyCabinets read does not show in these slots.
    /// </summary>
    private static TrophyCabinet BuildVaultCabinet() => new("THE VAULT", "Long-haul relics. These take real time.", TrophySteel, Shelf(
        Earned("Vault Hourglass", "Log 100 tracked hours.", "04/29/2026", "Trinket.VaultHourglass", TrophyAmber),
        Earned("Founder's Ingot", "Join during the beta.", "03/09/2026", "Trinket.FoundersIngot", TrophySteel),
        Locked("Titanium Band", "Stay with EvmeRen for a full year.", "Trinket.TitaniumBand", TrophySteel),
        Locked("Rune Plate", "Sync a retro library.", "Trinket.RunePlate", TrophyGreen),
        Earned("Phoenix Quill", "Play past midnight.", "05/09/2026", "Trinket.PhoenixQuill", TrophyAmber),
        Locked("Master Key", "Unlock every trinket in one cabinet.", "Trinket.MasterKey", TrophyIce),
        Locked("Seer's Lens", "Read your yearly career recap.", "Trinket.SeersLens", TrophyBlue),
        Locked("Sigil Amulet", "Reach Level 50.", "Trinket.SigilAmulet", TrophyViolet)));

    // Neon Bunny Medallion is a secret that keeps its own copy once earned.
    private static TrophyCabinet BuildNeonCabinet() => new("NEON", "Loud, rare, and worth the hunt.", TrophyPink, Shelf(
        SecretHidden("Neon Bunny Medallion", "Link five of your ten platforms.", "Trinket.NeonBunnyMedallion", TrophyPink),
        Locked("Apex Trophy", "Win first place on a leaderboard three times.", "Trinket.ApexNeonTrophy", TrophyPink),
        Earned("Hex Core", "Earn CR on ten different days.", "06/27/2026", "Trinket.RgbHexCore", TrophyGreen)));

    /// <summary>
    /// Shelves are not padded to a fixed size, so the view receives exactly the nine slots listed
    /// here.
    /// </summary>
    private static TrophyCabinet BuildMarksmanCabinet() => new("MARKSMAN'S KIT", "Precision hardware, earned the hard way.", TrophyGreen, Shelf(
        Earned("Rifle Scope", "Track 100 hours in shooters.", "07/09/2026", "Trinket.RifleScope", TrophyGreen),
        Earned("Red Dot Sight", "Launch 50 games from EvmeRen.", "05/17/2026", "Trinket.RedDotSight", TrophyRed),
        Locked("Suppressor", "Play 25 sessions with the overlay hidden.", "Trinket.Suppressor", TrophySteel),
        Locked("Holographic Sight", "Complete 100 achievements in one game.", "Trinket.HolographicSight", TrophyCyan),
        Earned("Extended Mag", "Add 250 games to the library.", "06/11/2026", "Trinket.ExtendedMag", TrophyGreen),
        Locked("Drum Mag", "Add 1,000 games to the library.", "Trinket.DrumMag", TrophyGreen),
        Locked("Bipod", "Log a single session over six hours.", "Trinket.Bipod", TrophySteel),
        Earned("Angled Foregrip", "Link five of the ten platforms.", "04/28/2026", "Trinket.AngledForegrip", TrophyBlue),
        Locked("Muzzle Brake", "Earn 25,000 CR from playtime.", "Trinket.MuzzleBrake", TrophyGreen)));

    private static TrophyCabinet BuildEdgedCabinet() => new("EDGED STEEL", "Forged pieces for the ones who finish what they start.", TrophySteel, Shelf(
        Earned("Katana", "Finish a game without dropping it.", "07/22/2026", "Trinket.Katana", TrophySteel),
        Locked("Machete", "Clear 25 games from the backlog.", "Trinket.Machete", TrophyGreen),
        Locked("Tomahawk", "Uninstall 50 finished games.", "Trinket.Tomahawk", TrophyBronze),
        Earned("Kukri", "Complete a game in under four hours.", "06/18/2026", "Trinket.Kukri", TrophySteel),
        Locked("Karambit", "Beat a personal speedrun record.", "Trinket.Karambit", TrophyPink),
        Locked("Balisong", "Set a verified speedrun time.", "Trinket.Balisong", TrophyPink),
        Earned("Combat Dagger", "Play on all ten platforms in one month.", "05/30/2026", "Trinket.CombatDagger", TrophyRed),
        Locked("Cleaver", "Hide 100 games from the library view.", "Trinket.Cleaver", TrophySteel),
        Locked("Falchion", "Reach Level 40.", "Trinket.Falchion", TrophyViolet)));

    private static TrophyCabinet BuildFieldArmorCabinet() => new("FIELD ARMOR", "Protective gear for a long campaign.", TrophyBlue, Shelf(
        Earned("Riot Shield", "Back up saves for 25 games.", "07/02/2026", "Trinket.RiotShield", TrophyBlue),
        Locked("Gas Mask", "Recover a save from a backup.", "Trinket.GasMask", TrophyGreen),
        Locked("Ballistic Helmet", "Keep automatic save backup on for 90 days.", "Trinket.BallisticHelmet", TrophySteel)));

    /// <summary>
    /// Slot order in each Shelf call is the order in the collection, so reordering these lines
    /// reorders the case.
    /// </summary>
    private static TrophyCabinet BuildArcadeCabinet() => new("ARCADE ARCHIVE", "Pulled from the retro shelf.", TrophyAmber, Shelf(
        Earned("Game Cartridge", "Import your first ROM library.", "06/25/2026", "Trinket.GameCartridge", TrophyAmber),
        Earned("Arcade Joystick", "Play 25 retro titles.", "07/11/2026", "Trinket.ArcadeJoystick", TrophyRed),
        Locked("Arcade Token", "Earn 100 RetroAchievements.", "Trinket.ArcadeToken", TrophyAmber),
        Locked("CRT Monitor", "Log 100 hours of retro playtime.", "Trinket.CrtMonitor", TrophyCyan),
        Locked("Floppy Disk", "Import 500 ROMs.", "Trinket.FloppyDisk", TrophySteel),
        Earned("Retro Gamepad", "Link a RetroAchievements account.", "05/09/2026", "Trinket.RetroGamepad", TrophyAmber)));

    private static TrophyCabinet BuildDeepSpaceCabinet() => new("DEEP SPACE", "For the long haul players.", TrophyCyan, Shelf(
        Locked("Starship", "Log 2,500 tracked hours.", "Trinket.Starship", TrophyCyan),
        Earned("Satellite", "Keep EvmeRen running for 30 days.", "06/07/2026", "Trinket.Satellite", TrophyBlue),
        Locked("Warp Core", "Reach Prestige 3.", "Trinket.WarpCore", TrophyViolet),
        Locked("Rover", "Play 100 different games.", "Trinket.Rover", TrophyBronze),
        Earned("Space Helmet", "Finish a game with 100% achievements.", "07/19/2026", "Trinket.SpaceHelmet", TrophyIce)));

    private static TrophyCabinet BuildStudioCabinet() => new("STUDIO RIG", "Broadcast hardware for the ones who share it.", TrophyPink, Shelf(
        Locked("Webcam", "Share a rig card.", "Trinket.Webcam", TrophyPink),
        Earned("Audio Mixer", "Share ten cards from EvmeRen.", "07/16/2026", "Trinket.AudioMixer", TrophyPink),
        Locked("Boom Arm", "Post a speedrun to the feed.", "Trinket.BoomArm", TrophyCyan),
        Locked("On Air Sign", "Stream with the overlay for 25 hours.", "Trinket.OnAirSign", TrophyRed)));

    private static TrophyCabinet BuildPitLaneCabinet() => new("PIT LANE", "Engineering parts for a tuned machine.", TrophyRed, Shelf(
        Earned("Racing Wheel", "Track 50 hours in racing games.", "06/14/2026", "Trinket.RacingWheel", TrophyRed),
        Locked("Turbocharger", "Record your rig specs.", "Trinket.Turbocharger", TrophyCyan),
        Locked("Piston", "Log 250 launches from EvmeRen.", "Trinket.Piston", TrophySteel),
        Earned("Torque Wrench", "Customize the app's accent color.", "05/03/2026", "Trinket.TorqueWrench", TrophyGreen)));

    /// <summary>
    /// Censer is a key-only hidden slot: it shows the ??? placeholder until earned, and the generic
    /// Hidden Find copy after that.
    /// </summary>
    private static TrophyCabinet BuildArcaneCabinet() => new("ARCANE ORDER", "Relics that only surface for the curious.", TrophyViolet, Shelf(
        Locked("Grimoire", "Read 100 game descriptions.", "Trinket.Grimoire", TrophyViolet),
        SecretHidden("Trinket.Censer", TrophyViolet),
        Locked("Obelisk", "Reach Prestige 2.", "Trinket.Obelisk", TrophyViolet),
        Earned("Ember Core", "Spend 10,000 CR in the store.", "07/05/2026", "Trinket.EmberCore", TrophyRed),
        Locked("Frost Shard", "Hold 50,000 CR at once.", "Trinket.FrostShard", TrophyIce),
        Locked("Vault Door", "Bank 100,000 CR lifetime.", "Trinket.VaultDoor", TrophySteel)));

    private static TrophyCabinet BuildSilverwareCabinet() => new("SILVERWARE", "Awards handed out for finishing first.", TrophyIce, Shelf(
        Locked("Champion Belt", "Hold #1 on a leaderboard for a month.", "Trinket.ChampionBelt", TrophyIce),
        Earned("Obelisk Award", "Finish top 10 in any season.", "07/26/2026", "Trinket.ObeliskAward", TrophySteel),
        Locked("Engraved Plaque", "Win a community event.", "Trinket.EngravedPlaque", TrophySteel),
        Locked("Cube Award", "Place on five boards in one season.", "Trinket.CubeAward", TrophyIce),
        Earned("Rank Pip", "Reach Level 10.", "04/19/2026", "Trinket.RankPip", TrophyGreen),
        Locked("Seal Crest", "Reach Level 100.", "Trinket.SealCrest", TrophyViolet)));

    private static TrophyCabinet BuildTeamColorsCabinet() => new("TEAM COLORS", "Earned alongside other people.", TrophyBlue, Shelf(
        Earned("Team Jersey", "Add ten friends.", "06/21/2026", "Trinket.TeamJersey", TrophyBlue),
        Locked("Stadium Banner", "Add 100 friends.", "Trinket.StadiumBanner", TrophyBlue),
        Locked("Supporter Scarf", "Send 500 messages.", "Trinket.SupporterScarf", TrophyGreen),
        Locked("Arena Model", "Play the same game as a friend 25 times.", "Trinket.ArenaModel", TrophyCyan),
        Earned("Captain Armband", "Out-rank a friend on any board.", "05/25/2026", "Trinket.CaptainArmband", TrophyIce),
        Locked("Locker Nameplate", "Claim a custom handle.", "Trinket.LockerNameplate", TrophySteel),
        Locked("Team Crest Plate", "Beat ten friends on one leaderboard.", "Trinket.TeamCrestPlate", TrophyBlue),
        Earned("Ticket Stub", "Join the EvmeRen Discord.", "04/12/2026", "Trinket.TicketStub", TrophyBronze)));

    /// <summary>
    /// Every slot here uses Locked, which only selects non-secret display; each still shows as
    /// earned once the evaluator reports its key.
    /// </summary>
    private static TrophyCabinet BuildSidearmCabinet() => new("SIDEARM CASE", "The small parts that keep a loadout running.", TrophyGreen, Shelf(
        Locked("Laser Module", "Launch 500 games through EvmeRen.", "Trinket.LaserModule", TrophyRed),
        Locked("Ammo Belt", "Earn 5,000 CR.", "Trinket.AmmoBelt", TrophyGreen),
        Locked("Chamber Flag", "Link your first platform.", "Trinket.ChamberFlag", TrophySteel),
        Locked("Cleaning Rod", "Track 250 hours of playtime.", "Trinket.CleaningRod", TrophySteel),
        Locked("Bandolier", "Add 750 games to your library.", "Trinket.Bandolier", TrophyGreen),
        Locked("Shell Casing", "Launch your first game.", "Trinket.ShellCasing", TrophyBronze)));
}
