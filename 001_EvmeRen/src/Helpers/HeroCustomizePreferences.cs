/*
 * Keeps the dashboard hero's visibility flags in a string-keyed settings store. Every setter
 * writes its value locally, then pushes a snapshot of all ten flags as one JSON document under a
 * single document key. The static constructor runs once before first use. It gives the sync bridge
 * a check for the local file and a callback that writes incoming values into the store, then
 * offers the current snapshot for an initial push. Getters read straight from the store,
 * defaulting to false for the connected-only flag and to true for every other flag.
 */
using System.IO;
using System.Linq;
using EvmeRen.Helpers.Sync;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers;

/// <summary>
/// Dashboard hero preferences set from the Hero Customize flyout: whether to
/// show only connected platforms and which stat cards are visible. Stored in
/// the <c>HK6TQ.sysdat</c> settings store and synced as one document.
/// </summary>
public static class HeroCustomizePreferences
{
    public const string KeyOnlyConnected = "HeroOnlyConnectedPlatforms";
    public const string KeyShowPlatforms = "HeroShowPlatforms";
    public const string KeyShowGames = "HeroShowGames";
    public const string KeyShowCompleted = "HeroShowCompleted";
    public const string KeyShowAchievements = "HeroShowAchievements";
    public const string KeyShowHoursPlayed = "HeroShowHoursPlayed";
    public const string KeyShowPerfectGames = "HeroShowPerfectGames";
    public const string KeyShowLaunches = "HeroShowLaunches";
    public const string KeyShowCrEarnings = "HeroShowCrEarnings";
    public const string KeyShowTimeInApp = "HeroShowTimeInApp";

    private static string SyncFilePath =>
        Path.Combine(SettingsService.GetDataFolderPath(), "HK6TQ.sysdat");

    private static readonly IsolatedSettingsStore _store = new("HK6TQ.sysdat");

    /// <summary>
    /// The stat card visibility keys, in display order.
    /// </summary>
    private static readonly string[] AllStatKeys =
    {
        KeyShowGames, KeyShowCompleted, KeyShowAchievements, KeyShowHoursPlayed,
        KeyShowPerfectGames, KeyShowLaunches, KeyShowCrEarnings, KeyShowTimeInApp
    };

    private const string DocKey = "hero.customize";

    static HeroCustomizePreferences()
    {
        // The pull callback is registered before the initial push, so a snapshot built there reads
        // any values the callback has already written.
        SyncedStoreBridge.PullIfLocalMissing(DocKey,
            () => File.Exists(SyncFilePath),
            v => _store.SetMany(v));
        SyncedStoreBridge.PushIfNeverPushed(DocKey, () => SyncedStoreBridge.ToJson(BuildSyncValues()));
    }

    private static System.Collections.Generic.Dictionary<string, object?> BuildSyncValues()
    {
        // The defaults used here match the getters' defaults, so an unset key syncs as the value
        // the UI shows.
        var d = new System.Collections.Generic.Dictionary<string, object?>(System.StringComparer.Ordinal)
        {
            [KeyOnlyConnected] = _store.Get(KeyOnlyConnected, false),
            [KeyShowPlatforms] = _store.Get(KeyShowPlatforms, true)
        };
        foreach (var key in AllStatKeys) d[key] = _store.Get(key, true);
        return d;
    }

    /// <summary>
    /// Each push sends the whole snapshot, not just the key that changed.
    /// </summary>
    private static void PushCurrent() => SyncedStoreBridge.Push(DocKey, SyncedStoreBridge.ToJson(BuildSyncValues()));

    // Read on every call, never cached.
    public static bool GetOnlyConnected() => _store.Get(KeyOnlyConnected, false);
    public static void SetOnlyConnected(bool value)
    {
        _store.Set(KeyOnlyConnected, value);
        PushCurrent();
    }

    public static bool GetShowPlatforms() => _store.Get(KeyShowPlatforms, true);
    public static void SetShowPlatforms(bool value)
    {
        _store.Set(KeyShowPlatforms, value);
        PushCurrent();
    }

    /// <summary>
    /// Any key is accepted, but only the connected-only flag, the platforms flag and the
    /// AllStatKeys entries are included in the snapshot, so other keys stay local.
    /// </summary>
    public static bool GetStatVisible(string key) => _store.Get(key, true);
    public static void SetStatVisible(string key, bool visible)
    {
        _store.Set(key, visible);
        PushCurrent();
    }
}
