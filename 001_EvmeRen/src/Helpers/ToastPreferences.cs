using System;
using System.Collections.Generic;
using System.IO;

namespace EvmeRen.Helpers;

/// <summary>
/// User toast notification gates — TZ5QK.sysdat isolated settings file.
/// </summary>
public static class ToastPreferences
{
    private const string KeyMuteAll    = "Toasts.MuteAll";
    private const string DocKey        = "prefs.toast";

    private static string CategoryKey(string category) => "Toasts." + category;

    private static string SyncFilePath => Path.Combine(
        EvmeRen.Services.Core.SettingsService.GetDataFolderPath(), "TZ5QK.sysdat");

    /// <summary>
    /// Set before the pull runs, so MaybePull makes at most one sync attempt per process, even when
    /// that attempt fails.
    /// </summary>
    private static bool _pullAttempted;

    private static readonly IsolatedSettingsStore _store = new IsolatedSettingsStore("TZ5QK.sysdat", Array.Empty<string>());

    private static void MaybePull()
    {
        if (_pullAttempted) return;
        _pullAttempted = true;

        Sync.SyncedStoreBridge.PullIfLocalMissing(DocKey,
            localFileExists: () => File.Exists(SyncFilePath),
            apply: values =>
            {
                _store.SetMany(values);
                Changed?.Invoke();
            });

        // Seeds the remote document from the current local values, and only on the first push.
        Sync.SyncedStoreBridge.PushIfNeverPushed(DocKey, () => Sync.SyncedStoreBridge.ToJson(BuildSyncValues()));
    }

    private static Dictionary<string, object> BuildSyncValues()
    {
        // Ordinal keys. MuteAll defaults to false and each category to true, matching the getters'
        // defaults so a pushed document mirrors what readers see.
        var values = new Dictionary<string, object>(StringComparer.Ordinal)
        {
            [KeyMuteAll] = _store.Get<bool>(KeyMuteAll, false),
        };
        foreach (string category in ToastCategory.All)
            values[CategoryKey(category)] = _store.Get<bool>(CategoryKey(category), true);
        return values;
    }

    private static void PushCurrent() => Sync.SyncedStoreBridge.Push(DocKey, Sync.SyncedStoreBridge.ToJson(BuildSyncValues()));

    // ── Change notification ──────────────────────────────────────────
    // Raised once per user mutation, inline on the calling thread after the
    // value is stored. A listener that needs the UI dispatcher marshals itself.
    public static event Action? Changed;

    // ── Mute-all ────────────────────────────────────────────────────
    // Master gate, first in the IsEnabled() chain. Flipping it ON also
    // turns every per-category key off.
    public static bool MuteAll
    {
        get { MaybePull(); return _store.Get<bool>(KeyMuteAll, false); }
        set
        {
            // Assigning the current value raises no Changed and pushes nothing.
            if (MuteAll == value) return;
            if (value)
            {
                foreach (string category in ToastCategory.All)
                    _store.Set(CategoryKey(category), false);

                // Keep the legacy achievement key in sync so enhanced
                // monitoring and toasts both read disabled together.
                if (AccountPreferences.AchievementToastsEnabled)
                    AccountPreferences.AchievementToastsEnabled = false;
            }

            _store.Set(KeyMuteAll, value);
            Changed?.Invoke();
            PushCurrent();
        }
    }

    // ── Per-category gates ──────────────────────────────────────────
    public static bool IsCategoryOn(string category)
    {
        MaybePull();
        // A null or empty category counts as on.
        if (string.IsNullOrEmpty(category)) return true;

        // The legacy achievement key stays authoritative for Achievements.
        if (category == "Achievements" && !AccountPreferences.AchievementToastsEnabled)
            return false;

        return _store.Get<bool>(CategoryKey(category), true);
    }

    public static void SetCategory(string category, bool enabled)
    {
        if (string.IsNullOrEmpty(category)) return;
        // Returns early only when nothing would change. Enabling a category that already reads on
        // still proceeds while MuteAll is set, so the master gate gets cleared.
        if (IsCategoryOn(category) == enabled && (!enabled || !MuteAll)) return;

        _store.Set(CategoryKey(category), enabled);

        if (category == "Achievements"
            && AccountPreferences.AchievementToastsEnabled != enabled)
        {
            AccountPreferences.AchievementToastsEnabled = enabled;
        }

        // Opting a category ON is an explicit intent to see toasts, which
        // ANDs with the master gate — so it must also clear MuteAll or
        // nothing fires.
        if (enabled && _store.Get<bool>(KeyMuteAll, false))
            _store.Set(KeyMuteAll, false);

        Changed?.Invoke();
        PushCurrent();
    }

    // Gate every surface checks before firing a toast: the master switch
    // first, then the per-category setting.
    public static bool IsEnabled(string category)
    {
        // The MuteAll getter runs MaybePull, so the first gate check may trigger the one-time
        // sync.
        if (MuteAll) return false;
        if (string.IsNullOrEmpty(category)) return true;
        return IsCategoryOn(category);
    }

    // ── Bulk reset ──────────────────────────────────────────────────
    // Drops every toast key so each surface falls back to its default on
    // next read.
    public static void ResetToDefaults()
    {
        // Nothing is pushed here; the synced copy keeps its old values until the next setter
        // pushes.
        _store.ResetToDefaults();
        Changed?.Invoke();
    }
}
