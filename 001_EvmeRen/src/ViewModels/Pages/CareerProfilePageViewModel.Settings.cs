/*
 * Backs the profile editor and the account settings. The editor side keeps edit-buffer counters
 * and dirty checks. Account toggles read and write AccountPreferences directly, and streamer-mode
 * masks follow PrivacyActive and the cache's server-snapshot flag. OnAccountPrefsChanged re-raises
 * every preference, mask and masked-value property on the UI side after preferences change, and
 * the app version label comes from the entry assembly.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Services.Core;

namespace EvmeRen.ViewModels.Pages;

// Profile editing, Account settings prefs (account bar, toasts, streamer mode), the
// computed account-status display, and the app version.
public sealed partial class CareerProfilePageViewModel
{
    // ---- Profile section ----

    public string DisplayNameCounterText => $"{_editDisplayName?.Length ?? 0}/64";
    /// <summary>
    /// Counters show the edit buffer's length with null as 0, so a 120-character bio reads 120/500;
    /// they only display the count.
    /// </summary>
    public string BioCounterText => $"{_editBio?.Length ?? 0}/500";

    /// <summary>
    /// Null and empty count as equal, and the comparison is ordinal, so changing only letter case
    /// marks the profile dirty.
    /// </summary>
    public bool ProfileIsDirty =>
        !string.Equals(_editDisplayName ?? "", DisplayName ?? "", StringComparison.Ordinal) ||
        !string.Equals(_editBio ?? "", Bio ?? "", StringComparison.Ordinal) ||
        !string.Equals(_editCountryCode ?? "", CountryCode ?? "", StringComparison.Ordinal);

    /// <summary>
    /// Saving is allowed exactly when the profile is dirty.
    /// </summary>
    public bool CanSaveProfile => ProfileIsDirty;

    private void NotifyProfileEditChanged()
    {
        OnChanged(nameof(DisplayNameCounterText));
        OnChanged(nameof(BioCounterText));
        OnChanged(nameof(ProfileIsDirty));
        OnChanged(nameof(CanSaveProfile));
        // Asks WPF to re-query commands so their CanExecute picks up the new dirty state.
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- Account quick settings -----------------------------------------

    // Account-bar value toggles (persisted prefs).
    public bool ShowGameScoreInBar
    {
        // These toggles hold no local state: each getter reads AccountPreferences, and each setter
        // writes it and raises its notice even when the value is unchanged.
        get => EvmeRen.Helpers.AccountPreferences.ShowAccountBarGameScore;
        set { EvmeRen.Helpers.AccountPreferences.ShowAccountBarGameScore = value; OnChanged(nameof(ShowGameScoreInBar)); }
    }
    public bool ShowCreditsInBar
    {
        get => EvmeRen.Helpers.AccountPreferences.ShowAccountBarCredits;
        set { EvmeRen.Helpers.AccountPreferences.ShowAccountBarCredits = value; OnChanged(nameof(ShowCreditsInBar)); }
    }
    public bool ShowLevelInBar
    {
        get => EvmeRen.Helpers.AccountPreferences.ShowAccountBarLevel;
        set { EvmeRen.Helpers.AccountPreferences.ShowAccountBarLevel = value; OnChanged(nameof(ShowLevelInBar)); }
    }
    public bool SkipSignOutConfirmationSetting
    {
        get => EvmeRen.Helpers.AccountPreferences.SkipSignOutConfirmation;
        set { EvmeRen.Helpers.AccountPreferences.SkipSignOutConfirmation = value; OnChanged(nameof(SkipSignOutConfirmationSetting)); }
    }
    public string DefaultCareerTabSetting
    {
        get => EvmeRen.Helpers.AccountPreferences.DefaultCareerTab;
        set { EvmeRen.Helpers.AccountPreferences.DefaultCareerTab = value; OnChanged(nameof(DefaultCareerTabSetting)); }
    }

    // Streamer / privacy mode preference.
    public bool StreamerModePref
    {
        get => EvmeRen.Helpers.AccountPreferences.StreamerMode;
        set { EvmeRen.Helpers.AccountPreferences.StreamerMode = value; OnChanged(nameof(StreamerModePref)); }
    }

    public bool AchievementToastsEnabledSetting
    {
        get => EvmeRen.Helpers.AccountPreferences.AchievementToastsEnabled;
        set { EvmeRen.Helpers.AccountPreferences.AchievementToastsEnabled = value; OnChanged(nameof(AchievementToastsEnabledSetting)); }
    }
    public bool ToastSoundEnabledSetting
    {
        get => EvmeRen.Helpers.AccountPreferences.ToastSoundEnabled;
        set { EvmeRen.Helpers.AccountPreferences.ToastSoundEnabled = value; OnChanged(nameof(ToastSoundEnabledSetting)); }
    }

    /// <summary>
    /// Reads PrivacyActive, which is separate from the StreamerMode preference above. Every mask
    /// visibility follows this value, not StreamerModePref.
    /// </summary>
    public bool StreamerModeActive => EvmeRen.Helpers.AccountPreferences.PrivacyActive;

    // MaskVisible drives the `••••` glyph block shown in streamer mode;
    // RealValuesVisible drives the number block shown otherwise.
    public Visibility MaskVisible => StreamerModeActive ? Visibility.Visible : Visibility.Collapsed;
    public Visibility RealValuesVisible => StreamerModeActive ? Visibility.Collapsed : Visibility.Visible;
    public string MaskText => "••••";

    // ValuesReady is set once a server snapshot is cached. Outside streamer mode the
    // numbers show a loading mask until then, and the real numbers afterwards.
    public bool ValuesReady => _cache.HasServerSnapshot;

    /// <summary>
    /// Outside streamer mode, only the loading block shows before a snapshot and only the ready
    /// block after it. In streamer mode both are collapsed and NotLoading stays visible.
    /// </summary>
    public Visibility NumbersReadyVisible =>
        !StreamerModeActive && ValuesReady ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NumbersLoadingVisible =>
        !StreamerModeActive && !ValuesReady ? Visibility.Visible : Visibility.Collapsed;
    public Visibility NumbersNotLoadingVisible =>
        !StreamerModeActive && !ValuesReady ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Runs through _ui.Invoke and re-raises every toggle, mask and masked value, so a privacy or
    /// preference change repaints the whole page together.
    /// </summary>
    private void OnAccountPrefsChanged()
    {
        // Marshal to the UI thread and refresh this page's mask + toggle bindings.
        _ui.Invoke(() =>
        {
            OnChanged(nameof(StreamerModeActive));
            OnChanged(nameof(MaskVisible));
            OnChanged(nameof(RealValuesVisible));
            OnChanged(nameof(NumbersReadyVisible));
            OnChanged(nameof(NumbersLoadingVisible));
            OnChanged(nameof(NumbersNotLoadingVisible));
            OnChanged(nameof(StreamerModePref));
            OnChanged(nameof(ShowGameScoreInBar));
            OnChanged(nameof(ShowCreditsInBar));
            OnChanged(nameof(ShowLevelInBar));
            OnChanged(nameof(SkipSignOutConfirmationSetting));
            OnChanged(nameof(DefaultCareerTabSetting));
            OnChanged(nameof(AchievementToastsEnabledSetting));
            OnChanged(nameof(ToastSoundEnabledSetting));
            // Masked values are computed properties, so they need explicit refresh when
            // the streamer/privacy mode changes.
            OnChanged(nameof(Cr));
            OnChanged(nameof(Xp));
            OnChanged(nameof(Gs));
            OnChanged(nameof(Level));
            OnChanged(nameof(GsSeasonal));
            OnChanged(nameof(AllTimeGameScore));
            OnChanged(nameof(LifetimeCrEarned));
            OnChanged(nameof(LifetimeCrSpent));
            OnChanged(nameof(DailyCapEarnedToday));
            OnChanged(nameof(DailyCapRemainingToday));
            OnChanged(nameof(DailyCapRolloverBank));
            OnChanged(nameof(Title));
            OnChanged(nameof(XpToNextText));
            OnChanged(nameof(GlobalRankText));
            OnChanged(nameof(GameScoreRankPill));
            OnChanged(nameof(WealthRankPill));
            OnChanged(nameof(GamesRankPill));
            OnChanged(nameof(FriendsRankPill));
            OnChanged(nameof(RegionalRankPill));
            OnChanged(nameof(LeaderboardScore));
            OnChanged(nameof(LeaderboardRankPill));
            OnChanged(nameof(YourPercentileDisplay));
            OnChanged(nameof(TotalGamesAdded));
            OnChanged(nameof(CompletedGamesCount));
            // Counts and rank pills are re-raised with the currency values so every masked number
            // switches at the same time.
            OnChanged(nameof(LifetimeGameAchievements));
            OnChanged(nameof(TotalPlaytimeHours));
            OnChanged(nameof(PerfectGames));
            OnChanged(nameof(GamesLaunched));
            OnChanged(nameof(TimeInAppText));
            OnChanged(nameof(XpFromLevelText));
            OnChanged(nameof(XpNextLevelText));
            OnChanged(nameof(PrestigeTokenText));
            OnChanged(nameof(MasterIconsEarnedText));
        });
    }

    // Account status, falling back to "Active" when no status text is set.
    public string AccountStatusDisplay => string.IsNullOrEmpty(StatusText) ? L("Active") : StatusText;

    public string AppVersionText
    {
        get
        {
            try
            {
                // Uses the entry assembly's version. No entry assembly or an exception shows an em
                // dash.
                var v = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version;
                if (v == null) return "—";
                return v.Build > 0 ? $"v{v.Major}.{v.Minor}.{v.Build}" : $"v{v.Major}.{v.Minor}";
            }
            catch { return "—"; }
        }
    }
}
