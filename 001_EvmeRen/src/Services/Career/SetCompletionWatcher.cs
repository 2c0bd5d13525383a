using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.ViewModels.Pages;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// The Career Armory <b>Sets</b>: the first time the player owns every piece of a set,
    /// a set-complete ceremony fires and the set's armory achievement is triggered. Each set
    /// is celebrated once; the celebrated ids are persisted across restarts.
    /// </summary>
    public static class SetCompletionWatcher
    {
        // Set ids that have already been celebrated, persisted to its own small encrypted
        // file so the ceremony never re-fires across restarts.
        private static string FilePath => Path.Combine(Services.Core.SettingsService.GetDataFolderPath(), "WQ4TN.sysdat");
        private static HashSet<string>? _cache;
        private static readonly object _lock = new();
        private static bool _started;

        // Sets whose completion has already been handed to the award queue during this
        // process lifetime, so repeated ownership broadcasts can't queue/toast the same
        // newly acquired set twice. Cleared on process restart; the persisted
        // celebrated-set cache still owns cross-session idempotency.
        private static readonly HashSet<string> _queuedThisRun = new(StringComparer.Ordinal);

        // v1.51 — account-switch gate. While an account library restore is in progress,
        // Check finalizes under BaselineCompletedSetsSilently — ownership lands in the cache
        // with NO toast, achievement or ceremony.
        private static volatile bool _restoringAccountLibrary;

        /// <summary>
        /// v1.53 — account-bound restore gate. See
        /// <see cref="EvmeRen.Services.Core.AccountRestoreGate"/>: celebrations stay
        /// suppressed while either this watcher's own flag or the gate is up.
        /// </summary>
        private static bool IsRestoringAccountLibrary() =>
            _restoringAccountLibrary || EvmeRen.Services.Core.AccountRestoreGate.ShouldSuppressOneTimeCelebrations();

        public static void BeginAccountLibraryRestore() => _restoringAccountLibrary = true;

        /// <summary>
        /// v1.51 — called as the account restore wave drains. Settles the silent baseline
        /// right away, then once more after 10s for late inventory broadcasts, and only
        /// then lowers the restore flag.
        /// </summary>
        public static void EndAccountLibraryRestore()
        {
            // Settle the SILENT baseline FIRST so stale ownership events can't fire a toast.
            try
            {
                // Settling before the delayed pass means ownership events arriving during the wait
                // find sets already marked celebrated.
                BaselineCompletedSetsSilently();
            }
            catch
            {
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
                    // The second pass after 10 seconds catches late inventory broadcasts; the flag
                    // is lowered in finally so a failure here can't leave celebrations suppressed
                    // forever.
                    BaselineCompletedSetsSilently();
                }
                catch
                {
                }
                finally
                {
                    _restoringAccountLibrary = false;
                }
            });
        }

        /// <summary>
        /// v1.51 — silent, bookkeeping-only: every set the account already owns is recorded
        /// celebrated under the lock and marked queued for this run, and nothing
        /// user-visible fires. Pending set-complete modals are retired quietly for the same
        /// reason.
        /// </summary>
        private static void BaselineCompletedSetsSilently()
        {
            var completedSets = SafeBuildSets();
            lock (_lock)
            {
                var celebrated = Load();
                var changed = false;
                foreach (var set in completedSets)
                {
                    // Null and incomplete sets are skipped; only complete sets become celebrated.
                    if (set == null || !set.IsComplete)
                        continue;
                    if (celebrated.Add(set.Id))
                        changed = true;
                    // Marked queued even when already celebrated, so Check can never present it
                    // this run.
                    _queuedThisRun.Add(set.Id);
                }
                // Writes only when something new was added, avoiding a file write on every restore
                // event.
                if (changed)
                    Save(celebrated);
            }

            // v1.64 — retire pending set-complete milestones left by a switch so they
            // don't replay after it. Wrapped in try per the method's fail-soft contract.
            try
            {
                foreach (var e in EvmeRen.Services.Core.PendingModalStore.All())
                {
                    if (e == null) continue;
                    // Only pending modals of kind "SetComplete" are retired; other pending modals
                    // stay.
                    if (!string.Equals(e.Kind, "SetComplete", StringComparison.Ordinal))
                        continue;
                    EvmeRen.Services.Core.PendingModalStore.MarkSeen(e.Id);
                }
            }
            catch
            {
            }
        }

        /// <summary>Marks one set celebrated (cache-only — no user-visible side effects).
        /// Called when the set-complete ceremony is dismissed.</summary>
        private static void MarkCelebrated(string setId)
        {
            if (string.IsNullOrWhiteSpace(setId))
                return;
            lock (_lock)
            {
                var celebrated = Load();
                // The set may already be present from a baseline; the file is rewritten only on a
                // real addition.
                if (celebrated.Add(setId))
                    Save(celebrated);
            }
        }

        /// <summary>Loads the celebrated-set ids from the encrypted file (cached after the first read).</summary>
        private static HashSet<string> Load()
        {
            // The cache is kept for the process lifetime; once loaded, later file changes are not
            // reread.
            if (_cache != null)
                return _cache;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                if (File.Exists(FilePath))
                {
                    var plain = Services.Security.EncryptionService.DecryptString(File.ReadAllText(FilePath));
                    // An empty or blank decrypted payload yields an empty set.
                    if (!string.IsNullOrWhiteSpace(plain))
                    {
                        var state = JsonSerializer.Deserialize<CelebratedState>(plain);
                        if (state?.SetIds != null)
                            foreach (var id in state.SetIds)
                                if (!string.IsNullOrWhiteSpace(id))
                                    ids.Add(id);
                    }
                }
            }
            catch
            {
            }
            // Read failures also cache an empty set, so a broken file is treated as nothing
            // celebrated for this run.
            _cache = ids;
            return ids;
        }

        private static void Save(HashSet<string> set)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                var state = new CelebratedState { SetIds = new List<string>(set) };
                // Overwrites the whole file with the full id list each time; callers hold _lock
                // while calling.
                File.WriteAllText(FilePath,
                    Services.Security.EncryptionService.EncryptString(JsonSerializer.Serialize(state)));
            }
            catch
            {
            }
        }

        /// <summary>Wires the ownership-changed listener. Fine to call more than once.</summary>
        public static void Start()
        {
            lock (_lock)
            {
                // The flag is claimed under the lock so concurrent Start calls subscribe only
                // once.
                if (_started)
                    return;
                _started = true;
            }

            try
            {
                SeedIfFirstRun();
                // Seeding comes before subscribing so an early ownership event can't celebrate a
                // set that was already complete.
                ArtifactOwnershipService.Instance.OwnershipChanged += (_, _) => Check();
            }
            catch
            {
            }
        }

        /// <summary>
        /// First launch of this feature: seed the celebrated-set file from every set that is
        /// <i>already</i> complete, without celebrating, so only sets completed from now on
        /// get the ceremony. Detected by the file being absent rather than empty: a player
        /// can legitimately have celebrated nothing.
        /// </summary>
        private static void SeedIfFirstRun()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(FilePath))
                        return; // not a first run
                }
                catch
                {
                    // If the file's existence can't be checked, seeding is skipped.
                    return; // cannot tell; do not risk a duplicate ceremony
                }
                var celebrated = Load();
                foreach (var set in SafeBuildSets())
                    if (set.IsComplete)
                        celebrated.Add(set.Id);
                // Saved even when empty so the file's presence marks the first run as done.
                Save(celebrated);
            }
        }

        /// <summary>Finds sets that are complete but have not been celebrated, and cheers them.</summary>
        private static void Check()
        {
            try
            {
                // While a restore is active, ownership changes only extend the silent baseline.
                if (IsRestoringAccountLibrary())
                {
                    // Keep finalizing silently while a restore is in progress.
                    BaselineCompletedSetsSilently();
                    return;
                }

                var newlyComplete = new List<ArtifactSet>();
                lock (_lock)
                {
                    var celebrated = Load();
                    foreach (var set in SafeBuildSets())
                    {
                        if (!set.IsComplete)
                            continue;
                        if (celebrated.Contains(set.Id))
                            continue;
                        // Add returns false for a set already queued this run, which skips it.
                        if (!_queuedThisRun.Add(set.Id))
                            continue;
                        newlyComplete.Add(set);
                    }
                }

                if (newlyComplete.Count == 0)
                    return;

                foreach (var set in newlyComplete)
                {
                    var achievementKey = ArmorySetAchievementDefinitions.KeyForSetId(set.Id);
                    // A set with no achievement key gets no achievement, but is still presented
                    // below.
                    if (string.IsNullOrEmpty(achievementKey))
                        continue;

                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var engine = EvmeRen.App.Services?.GetService<AchievementEngine>();
                            if (engine != null)
                                await engine.TriggerAchievementAsync(achievementKey);
                        }
                        catch
                        {
                            // Ceremony and ownership persistence remain best-effort.
                        }
                    });
                }

                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                    return;
                // The overlay needs the UI thread; without a dispatcher nothing is presented,
                // though the sets stay queued for this run.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    foreach (var set in newlyComplete)
                        Present(set);
                }));
            }
            catch
            {
            }
        }

        private static void Present(ArtifactSet set)
        {
            try
            {
                var pieces = new List<Controls.SetCompleteOverlay.Piece>();
                foreach (var slot in set.Slots)
                    pieces.Add(new Controls.SetCompleteOverlay.Piece { Name = slot.Name, Artwork = slot.Art });

                // v1.48: name the set's keepsake in the seal caption so the sets don't all
                // read identically.
                var seal = string.Empty;
                var setDef = ArmorySetAchievementDefinitions.All
                    .FirstOrDefault(d => string.Equals(d.SetId, set.Id, StringComparison.Ordinal));
                if (setDef != null)
                    seal = Helpers.Localization.LocalizationManager.Tr(setDef.Name);

                // A set is persisted as celebrated only when the overlay is dismissed; until then
                // only the in-run queue stops repeats.
                EvmeRen.Controls.SetCompleteOverlay.Show(set.Title, pieces, sharePercent: null, cr: 0, gs: 0, xp: 0,
                    achievementName: seal, rank: null, onRecorded: () => MarkCelebrated(set.Id));
            }
            catch
            {
            }
        }

        // BuildArmorySets reads app services; a failure must never take the page load with it.
        private static List<ArtifactSet> SafeBuildSets()
        {
            try
            {
                return CareerProfilePageViewModel.BuildArmorySetsNatural();
            }
            catch
            {
                // A failure yields no sets, so callers see nothing complete rather than an
                // exception.
                return new List<ArtifactSet>();
            }
        }

        private sealed class CelebratedState
        {
            public List<string> SetIds { get; set; } = new();
        }
    }
}
