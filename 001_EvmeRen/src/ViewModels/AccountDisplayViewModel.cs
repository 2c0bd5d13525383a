/*
 * Keeps an account bar's bindable state in step with a cached account snapshot, user preferences,
 * avatar changes and a view-as setting, and also loads a short list of the user's top leaderboard
 * ranks. Snapshot changes go through ApplySnapshot, which copies the values and raises change
 * notifications for the bound properties. Preference changes only re-raise the properties derived
 * from preferences. Events that arrive off the UI thread are sent to the application dispatcher
 * before bound state is touched. Rank chips reload on snapshot changes (at most once a minute),
 * after a credit or GameScore/XP change (delayed and forced), and on a bounded retry loop while
 * none have loaded.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Profile;
using EvmeRen.Services.Server;
using EvmeRen.Views.Dialogs;
using EvmeRen.ViewModels.Pages;
using System.Threading.Tasks;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.ViewModels;

public sealed class AccountDisplayViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Source of every snapshot shown here; the constructor rejects null, so the other members
    /// never check it.
    /// </summary>
    private readonly L6DB2Cache _cache;
    /// <summary>
    /// Together with _lastAvatarUserId, decides whether ApplySnapshot must reload the avatar
    /// bitmap.
    /// </summary>
    private string? _lastAvatarPath;
    private ViewAsService? _viewAsForBar;
    private bool _disposed;
    /// <summary>
    /// The balance hub may not exist yet when this view model is built; the two flags below record
    /// whether Changed or the static Available event is currently hooked, so neither is attached
    /// twice.
    /// </summary>
    private CrBalanceHub? _crHubForRankRefresh;
    private bool _crHubSubscribedForRankRefresh;
    private bool _crHubAvailableHookedForRankRefresh;
    /// <summary>
    /// 0 or 1, switched with Interlocked so that only one delayed rank refresh can wait at a time.
    /// </summary>
    private int _rankRefreshPending;
    /// <summary>
    /// Single-flight guard for LoadTopRanksAsync; it is a plain bool, not an Interlocked flag.
    /// </summary>
    private bool _topRanksLoading;
    /// <summary>
    /// Counts empty rank fetches; with a 4 s delay per retry, 15 retries give up after about a
    /// minute without ranks.
    /// </summary>
    private int _topRanksRetries;
    private const int TopRanksMaxRetries = 15;

    public int Level { get; private set; } = 1;

    public string Username { get; private set; } = string.Empty;

    public string DisplayName { get; private set; } = string.Empty;

    public string PublicId { get; private set; } = string.Empty;

    public ObservableCollection<TopRankItem> TopRanks { get; } = new();

    /// <summary>
    /// -1 means nothing has been observed yet; these three values are read and written only under
    /// _rankWatchLock.
    /// </summary>
    private long _lastRankWatchUserId = -1L;
    private long _lastRankWatchGs     = -1L;
    private long _lastRankWatchXp     = -1L;

    private readonly object _rankWatchLock = new();

    private long _lastAvatarUserId = -1L;

    /// <summary>
    /// MinValue means the first non-forced load is never throttled.
    /// </summary>
    private System.DateTime _lastTopRanksFetchUtc = System.DateTime.MinValue;
    private static readonly System.TimeSpan TopRanksMinInterval = System.TimeSpan.FromSeconds(60);

    /// <summary>
    /// Applies the current snapshot before subscribing, so bindings have values at once. A failed
    /// ViewAsService lookup is swallowed and leaves _viewAsForBar null. The first rank load is
    /// fire-and-forget. The language listener raises an empty property name, which WPF treats as
    /// all properties changed.
    /// </summary>
    public AccountDisplayViewModel(L6DB2Cache cache)
    {
        _cache = cache ?? throw new ArgumentNullException(nameof(cache));
        ApplySnapshot(_cache.Current);
        _cache.SnapshotChanged += OnSnapshotChanged;
        AccountPreferences.Changed += OnPrefsChanged;
        EvmeRenAccountAvatar.Changed += OnAccountAvatarChanged;
        try
        {
            _viewAsForBar = App.Services?.GetService<ViewAsService>();
            if (_viewAsForBar != null) _viewAsForBar.Changed += OnViewAsChangedForBar;
        }
        catch { }
        SignOutCommand = new RelayCommand(_ => SignOut());
        RevokeAllSessionsCommand = new RelayCommand(_ => _ = RevokeAllSessionsAsync());
        _ = LoadTopRanksAsync(force: false);
        SubscribeCrBalanceHubForRankRefresh();
        LanguageChangeListener.Attach(this, () => Raise(string.Empty));
    }

    /// <summary>
    /// ApplySnapshot reads ViewAsService.SuppressPro, so a view-as change re-applies the current
    /// snapshot to recompute IsPro and IsFounder.
    /// </summary>
    private void OnViewAsChangedForBar()
    {
        try
        {
            var disp = Application.Current?.Dispatcher;
            if (disp != null && !disp.CheckAccess()) { disp.BeginInvoke(new System.Action(() => { try { ApplySnapshot(_cache.Current); } catch { } })); return; }
            ApplySnapshot(_cache.Current);
        }
        catch { }
    }

    public ICommand SignOutCommand { get; }

    public ICommand RevokeAllSessionsCommand { get; }

    /// <summary>
    /// Skips the confirmation when the preference says so. A false result from SignOutAndRelaunch
    /// leaves the app running and asks the user to restart it by hand.
    /// </summary>
    private void SignOut()
    {
        if (!AccountPreferences.SkipSignOutConfirmation)
        {
            var result = DarkMessageBox.Show(
                LocalizationManager.Tr("Sign out of EvmeRen on this device? The app will restart and return to the sign-in screen."),
                LocalizationManager.Tr("Sign out"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                Application.Current?.MainWindow);
            if (result != MessageBoxResult.Yes) return;
        }

        if (!AccountSignOutService.SignOutAndRelaunch())
        {
            DarkMessageBox.Show(
                LocalizationManager.Tr("Sign-out could not restart the app. Please close and reopen EvmeRen to finish signing out."),
                LocalizationManager.Tr("Sign out"),
                MessageBoxButton.OK,
                MessageBoxImage.None);
        }
    }

    /// <summary>
    /// ConfigureAwait(true) resumes on the captured context, so the message box is shown from the
    /// same context the command ran on. If no SessionsClient is registered, nothing happens and
    /// nothing is shown. Any failure is reported through FriendlyError.
    /// </summary>
    private async Task RevokeAllSessionsAsync()
    {
        try
        {
            var client = App.Services?.GetService<SessionsClient>();
            if (client != null)
            {
                await client.RevokeAllAsync().ConfigureAwait(true);
                DarkMessageBox.Show(
                    LocalizationManager.Tr("Logged out of all other sessions."),
                    LocalizationManager.Tr("Log out everywhere"),
                    MessageBoxButton.OK,
                    MessageBoxImage.None);
            }
        }
        catch (Exception ex)
        {
            DarkMessageBox.Show(
                string.Format(LocalizationManager.Tr("Log out everywhere failed: {0}"), FriendlyError.For(ex)),
                LocalizationManager.Tr("Log out everywhere"),
                MessageBoxButton.OK,
                MessageBoxImage.None);
        }
    }

    /// <summary>
    /// Preferences can change on any thread; raising is sent to the dispatcher without blocking.
    /// </summary>
    private void OnPrefsChanged()
    {
        var disp = Application.Current?.Dispatcher;
        if (disp != null && !disp.CheckAccess()) { disp.BeginInvoke(new System.Action(RaisePrefDrivenProps)); return; }
        RaisePrefDrivenProps();
    }

    private void RaisePrefDrivenProps()
    {
        Raise(nameof(GameScoreVisible));
        Raise(nameof(CreditsVisible));
        Raise(nameof(LevelVisible));
        Raise(nameof(LevelRealVisible));
        Raise(nameof(LevelMaskVisible));
        Raise(nameof(StreamerMode));
        Raise(nameof(ChromeMaskVisible));
        Raise(nameof(ChromeRealVisible));
        Raise(nameof(NumbersReadyVisible));
        Raise(nameof(NumbersLoadingVisible));
        Raise(nameof(GameScoreDisplayText));
        Raise(nameof(WalletDisplayText));
        Raise(nameof(AccountNameDisplayText));
    }

    /// <summary>
    /// Only ApplySnapshot is queued to the dispatcher; the rank load and the GS/XP check run at
    /// once on the calling thread, possibly before the bound values are updated.
    /// </summary>
    private void OnSnapshotChanged(L6DB2Cache.Snapshot snap)
    {
        var disp = Application.Current?.Dispatcher;
        if (disp != null && !disp.CheckAccess()) { disp.BeginInvoke(new System.Action(() => ApplySnapshot(snap))); }
        else ApplySnapshot(snap);
        _ = LoadTopRanksAsync(force: false);
        CheckGsXpChangeForRankRefresh(snap);
    }

    /// <summary>
    /// Numbers are overwritten only once the cache holds a server snapshot; before that they keep
    /// their previous values and ValuesReady is false. For example, before server data arrives Cr
    /// stays 0 and WalletDisplayText shows the placeholder instead of "0 CR".
    /// </summary>
    private void ApplySnapshot(L6DB2Cache.Snapshot snap)
    {
        bool real = _cache.HasServerSnapshot;
        if (real)
        {
            Cr = snap?.Cr ?? 0;
            Gs = snap?.Gs ?? 0;
            Level = snap?.Level ?? 1;
            Prestige = snap?.Prestige ?? 0;
            Xp = snap?.Xp ?? 0;
        }
        ValuesReady = real;
        Username = snap?.Username ?? string.Empty;
        DisplayName = snap?.DisplayName ?? snap?.Username ?? string.Empty;
        PublicId = snap?.PublicId ?? string.Empty;
        AvatarPath = snap?.AvatarPath;
        // The view-as service can hide Pro status; a failed lookup counts as not suppressed.
        bool suppress = false;
        try { suppress = App.Services?.GetService<ViewAsService>()?.SuppressPro == true; } catch { }
        IsPro = !suppress && (snap?.IsProActive ?? false);
        // Founder = active Pro on a lifetime plan, or holding the founder cosmetic entitlement.
        IsFounder = IsPro && ((snap!.ProUntilUtc == null &&
            (string.Equals(snap.ProPlan, "pro_lifetime", System.StringComparison.OrdinalIgnoreCase) ||
             string.Equals(snap.ProPlan, "lifetime", System.StringComparison.OrdinalIgnoreCase))) ||
            (snap.EntitlementKeys != null && System.Array.IndexOf(snap.EntitlementKeys, "cosmetic.founder") >= 0));
        HasDonated = snap?.HasDonated ?? false;
        IsAdmin = IsAdminRole(snap?.Role);
        IsModerator = IsModeratorRole(snap?.Role);

        // Reloads the bitmap only when the user id or the avatar path changes. For example, a
        // snapshot for user 7 with the same path as before skips the disk read.
        long uid = snap?.UserId ?? 0;
        string? path = snap?.AvatarPath;
        if (uid != _lastAvatarUserId || !string.Equals(path, _lastAvatarPath, StringComparison.Ordinal))
        {
            _lastAvatarUserId = uid;
            _lastAvatarPath = path;
            LoadAvatarImage(uid);
            Raise(nameof(AvatarImage));
        }

        Raise(nameof(Cr));
        Raise(nameof(Gs));
        Raise(nameof(Level));
        Raise(nameof(Xp));
        Raise(nameof(Username));
        Raise(nameof(DisplayName));
        Raise(nameof(PublicId));
        Raise(nameof(AvatarPath));
        Raise(nameof(IsPro));
        Raise(nameof(IsFounder));
        Raise(nameof(IsAdmin));
        Raise(nameof(IsModerator));
        Raise(nameof(IsStaff));
        Raise(nameof(NameBadgeIsPro));
        Raise(nameof(NameBadgeIsFounder));
        Raise(nameof(HasDonated));
        Raise(nameof(ShowDonatePill));
        Raise(nameof(GameScoreDisplayText));
        Raise(nameof(WalletDisplayText));
        Raise(nameof(UserLevelDisplayText));
        Raise(nameof(AccountNameDisplayText));
        Raise(nameof(AvatarOpacity));
        Raise(nameof(ValuesReady));
        Raise(nameof(NumbersReadyVisible));
        Raise(nameof(NumbersLoadingVisible));
    }

    /// <summary>
    /// A user id of 0 means no user, so the image is cleared rather than read from a cache path.
    /// </summary>
    private void LoadAvatarImage(long userId)
    {
        if (userId == 0) { AvatarImage = null; return; }
        // Each user's avatar is cached locally at its own per-user path.
        string path = AvatarUploadService.LocalCachePathFor(userId);
        AvatarImage = AvatarImageLoader.LoadFresh(path);
    }

    public long Cr { get; private set; }

    public long Gs { get; private set; }

    public int Prestige { get; private set; }

    public long Xp { get; private set; }

    public string? AvatarPath { get; private set; }

    public BitmapImage? AvatarImage { get; private set; }

    public bool IsPro { get; private set; }

    public bool IsFounder { get; private set; }

    public bool HasDonated { get; private set; }

    public bool IsAdmin { get; private set; }

    public bool IsModerator { get; private set; }

    public bool IsStaff => IsAdmin || IsModerator;

    private static bool IsAdminRole(string? role)
    {
        if (string.IsNullOrWhiteSpace(role)) return false;
        return role.Equals("admin", StringComparison.OrdinalIgnoreCase)
            || role.Equals("superuser", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsModeratorRole(string? role)
        => !string.IsNullOrWhiteSpace(role) && role.Equals("moderator", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Staff get no Pro name badge, even when IsPro is true.
    /// </summary>
    public bool NameBadgeIsPro => IsPro && !IsStaff;

    public bool NameBadgeIsFounder => IsFounder && !IsStaff;

    /// <summary>
    /// The pill waits for server values, so it does not flash while IsPro and HasDonated still hold
    /// their defaults.
    /// </summary>
    public bool ShowDonatePill => ValuesReady && !IsPro && !HasDonated;

    public bool ValuesReady { get; private set; }

    public string LoadingPlaceholder => "—";

    /// <summary>
    /// N0 adds group separators for the current culture, so 12345 shows as "12,345 GS" under an
    /// English culture.
    /// </summary>
    public string GameScoreDisplayText => ValuesReady ? $"{Gs:N0} GS" : LoadingPlaceholder;

    public string WalletDisplayText => ValuesReady ? $"{Cr:N0}{" CR"}" : LoadingPlaceholder;

    public string UserLevelDisplayText => ValuesReady ? Level.ToString() : LoadingPlaceholder;

    /// <summary>
    /// Falls back from display name to username to a localized prompt when both are empty.
    /// </summary>
    public string AccountNameDisplayText =>
        !string.IsNullOrEmpty(DisplayName) ? DisplayName :
        !string.IsNullOrEmpty(Username) ? Username : LocalizationManager.Tr("Sign In");

    public double AvatarOpacity => 1.0;

    public Visibility GameScoreVisible => AccountPreferences.ShowAccountBarGameScore ? Visibility.Visible : Visibility.Collapsed;

    public Visibility CreditsVisible => AccountPreferences.ShowAccountBarCredits ? Visibility.Visible : Visibility.Collapsed;

    public Visibility LevelVisible => AccountPreferences.ShowAccountBarLevel ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Exactly one of the real and masked level elements is visible when the level is enabled: the
    /// real one without privacy, the mask with it.
    /// </summary>
    public Visibility LevelRealVisible => (AccountPreferences.ShowAccountBarLevel && !AccountPreferences.PrivacyActive) ? Visibility.Visible : Visibility.Collapsed;

    public Visibility LevelMaskVisible => (AccountPreferences.ShowAccountBarLevel && AccountPreferences.PrivacyActive) ? Visibility.Visible : Visibility.Collapsed;

    public bool StreamerMode => AccountPreferences.PrivacyActive;

    public Visibility ChromeMaskVisible => (StreamerMode ? Visibility.Visible : Visibility.Collapsed);
    public Visibility ChromeRealVisible => (StreamerMode ? Visibility.Collapsed : Visibility.Visible);
    public string MaskText => "••••";

    /// <summary>
    /// In streamer mode neither the numbers nor the loading placeholder is shown.
    /// </summary>
    public Visibility NumbersReadyVisible => (!StreamerMode && ValuesReady) ? Visibility.Visible : Visibility.Collapsed;

    public Visibility NumbersLoadingVisible => (!StreamerMode && !ValuesReady) ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Clearing _lastAvatarPath makes the next snapshot's path compare as changed, so it reloads
    /// too. The image is also reloaded at once from the current user's cache file.
    /// </summary>
    private void OnAccountAvatarChanged(object? sender, EventArgs e)
    {
        try
        {
            _lastAvatarPath = null;
            long uid = _cache.Current?.UserId ?? 0L;
            LoadAvatarImage(uid);
            Raise(nameof(AvatarImage));
            Raise(nameof(AvatarOpacity));
        }
        catch { }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A null or empty name tells bindings to refresh every property.
    /// </summary>
    private void Raise([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Sets _disposed first so that a rank refresh already waiting out its delay skips the load.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        try { _cache.SnapshotChanged -= OnSnapshotChanged; } catch { }
        try { if (_viewAsForBar != null) _viewAsForBar.Changed -= OnViewAsChangedForBar; } catch { }
        try { AccountPreferences.Changed -= OnPrefsChanged; } catch { }
        try { EvmeRenAccountAvatar.Changed -= OnAccountAvatarChanged; } catch { }
        try { if (_crHubForRankRefresh != null) _crHubForRankRefresh.Changed -= OnCrBalanceChangedForRankRefresh; } catch { }
        try { if (_crHubAvailableHookedForRankRefresh) CrBalanceHub.Available -= OnCrHubAvailableForRankRefresh; } catch { }
    }

    public bool HasTopRanks => TopRanks.Count > 0;

    /// <summary>
    /// Only server snapshots count. A refresh is scheduled only when the snapshot's user id equals
    /// the last observed one and GS or XP differs; a first observation or a different id only
    /// records the values. For example, last (7, 100, 50) then (7, 120, 50) schedules a refresh,
    /// while (8, 120, 50) only records.
    /// </summary>
    private void CheckGsXpChangeForRankRefresh(L6DB2Cache.Snapshot snap)
    {
        if (snap == null || !_cache.HasServerSnapshot) return;

        bool changed;
        lock (_rankWatchLock)
        {
            long uid = snap.UserId;
            long gs  = snap.Gs;
            long xp  = snap.Xp;

            bool userChanged = _lastRankWatchUserId == uid;
            bool firstObs    = _lastRankWatchUserId < 0;

            changed = userChanged && !firstObs && (gs != _lastRankWatchGs || xp != _lastRankWatchXp);

            _lastRankWatchUserId = uid;
            _lastRankWatchGs     = gs;
            _lastRankWatchXp     = xp;
        }
        if (changed) ScheduleRankRefreshAfterBalanceChange();
    }

    /// <summary>
    /// If the hub is not created yet, hooks the static Available event once and subscribes later
    /// from OnCrHubAvailableForRankRefresh.
    /// </summary>
    private void SubscribeCrBalanceHubForRankRefresh()
    {
        if (_crHubSubscribedForRankRefresh) return;
        _crHubForRankRefresh = CrBalanceHub.Instance;
        if (_crHubForRankRefresh == null)
        {
            if (!_crHubAvailableHookedForRankRefresh)
            {
                CrBalanceHub.Available += OnCrHubAvailableForRankRefresh;
                _crHubAvailableHookedForRankRefresh = true;
            }
            return;
        }
        _crHubForRankRefresh.Changed += OnCrBalanceChangedForRankRefresh;
        _crHubSubscribedForRankRefresh = true;
    }

    /// <summary>
    /// Unhooks Available before subscribing, so a later Available event does not subscribe to
    /// Changed again.
    /// </summary>
    private void OnCrHubAvailableForRankRefresh()
    {
        if (_crHubAvailableHookedForRankRefresh)
        {
            try { CrBalanceHub.Available -= OnCrHubAvailableForRankRefresh; } catch { }
            _crHubAvailableHookedForRankRefresh = false;
        }
        SubscribeCrBalanceHubForRankRefresh();
    }

    /// <summary>
    /// Ignores changes that are not ready yet and changes with a zero delta.
    /// </summary>
    private void OnCrBalanceChangedForRankRefresh(CrBalanceHub.Change change)
    {
        if (change.Ready && change.Delta != 0L) ScheduleRankRefreshAfterBalanceChange();
    }

    /// <summary>
    /// async void fire-and-forget. The first caller sets the flag and others return, so changes
    /// within the 4 s wait collapse into one forced reload. The finally block clears the flag even
    /// when the load throws.
    /// </summary>
    private async void ScheduleRankRefreshAfterBalanceChange()
    {
        if (Interlocked.CompareExchange(ref _rankRefreshPending, 1, 0) != 0) return;
        try
        {
            await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromSeconds(4));
            if (_disposed) return;
            await LoadTopRanksAsync(force: true);
        }
        catch { }
        finally
        {
            Interlocked.Exchange(ref _rankRefreshPending, 0);
        }
    }

    /// <summary>
    /// A non-forced call returns when ranks are already shown and the last successful fetch was
    /// under 60 s ago. A forced call skips that check but still yields to a load already running.
    /// </summary>
    private async System.Threading.Tasks.Task LoadTopRanksAsync(bool force = false)
    {
        // Single-flight: never run two overlapping loads.
        if (_topRanksLoading) return;
        // Coalesce to once per interval unless forced.
        if (!force && HasTopRanks && (System.DateTime.UtcNow - _lastTopRanksFetchUtc) < TopRanksMinInterval) return;
        _topRanksLoading = true;

        try
        {
            var client = App.Services?.GetService<LeaderboardsClient>();
            // With no client there is no retry; only an empty result schedules one.
            if (client == null) return;

            var myRanks = await client.FetchMyRanksAsync();
            if (myRanks == null || myRanks.Count == 0) { ScheduleTopRanksRetry(); return; }

            // Boards in display order. The second item of each tuple is passed to TopRankItem
            // unchanged as its label.
            var priority = new[]
            {
                ("gs_alltime", "MOST GAMESCORE", "Icon.Shield"),
                ("cr_current", "CareerLeaderboardsTab_Wealth", "Icon.Coin"),
                ("completed", "RankingsPage_Completed", "Icon.Controller"),
                ("level", "RankingsPage_Level", "Icon.People"),
                ("playtime", "CareerOverviewTab_Playtime", "Icon.Clock"),
                ("xp", "XP", "Icon.Bolt"),
                ("gs_seasonal", "RankingsPage_SeasonGs", "Icon.Star"),
                ("ra_hardcore", "AchievementsShowcase_Hardcore", "Icon.Trophy"),
            };

            // A best-rig rank takes one of three chip slots. With ranks for gs_alltime, level, xp
            // and best_rig, the chips are gs_alltime, level and best_rig; without best_rig, xp
            // takes the third slot.
            bool hasRig = myRanks.TryGetValue("best_rig", out var rigRank) && rigRank > 0;
            int generalSlots = hasRig ? 2 : 3;

            var chips = new System.Collections.Generic.List<TopRankItem>();
            foreach (var (board, label, icon) in priority)
            {
                if (myRanks.TryGetValue(board, out var rank) && rank > 0)
                {
                    chips.Add(new TopRankItem(board, label, rank, icon));
                    if (chips.Count >= generalSlots) break;
                }
            }
            if (hasRig) chips.Add(new TopRankItem("best_rig", "BEST RIG", rigRank, "Icon.Chart"));

            // Without a dispatcher, nothing is shown and the fetch time stays the same, so the
            // next call is not throttled.
            var disp = System.Windows.Application.Current?.Dispatcher;
            if (disp == null) return;

            // Invoke blocks until the UI thread has replaced the collection, so the timestamp and
            // retry count are set only after the chips are shown.
            disp.Invoke(() =>
            {
                TopRanks.Clear();
                foreach (var c in chips) TopRanks.Add(c);
                Raise(nameof(HasTopRanks));
            });
            _lastTopRanksFetchUtc = System.DateTime.UtcNow;
            _topRanksRetries = 0;
        }
        catch
        {
        }
        finally
        {
            _topRanksLoading = false;
        }
    }

    // While nothing is shown yet, retry after a fixed delay up to a limit; stop once a result arrives.
    private void ScheduleTopRanksRetry()
    {
        // Runs on the thread pool and calls LoadTopRanksAsync from there; the collection update
        // still goes through the dispatcher. A later success resets the counter.
        if (HasTopRanks) { _topRanksRetries = 0; return; }
        if (_topRanksRetries >= TopRanksMaxRetries) return;
        _topRanksRetries++;
        _ = System.Threading.Tasks.Task.Run(async delegate
        {
            try { await System.Threading.Tasks.Task.Delay(4000).ConfigureAwait(false); } catch { }
            try { await LoadTopRanksAsync(force: false).ConfigureAwait(false); } catch { }
        });
    }
}
