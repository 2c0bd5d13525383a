/*
 * Turns realtime server notices into re-pulls, each handler claiming its own key through TryEnter
 * before doing any work. The playtime handler fetches the caller's per-platform playtime, indexes
 * library rows by platform and app id on the UI thread, raises the matching rows and saves only
 * when one rose. The library and preferences handlers hand the work to main-window methods; the
 * library handler also starts a metadata fill in the background once the seed pull ends. All three
 * handlers swallow every exception, so the realtime caller never sees a failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.Models.Server;
namespace EvmeRen.Services.Server;
/// <summary>
/// Canonical realtime pull actions wired from <see cref="ServerRealtimeBridge"/>.
/// Every action here is debounced (<see cref="DebounceWindow"/>) so a realtime fan-out
/// that arrives in a burst only re-fetches once.
/// </summary>
internal static class RealtimeSyncCoordinator
{
    private static readonly TimeSpan DebounceWindow = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Last successful TryEnter time for each action key, shared by every thread that delivers
    /// realtime events; keys compare ordinally.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTime> _lastRunUtc =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Maps server provider names, case-insensitively, to the platform names library rows carry;
    /// xbox and xbox360 both fold into Xbox, and an unlisted provider is skipped.
    /// </summary>
    private static readonly Dictionary<string, string> ProviderToPlatform =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["steam"] = "Steam", ["epic"] = "Epic", ["gog"] = "GOG",
            ["xbox"] = "Xbox", ["xbox360"] = "Xbox", ["ea"] = "EA",
            ["valdemex"] = "Valdemex", ["itch"] = "itch",
            ["battlenet"] = "Battlenet", ["psn"] = "PSN",
        };
    /// <summary>
    /// Claims a run for the key without a lock: a stamp younger than the window returns false;
    /// otherwise the stamp is swapped to now only if no other thread changed it since the read, and
    /// a lost race loops to re-read. Example: a run stamped at 10:00:00 blocks calls until
    /// 10:00:04, and a call at 10:00:05 wins and re-stamps. The stamp is taken before the work, so
    /// a run that then fails still blocks retries for the window.
    /// </summary>
    private static bool TryEnter(string key)
    {
        var now = DateTime.UtcNow;
        while (true)
        {
            if (_lastRunUtc.TryGetValue(key, out var last))
            {
                if (now - last < DebounceWindow) return false;
                if (_lastRunUtc.TryUpdate(key, now, last)) return true;
                continue;
            }
            // First run for this key; if TryAdd loses to another thread, the loop re-reads and
            // that thread's fresh stamp makes this call return false.
            if (_lastRunUtc.TryAdd(key, now)) return true;
        }
    }
    /// <summary>
    /// Mine playtime-update: pull platform playtime and advance matching cached-library
    /// rows. Pull-only — local playtime is never reduced.
    /// </summary>
    public static async Task PlaytimeUpdatedAsync(ServerAuthBridge? auth)
    {
        try
        {
            if (auth is null || !auth.IsSignedIn) return;
            if (!TryEnter("playtime_updated")) return;
            var client = new PlatformPlaytimeMineClient(auth);
            var entries = await client.FetchAsync().ConfigureAwait(false);
            if (entries.Count == 0) return;
            // Application.Current can be null during shutdown, and MainWindow is read through the
            // UI dispatcher; null here means there is no window to update.
            var mw = System.Windows.Application.Current?.Dispatcher.Invoke(
                () => System.Windows.Application.Current?.MainWindow as MainWindow);
            if (mw is null) return;
            var anyChanged = false;
            // Library rows are read and written on the UI thread; anyChanged is set inside this
            // callback and read only after the await completes.
            await mw.Dispatcher.InvokeAsync(() =>
            {
                // Index the library by platform|appId for the entries that can match.
                var index = new Dictionary<string, List<GameData>>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in mw.ViewModel.LibraryGames)
                {
                    if (g is null || string.IsNullOrWhiteSpace(g.Platform) || string.IsNullOrWhiteSpace(g.AppId)) continue;
                    var key = g.Platform.Trim() + "|" + g.AppId.Trim();
                    if (!index.TryGetValue(key, out var bucket))
                    {
                        bucket = new List<GameData>();
                        index[key] = bucket;
                    }
                    // Several rows can share one key, so each key holds a list and every duplicate
                    // gets advanced.
                    bucket.Add(g);
                }
                if (index.Count == 0) return;
                foreach (var e in entries)
                {
                    if (e is null) continue;
                    if (!ProviderToPlatform.TryGetValue(e.Provider ?? string.Empty, out var platform)) continue;
                    if (string.IsNullOrWhiteSpace(e.ProviderGameId)) continue;
                    // Keys are trimmed platform and id joined by a bar, compared
                    // case-insensitively, so provider "STEAM" with id " 440 " becomes "Steam|440"
                    // and matches a row with Platform "steam" and AppId "440".
                    var key = platform + "|" + e.ProviderGameId.Trim();
                    if (!index.TryGetValue(key, out var matches)) continue;
                    var minutes = e.PlaytimeMinutes;
                    // Zero, negative, NaN and infinite values are dropped so they can never be
                    // written into a row.
                    if (minutes <= 0 || double.IsNaN(minutes) || double.IsInfinity(minutes)) continue;
                    foreach (var g in matches)
                    {
                        // Only ever advance playtime — pull never shrinks local history.
                        if (minutes > g.PlaytimeMinutes)
                        {
                            g.PlaytimeMinutes = minutes;
                            anyChanged = true;
                        }
                    }
                }
            });
            if (anyChanged)
            {
                // Saves once per batch and only when a row rose; a save failure is ignored and the
                // raised values stay in memory.
                try { await mw.SaveGamesAsync().ConfigureAwait(false); } catch { }
            }
        }
        catch
        {
            // Best effort — playtime refresh never breaks the realtime loop.
        }
    }
    /// <summary>
    /// Mine library-updated: re-run the seeded-library pull + background metadata fill.
    /// </summary>
    public static async Task LibraryUpdatedAsync()
    {
        try
        {
            if (!TryEnter("library_updated")) return;
            var mw = System.Windows.Application.Current?.Dispatcher.Invoke(
                () => System.Windows.Application.Current?.MainWindow as MainWindow);
            if (mw is null) return;
            await mw.SeedLibraryFromServerAsync().ConfigureAwait(false);
            // The fill is started without awaiting so this handler returns right after the seed
            // pull; its errors are swallowed inside the task.
            _ = Task.Run(async () =>
            {
                try { await mw.RunSeedMetadataFillAsync().ConfigureAwait(false); } catch { }
            });
        }
        catch
        {
            // Best effort — never break the realtime loop.
        }
    }
    /// <summary>
    /// Mine usergameprefs-update: re-pull the per-game user preferences.
    /// </summary>
    public static async Task UserGamePrefsUpdatedAsync()
    {
        try
        {
            if (!TryEnter("usergameprefs_updated")) return;
            var mw = System.Windows.Application.Current?.Dispatcher.Invoke(
                () => System.Windows.Application.Current?.MainWindow as MainWindow);
            if (mw is null) return;
            await mw.PullUserGamePrefsAsync().ConfigureAwait(false);
        }
        catch
        {
            // Best effort.
        }
    }
}
