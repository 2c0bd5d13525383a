/*
 * Copies a server profile snapshot into the career page's bound properties and loads the page's
 * avatar, activity ledger, recent-activity tile, analytics series, achievement catalog and
 * platform tiles. Apply assigns every field first and raises change notifications afterwards.
 * While the career page is active it also starts an avatar load when the avatar path changed and
 * refreshes library stats when they were marked dirty. Each async loader gets its client from
 * App.Services, awaits the fetch, and then fills observable collections inside a _ui.Invoke or
 * BeginInvoke callback. Activity filter changes trigger a server re-fetch, and results for a
 * category that is no longer selected are dropped. Exceptions in the loaders are caught and
 * dropped, so the earlier values stay on screen.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Profile;
using Microsoft.Win32;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.Dialogs;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Drives <see cref="Views.Pages.CareerProfilePage"/>.
/// </summary>
public sealed partial class CareerProfilePageViewModel : INotifyPropertyChanged, IDisposable
{
    // ----------------------------------------------------------------------
    // Commands
    // ----------------------------------------------------------------------

    public ICommand ExportActivityCsvCommand { get; }
    public ICommand OpenLeaderboardProfileCommand { get; }
    /// <summary>
    /// Returns the same instance as OpenLeaderboardProfileCommand, so bindings to either name run
    /// the same command.
    /// </summary>
    public ICommand OpenProfileCommand => OpenLeaderboardProfileCommand;
    public ICommand OpenYearInReviewCommand { get; }
    public ICommand SetFilterCommand { get; }
    public ICommand SetActivityFilterCommand { get; }
    public ICommand YirPrevYearCommand { get; }
    public ICommand YirNextYearCommand { get; }
    public ICommand OpenDeleteAccountCommand { get; }
    public ICommand SignOutCommand { get; }
    public ICommand PrestigeCommand { get; }

    // ----------------------------------------------------------------------
    // Snapshot apply
    // ----------------------------------------------------------------------

    private void Apply(EvmeRen.Services.Server.L6DB2Cache.Snapshot snap)
    {
        // A null snapshot leaves every property unchanged and raises no notifications.
        if (snap is null) return;

        bool suppressPro = false;
        // suppressPro stays false when the container or ViewAsService is missing or the lookup
        // throws. When it is true, the pro and founder skins below are hidden even if the snapshot
        // reports pro as active.
        try { suppressPro = EvmeRen.App.Services?.GetService<EvmeRen.Services.Economy.ViewAsService>()?.SuppressPro == true; } catch { }

        // Fallback chain: a non-blank display name, then the username, then L("Player"). A
        // whitespace-only display name counts as missing.
        DisplayName          = !string.IsNullOrWhiteSpace(snap.DisplayName) ? snap.DisplayName : (snap.Username ?? L("Player"));
        Username             = snap.Username ?? "";
        PublicId             = snap.PublicId;
        Bio                  = snap.Bio ?? "";
        Email                = snap.Email ?? "";
        AvatarPath           = snap.AvatarPath ?? "";
        CountryCode          = snap.CountryCode ?? "";
        Cr                   = snap.Cr;
        Xp                   = snap.Xp;
        Gs                   = snap.Gs;
        GsSeasonal           = snap.GsSeasonal;
        AllTimeGameScore     = snap.AllTimeGameScore;
        LifetimeCrEarned     = snap.LifetimeCrEarned;
        LifetimeCrSpent      = snap.LifetimeCrSpent;
        GlobalRank           = snap.GlobalRank;
        // An empty server title is computed from the level with a second argument of 0. A
        // non-empty title goes through LocalizeRank instead.
        Title                = string.IsNullOrEmpty(snap.Title)
            ? LevelTitleHelper.GetTitle(snap.Level, 0)
            : LevelTitleHelper.LocalizeRank(snap.Title);
        Level                = snap.Level;
        PrestigeTier         = snap.Prestige;
        // True while the stored prestige is below the tier the level qualifies for. For example,
        // prestige 1 with PrestigeForLevel returning 2 gives true, and equal values give false.
        CanPrestige          = snap.Prestige < CareerXpHelper.PrestigeForLevel(snap.Level);
        LeaderboardScore     = snap.LeaderboardScore;
        LeaderboardRankValue = snap.LeaderboardRank;
        EquippedTitleDisplay = L(snap.EquippedTitleDisplay ?? "");
        TierRingKey          = snap.TierRingKey ?? "";
        IsAllTimeNo1         = snap.IsAllTimeNo1;
        EquippedEmblemKey    = snap.EquippedEmblemKey ?? "";
        EquippedEmblemDisplay = L(snap.EquippedEmblemDisplay ?? "");
        EquippedThemeKey     = snap.EquippedThemeKey ?? "";
        // A blank accent falls back to the fixed colour "#00C853", so the accent brushes notified
        // below always have a colour string to work from.
        EquippedThemeAccent  = !string.IsNullOrWhiteSpace(snap.EquippedThemeAccent) ? snap.EquippedThemeAccent : "#00C853";
        EquippedThemeDisplay = L(snap.EquippedThemeDisplay ?? "");
        IsProSkin            = snap.IsProActive && !suppressPro;
        // Founder requires the pro skin to be shown, plus either a plan with no expiry named
        // "pro_lifetime" or "lifetime" (case-insensitive), or a "cosmetic.founder" entitlement
        // key. Suppressing pro therefore hides founder as well.
        IsFounderSkin        = IsProSkin && ((snap.ProUntilUtc is null
                                              && (string.Equals(snap.ProPlan, "pro_lifetime", StringComparison.OrdinalIgnoreCase)
                                                  || string.Equals(snap.ProPlan, "lifetime", StringComparison.OrdinalIgnoreCase)))
                                          || (snap.EntitlementKeys is { } en && Array.IndexOf(en, "cosmetic.founder") >= 0));
        IsAdmin              = EvmeRen.Helpers.StaffRole.IsAdmin(snap.Role);
        IsModerator          = EvmeRen.Helpers.StaffRole.IsModerator(snap.Role);
        DailyCapEarnedToday    = snap.DailyCapEarnedToday;
        DailyCapRolloverBank   = snap.DailyCapRolloverBank;
        DailyCapRemainingToday = snap.DailyCapRemainingToday;
        DailyCapBankBalance    = snap.DailyCapBankBalance;
        MemberSinceUtc      = snap.MemberSinceUtc;
        // Three cases: a known join date shows its month and year, a UserId of 0 shows a dash, and
        // any other account without a date shows the current month and year.
        MemberSinceText     = MemberSinceUtc is { } msUtc
            ? string.Format(L("Member since {0}"), EvmeRen.Helpers.DateDisplayHelper.MonthYear(msUtc))
            : snap.UserId == 0L
                ? string.Format(L("Member since {0}"), "—")
                : string.Format(L("Member since {0}"), EvmeRen.Helpers.DateDisplayHelper.MonthYear(System.DateTime.UtcNow));
        // Reset to the same text on every apply; the snapshot does not supply it.
        LastActivityText    = L("Active just now");
        EntitlementCount    = snap.EntitlementKeys?.Length ?? 0;
        // A ban always counts. A suspension counts only while SuspendedUntilUtc is set and still
        // in the future, so an expired suspension gives false.
        BannedOrSuspended   = snap.Status == "banned"
                              || (snap.Status == "suspended"
                                  && snap.SuspendedUntilUtc is { } su
                                  && su > System.DateTime.UtcNow);
        // Status values are matched exactly and case-sensitively. Any other status gives empty
        // text, and a suspension without an end date shows a dash.
        StatusText          = snap.Status switch
        {
            "banned"    => string.Format(L("ACCOUNT BANNED — {0}"), snap.BanReason ?? ""),
            "suspended" => string.Format(L("ACCOUNT SUSPENDED until {0}"), snap.SuspendedUntilUtc?.ToString("u") ?? "—"),
            _           => "",
        };

        // XP bar timeline. Uses the cycle floor (snap.Xp − PrestigeXpBase)
        // so the bar resets per prestige. Falls back to CareerXpHelper.XpTo55
        // when the snapshot carries no band.
        var band = snap.XpTo55 > 0
            ? snap.XpTo55
            : CareerXpHelper.XpTo55(snap.Prestige);
        // Clamped at 0 so an Xp below PrestigeXpBase cannot give a negative cycle value.
        var cycleXp = Math.Max(0L, snap.Xp - snap.PrestigeXpBase);
        // Example: if the thresholds come out as 1000 and 1500 and cycleXp is 1250, progress is
        // 100*(1250-1000)/500 = 50%. When the next threshold is not above the current one, the
        // percentage is 0, which avoids a divide by zero.
        XpForCurrent = CareerXpHelper.XpForLevelInBand(Level, band);
        XpForNext    = CareerXpHelper.XpForLevelInBand(Level + 1, band);
        XpProgressPct = XpForNext <= XpForCurrent ? 0
            : System.Math.Clamp(100d * (cycleXp - XpForCurrent) / (XpForNext - XpForCurrent), 0, 100);
        // Shows cycle XP against the next level's threshold, not the distance between them, e.g.
        // "1,250 / 1,500 XP". N0 uses the current culture's digit grouping.
        XpToNextText  = $"{cycleXp:N0} / {XpForNext:N0} XP";

        // Avatar disk cache path lives under the server's user id.
        LocalAvatarPath = snap.UserId != 0
            ? EvmeRen.Services.Profile.AvatarUploadService.LocalCachePathFor(snap.UserId)
            : "";

        // Seed the edit fields from the snapshot only while the buffer is
        // still empty.
        if (string.IsNullOrEmpty(_editDisplayName)) _editDisplayName = DisplayName;
        // The backing fields are written directly, so no setter logic runs here. The
        // EditDisplayName, EditBio and EditCountryCode notifications are raised further down.
        if (string.IsNullOrEmpty(_editBio))         _editBio         = Bio;
        if (string.IsNullOrEmpty(_editCountryCode)) _editCountryCode = CountryCode;

        // Rebuilt from scratch on each apply in snapshot order. Duplicate keys are kept, and a
        // null key array leaves the list empty.
        EntitlementsList.Clear();
        if (snap.EntitlementKeys is not null)
            foreach (var k in snap.EntitlementKeys) EntitlementsList.Add(k);

        // Notifications start only after every field is assigned, so computed properties such as
        // HasBio, NetCr or GlobalRankText read a consistent set of new values. Some notified
        // properties, such as TotalGamesAdded, are not assigned in this method.
        OnChanged(nameof(DisplayName));
        OnChanged(nameof(Username));
        OnChanged(nameof(PublicId));
        OnChanged(nameof(Bio));
        OnChanged(nameof(HasBio));
        OnChanged(nameof(Email));
        OnChanged(nameof(AvatarPath));
        OnChanged(nameof(CountryCode));
        OnChanged(nameof(HasCountry));
        OnChanged(nameof(CountryFlagUrl));
        OnChanged(nameof(Cr));
        OnChanged(nameof(Xp));
        OnChanged(nameof(Gs));
        OnChanged(nameof(GsSeasonal));
        OnChanged(nameof(AllTimeGameScore));
        OnChanged(nameof(ShowAllTimeGameScore));
        OnChanged(nameof(LifetimeCrEarned));
        OnChanged(nameof(LifetimeCrSpent));
        OnChanged(nameof(NetCr));
        OnChanged(nameof(TotalGamesAdded));
        OnChanged(nameof(GamesLaunched));
        OnChanged(nameof(BacklogCompleted));
        OnChanged(nameof(TimeInAppMinutes));
        OnChanged(nameof(TimeInAppText));
        OnChanged(nameof(GlobalRank));
        OnChanged(nameof(GlobalRankText));
        OnChanged(nameof(Title));
        OnChanged(nameof(EquippedTitleDisplay));
        OnChanged(nameof(HasEquippedTitle));
        OnChanged(nameof(TierRingKey));
        OnChanged(nameof(IsAllTimeNo1));
        OnChanged(nameof(EquippedEmblemKey));
        OnChanged(nameof(EquippedEmblemDisplay));
        OnChanged(nameof(HasEquippedEmblem));
        OnChanged(nameof(EquippedEmblemTier));
        OnChanged(nameof(ShowPrestigeCosmeticsPreview));
        OnChanged(nameof(EquippedThemeKey));
        OnChanged(nameof(EquippedThemeDisplay));
        OnChanged(nameof(EquippedThemeAccent));
        OnChanged(nameof(ProfileThemeAccentBrush));
        OnChanged(nameof(ProfileThemeAccentLightBrush));
        OnChanged(nameof(ProfileThemeAccentDimBrush));
        OnChanged(nameof(IsProSkin));
        OnChanged(nameof(IsFounderSkin));
        OnChanged(nameof(ProCrestText));
        OnChanged(nameof(IsAdmin));
        OnChanged(nameof(IsModerator));
        OnChanged(nameof(HeroCustomActive));
        OnChanged(nameof(ValuesReady));
        OnChanged(nameof(NumbersReadyVisible));
        OnChanged(nameof(NumbersLoadingVisible));
        OnChanged(nameof(NumbersNotLoadingVisible));
        OnChanged(nameof(Level));
        OnChanged(nameof(PrestigeTier));
        OnChanged(nameof(CanPrestige));
        OnChanged(nameof(PrestigeButtonTooltip));
        // Runs after Level, PrestigeTier and CanPrestige hold their new values.
        RefreshPrestigeShowcase();
        OnChanged(nameof(LeaderboardScore));
        OnChanged(nameof(LeaderboardRankValue));
        OnChanged(nameof(LeaderboardRankPill));
        OnChanged(nameof(HasGoldRing));
        OnChanged(nameof(AvatarRingTier));
        OnChanged(nameof(DailyCapEarnedToday));
        OnChanged(nameof(DailyCapRolloverBank));
        OnChanged(nameof(DailyCapRemainingToday));
        OnChanged(nameof(DailyCapBankBalance));
        OnChanged(nameof(DailyCapFraction));
        OnChanged(nameof(MemberSinceText));
        OnChanged(nameof(MemberSinceUtc));
        OnChanged(nameof(LastActivityText));
        OnChanged(nameof(EntitlementCount));
        OnChanged(nameof(BannedOrSuspended));
        OnChanged(nameof(StatusText));
        OnChanged(nameof(XpToNextText));
        OnChanged(nameof(XpProgressPct));
        OnChanged(nameof(EditDisplayName));
        OnChanged(nameof(EditBio));
        OnChanged(nameof(EditCountryCode));
        OnChanged(nameof(HasNoAvatar));
        OnChanged(nameof(LocalAvatarPath));

        // Skipped while the page is inactive. In that case _lastAvatarLoadPath is not updated and
        // the dirty flag stays set, so the next apply while the page is active still picks both
        // up.
        if (IsCareerPageActive())
        {
            // Ordinal comparison with the last path that triggered a load, so reapplying an
            // unchanged snapshot does not reload the image.
            if (!string.Equals(AvatarPath, _lastAvatarLoadPath, StringComparison.Ordinal))
            {
                _lastAvatarLoadPath = AvatarPath;
                // Fire-and-forget. LoadAvatarAsync catches its own exceptions, so nothing surfaces
                // from this discarded task.
                _ = LoadAvatarAsync();
            }

            if (_libraryStatsDirty)
            {
                // Cleared before the refresh, so each dirty mark causes one refresh.
                _libraryStatsDirty = false;
                RefreshGameLibraryStats();
            }
        }

        // Called last so it sees the freshly seeded edit buffers and notifications.
        NotifyProfileEditChanged();
    }


    public async Task LoadAvatarAsync()
    {
        try
        {
            // Captured before any await, so a later Apply that changes AvatarPath does not change
            // the source of this load.
            var url = this.AvatarPath;

            // For the signed-in account the avatar is read from the local
            // disk cache kept by AvatarUploadService.
            var snap = _cache.Current;
            // Any cached snapshot with a non-zero UserId takes the local-disk branch and ignores
            // the AvatarPath URL entirely.
            if (snap != null && snap.UserId != 0L)
            {
                var localPath = EvmeRen.Services.Profile.AvatarUploadService.LocalCachePathFor(snap.UserId);
                // Invoke runs synchronously on the dispatcher, so the image is decoded and
                // assigned on the UI thread. A null bitmap clears both the image and the path; the
                // catch nulls the image without raising notifications.
                _ui.Invoke(() =>
                {
                    try
                    {
                        var bmp = AvatarImageLoader.LoadFresh(localPath);
                        if (bmp is not null) { this.AvatarImage = bmp; this.AvatarLocalPath = localPath; }
                        else { this.AvatarImage = null; this.AvatarLocalPath = ""; }
                        OnChanged(nameof(AvatarLocalPath));
                        OnChanged(nameof(AvatarImage));
                        OnChanged(nameof(HasNoAvatar));
                    }
                    catch { this.AvatarImage = null; }
                });
                // Returns so the URL-download branch never runs for the signed-in account.
                return;
            }

            // Otherwise resolve the avatar URL through AvatarDownloadCache
            // and load the downloaded file.
            var fn = await AvatarDownloadCache.ResolveAsync(url);
            // The resolved file name can be null. The stored path then falls back to "" through fn
            // ?? "".
            _ui.Invoke(() =>
            {
                try
                {
                    var bmp = AvatarImageLoader.LoadFresh(fn);
                    if (bmp is not null) { this.AvatarImage = bmp; this.AvatarLocalPath = fn ?? ""; }
                    else { this.AvatarImage = null; this.AvatarLocalPath = ""; }
                    OnChanged(nameof(AvatarLocalPath));
                    OnChanged(nameof(AvatarImage));
                    OnChanged(nameof(HasNoAvatar));
                }
                catch { this.AvatarImage = null; }
            });
        }
        catch { }
    }

    // ----------------------------------------------------------------------
    // Activity timeline
    // ----------------------------------------------------------------------

    public async Task LoadActivityAsync(string? sinceUtc = null)
    {
        try
        {
            // With no LedgerClient registered the method returns before touching any list.
            if (App.Services?.GetService<EvmeRen.Services.Server.LedgerClient>() is not { } ledger)
                return;

            // Server-side category filter — each pill asks for matching rows
            // only, so the limit count fills with what the user wants.
            var category = ServerCategoryFor(_activityFilter);
            // ArtifactsPerRoom is the page size; a null sinceUtc asks for the newest page.
            var entries = await ledger.FetchAsync(sinceUtc, category, ArtifactsPerRoom);

            _ui.Invoke(() =>
            {
                // The user can flip filters between awaiting the fetch and
                // this dispatch firing; ignore stale results so the list
                // always reflects the current pill's data.
                if (ServerCategoryFor(_activityFilter) != category) return;

                // A null sinceUtc means a first-page load, which replaces the list; a cursor value
                // appends to it.
                if (sinceUtc is null) ActivityEntries.Clear();

                // Append-only so older pages extend the list. Dedupe across
                // pages by timestamp + amount + reason + type.
                var seen = new HashSet<string>();
                // The key is ticks|amount|reason|type. Two rows with the same tick, amount 50,
                // reason and type collapse into one, including duplicates within the new page
                // itself.
                foreach (var e in ActivityEntries) seen.Add($"{e.CreatedUtc.Ticks}|{e.Amount}|{e.Reason}|{e.Type}");
                foreach (var row in entries)
                {
                    // Only non-negative amounts get an explicit "+", and zero shows as "+0".
                    // Negative amounts already carry "-" from the N0 format.
                    var sign = row.Amount >= 0 ? "+" : "";
                    var label = EvmeRen.Helpers.LedgerReasonHumanizer.Humanize(row.Reason, row.ReasonDetail);
                    var display = $"{sign}{row.Amount:N0} {row.Type.ToUpperInvariant()} — {label}";
                    var rel     = RelativeTimeHelper.ToRelative(row.CreatedUtc);
                    var item = new ActivityEntry(row.CreatedUtc, display, rel, row.Type ?? "", row.Amount, row.Reason ?? "", label);
                    if (!seen.Add($"{item.CreatedUtc.Ticks}|{item.Amount}|{item.Reason}|{item.Type}")) continue;
                    ActivityEntries.Add(item);
                }
                ActivityCount  = ActivityEntries.Count;
                // Judged on the raw fetched count before dedupe. With a page size of 50, exactly
                // 50 rows gives true and 49 gives false.
                HasMoreActivity = entries.Count == ArtifactsPerRoom;
                OnChanged(nameof(ActivityCount));
                OnChanged(nameof(HasMoreActivity));
                OnChanged(nameof(HasNoActivity));
                // Rebuilds the client-side filtered view from the full ActivityEntries list.
                RefreshFilteredActivity();
            });
        }
        catch { }
    }

    /// <summary>
    /// Pulls the "Most recent activity" feed off the server and projects it
    /// into <see cref="RecentActivityEntries"/> for the dashboard tile.
    /// Independent of the main Activity tab pagination.
    /// </summary>
    public async Task LoadRecentActivityAsync()
    {
        try
        {
            if (App.Services?.GetService<EvmeRen.Services.Server.LedgerClient>() is not { } ledger)
                return;
            // The row limit comes from GoldRingMinLevel. No category or cursor is sent, so this
            // always fetches the newest rows.
            var entries = await ledger.FetchAsync(sinceUtc: null, category: null, limit: GoldRingMinLevel);
            _ui.Invoke(() =>
            {
                // Always replaces the tile's list. There is no dedupe or stale-filter check here,
                // unlike the main activity load.
                RecentActivityEntries.Clear();
                foreach (var row in entries)
                {
                    var sign  = row.Amount >= 0 ? "+" : "";
                    var label = EvmeRen.Helpers.LedgerReasonHumanizer.Humanize(row.Reason, row.ReasonDetail);
                    var display = $"{sign}{row.Amount:N0} {row.Type.ToUpperInvariant()} — {label}";
                    var rel = RelativeTimeHelper.ToRelative(row.CreatedUtc);
                    RecentActivityEntries.Add(new ActivityEntry(row.CreatedUtc, display, rel, row.Type ?? "", row.Amount, row.Reason ?? "", label));
                }
            });
        }
        catch { }
    }

    // ----------------------------------------------------------------------
    // Analytics (time-range-aware series + heat + top games + economy)
    // ----------------------------------------------------------------------

    public async Task LoadAnalyticsAsync()
    {
        try
        {
            // Awaited first. An exception from it jumps to the outer catch and skips the analytics
            // build.
            await LoadPlayPatternsAsync(_analyticsRangeDays);

            if (App.Services?.GetService<EvmeRen.Services.Analytics.CareerAnalyticsService>() is not { } svc)
                return;
            // Reads _analyticsRangeDays at call time; both calls in this method use the same
            // range.
            var result = await svc.BuildAsync(_analyticsRangeDays);
            // All series are cleared and refilled in one dispatcher call, so bindings never see a
            // mix of old and new ranges between frames.
            _ui.Invoke(() =>
            {
                EconomyByDay.Clear();
                foreach (var p in result.EconomyByDay) EconomyByDay.Add(p);
                XpByDay.Clear();   foreach (var p in result.XpByDay)   XpByDay.Add(p);
                GsByDay.Clear();   foreach (var p in result.GsByDay)   GsByDay.Add(p);
                CrCumulativeByDay.Clear(); foreach (var p in result.CrCumulativeByDay) CrCumulativeByDay.Add(p);
                LevelByDay.Clear();        foreach (var p in result.LevelByDay)        LevelByDay.Add(p);
                AchievementVelocity.Clear(); foreach (var p in result.AchievementVelocity) AchievementVelocity.Add(p);
                ActivityHeat.Clear(); foreach (var p in result.ActivityHeat) ActivityHeat.Add(p);
                DowHour.Clear();      foreach (var p in result.DowHour)      DowHour.Add(p);
                TopGames.Clear();     foreach (var p in result.TopGames)     TopGames.Add(p);
                EarnedByReason.Clear();
                foreach (var s in result.EarnedByReason)
                    EarnedByReason.Add(new BreakdownRow(s.Label, s.Amount, s.Fraction));
                SpentByReason.Clear();
                foreach (var s in result.SpentByReason)
                    SpentByReason.Add(new BreakdownRow(s.Label, s.Amount, s.Fraction));
                // Level history reuses the level-by-day series, rounded to
                // whole levels.
                LevelHistory.Clear();
                // Math.Round defaults to banker's rounding: 12.5 becomes 12 and 13.5 becomes 14.
                foreach (var p in result.LevelByDay)
                    LevelHistory.Add((int)System.Math.Round(p.Value));
                OnChanged(nameof(HasLevelHistory));
                // Called only after every series collection is filled.
                RebuildAnalyticsCharts();
                OnChanged(nameof(HasAnalyticsData));
            });
        }
        catch { }
    }

    /// <summary>
    /// Only the economy, XP and heat series count. Data in the other series alone leaves this
    /// false.
    /// </summary>
    public bool HasAnalyticsData => EconomyByDay.Count > 0 || XpByDay.Count > 0 || ActivityHeat.Count > 0;

    /// <summary>
    /// Sets the analytics range, clears the reason filter and reloads the
    /// analytics data.
    /// </summary>
    public async Task SetAnalyticsRangeAsync(int rangeDays)
    {
        // The range is set and the reason filter and economy override are cleared before the
        // reload, so the range chips already show the new selection while data loads.
        AnalyticsRangeDays = rangeDays;
        ActiveReasonFilter = null;
        _economyOverride = null;
        NotifyRangeChips();
        await LoadAnalyticsAsync();
    }

    /// <summary>
    /// Fetch a page older than the oldest currently-loaded entry. Reads the
    /// UTC stamp of the bottom of the current list and asks the server for
    /// everything before that — append-only.
    /// </summary>
    private async Task LoadOlderActivityAsync()
    {
        // With nothing loaded there is no cursor, so it falls back to a first-page load.
        if (this.ActivityEntries.Count == 0)
        {
            await LoadActivityAsync();
            return;
        }
        // The last list item is taken as the oldest. The "o" round-trip format keeps full tick
        // precision and the DateTime kind for the server cursor.
        var oldest = this.ActivityEntries[this.ActivityEntries.Count - 1].CreatedUtc.ToString("o");
        await LoadActivityAsync(sinceUtc: oldest);
    }

    private void RefreshFilteredActivity()
    {
        FilteredActivityEntries.Clear();
        foreach (var item in this.ActivityEntries)
        {
            // "All" keeps everything. CR, XP and GS compare Type case-insensitively, and any other
            // key must match the Bucket result exactly, as a second pass over rows the server
            // already filtered.
            bool keep = this._activityFilter switch
            {
                "All" => true,
                "CR" or "XP" or "GS" => string.Equals(item.Type, this._activityFilter, StringComparison.OrdinalIgnoreCase),
                _ => EvmeRen.Helpers.LedgerReasonHumanizer.Bucket(item.Type, item.Reason) == this._activityFilter,
            };
            if (keep) FilteredActivityEntries.Add(item);
        }
        OnChanged(nameof(HasNoFilteredActivity));
    }

    private void SetActivityFilter(string? key)
    {
        // An empty key or the current key (ordinal comparison) is ignored, which avoids a
        // redundant fetch.
        if (string.IsNullOrEmpty(key)) return;
        if (string.Equals(key, this._activityFilter, StringComparison.Ordinal)) return;
        ActivityFilter = key;
        // Kick a server re-fetch with the new category. RefreshFilteredActivity
        // is invoked from the LoadActivityAsync continuation.
        _ = LoadActivityAsync();
    }

    /// <summary>
    /// Maps the friendly UI pill key to the server's bucket. Returns "all"
    /// for any other filter.
    /// </summary>
    private static string? ServerCategoryFor(string filter) => filter switch
    {
        "CR"           => "cr",
        "XP"           => "xp",
        "GS"           => "gs",
        "Admin"        => "admin",
        "Achievement"  => "achievement",
        "Purchase"     => "purchase",
        "Daily"        => "daily",
        _              => "all",
    };

    // ----------------------------------------------------------------------
    // Achievements gallery
    // ----------------------------------------------------------------------

    private async Task LoadAchievementCatalogAsync()
    {
        try
        {
            // With no catalog client registered the method returns and the existing tiles stay as
            // they are.
            if (App.Services?.GetService<EvmeRen.Services.Server.AchievementCatalogClient>() is not { } client) return;
            var items = await client.FetchAsync();
            // Tiles are built before the dispatcher call, so the UI thread only assigns and
            // counts.
            var tiles = items.Select(i => new AchievementTile(
                Key: i.Key, Name: i.Name, Description: i.Description,
                IconGlyph: IconFor(i.Icon), State: i.State,
                RewardCr: i.RewardCr, RewardXp: i.RewardXp, RewardGs: i.RewardGs,
                UnlockedUtc: i.UnlockedUtc, GlobalUnlockPercent: i.GlobalUnlockPercent)).ToList();
            _ui.Invoke(() =>
            {
                _allAchievements = tiles;
                TotalAchievements    = tiles.Count;
                // Unlocked means claimed or claimable. Locked counts only the "locked" state, so
                // any other state falls outside both counts.
                UnlockedAchievements = tiles.Count(t => t.State == "claimed" || t.State == "claimable");
                FilterAllCount       = tiles.Count;
                FilterUnlockedCount  = tiles.Count(t => t.State == "claimed" || t.State == "claimable");
                FilterClaimableCount = tiles.Count(t => t.IsPendingClaim);
                FilterLockedCount    = tiles.Count(t => t.State == "locked");
                RefreshFilteredAchievements();
                TopAchievements.Clear();
                // The five most recently unlocked tiles, newest first. A missing unlock date sorts
                // as DateTime.MinValue and so ends up last.
                foreach (var t in tiles.Where(t => t.State == "claimed" || t.State == "claimable")
                                          .OrderByDescending(t => t.UnlockedUtc ?? DateTime.MinValue).Take(5))
                    TopAchievements.Add(t);
                OnChanged(nameof(Achievements));
                OnChanged(nameof(TopAchievements));
                OnChanged(nameof(TotalAchievements));
                OnChanged(nameof(UnlockedAchievements));
                OnChanged(nameof(AchievementPercent));
                OnChanged(nameof(UnlockRate));
                // Runs after the totals are set, since it is called once the counts above are in
                // place.
                BuildProgressionGauges();
                OnChanged(nameof(FilterAllCount));
                OnChanged(nameof(FilterUnlockedCount));
                OnChanged(nameof(FilterClaimableCount));
                OnChanged(nameof(FilterLockedCount));
                OnChanged(nameof(FilterAllText));
                OnChanged(nameof(FilterUnlockedText));
                OnChanged(nameof(FilterClaimableText));
                OnChanged(nameof(FilterLockedText));
            });
        }
        catch { }
    }

    private void RefreshFilteredAchievements()
    {
        // Both collections are cleared first. After that only the four AddGroup calls run, so the
        // match count read below is whatever those calls put into Achievements.
        Achievements.Clear();
        AchievementGroups.Clear();

        var norm = new List<AchievementTile>();
        var hard = new List<AchievementTile>();
        var legend = new List<AchievementTile>();
        var conf = new List<AchievementTile>();

        foreach (var t in _allAchievements)
        {
            // Tier strings are matched case-sensitively, and any unrecognised or missing tier
            // falls into the normal group.
            switch (t.Tier)
            {
                case "dark":   conf.Add(t); break;
                case "gold":   legend.Add(t); break;
                case "silver": hard.Add(t); break;
                default:       norm.Add(t); break;
            }
        }

        // Groups are added in a fixed order: Normal, Hard, Legendary, Confidential.
        AddGroup("AchClass_Normal", norm);
        AddGroup("AchClass_Hard", hard);
        AddGroup("AchClass_Legendary", legend);
        AddGroup("AchClass_Confidential", conf);

        _achievementMatchCount = Achievements.Count;
        _achievementTotalCount = _allAchievements.Count;
        NotifyAchievementSearchState();
    }

    private void SetAchievementFilter(string? key)
    {
        // An empty key is ignored. Unlike SetActivityFilter, there is no same-key check here.
        if (string.IsNullOrEmpty(key)) return;
        AchievementFilter = key;
    }


    /// <summary>
    /// PlatformAccountNames.Changed handler — reloads the platform tiles on
    /// the UI thread unless a reload is already running.
    /// </summary>
    private void OnPlatformAccountNamesUpdated()
    {
        try
        {
            // BeginInvoke queues the callback on the UI thread, so this handler can be raised from
            // any thread while the flag is only read and written on the dispatcher.
            _ui.BeginInvoke(new Action(() =>
            {
                // An event that arrives while a reload is running is dropped, not queued, so that
                // reload will not reflect names changed during it.
                if (_reloadingForAccountNames) return;
                _reloadingForAccountNames = true;
                _ = ReloadPlatformsAfterNamesAsync();
            }));
        }
        catch { }
    }

    /// <summary>
    /// Reloads the platforms after the platform name cache fires Changed and
    /// clears the reload flag when done.
    /// </summary>
    private async Task ReloadPlatformsAfterNamesAsync()
    {
        try { await LoadPlatformsAsync(); }
        catch { }
        finally
        {
            // Reset in finally, so a failed load still lets later name-change events start a new
            // reload.
            _reloadingForAccountNames = false;
        }
    }
}
