using EvmeRen.Helpers;
using EvmeRen.Services;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Helpers.Diagnostics;
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.WPF;
using System.Collections.Generic;
using System.Linq;

namespace EvmeRen;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Start the background folder watcher. Used both by OnStartup and by MainWindow on-demand.
    /// Idempotent (Stops any previous instance before creating a new one).
    /// </summary>
    private static void StartGameFolderWatcher(MainWindow mainWindow)
    {
        try
        {
            _gameFolderWatcher?.Dispose();
            _gameFolderWatcher = new EvmeRen.Services.Platform.GameFolderWatcherService(
                () => FoldInScannedCandidatesAsync(mainWindow));
            _gameFolderWatcher.Start(EvmeRen.Services.Platform.InstalledGamesDriveScanner.GetWatchRoots());
            EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("gameFolderWatcher: started");
        }
        catch { }
    }

    /// <summary>
    /// Force a fresh drive scan and fold newly-found installs into the library
    /// (the public on-demand entry; bypasses the short-circuit).
    /// </summary>
    internal static Task<int> RescanAndFoldInAsync(MainWindow mainWindow, List<EvmeRen.Models.GameData>? collectAddedCustom = null, bool? addNewLocalGames = default)
        => FoldInScannedCandidatesAsync(mainWindow, true, collectAddedCustom, addNewLocalGames);

    /// <summary>
    /// Runs one fold-in pass: dedup, scan, then flip, restore or add for each candidate, dedup
    /// again and save once. Returns only the number of newly added games. Flips and merges are not
    /// counted.
    /// </summary>
    private static async Task<int> FoldInScannedCandidatesAsync(MainWindow mainWindow, bool forceRescan = false, List<EvmeRen.Models.GameData>? collectAddedCustom = null, bool? addNewLocalGames = default)
    {
        // Single-flight guard: a second fold-in must not run concurrently with one in flight.
        if (Interlocked.CompareExchange(ref _foldInBusy, 1, 0) != 0)
            return 0; // a fold-in is already running — skip, next watcher tick will catch any deltas
        int addedCount = 0;
        bool placeholderShown = false;
        bool unified = false;
        // Read on the dispatcher because the view model is UI-bound. When a unified add session is
        // running, that session owns the "N of M" text, and this pass must not write its own
        // placeholder.
        try { unified = mainWindow.Dispatcher.Invoke(() => mainWindow.ViewModel.UnifiedAddInProgress); }
        catch { /* dead VM/Dispatcher at teardown — not unified */ }
        // A null argument counts as false, so watcher-triggered passes never add new games. They
        // only flip, restore and merge existing entries.
        bool addLocals = addNewLocalGames.GetValueOrDefault();
        try
        {
        try
        {
            // Never add games to a library attributed to nobody: an authenticated platform is required.
            bool platformAuthed = false;
            try { platformAuthed = mainWindow.Dispatcher.Invoke(() => mainWindow.HasAnyAuthenticatedPlatform()); }
            catch { }
            if (!platformAuthed) { EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("foldin: gated (no authenticated platform)"); return addedCount; }

            // Let the owned-games add FINISH before we fold in (kills the concurrent-mutation crash class
            // at its source — all library writes ride the dispatcher, so this wait is the write barrier).
            try
            {
                var readinessGate = Services.GetService<EvmeRen.Services.GameAdding.OwnedGamesReadinessGate>();
                if (readinessGate != null && !readinessGate.IsIdle)
                {
                    EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("foldin: waiting for owned-add to finish");
                    // The wait is capped at 90 seconds. After a timeout the pass goes on anyway,
                    // so a concurrent owned-add is still possible in that case.
                    bool wentIdle = await readinessGate.WaitUntilIdleAsync(TimeSpan.FromSeconds(90));
                    EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb(wentIdle ? "foldin: owned-add complete, proceeding" : "foldin: barrier wait TIMED OUT, proceeding anyway");
                }
            }
            catch { }

            // Remove any duplicate library entries (same game, different folder/dev-branch) BEFORE the
            // candidate flip/add paths run — so a twice-added game (e.g. "Code of Princess V3" + "V3 DEV BRANCH")
            // can't materialize as two GUI entries again. Only-if-actual-dupes; non-dupes untouched.
            bool earlyDedupRemoved = DeduplicateLibrary(mainWindow);
            if (earlyDedupRemoved)
            {
                // The early dedup is saved at once, so the removals persist even if a later step
                // of this pass returns early or throws.
                try { await mainWindow.SaveGamesAsync(); } catch { }
                try { await mainWindow.FlushPendingSavesAsync(); } catch { }
            }

            var scanner = Services.GetService<EvmeRen.Services.Platform.InstalledGamesDriveScanner>();
            var stampProvider = Services.GetService<EvmeRen.Services.Profile.EvmeRenAccountStampProvider>();
            if (scanner == null || stampProvider == null)
                return addedCount;

            // Load the scan once (shared cache) so every platform's detector reads the same result.
            EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb(forceRescan ? "foldin: rescan (on-demand)" : "foldin: awaiting drive scan");
            // A forced rescan ignores any cached scan. Otherwise a scan already done by another
            // caller is reused.
            if (forceRescan) await scanner.RescanAsync(); else await scanner.EnsureScannedAsync();
            var candidates = scanner.Candidates;
            int candidateCount = candidates?.Count ?? 0;
            EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("foldin: scan done, candidates=" + candidateCount);
            if (candidates == null || candidates.Count == 0)
            {
                return addedCount;
            }

            var importer = new EvmeRen.Services.Platform.InstalledGamesCandidateImporter(
                stampProvider,
                new EvmeRen.Services.GameAdding.GOGGameAdder(mainWindow),
                platform => EvmeRen.Helpers.PlatformSignInState.IsSignedIn(mainWindow.AuthViewModel, platform));
            var persistence = new EvmeRen.Services.GameAdding.GamePersistenceService(mainWindow);
            var localArtEnricher = new EvmeRen.Services.Platform.InstalledGamesMetadataEnricher(new EvmeRen.Services.Platform.SteamManager());
            var owned = new List<EvmeRen.Models.GameData>();
            // This is a snapshot copy of the library. Later removals (see the loop) and adds are
            // mirrored into it by hand, so that later candidates in the same pass see the current
            // state.
            mainWindow.Dispatcher.Invoke(() =>
            {
                if (mainWindow.ViewModel.Games != null) owned.AddRange(mainWindow.ViewModel.Games);
            });

            // The placeholder counts our adds as "N of M" over the confirmed candidates.
            int totalCandidates = candidates.Count(c => c != null && c.IsConfirmedGame);
            int processedCount = 0;

            // De-dup: each candidate (one game-folder) is processed at most once per
            // pass. Multi-exe installers (Origin/Valdemex's setup manager + real game exe,
            // Steam's gse_loader.exe etc.) can otherwise surface the same folder twice and
            // spawn duplicate library entries.
            var processed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Track whether anything actually got changed (used for de-dup or owned-flip)
            // so we save and refresh once at the end instead of mid-pass.
            bool anyFlipChanged = false;
            // Epic installation manifests, keyed by appName: matched against owned entries BEFORE the
            // slug-substring fallback.
            Dictionary<string, (string folder, string displayName)> epicMap;
            try { epicMap = EpicHelper.BuildEpicInstallationMap(); } catch { epicMap = new(); }

            foreach (var candidate in candidates)
            {
                if (candidate == null || !candidate.IsConfirmedGame)
                    continue;
                // Candidates with no folder path get an empty key and skip the HashSet check, so
                // each of them is always processed.
                string dedupKey = candidate.FolderPath ?? "";
                if (dedupKey.Length > 0 && !processed.Add(dedupKey))
                    continue;

                processedCount++;
                // In unified mode the placeholder is left to the unified session. placeholderShown
                // records whether the finally block must clear the text.
                if (!unified)
                {
                    placeholderShown = true;
                    SetFoldInAddingPlaceholder(mainWindow, processedCount, totalCandidates);
                }

                // EPIC APPNAME PRE-PASS: for Epic candidates, look up the per-folder manifest and
                // short-circuit on owned-by-appName before the slug match runs.
                if (candidate.Marker == EvmeRen.Models.Platform.GamesFolderMarker.Epic && !string.IsNullOrWhiteSpace(candidate.FolderPath) && epicMap.Count > 0)
                {
                    // Only the first manifest whose folder relates to this one is used (see
                    // ResolveEpicManifestForFolder).
                    var (epicAppName, epicDisplayName) = ResolveEpicManifestForFolder(epicMap, candidate.FolderPath);
                    // If the manifest carries a display name, use it as the candidate's matched title.
                    if (!string.IsNullOrWhiteSpace(epicDisplayName)) candidate.MatchedTitle = epicDisplayName;

                    if (!string.IsNullOrWhiteSpace(epicAppName))
                    {
                        var ownedEpic = owned.FirstOrDefault(g =>
                            g != null
                            && string.Equals((g.Platform ?? "").Trim(), "Epic", StringComparison.OrdinalIgnoreCase)
                            && string.Equals((g.AppId ?? "").Trim(), epicAppName, StringComparison.OrdinalIgnoreCase));
                        if (ownedEpic != null)
                        {
                            // Owned-game-with-matching-appName → flip BEFORE the slug-fallback add path.
                            if (importer.FlipOwnedToInstalled(ownedEpic, candidate)) anyFlipChanged = true;
                            if (PromoteMatchToLibraryIfMissing(mainWindow, ownedEpic)) anyFlipChanged = true;
                            EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb(
                                $"foldin: epic appName flip '{ownedEpic.Name}'");
                            continue; // EARLY EXIT for this candidate
                        }
                    }
                    // Fall through to the existing slug-match logic below.
                }

                // DUPLICATE CLEANUP: if this install matches MORE THAN ONE owned entry, collapse them —
                // keep the best entry, flip it to INSTALLED, and REMOVE the redundant duplicates.
                List<EvmeRen.Models.GameData> allMatches = importer.FindAllOwnedMatches(candidate, owned);
                if (allMatches.Count >= 2)
                {
                    // allMatches has at least two entries here, so PickKeeper's games[0] is safe.
                    var keeper = PickKeeper(allMatches);
                    var toRemove = new List<EvmeRen.Models.GameData>();
                    foreach (var m in allMatches)
                    {
                        if (ReferenceEquals(m, keeper)) continue;
                        // Consolidation must NEVER collapse the same game across DIFFERENT launchers:
                        // only merge a folder match when it shares the keeper's platform.
                        bool samePlatformAsKeeper = string.Equals((m.Platform ?? "").Trim(), (keeper.Platform ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                        // a matched entry is redundant when it's scanner-added, OR it points at the SAME
                        // folder/exe as the install being confirmed, is on the keeper's platform and is a
                        // WEAKER entry than the keeper.
                        bool redundant = m.AddedByInstalledScanner
                            || (PathMatchesCandidateFolder(m, candidate.FolderPath) && samePlatformAsKeeper && ScoreEntry(m) < ScoreEntry(keeper));
                        if (redundant) toRemove.Add(m);
                    }
                    if (toRemove.Count > 0)
                    {
                        if (importer.FlipOwnedToInstalled(keeper, candidate)) anyFlipChanged = true;
                        if (PromoteMatchToLibraryIfMissing(mainWindow, keeper)) anyFlipChanged = true;
                        mainWindow.Dispatcher.Invoke(() =>
                        {
                            foreach (var d in toRemove) { mainWindow.ViewModel.Games?.Remove(d); mainWindow.ViewModel.PendingGames?.Remove(d); }
                        });
                        // Kept in step with the UI removal, so later candidates cannot match an
                        // entry that is already gone.
                        foreach (var d in toRemove) owned.Remove(d);
                        anyFlipChanged = true;
                        EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb($"foldin: de-duped '{keeper.Name}' removed={toRemove.Count}");
                        // The keeper has been flipped, so this candidate is finished. Skipping
                        // ProcessCandidateAsync avoids a second flip or an add.
                        continue;
                    }
                    // If none of the matches are removable junk, fall through to the normal single-entry flow.
                }

                var outcome = await importer.ProcessCandidateAsync(candidate, owned);
                if (outcome.Action == EvmeRen.Models.Platform.CandidateImportAction.Added && outcome.Game != null)
                {
                    // When adds are off, an Added outcome is dropped before enrichment and art
                    // generation, so the pass does no disk or network work for it.
                    if (!addLocals) continue; // new games are added only when the caller asks for it
                    bool isLocalCustom = string.Equals(outcome.Game.Platform, "EvmeRen", StringComparison.OrdinalIgnoreCase);
                    // Enrich BEFORE the row is created so it isn't added with missing cover art.
                    try { await localArtEnricher.EnrichAsync(outcome.Game); } catch { }
                    // The title is set before FindOwnedMatch, so the match can use the enriched
                    // name and not the folder-derived one.
                    candidate.MatchedTitle = outcome.Game.Name;
                    // De-dup guard: if a library entry for this game already exists (under its real
                    // name, e.g. "Bridge Constructor Portal"), FLIP it to INSTALLED instead of creating
                    // a second entry under the scanner's display name.
                    EvmeRen.Models.GameData existingMatch = importer.FindOwnedMatch(candidate, owned);
                    // ReferenceEquals excludes the freshly built game itself in case the importer
                    // already put it in owned.
                    if (existingMatch != null && !ReferenceEquals(existingMatch, outcome.Game))
                    {
                        if (importer.FlipOwnedToInstalled(existingMatch, candidate)) anyFlipChanged = true;
                        if (PromoteMatchToLibraryIfMissing(mainWindow, existingMatch)) anyFlipChanged = true;
                        EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb($"foldin: flipped existing to INSTALLED instead of adding '{outcome.Game.Name}'");
                        if (!unified) continue; // streaming: always skip the add (the flipped real entry IS the game)
                        // UNIFIED: the "X of Y" total counted this candidate as a new game — deduct it.
                        AdjustUnifiedGrandTotal(mainWindow, -1);
                        continue;
                    }

                    // Generate the required cover/hero art up front, before the game is added.
                    bool artOk = false;
                    try { artOk = EvmeRen.Services.Platform.GeneratedGameArtService.EnsureRequiredArt(outcome.Game); } catch { }
                    if (!artOk) EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb($"foldin: art incomplete after generation '{outcome.Game.Name}'");

                    // Art failure does not block the add. The game is added even when
                    // EnsureRequiredArt returns false or throws.
                    await persistence.AddGameAsync(outcome.Game, false);
                    owned.Add(outcome.Game);
                    addedCount++;
                    // Only local custom ("EvmeRen" platform) games are reported to the caller's
                    // list. A null list is allowed.
                    if (isLocalCustom) collectAddedCustom?.Add(outcome.Game);
                    if (isLocalCustom) await System.Threading.Tasks.Task.Delay(40);
                }
                else if (outcome.Action == EvmeRen.Models.Platform.CandidateImportAction.Flipped)
                {
                    if (outcome.Changed) anyFlipChanged = true;
                    // if the flipped entry isn't in the library list (a history-only install), put it back
                    if (PromoteMatchToLibraryIfMissing(mainWindow, outcome.Game)) anyFlipChanged = true;
                }
            }
            EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("foldin: candidates processed");

            // Flush offline contributions queued by the metadata enricher.
            try { await localArtEnricher.FlushPendingContributionsAsync(); } catch { }

            // Post-pass de-dup: a flipped INSTALL can expose a duplicate game entry, so RE-RUN the
            // de-dup AFTER the flip pass using the SAME DeduplicateLibrary path as the early pass.
            bool finalDedupRemoved = DeduplicateLibrary(mainWindow);
            if (finalDedupRemoved) anyFlipChanged = true;

            // One save + list refresh for the whole pass (flips / de-dup). Added games already batch-saved above.
            if (anyFlipChanged || addedCount > 0)
            {
                try { await mainWindow.SaveGamesAsync(); } catch { }
                try { await mainWindow.FlushPendingSavesAsync(); } catch { }
                // Queued at Background priority without waiting, so the refresh happens after this
                // method has returned.
                try { mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => mainWindow.RefreshListItems())); } catch { }
            }
            EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("foldin: done");
            // Reconcile the cached install state of EVERY owned game against disk truth — not just the
            // candidates this pass saw.
            try
            {
                EvmeRen.Services.Platform.InstallStateWatcher installStateWatcher = Services.GetService<EvmeRen.Services.Platform.InstallStateWatcher>();
                // Runs after the save, so reconciliation reads the library that was just
                // persisted.
                if (installStateWatcher != null) await installStateWatcher.ReconcileAllAsync();
            }
            catch { }
            return addedCount;
        }
        catch
        {
            // Watcher failure must not crash EvmeRen.
            return addedCount;
        }
        }
        finally
        {
            // Always clear the unified add's chip + flag, or the streaming placeholder, however this pass ended.
            try
            {
                // The unified session is finalized even when this pass was gated or found no
                // candidates, so its chip never stays stuck.
                if (unified) mainWindow.FinalizeUnifiedAddSession();
                else mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // The text is reset only if this pass wrote it. UpdateSearchPlaceholders
                    // always runs so the box shows its normal hint again.
                    try { if (placeholderShown) mainWindow.ViewModel.SearchPlaceholderText = ""; mainWindow.UpdateSearchPlaceholders(); } catch { }
                }));
            }
            catch { }
            // Cleared in the finally so every early return above releases the guard. Without it,
            // every later fold-in would return 0 at the CompareExchange check for the rest of the
            // session.
            Interlocked.Exchange(ref _foldInBusy, 0);
        }
    }

    // Make the watcher re-surface a history-only installed game. If the matched entry isn't in the
    // library list (IsRemovedFromLibrary / relocated to history), add it back — unless another library
    // entry for the same game already exists. Runs on the dispatcher because Games is UI-bound.
    private static bool PromoteMatchToLibraryIfMissing(MainWindow mainWindow, EvmeRen.Models.GameData matched)
    {
        // Returns true only when the entry was actually put back or un-removed. The caller treats
        // true as a change to save.
        if (mainWindow == null || matched == null) return false;
        try
        {
            return mainWindow.Dispatcher.Invoke(() =>
            {
                var games = mainWindow.ViewModel?.Games;
                if (games == null) return false;
                // An entry already visible and not flagged as removed needs nothing.
                if (!matched.IsRemovedFromLibrary && games.Contains(matched)) return false;
                var ordinal = StringComparison.OrdinalIgnoreCase;
                foreach (var g in games)
                {
                    if (g == null || ReferenceEquals(g, matched)) continue;
                    // Removed entries are not treated as competitors. Only live library rows block
                    // the restore.
                    if (g.IsRemovedFromLibrary) continue;
                    // a real library entry for this game already exists — don't add a duplicate
                    if (!string.IsNullOrEmpty(matched.AppId) && string.Equals(g.AppId, matched.AppId, ordinal)) return false;
                    if (!string.IsNullOrEmpty(matched.Name) && string.Equals(g.Name, matched.Name, ordinal)) return false;
                }
                // Put the EXISTING matched entry back, never promote the candidate as a duplicate.
                matched.IsHidden = false;
                matched.IsRemovedFromLibrary = false;
                // The entry is un-hidden even when it is still in the list with only the removed
                // flag set. The Contains check keeps it from being added twice.
                if (!games.Contains(matched)) games.Add(matched);
                EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb($"foldin: returned a history-only installed game to the library '{matched.Name}'");
                return true;
            });
        }
        catch { return false; }
    }

    // Shifts the unified add's grand total (never below the games already added) and refreshes the placeholder.
    private static void AdjustUnifiedGrandTotal(MainWindow mainWindow, int delta)
    {
        try
        {
            mainWindow.Dispatcher.Invoke(() =>
            {
                try
                {
                    int total = mainWindow.ViewModel.TotalGamesToAdd + delta;
                    // The total is clamped so it never shows fewer games than were already added.
                    // Example: total 5, added 5, delta -1 gives 5, not 4.
                    if (total < mainWindow.ViewModel.GamesAddedCount) total = mainWindow.ViewModel.GamesAddedCount;
                    mainWindow.ViewModel.TotalGamesToAdd = total;
                    mainWindow.ViewModel.SearchPlaceholderText = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADDED {0} OF {1} GAMES"), mainWindow.ViewModel.GamesAddedCount, total);
                    mainWindow.UpdateSearchPlaceholders();
                }
                catch { }
            });
        }
        catch { }
    }

    // Coalesce the scan-driven "Added N of M games" placeholder so a burst of updates lands as ONE
    // render on the next background pass rather than flooding the dispatcher queue.
    private static void SetFoldInAddingPlaceholder(MainWindow mainWindow, int processed, int total)
    {
        try
        {
            // The latest value always overwrites the pending one. Only the first call of a burst
            // queues a dispatcher item, and that item renders whatever is pending when it runs.
            _pendingFoldInPlaceholder = (processed, total);
            if (_foldInPlaceholderApplyQueued) return;
            _foldInPlaceholderApplyQueued = true;
            mainWindow.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                // The flag is cleared before the value is read, so a call arriving after this
                // point queues a fresh apply and is not lost.
                _foldInPlaceholderApplyQueued = false;
                var pending = _pendingFoldInPlaceholder;
                if (!pending.HasValue) return;
                try
                {
                    mainWindow.ViewModel.SearchPlaceholderText = string.Format(EvmeRen.Helpers.Localization.LocalizationManager.Tr("ADDED {0} OF {1} GAMES"), pending.Value.Item1, pending.Value.Item2);
                    mainWindow.UpdateSearchPlaceholders();
                }
                catch { }
            }));
        }
        catch { }
    }

    // The highest-scoring entry wins; ties keep the earliest.
    private static EvmeRen.Models.GameData PickKeeper(List<EvmeRen.Models.GameData> games)
    {
        // This assumes a non-empty list. Both callers pass groups of at least two. Ties are won by
        // the earlier entry because of the strict greater-than.
        var best = games[0];
        int bestScore = ScoreEntry(best);
        for (int i = 1; i < games.Count; i++)
        {
            int score = ScoreEntry(games[i]);
            if (score > bestScore)
            {
                best = games[i];
                bestScore = score;
            }
        }
        return best;
    }

    // Ranks how "real" and complete a library entry is: non-scanner entries, storefront platforms,
    // filled metadata and real artwork all count.
    private static int ScoreEntry(EvmeRen.Models.GameData g)
    {
        if (g == null) return -1;
        int score = 0;
        // Metadata, storefront, AppId and art can add at most 36 points (20 + 11 + 2 + 3). So any
        // entry not added by the scanner, with its 100 points, always outranks any scanner-added
        // one.
        if (!g.AddedByInstalledScanner) score += 100;
        string platform = (g.Platform ?? "").Trim();
        // Example: a non-scanner Steam entry with an AppId and a real thumbnail scores 100 + 20 +
        // 2 + 3 = 125. A bare scanner entry on a custom platform scores 0.
        if (platform.Equals("Steam", StringComparison.OrdinalIgnoreCase)
            || platform.Equals("Epic", StringComparison.OrdinalIgnoreCase)
            || platform.Equals("GOG", StringComparison.OrdinalIgnoreCase)
            || platform.Equals("Xbox", StringComparison.OrdinalIgnoreCase)) score += 20;
        if (!IsEmptyNa(g.Developer)) score += 2;
        if (!IsEmptyNa(g.Publisher)) score += 2;
        if (!IsEmptyNa(g.Genre)) score += 2;
        if (!string.IsNullOrWhiteSpace(g.Description)) score += 2;
        if (!IsEmptyNa(g.ReleaseDate)) score++;
        if (!IsEmptyNa(g.MetacriticScore)) score++;
        if (!IsEmptyNa(g.GameMode)) score++;
        if (!string.IsNullOrWhiteSpace(g.AppId)) score += 2;
        // Generated "_placeholder.png" thumbnails earn no art points. Separators are normalized
        // first so both slash styles are recognized.
        if (!string.IsNullOrWhiteSpace(g.RowThumbnailPath) && !g.RowThumbnailPath.Replace('\\', '/').EndsWith("_placeholder.png", StringComparison.OrdinalIgnoreCase)) score += 3;
        return score;
    }

    /// <summary>
    /// The literal "N/A", in any case and with spaces around it, counts as empty, like null or
    /// whitespace.
    /// </summary>
    private static bool IsEmptyNa(string v) => string.IsNullOrWhiteSpace(v) || string.Equals(v.Trim(), "N/A", StringComparison.OrdinalIgnoreCase);

    // True when the entry's folder or primary exe is the candidate folder or lies inside it.
    private static bool PathMatchesCandidateFolder(EvmeRen.Models.GameData g, string candidateFolder)
    {
        if (g == null || string.IsNullOrWhiteSpace(candidateFolder)) return false;
        string folder = NormPath(candidateFolder);
        if (folder.Length == 0) return false;
        foreach (string path in new[] { g.Path, g.PrimaryExecutablePath })
        {
            if (string.IsNullOrWhiteSpace(path)) continue;
            string norm = NormPath(path);
            if (norm.Length == 0) continue;
            // The separator is appended before StartsWith so that "c:\games\foo" does not match
            // "c:\games\foobar".
            if (norm == folder || norm.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static string NormPath(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return "";
        string full;
        try { full = Path.GetFullPath(p); }
        catch { full = p.Trim(); }
        full = full.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimEnd(Path.DirectorySeparatorChar);
        // Paths are lowercased here, so the ordinal compares elsewhere act case-insensitively.
        // Trailing separators are trimmed so "x\" equals "x".
        return full.ToLowerInvariant();
    }

    // Finds the Epic manifest whose install folder equals, contains or lies inside the candidate folder.
    // Returns (appName, displayName), or empty strings when none matches.
    private static (string appName, string displayName) ResolveEpicManifestForFolder(Dictionary<string, (string folder, string displayName)> epicMap, string folderPath)
    {
        try
        {
            string folder = NormPath(folderPath);
            if (folder.Length == 0 || epicMap == null) return ("", "");
            char sep = Path.DirectorySeparatorChar;
            foreach (var entry in epicMap)
            {
                string installFolder = NormPath(entry.Value.folder);
                if (installFolder.Length == 0) continue;
                // The manifest folder may be the candidate folder, above it or inside it. The
                // first entry in dictionary order that fits wins.
                bool match = installFolder == folder
                    || folder.StartsWith(installFolder + sep, StringComparison.Ordinal)
                    || installFolder.StartsWith(folder + sep, StringComparison.Ordinal);
                if (match) return (entry.Key, entry.Value.displayName);
            }
        }
        catch { }
        return ("", "");
    }

    private static bool IsRealPlatform(string platform)
    {
        string p = (platform ?? "").Trim();
        return p.Equals("Steam", StringComparison.OrdinalIgnoreCase)
            || p.Equals("Epic", StringComparison.OrdinalIgnoreCase)
            || p.Equals("GOG", StringComparison.OrdinalIgnoreCase)
            || p.Equals("Xbox", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCustomPlatform(string platform)
    {
        string p = (platform ?? "").Trim();
        return p.Length == 0
            || p.Equals("EvmeRen", StringComparison.OrdinalIgnoreCase)
            || p.Equals("Custom", StringComparison.OrdinalIgnoreCase)
            || p.Equals("PC", StringComparison.OrdinalIgnoreCase);
    }

    // Carries the duplicate's install state (status, exe, folder, dates) over to the keeper where the keeper lacks it.
    private static void MergeInstallInto(EvmeRen.Models.GameData keeper, EvmeRen.Models.GameData dup)
    {
        // Gaps are filled only: no keeper value that is already set is ever overwritten, except
        // that the status is raised to INSTALLED.
        if (keeper == null || dup == null) return;
        if (string.Equals(dup.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase) && !string.Equals(keeper.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
            keeper.Status = "INSTALLED";
        if (string.IsNullOrWhiteSpace(keeper.PrimaryExecutablePath) && !string.IsNullOrWhiteSpace(dup.PrimaryExecutablePath))
        {
            keeper.PrimaryExecutablePath = dup.PrimaryExecutablePath;
            // The list is copied so the keeper does not share a list with the entry being removed.
            // The exe list and ExeConfirmed move only together with the primary exe.
            if (dup.ExecutablePaths != null && dup.ExecutablePaths.Count > 0) keeper.ExecutablePaths = new List<string>(dup.ExecutablePaths);
            keeper.ExeConfirmed = dup.ExeConfirmed;
        }
        if (string.IsNullOrWhiteSpace(keeper.Path) && !string.IsNullOrWhiteSpace(dup.Path)) keeper.Path = dup.Path;
        if (IsEmptyNa(keeper.DateInstalled) && !IsEmptyNa(dup.DateInstalled)) keeper.DateInstalled = dup.DateInstalled;
        if (!keeper.AddedTimestampUtc.HasValue && dup.AddedTimestampUtc.HasValue) keeper.AddedTimestampUtc = dup.AddedTimestampUtc;
    }

    // Groups library entries by normalized name (plus console-edition suffix), keeps the best entry of each
    // group and removes the mergeable duplicates. Returns true if anything was removed.
    internal static bool DeduplicateLibrary(MainWindow mainWindow)
    {
        try
        {
            var games = new List<EvmeRen.Models.GameData>();
            mainWindow.Dispatcher.Invoke(() =>
            {
                // The null check is on Games, but the snapshot is taken from LibraryGames.
                if (mainWindow.ViewModel.Games != null) games.AddRange(mainWindow.ViewModel.LibraryGames);
            });
            if (games.Count < 2) return false;

            var groups = new Dictionary<string, List<EvmeRen.Models.GameData>>(StringComparer.Ordinal);
            foreach (var g in games)
            {
                if (g == null || string.IsNullOrWhiteSpace(g.Name)) continue;
                string key = EvmeRen.Services.GameAdding.GOGGameAdder.NormalizeGameName(g.Name);
                if (string.IsNullOrWhiteSpace(key)) continue;
                // The console-edition suffix keeps, for example, a PC and a console edition with
                // the same name in separate groups.
                key += EvmeRen.Services.GameAdding.ConsoleEditionGuard.NameKeySuffix(g);
                if (!groups.TryGetValue(key, out var group))
                {
                    group = new List<EvmeRen.Models.GameData>();
                    groups[key] = group;
                }
                group.Add(g);
            }

            var toRemove = new List<EvmeRen.Models.GameData>();
            foreach (var pair in groups)
            {
                var group = pair.Value;
                if (group.Count < 2) continue;
                var keeper = PickKeeper(group);
                bool keeperIsReal = IsRealPlatform(keeper.Platform);
                foreach (var entry in group)
                {
                    if (ReferenceEquals(entry, keeper)) continue;
                    bool samePlatform = string.Equals((entry.Platform ?? "").Trim(), (keeper.Platform ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                    // Same-platform entries with distinct store entitlements are different purchases — never merged.
                    bool entitlementsConflict = samePlatform
                        && !EvmeRen.Services.Data.LibraryDeduplicator.EntitlementsCanMerge(EvmeRen.Services.Data.LibraryDeduplicator.StoreEntitlementId(keeper), EvmeRen.Services.Data.LibraryDeduplicator.StoreEntitlementId(entry))
                        && !EvmeRen.Services.Data.LibraryDeduplicator.SameEpicReissuedGame(keeper, entry);
                    // A duplicate merges when it was added by the scanner, when it is a custom or
                    // empty-platform entry under a storefront keeper, or when it shares the
                    // keeper's platform. A storefront duplicate under a different storefront
                    // keeper is kept.
                    bool merge = !entitlementsConflict
                        && (entry.AddedByInstalledScanner || (IsCustomPlatform(entry.Platform) && keeperIsReal) || samePlatform);
                    if (merge)
                    {
                        // The merge happens before removal, so the install state of the removed
                        // duplicate survives on the keeper.
                        MergeInstallInto(keeper, entry);
                        toRemove.Add(entry);
                    }
                }
            }
            if (toRemove.Count == 0) return false;

            mainWindow.Dispatcher.Invoke(() =>
            {
                // Entries are removed from both Games and PendingGames, so a merged duplicate
                // cannot come back from the pending list.
                foreach (var d in toRemove) { mainWindow.ViewModel.Games?.Remove(d); mainWindow.ViewModel.PendingGames?.Remove(d); }
            });
            EvmeRen.Helpers.Diagnostics.SessionLifecycleLogger.RecordBreadcrumb("foldin: library de-dup removed=" + toRemove.Count);
            return true;
        }
        catch { return false; }
    }

    // Collects game directories from the allow-listed folders, Steam libraries and the default launcher
    // folders, stores newly found ones in the settings and publishes the Steam app-id → folder map.
    private void ScanDrivesForGameDirectories()
    {
        try
        {
            string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");
            // CreateDirectory also succeeds when the folder exists. The check only avoids the
            // call.
            if (!Directory.Exists(dataDir))
            {
                Directory.CreateDirectory(dataDir);
            }
            var detected = new List<string>();
            try
            {
                foreach (string folder in EvmeRen.Services.Platform.InstalledGamesDriveScanner.GetAllowlistedGameFolders()) AddDetectedGameDirectories(folder, detected);
            }
            catch (Exception) { }
            try
            {
                foreach (string root in EvmeRen.Services.Platform.SteamLibraryLocator.GetLibraryRoots()) AddDetectedGameDirectories(root, detected);
            }
            catch (Exception) { }
            // These fixed default launcher folders are scanned only if they exist on this machine.
            foreach (string launcherDir in new[] { "C:\\Program Files (x86)\\Steam", "C:\\Program Files (x86)\\GOG Galaxy", "C:\\Program Files\\Epic Games" })
            {
                try
                {
                    if (Directory.Exists(launcherDir)) AddDetectedGameDirectories(launcherDir, detected);
                }
                catch (Exception) { }
            }

            List<string> saved;
            try { saved = EvmeRen.Services.Core.SettingsService.GetDirectories() ?? new List<string>(); }
            catch (Exception) { saved = new List<string>(); }
            var directories = new List<string>(saved);
            int newCount = 0;
            foreach (string dir in detected)
            {
                // Saved directories keep their order. New ones are appended, with case ignored, so
                // settings are written only when something new was found.
                if (!directories.Contains(dir, StringComparer.OrdinalIgnoreCase))
                {
                    directories.Add(dir);
                    newCount++;
                }
            }
            if (newCount > 0)
            {
                try { EvmeRen.Services.Core.SettingsService.SetDirectories(directories); }
                catch (Exception) { }
            }
            if (directories.Count > 0)
            {
                try
                {
                    Dictionary<int, string> steamMap = ParseSteamManifests(directories);
                    // The map is published as a process-wide AppDomain value, so other readers
                    // pick it up without a direct reference. It is replaced on every scan.
                    AppDomain.CurrentDomain.SetData("SteamAppIdToFolderMap", steamMap);
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
    }
}
