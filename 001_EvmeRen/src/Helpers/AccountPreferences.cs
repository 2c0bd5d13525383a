/*
 * Account-level preferences exposed as static properties and backed by two stores. An
 * IsolatedSettingsStore file holds the career tab, rankings view, sign-out and toast options.
 * PrivacyPrefsStore holds account-bar visibility and privacy flags. Every setter writes and then
 * raises Changed, so listeners re-read the values. Before the first privacy read or write in a
 * process, each privacy key missing from PrivacyPrefsStore is copied in from SettingsService.
 * GameRunningForPrivacy lives only in memory and feeds PrivacyActive.
 */
using System;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers;

public static class AccountPreferences
{
    /// <summary>
    /// The store is given the five non-privacy keys. The constants are declared lower in the class,
    /// which is fine because they are const.
    /// </summary>
    private static readonly IsolatedSettingsStore _store = new(
        "AC8VN.sysdat",
        KeyDefaultTab, KeyRankingsView, KeySkipSignOut, KeyToastsEnabled, KeyToastSound);

    /// <summary>
    /// Set once per process by EnsureMigrated.
    /// </summary>
    private static bool   _privMigrated;
    private static bool   _gameRunningForPrivacy;

    public static event Action? Changed;

    private static bool GetBool(string key, bool def) => _store.Get<bool>(key, def);

    private static void SetBool(string key, bool value)
    {
        _store.Set(key, value);
        Changed?.Invoke();
    }

    private static void EnsureMigrated()
    {
        if (_privMigrated) return;
        // The flag is raised before the copy, so a migration that throws is swallowed below and
        // not tried again.
        _privMigrated = true;
        try
        {
            MigrateOne(KeyShowGameScore,     true);
            MigrateOne(KeyShowCredits,       true);
            MigrateOne(KeyShowLevel,         true);
            MigrateOne(KeyStreamerMode,      false);
            MigrateOne(KeyAutoPrivacyGame,   false);
            MigrateOne(KeyStartLaunchPriv,   false);
        }
        catch { }
    }

    private static void MigrateOne(string key, bool def)
    {
        // Existing privacy values are never overwritten. The fallback defaults match the property
        // defaults further down.
        if (!PrivacyPrefsStore.Has(key))
            PrivacyPrefsStore.SetBool(key, SettingsService.GetSetting<bool>(key, def));
    }

    private static bool GetPrivBool(string key, bool def)
    {
        EnsureMigrated();
        return PrivacyPrefsStore.GetBool(key, def);
    }

    private static void SetPrivBool(string key, bool value)
    {
        EnsureMigrated();
        PrivacyPrefsStore.SetBool(key, value);
        Changed?.Invoke();
    }

    public static bool ShowAccountBarGameScore
    {
        get => GetPrivBool(KeyShowGameScore, true);
        set => SetPrivBool(KeyShowGameScore, value);
    }

    public static bool ShowAccountBarCredits
    {
        get => GetPrivBool(KeyShowCredits, true);
        set => SetPrivBool(KeyShowCredits, value);
    }

    public static bool ShowAccountBarLevel
    {
        get => GetPrivBool(KeyShowLevel, true);
        set => SetPrivBool(KeyShowLevel, value);
    }

    public static bool StreamerMode
    {
        get => GetPrivBool(KeyStreamerMode, false);
        set => SetPrivBool(KeyStreamerMode, value);
    }

    public static bool AutoPrivacyWhileGameRunning
    {
        get => GetPrivBool(KeyAutoPrivacyGame, false);
        set => SetPrivBool(KeyAutoPrivacyGame, value);
    }

    public static bool StartLaunchPrivate
    {
        get => GetPrivBool(KeyStartLaunchPriv, false);
        set => SetPrivBool(KeyStartLaunchPriv, value);
    }

    public static bool GameRunningForPrivacy
    {
        get => _gameRunningForPrivacy;
        set
        {
            // Changed fires only on a real transition, so repeated reports of the same game state
            // don't cause redraws.
            if (_gameRunningForPrivacy == value) return;
            _gameRunningForPrivacy = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Streamer mode alone is enough. Otherwise both the auto option and a running game are needed:
    /// StreamerMode false, AutoPrivacyWhileGameRunning true and a running game give true.
    /// </summary>
    public static bool PrivacyActive
        => StreamerMode
        || (AutoPrivacyWhileGameRunning && GameRunningForPrivacy);

    public static string DefaultCareerTab
    {
        // A null stored value and a null assignment both fall back to "Overview".
        get => _store.Get<string>(KeyDefaultTab, "Overview") ?? "Overview";
        set
        {
            _store.Set(KeyDefaultTab, value ?? "Overview");
            Changed?.Invoke();
        }
    }

    public static string RankingsViewStyle
    {
        // Same null fallback as DefaultCareerTab, with "Hud" as the default.
        get => _store.Get<string>(KeyRankingsView, "Hud") ?? "Hud";
        set
        {
            _store.Set(KeyRankingsView, value ?? "Hud");
            Changed?.Invoke();
        }
    }

    public static bool SkipSignOutConfirmation
    {
        get => GetBool(KeySkipSignOut, false);
        set => SetBool(KeySkipSignOut, value);
    }

    public static bool AchievementToastsEnabled
    {
        get => GetBool(KeyToastsEnabled, true);
        set => SetBool(KeyToastsEnabled, value);
    }

    public static bool ToastSoundEnabled
    {
        get => GetBool(KeyToastSound, true);
        set => SetBool(KeyToastSound, value);
    }

    private const string KeyShowGameScore    = "AccountBar.ShowGameScore";
    private const string KeyShowCredits      = "AccountBar.ShowCredits";
    private const string KeyShowLevel        = "AccountBar.ShowLevel";
    private const string KeyStreamerMode     = "Account.StreamerMode";
    private const string KeyAutoPrivacyGame  = "Account.AutoPrivacyWhileGameRunning";
    private const string KeyStartLaunchPriv  = "Account.StartLaunchPrivate";
    private const string KeyDefaultTab       = "Career.DefaultTab";
    private const string KeySkipSignOut      = "Account.SkipSignOutConfirm";
    private const string KeyToastsEnabled    = "Notifications.AchievementToasts";
    private const string KeyToastSound       = "Notifications.ToastSound";
    private const string KeyRankingsView     = "Rankings.ViewStyle";

    /// <summary>
    /// Only the isolated store is reset here. Privacy values in PrivacyPrefsStore and the in-memory
    /// game flag are left as they are.
    /// </summary>
    public static void ResetToDefaults()
    {
        _store.ResetToDefaults();
        Changed?.Invoke();
    }
}
