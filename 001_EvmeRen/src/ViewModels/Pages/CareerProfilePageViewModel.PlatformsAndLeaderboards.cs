/*
 * Builds the career profile's platform cards, per-account rows, aggregate strip, leaderboard ranks
 * and library statistics for binding. LoadPlatformsAsync asks the account-link client for
 * connections and hands off to the offline scan when that fails; otherwise it refreshes the
 * signed-in retro profile and builds cards from the links on the UI thread. BuildPlatformAccounts
 * splits the main window's library and stored credentials into per-account rows, and
 * ComputeAggregateStrip totals whatever cards Platforms holds. Leaderboards load once through
 * EnsureLeaderboardsLoadedAsync, with five boards fetched concurrently, and
 * RefreshGameLibraryStats recomputes bars, completion lists and the top game from a copy of the
 * library. Failures are swallowed, leaving fallback or earlier values in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Server;
using EvmeRen.Helpers.Platform;

namespace EvmeRen.ViewModels.Pages;

/// <summary>Presents local career statistics and server leaderboard placement.</summary>
public sealed partial class CareerProfilePageViewModel : INotifyPropertyChanged, IDisposable
{
    // Populates platform cards from the account-link tables (online) and keeps the
    // offline platform scan as the fallback when the lookup fails.
    public async Task LoadPlatformsAsync()
    {
        // Raised first so the view shows a loading state while the lookup below is awaited.
        IsPlatformsLoading = true;

        // Keys of linkable platforms; each one has a matching entry in meta below, which supplies
        // its display name, glyph and accent colour.
        var activeKeys = new[] { "steam", "gog", "epic", "battlenet", "riot", "xbox", "ea", "itch", "discord", "valdemex", "psn" };
        // Platforms shown but not yet linkable carry their own display data, since meta has no
        // entries for them.
        var comingSoon = new (string Key, string Name, string Glyph, string Accent)[]
        {
            ("nintendo", "Nintendo", "N", "#E60012"),
        };
        var meta = new Dictionary<string, (string Name, string Glyph, string Accent)>
        {
            ["steam"] = ("Steam", "S", "#171A21"),
            ["gog"] = ("GOG", "G", "#86328A"),
            ["epic"] = ("Epic Games", "E", "#2F2D2E"),
            ["xbox"] = ("Xbox", "X", "#107C10"),
            ["ea"] = ("EA", "E", "#FA4454"),
            ["itch"] = ("itch.io", "i", "#FA5C5C"),
            ["discord"] = ("Discord", "D", "#5865F2"),
            ["valdemex"] = ("Valdemex", "U", "#0085CC"),
            ["battlenet"] = ("Battle.net", "B", "#148EFF"),
            ["riot"] = ("Riot Games", "R", "#D13639"),
            ["psn"] = ("PlayStation", "P", "#0070D1"),
        };

        // ── Account-link lookup (off the UI thread; falls back if unauthenticated) ──
        PlatformLinkClient.ListResult? listResult = null;
        // Any exception while resolving the client or listing links leaves listResult null, which
        // routes to the fallback below.
        try
        {
            // When App.Services is null or has no client registered, listResult stays null and the
            // fallback runs.
            var client = App.Services?.GetService<PlatformLinkClient>();
            if (client != null)
                listResult = await client.TryListAsync();
        }
        catch { /* falls back below on network/auth errors */ }

        // A missing result and one with Ok false are treated alike: the offline scan fills the
        // cards and nothing below runs.
        if (listResult is null || !listResult.Ok)
        {
            // Marshalled through _ui because after the await the method may be running off the UI
            // thread.
            _ui.Invoke(() => PopulatePlatformsFallback(activeKeys, comingSoon, meta));
            return;
        }
        var linksByKey = listResult.Connections;

        // The retro profile refresh is optional: it runs only when the service reports a signed-in
        // user, is cancelled after five seconds, and any failure or timeout is ignored so the card
        // build still happens.
        try
        {
            var raSvc = App.Services?.GetService<IRetroAchievementsService>();
            if (raSvc?.IsSignedIn == true)
            {
                using var raCts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                await raSvc.RefreshProfileAsync(raCts.Token);
            }
        }
        catch { /* best-effort */ }

        // Cards are built on the UI thread from the link table only after the optional retro
        // refresh has finished or been abandoned.
        _ui.Invoke(() => BuildLinkedPlatformCards(activeKeys, comingSoon, meta, linksByKey));
    }

    // Every provider that can hold multiple user accounts exposes one
    // PlatformCard subtitle row per account.
    private static bool IsInScopeMultiAccountPlatform(string key) => key is "steam" or "epic" or "gog" or "xbox" or "ea" or "itch" or "psn";

    /// <summary>
    /// Returns one row per stored credential for the key, taking each field from the first source
    /// that has a value. With one credential all of the key's library games are credited to it;
    /// with several, games are split by GameBelongsToAccount. If no row was produced (no
    /// credentials, no main window, or an exception before the first row), a single primary row
    /// built from the caller's values is returned, so the list is never empty.
    /// </summary>
    private static IReadOnlyList<PlatformAccountRow> BuildPlatformAccounts(
        string key, string? preferredUsername, string? preferredAvatarUrl, int? gamesOwned, double? hoursPlayed)
    {
        var rows = new List<PlatformAccountRow>();
        // Blank usernames become null so FirstNonBlank skips them; others are trimmed.
        string? preferred = string.IsNullOrWhiteSpace(preferredUsername) ? null : preferredUsername.Trim();
        List<GameData>? games = null;
        try
        {
            var mainWin = System.Windows.Application.Current?.MainWindow as MainWindow;
            // Library games whose Platform equals the key case-insensitively; null when the main
            // window or its view model is unavailable, which the code below allows for.
            games = mainWin?.ViewModel?.LibraryGames?
                .Where(g => string.Equals(g.Platform, key, StringComparison.OrdinalIgnoreCase))
                .ToList();

            // The "steam" and "riot" keys trigger a warm-up call on the main window before
            // credentials are read.
            if (string.Equals(key, "steam", StringComparison.OrdinalIgnoreCase))
                mainWin?.WarmSteamAccountNames();
            if (string.Equals(key, "riot", StringComparison.OrdinalIgnoreCase))
                mainWin?.WarmRiotAccountName();
            var creds = mainWin?.AuthViewModel?.GetAccounts(key);
            if (creds is { Count: > 0 })
            {
                // With exactly one credential every library game of the key goes to it without any
                // matching.
                bool onlyAccount = creds.Count == 1;
                for (int i = 0; i < creds.Count; i++)
                {
                    var cred = creds[i];
                    // The first credential is always the primary account.
                    bool isPrimary = i == 0;
                    string accountKey = MultiPlatformAuthViewModel.AccountKey(cred);
                    List<GameData>? accountGames = null;
                    if (games != null && games.Count > 0)
                        accountGames = onlyAccount
                            ? games
                            : games.Where(g => GameBelongsToAccount(g, key, cred)).ToList();

                    bool hasGroup = accountGames != null && accountGames.Count > 0;
                    bool isSteam = string.Equals(key, "steam", StringComparison.OrdinalIgnoreCase);
                    // Name order: credential profile name, most common username among this
                    // account's games, the "steam" name cache, the caller's name (primary only),
                    // the most common username across all the key's games (sole account only),
                    // then the localized default. Example: a second account with no profile name
                    // and no matching games on a non-"steam" key gets "Main account".
                    string accountName = FirstNonBlank(
                        cred.ProfileName,
                        DominantUsername(accountGames),
                        isSteam ? SteamAccountNameCache.TryGet(accountKey) : null,
                        isPrimary ? preferred : null,
                        onlyAccount && isPrimary ? DominantUsername(games) : null)
                        ?? L("Main account");
                    // With matching games the count is theirs; otherwise only a sole primary
                    // account inherits the caller's totals, and any other account shows 0 rather
                    // than null.
                    int? ownedForAccount = hasGroup
                        ? accountGames!.Count
                        : (onlyAccount && isPrimary) ? gamesOwned : 0;
                    // Hours are summed minutes over 60, so games with 90 and 30 minutes give 2.0.
                    double? hoursForAccount = hasGroup
                        ? accountGames!.Sum(g => g.EffectivePlaytimeMinutes) / 60.0
                        : (onlyAccount && isPrimary) ? hoursPlayed : 0;
                    // Avatar order mirrors the name: credential avatar, first non-blank avatar
                    // among the account's games, the "steam" avatar cache, then the caller's
                    // avatar for the primary account only.
                    string? avatarForAccount = FirstNonBlank(
                        cred.AvatarUrl,
                        hasGroup ? accountGames!.Select(g => g.PlatformAvatar).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a)) : null,
                        isSteam ? SteamAccountNameCache.TryGetAvatar(accountKey) : null,
                        isPrimary ? preferredAvatarUrl : null);
                    // A blank account key is replaced by "primary" so each row carries a non-empty
                    // identifier.
                    rows.Add(new PlatformAccountRow(key, string.IsNullOrWhiteSpace(accountKey) ? "primary" : accountKey,
                        accountName, avatarForAccount, ownedForAccount, hoursForAccount, isPrimary));
                }
            }
        }
        catch (Exception ex) { CrashLogger.Breadcrumb($"BuildPlatformAccounts({key}) suppressed: {ex.Message}"); }

        // The fallback row takes the caller's name and avatar first, then library usernames and
        // avatars, and the caller's game and hour totals.
        if (rows.Count == 0)
        {
            rows.Add(new PlatformAccountRow(
                key,
                "primary",
                FirstNonBlank(preferred, DominantUsername(games)) ?? L("Main account"),
                FirstNonBlank(preferredAvatarUrl, games?.Select(g => g.PlatformAvatar).FirstOrDefault(a => !string.IsNullOrWhiteSpace(a))),
                gamesOwned,
                hoursPlayed,
                true));
        }
        // Flags the first row as primary if no row is flagged.
        if (!rows.Any(r => r.IsPrimary)) rows[0] = rows[0] with { IsPrimary = true };

        // Keys that PlatformCard treats as non-gaming get null game counts and hours on every row,
        // so no zeros are shown.
        if (PlatformCard.IsNonGamingKey(key))
        {
            for (int i = 0; i < rows.Count; i++)
                rows[i] = rows[i] with { GamesOwned = null, HoursPlayed = null };
        }
        return rows;
    }

    /// <summary>
    /// Matches by the platform's own id when both sides have one: "steam" compares SteamAccountId
    /// with UserId, "gog" GogUserId with UserId, "epic" EpicUserId with AccountId, all trimmed and
    /// case-insensitive. When those ids are blank, or for any other key, it compares the game's
    /// PlatformUsername with the credential's ProfileName; with no ProfileName the game belongs to
    /// no account.
    /// </summary>
    private static bool GameBelongsToAccount(GameData g, string key, PlatformCredentials cred) => key switch
    {
        "steam" when !string.IsNullOrWhiteSpace(cred.UserId)
            && !string.IsNullOrWhiteSpace(g.SteamAccountId)
            => string.Equals(g.SteamAccountId.Trim(), cred.UserId.Trim(), StringComparison.OrdinalIgnoreCase),
        "gog" when !string.IsNullOrWhiteSpace(cred.UserId)
            && !string.IsNullOrWhiteSpace(g.GogUserId)
            => string.Equals(g.GogUserId.Trim(), cred.UserId.Trim(), StringComparison.OrdinalIgnoreCase),
        "epic" when !string.IsNullOrWhiteSpace(cred.AccountId)
            && !string.IsNullOrWhiteSpace(g.EpicUserId)
            => string.Equals(g.EpicUserId.Trim(), cred.AccountId.Trim(), StringComparison.OrdinalIgnoreCase),
        _ when !string.IsNullOrWhiteSpace(cred.ProfileName)
            => string.Equals(g.PlatformUsername?.Trim(), cred.ProfileName.Trim(), StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    /// <summary>
    /// Returns the most frequent non-blank trimmed username, grouped case-insensitively, with the
    /// first spelling seen as the key; ties go to the group met first because the sort is stable.
    /// Example: Ann, ann, Bob gives Ann.
    /// </summary>
    private static string? DominantUsername(List<GameData>? games)
    {
        if (games == null || games.Count == 0) return null;
        return games.Select(g => g.PlatformUsername?.Trim())
            .Where(u => !string.IsNullOrWhiteSpace(u))
            .GroupBy(u => u!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(grp => grp.Count())
            .Select(grp => grp.Key)
            .FirstOrDefault();
    }

    /// <summary>
    /// Returns the first argument with non-whitespace content, trimmed, or null when all are blank
    /// or null; callers chain ?? for a final default.
    /// </summary>
    private static string? FirstNonBlank(params string?[] vals)
    {
        foreach (var v in vals) if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        return null;
    }

    // Library aggregate for one normalized platform key. Finds the most-played game
    // for the card's spotlight line.
    private (int Games, double Hours, int Achievements, string? TopName, string? TopCover) ComputePerPlatform(string providerKey)
    {
        // Any failure yields an all-zero tuple with null name and cover instead of throwing.
        try
        {
            var mainWin = System.Windows.Application.Current?.MainWindow as MainWindow;
            // The library is copied so the queries below run over a fixed list.
            var games = mainWin?.ViewModel?.Games == null ? null : new List<GameData>(mainWin.ViewModel.LibraryGames);
            if (games == null) return (0, 0, 0, null, null);
            var platformGames = games.Where(g => string.Equals(g.Platform, providerKey, StringComparison.OrdinalIgnoreCase)).ToList();
            // The top game has the most effective playtime; ties keep the earlier game, and with
            // no games the name and cover are null.
            var top = platformGames.OrderByDescending(g => g.EffectivePlaytimeMinutes).FirstOrDefault();
            // Hours are total minutes over 60; achievements are the sum of unlocked counts across
            // the platform's games.
            return (
                platformGames.Count,
                platformGames.Sum(g => g.EffectivePlaytimeMinutes) / 60.0,
                platformGames.Sum(g => g.UnlockedAchievements),
                top?.Name,
                top?.CoverImagePath);
        }
        catch { return (0, 0, 0, null, null); }
    }

    // ── Account-link reconciliation ─────────────────────────────────────────
    public int CombinedGamesAllPlatforms { get; private set; }
    public double CombinedHoursAllPlatforms { get; private set; }
    public int CombinedAchievementsAllPlatforms { get; private set; }
    public int LinkedPlatformCount { get; private set; }
    public int UnlinkedPlatformCount { get; private set; }
    public int ComingSoonPlatformCount { get; private set; }
    /// <summary>
    /// Counts only linked and unlinked cards; coming-soon cards are excluded.
    /// </summary>
    public int LinkablePlatformCount => LinkedPlatformCount + UnlinkedPlatformCount;
    /// <summary>
    /// The format string is localized through L before filling. Example: 3 linked, 8 unlinked and 1
    /// coming soon reads "3 of 11 platforms linked · 1 coming soon".
    /// </summary>
    public string LinkStatusText => string.Format(L("{0} of {1} platforms linked · {2} coming soon"),
        LinkedPlatformCount, LinkablePlatformCount, ComingSoonPlatformCount);

    // Sets the roll-up strip's values and the Account Link card's progress ring + linked count.
    private void ComputeAggregateStrip()
    {
        int games = 0, unlocked = 0, linked = 0, unlinked = 0, comingSoon = 0;
        double hours = 0;
        foreach (var p in Platforms)
        {
            // Only linked cards add to the totals, with null values counted as zero; any state
            // other than Linked or UnlinkedAvailable counts as coming soon.
            if (p.State == PlatformCardState.Linked)
            {
                linked++;
                games += p.GamesOwned ?? 0;
                hours += p.HoursPlayed ?? 0;
                unlocked += p.AchievementsUnlocked ?? 0;
            }
            else if (p.State == PlatformCardState.UnlinkedAvailable) unlinked++;
            else comingSoon++;
        }
        CombinedGamesAllPlatforms = games;
        CombinedHoursAllPlatforms = hours;
        CombinedAchievementsAllPlatforms = unlocked;
        LinkedPlatformCount = linked;
        UnlinkedPlatformCount = unlinked;
        ComingSoonPlatformCount = comingSoon;
        // Math.Max keeps the divisor at least 1, so with no linkable platforms the fraction is 0.
        // Example: 3 linked of 11 gives about 0.273.
        LinkedFraction = Math.Clamp((double)linked / Math.Max(1, linked + unlinked), 0, 1);
        const double ringCircumference = 35.604716740684324;
        // The first dash entry is the filled length scaled by LinkedFraction and the second a
        // full-length gap, so one arc shows; a new collection is assigned each time so the
        // RingDash change is visible.
        var dash = new System.Windows.Media.DoubleCollection();
        dash.Add(ringCircumference * LinkedFraction);
        dash.Add(ringCircumference);
        RingDash = dash;
        // Computed properties such as LinkablePlatformCount and LinkStatusText are notified here
        // because they derive from the counts just set.
        OnChanged(nameof(CombinedGamesAllPlatforms));
        OnChanged(nameof(CombinedHoursAllPlatforms));
        OnChanged(nameof(CombinedAchievementsAllPlatforms));
        OnChanged(nameof(LinkedPlatformCount));
        OnChanged(nameof(UnlinkedPlatformCount));
        OnChanged(nameof(LinkablePlatformCount));
        OnChanged(nameof(ComingSoonPlatformCount));
        OnChanged(nameof(LinkStatusText));
        OnChanged(nameof(LinkedFraction));
        OnChanged(nameof(RingDash));
        OnChanged(nameof(HasAnyLinkedPlatform));
    }

    // The leaderboards loader is network-heavy and only useful on the Rankings tab, so it runs once on demand.
    public async Task EnsureLeaderboardsLoadedAsync()
    {
        // The flag is set before awaiting, so a second call during the first load returns at once,
        // and a failed load is not retried through this method.
        if (_rankingsLoaded) return;
        _rankingsLoaded = true;
        await LoadLeaderboardsAsync();
    }

    public async Task LoadLeaderboardsAsync()
    {
        try
        {
            var client = App.Services?.GetService<LeaderboardsClient>();
            if (client == null) return;

            // All five fetches start before any await so they run concurrently; the global board
            // takes 100 rows for the podium and list, while the others take 5 because only your
            // rank is read from them. The regional board gets CountryCode, or null when it is
            // blank.
            var gsTask       = client.FetchBoardAsync("gs_alltime", "all", "global", 100, null);
            var wealthTask   = client.FetchBoardAsync("cr_current", "all", "global", 5, null);
            var gamesTask    = client.FetchBoardAsync("completed", "all", "global", 5, null);
            var friendsTask  = client.FetchBoardAsync("gs_alltime", "all", "friends", 5, null);
            var regionalTask = client.FetchBoardAsync("gs_alltime", "all", "regional", 5,
                string.IsNullOrWhiteSpace(CountryCode) ? null : CountryCode);

            // If any board fails, WhenAll throws into the catch and none of the results are
            // applied.
            await Task.WhenAll(gsTask, wealthTask, gamesTask, friendsTask, regionalTask);

            // The tasks have already completed, so these awaits only unwrap results.
            var gs       = await gsTask;
            var wealth   = await wealthTask;
            var games    = await gamesTask;
            var friends  = await friendsTask;
            var regional = await regionalTask;

            _ui.Invoke(() =>
            {
                GameScoreRank      = gs.YourRank;      OnChanged(nameof(GameScoreRank));      OnChanged(nameof(GameScoreRankPill));
                WealthRank         = wealth.YourRank;  OnChanged(nameof(WealthRank));         OnChanged(nameof(WealthRankPill));
                GamesRank          = games.YourRank;   OnChanged(nameof(GamesRank));          OnChanged(nameof(GamesRankPill));
                FriendsRank        = friends.YourRank; OnChanged(nameof(FriendsRank));        OnChanged(nameof(FriendsRankPill));
                RegionalRank       = regional.YourRank; OnChanged(nameof(RegionalRank));      OnChanged(nameof(RegionalRankPill));

                var rows = gs.Top;
                // The first three global rows fill the podium, leaving missing slots null, and
                // rows from index 3 onward fill the list. Example: 5 rows give a full podium and
                // two list entries.
                RankingsPodiumFirst  = rows.Count > 0 ? rows[0] : null;
                RankingsPodiumSecond = rows.Count > 1 ? rows[1] : null;
                RankingsPodiumThird  = rows.Count > 2 ? rows[2] : null;
                RankingsList.Clear();
                for (int i = 3; i < rows.Count; i++) RankingsList.Add(rows[i]);

                // Your row is looked for in the top rows first, then among the Nearby rows; if
                // neither has it, YourRow stays null.
                YourRow = null;
                foreach (var r in rows)
                {
                    if (r.IsYou)
                    {
                        YourRow = r;
                        break;
                    }
                }

                if (YourRow == null)
                {
                    foreach (var r in gs.Nearby)
                    {
                        if (r.IsYou)
                        {
                            YourRow = r;
                            break;
                        }
                    }
                }

                OnChanged(nameof(RankingsPodiumFirst)); OnChanged(nameof(RankingsPodiumSecond)); OnChanged(nameof(RankingsPodiumThird));
                OnChanged(nameof(HasPodiumFirst)); OnChanged(nameof(HasPodiumSecond)); OnChanged(nameof(HasPodiumThird));
                OnChanged(nameof(YourRow)); OnChanged(nameof(HasYourRow));

                // The cached snapshot's score may be missing or 0 for a brand-new player, in which case
                // we fall back to the freshly-fetched per-user row.
                var snap = _cache.Current;
                LeaderboardScore       = snap?.LeaderboardScore is { } s && s > 0 ? s : (gs.YourLeaderboardScore ?? 0L);
                // Rank comes only from the cached snapshot and percentile only from the global
                // board, so either can be null on its own. Example for the score above: cached 0
                // with a fetched 1200 shows 1200.
                LeaderboardRankValue   = snap?.LeaderboardRank;
                YourPercentile         = gs.YourPercentile;
                OnChanged(nameof(LeaderboardScore));
                OnChanged(nameof(LeaderboardRankValue));
                OnChanged(nameof(LeaderboardRankPill));
                OnChanged(nameof(YourPercentile));
                OnChanged(nameof(YourPercentileDisplay));
            });
        }
        catch
        {
            // Silently skip
        }
    }

    public async Task LoadLegacyAsync()
    {
        try
        {
            var client = App.Services?.GetService<LeaderboardsClient>();
            if (client == null) return;
            // Awards are fetched off the UI thread and copied into the bound collection on it; a
            // failure leaves the previous awards in place.
            var awards = await client.FetchLegacyAwardsAsync();
            _ui.Invoke(() =>
            {
                ReplaceAll(LegacyAwards, awards);
                OnChanged(nameof(LegacyAwards));
                OnChanged(nameof(HasLegacyAwards));
            });
        }
        catch
        {
            // Silently skip
        }
    }

    /// <summary>
    /// Clears and re-adds into the same instance, so bindings keep one collection and observers see
    /// a reset followed by one add per item.
    /// </summary>
    private static void ReplaceAll<T>(ObservableCollection<T> target, IReadOnlyList<T> source)
    {
        target.Clear();
        foreach (var item in source) target.Add(item);
    }

    public void RefreshGameLibraryStats()
    {
        try
        {
            var mainWin = System.Windows.Application.Current?.MainWindow as MainWindow;
            // Snapshot library list so later reads don't touch the live collection.
            var games = mainWin?.ViewModel?.Games == null ? null : new List<GameData>(mainWin.ViewModel.LibraryGames);
            var cs = mainWin?.ViewModel?.CareerStats;

            // An empty library still refreshes the counters when career stats exist, with backlog
            // forced to 0, but leaves bars and completion lists as they were; a null library
            // updates no counters. Both paths clear the top-played summary.
            if (games == null || games.Count == 0)
            {
                if (games != null && cs != null)
                {
                    TotalGamesAdded = games.Count;
                    GamesLaunched = cs.GamesLaunched;
                    BacklogCompleted = 0;
                    // TotalAppOpenTime is multiplied by 60 and rounded to whole minutes, so 1.5
                    // becomes 90.
                    TimeInAppMinutes = (long)System.Math.Round(cs.TotalAppOpenTime * 60);
                    OnChanged(nameof(TotalGamesAdded)); OnChanged(nameof(GamesLaunched)); OnChanged(nameof(BacklogCompleted)); OnChanged(nameof(TimeInAppMinutes)); OnChanged(nameof(TimeInAppText));
                    BuildProgressionGauges();
                }
                TopPlayed = null;
                _ui.Invoke(new Action(NotifyLibraryStatsChanged));
                return;
            }

            int backlogCompleted = 0;
            GameData? topGame = null;
            // Starting below any real value makes the first game the initial top; later games
            // replace it only with strictly more minutes, so ties keep the earlier one.
            double topMinutes = double.MinValue;
            var platformMins = new Dictionary<string, double>();
            var genreMins = new Dictionary<string, double>();
            var closeToComplete = new List<CloseToCompletionGame>();
            var platinum = new List<CloseToCompletionGame>();

            foreach (var g in games)
            {
                // Minutes here come from PlaytimeDisplayResolver, not EffectivePlaytimeMinutes as
                // in the per-platform and per-account figures.
                double m = EvmeRen.Helpers.PlaytimeDisplayResolver.EffectiveGameMinutes(g);
                if (g.BacklogCompleted) backlogCompleted++;

                if (m > topMinutes)
                {
                    topMinutes = m;
                    topGame = g;
                }

                var plat = g.Platform;
                if (!string.IsNullOrEmpty(plat))
                {
                    // TryGetValue leaves prev at 0 for a new key; totals are stored in hours.
                    platformMins.TryGetValue(plat, out double prev);
                    platformMins[plat] = prev + (m / 60.0);
                }

                var genre = g.Genre;
                if (!string.IsNullOrEmpty(genre))
                {
                    genreMins.TryGetValue(genre, out double prev);
                    genreMins[genre] = prev + (m / 60.0);
                }

                // Games without achievements enter neither list. Fully unlocked games go to
                // platinum, capped at 20 in library order; others get a rounded percent, and one
                // that rounds to 100 is left out. Example: 199 of 200 is 99.5, which rounds to 100
                // and is skipped.
                if (g.TotalAchievements > 0)
                {
                    if (g.UnlockedAchievements >= g.TotalAchievements)
                    {
                        if (platinum.Count < 20) platinum.Add(new CloseToCompletionGame(g.Name ?? "—", g.UnlockedAchievements, g.TotalAchievements, 100, g.CoverImagePath, g));
                    }
                    else
                    {
                        int pct = (int)System.Math.Round(100.0 * g.UnlockedAchievements / g.TotalAchievements);
                        if (pct < 100) closeToComplete.Add(new CloseToCompletionGame(g.Name ?? "—", g.UnlockedAchievements, g.TotalAchievements, pct, g.CoverImagePath, g));
                    }
                }
            }

            // Counters are written only when career stats are available; the collections below are
            // rebuilt either way.
            if (cs != null)
            {
                TotalGamesAdded = games.Count;
                GamesLaunched = cs.GamesLaunched;
                BacklogCompleted = backlogCompleted;
                TimeInAppMinutes = (long)System.Math.Round(cs.TotalAppOpenTime * 60);
                OnChanged(nameof(TotalGamesAdded)); OnChanged(nameof(GamesLaunched)); OnChanged(nameof(BacklogCompleted)); OnChanged(nameof(TimeInAppMinutes)); OnChanged(nameof(TimeInAppText));
                BuildProgressionGauges();
            }

            if (topGame != null)
            {
                // The top game's percent uses achievements when it has any, otherwise 100 for a
                // completed backlog entry and 0 for anything else.
                int pct = topGame.TotalAchievements > 0
                    ? (int)System.Math.Round(100.0 * topGame.UnlockedAchievements / topGame.TotalAchievements)
                    : (topGame.BacklogCompleted ? 100 : 0);
                var last = ResolveLastPlayedUtc(topGame);
                TopPlayed = new TopPlayedSummary(topGame.Name ?? "—", topGame.CoverImagePath,
                    topMinutes / 60.0, pct, string.Format(L("Last played {0}"), last.HasValue ? RelativeTimeHelper.ToRelative(last.Value) : "—"));
            }

            PlaytimeByPlatform.Clear();
            // Bars are sorted by hours and scaled against the largest, with the divisor at least 1
            // hour. Example: 40 and 10 hours give 1.0 and 0.25; a single 0.5-hour platform gives
            // 0.5.
            var platSorted = platformMins.OrderByDescending(kv => kv.Value).ToList();
            double platMax = platSorted.Count == 0 ? 1.0 : System.Math.Max(1.0, platSorted[0].Value);
            foreach (var kv in platSorted)
                PlaytimeByPlatform.Add(new PlaytimeBarRow(PlatformDisplayNameConverter.ToDisplayName(kv.Key), kv.Value, System.Math.Clamp(kv.Value / platMax, 0, 1)));

            PlaytimeByGenre.Clear();
            // Genres use the same scaling but keep only the five largest totals.
            var genSorted = genreMins.OrderByDescending(kv => kv.Value).Take(5).ToList();
            double genMax = genSorted.Count == 0 ? 1.0 : System.Math.Max(1.0, genSorted[0].Value);
            foreach (var kv in genSorted)
                PlaytimeByGenre.Add(new PlaytimeBarRow(kv.Key, kv.Value, System.Math.Clamp(kv.Value / genMax, 0, 1)));

            ClosestTo100.Clear();
            // At most five games with the highest percentages, all below 100.
            foreach (var c in closeToComplete.OrderByDescending(c => c.Percent).Take(5))
                ClosestTo100.Add(c);

            PlatinumGames.Clear();
            // Platinum entries keep library order, up to the 20 collected above.
            foreach (var p in platinum)
                PlatinumGames.Add(p);
        }
        catch { /* never throw from a refresh */ }

        // Runs on the UI thread both on success and after a swallowed failure, so bindings re-read
        // whatever was set before any exception.
        _ui.Invoke(new Action(NotifyLibraryStatsChanged));
    }
}
