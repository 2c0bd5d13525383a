using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Core;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Server;
using EvmeRen.ViewModels.Dialogs;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// "Play a non-library game to earn Cosmos" — the orchestrator. Subscribes to
    /// <see cref="ProcessWatcherService.UnmatchedForegroundGame"/>, resolves the EXE to a real
    /// store game (<see cref="PlayToAddMetadataResolver"/>), pops the centered confirm dialog
    /// (<see cref="PlayToAddOverlay"/>), and on "Add" creates a library row linked to the running
    /// exe, so the next run is already linked for playtime + achievements + weekly trophies.
    /// </summary>
    public sealed class PlayToAddCoordinator
    {
        private readonly ProcessWatcherService _watcher;
        private readonly PlayToAddMetadataResolver _resolver;
        private bool _started;

        /// <summary>One PlayToAdd per game per run (Add/Dismiss/"Never record" → don't spam).</summary>
        private readonly HashSet<string> _handledThisRun =
            new(StringComparer.OrdinalIgnoreCase);

        private readonly object _lock = new();

        /// <summary>
        /// The live earning state for the running unowned/unlinked game.
        /// While the game is the foreground process, a single tick accrues 30s of play time and
        /// every ~60s sends the running total to the server to REFRESH the (idempotent) escrow
        /// pot — one live session, never a per-minute add. On exit, or once the game has been
        /// backgrounded longer than the grace window, the accrual ends.
        /// </summary>
        private sealed class AccrualSession
        {
            public string GameKey = string.Empty;
            public string DisplayName = string.Empty;
            public string ProcNameNorm = string.Empty;
            public DateTime LastForegroundUtc;   // last tick we saw the game in the foreground
            public long CumulativeSeconds;       // capped total this session
            public long LastSentSeconds;         // last total pushed to the server
            public bool Done;
        }

        private readonly object _accrualLock = new();
        private AccrualSession? _accrual;
        private System.Threading.Timer? _accrualTimer;
        private const int AccrualTickSeconds = 30;        // time added per tick (game in foreground)
        private const int AccrualSendEverySeconds = 60;   // refresh the pot at most this often
        private const int AccrualGraceSeconds = 300;      // end if game stays backgrounded this long
        private const long MaxAccrualSeconds = 4 * 60 * 60; // hard cap

        public PlayToAddCoordinator(
            ProcessWatcherService watcher, PlayToAddMetadataResolver resolver)
        {
            _watcher = watcher ?? throw new ArgumentNullException(nameof(watcher));
            _resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
        }

        /// <summary>Subscribes to the unmatched-game event exactly once. Safe to call repeatedly.</summary>
        public void Start()
        {
            lock (_lock)
            {
                if (_started) return;
                _started = true;
            }
            _watcher.UnmatchedForegroundGame += OnUnmatchedForegroundGame;
            Diag("started; subscribed to ProcessWatcherService.UnmatchedForegroundGame");
        }

        // async void so the network resolve doesn't stall the watcher; any exception is caught
        // and logged here rather than escaping the event delegate.
        private async void OnUnmatchedForegroundGame(
            object? sender, UnmatchedGameCandidate candidate)
        {
            try
            {
                if (candidate == null || string.IsNullOrWhiteSpace(candidate.ExePath))
                    return;

                var key = candidate.ExePath.Trim().ToLowerInvariant();
                lock (_lock)
                {
                    // The key is the trimmed, lower-cased exe path, so the same exe is handled at
                    // most once per app run whatever the outcome; a failed lookup is retried only
                    // on a later run because this set is never cleared.
                    if (!_handledThisRun.Add(key))
                        return;
                }

                // Declines and not-a-game verdicts are stored against the game key rather than the
                // path key above, so they outlast this run.
                var gameKey = EvmeRenTimeClient.BuildGameKeyForExe(candidate.ExePath);
                if (SettingsService.IsPlayGameDeclined(gameKey))
                {
                    Diag($"suppressed (declined): {candidate.ExePath}");
                    return;
                }

                // A cached "this EXE is NOT a playable game" verdict (a launcher, a tool, an
                // updater…): skip entirely, no resolve, no log spam.
                if (SettingsService.IsExeKnownNotGame(gameKey))
                {
                    Diag($"skip (known non-game): {candidate.ExePath}");
                    return;
                }

                Diag($"checking candidate: exe={candidate.ExePath} name={candidate.ProcessName} title={candidate.WindowTitle}");
                var result = await _resolver.ResolveAsync(candidate).ConfigureAwait(false);
                if (result.Outcome == PlayToAddResolveOutcome.NotAGame)
                {
                    // The resolver refused this EXE as a game. Cache it so this EXE never
                    // re-queries and the refusal is visible in the diag log for review.
                    SettingsService.MarkExeKnownNotGame(gameKey);
                    Diag($"not a game (cached, won't re-query): {candidate.ExePath}");
                    return;
                }
                // A Success outcome with a null Game is treated the same as a failed lookup:
                // nothing is cached.
                if (result.Outcome != PlayToAddResolveOutcome.Resolved || result.Game == null)
                {
                    // Lookup FAILED — NOT a verdict. Do NOT cache, so the next run retries.
                    Diag($"lookup failed (not cached, will retry another run): {candidate.ExePath}");
                    return;
                }

                var resolved = result.Game;

                // Accrual starts before the overlay so the dialog can show the pending credit
                // already accrued; the immediate send pushes the starting total (zero here) to
                // create or refresh the pot.
                StartAccrual(candidate, gameKey, resolved.ResolvedName, 0);
                await AccrueCurrentAsync().ConfigureAwait(false);   // show run-so-far
                Diag($"resolved '{resolved.ResolvedName}' cover={resolved.CoverLocalPath} gameKey={gameKey} -> in-app overlay + balloon + over-game toast");

                // Find-existing → auto-merge: if the library already holds a row of this name,
                // it takes the played install state in place. Otherwise the prompt is shown.
                RememberInstallNeighborhood(candidate.ExePath);
                // A true result means an existing row was repaired and the escrow released, so no
                // balloon or toast may follow.
                var autoMerged = await ShowPlayToAddOverlayAsync(resolved, gameKey).ConfigureAwait(false);
                if (autoMerged)
                {
                    Diag($"'{resolved.ResolvedName}' already owned — row repaired in place, no prompt shown");
                    return;
                }

                // First meeting. Dual delivery so a background launch is never missed: the in-app
                // overlay (shown inside ShowPlayToAddOverlayAsync), a balloon whose click re-shows
                // the overlay, AND the over-game toast.
                GameAddToastNotifier.ShowPlayToAddBalloon(
                    resolved.ResolvedName,
                    resolved.CoverLocalPath,
                    () => { _ = ShowPlayToAddOverlayAsync(resolved, gameKey); });
                ShowPlayToAddOverGameToast(resolved.ResolvedName, resolved.CoverLocalPath);
            }
            catch (Exception ex)
            {
                Diag($"handler error: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Shows the over-game PlayToAdd toast on the UI thread.
        /// </summary>
        private void ShowPlayToAddOverGameToast(string gameName, string? coverPath)
        {
            try
            {
                var app = System.Windows.Application.Current;
                if (app == null) return;
                // Invoke blocks this background thread until the toast window is created; the
                // inner catch keeps a window error from surfacing as a dispatch error.
                app.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        EvmeRen.Views.Windows.OverGameAchievementToastWindow.ShowForPlayToAdd(
                            gameName, coverPath);
                    }
                    catch (Exception ex)
                    {
                        Diag($"over-game toast error: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                Diag($"over-game toast dispatch error: {ex.Message}");
            }
        }

        // ── Play-to-Add phase 2: live per-minute earning ──────────────────────────────

        private void StartAccrual(
            UnmatchedGameCandidate candidate, string gameKey, string displayName, long initialSeconds)
        {
            // The display name falls back to the process name when the resolver returned a blank
            // name. Seconds are clamped to 0..MaxAccrualSeconds, e.g. -5 becomes 0 and 20000
            // becomes 14400.
            var session = new AccrualSession
            {
                GameKey = gameKey,
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? candidate.ProcessName : displayName,
                ProcNameNorm = (candidate.ProcessName ?? string.Empty).Trim().ToLowerInvariant(),
                LastForegroundUtc = DateTime.UtcNow,
                CumulativeSeconds = Math.Min(MaxAccrualSeconds, Math.Max(0L, initialSeconds)),
                LastSentSeconds = 0,   // force the first send right away
                Done = false
            };

            // Only one session exists at a time: a new game replaces the previous session and its
            // timer, so the old game stops accruing without a final send.
            lock (_accrualLock)
            {
                _accrual = session;
                _accrualTimer?.Dispose();
                // The first tick fires one full period after start, so the first 30s credit is
                // added only if the game is still in front then. Exceptions are swallowed here
                // because a throwing timer callback would bring the process down.
                _accrualTimer = new System.Threading.Timer(
                    _ => { try { AccrualTick(); } catch { } },
                    null,
                    TimeSpan.FromSeconds(AccrualTickSeconds),
                    TimeSpan.FromSeconds(AccrualTickSeconds));
            }
        }

        private void AccrualTick()
        {
            AccrualSession? s;
            lock (_accrualLock) { s = _accrual; }
            if (s == null || s.Done) return;

            try
            {
                var fgPid = EvmeRen.Helpers.Win32.ForegroundWindowMonitor.GetForegroundProcessId();
                // Resolve the foreground pid's process name (normalized). A brief call per 30s.
                var fgName = SafeProcName(fgPid);
                var now = DateTime.UtcNow;
                // Matching is by normalized process name, not pid, so any process with the same
                // name in the foreground counts, and a restarted game keeps accruing.
                bool inForeground = !string.IsNullOrEmpty(fgName)
                    && string.Equals(fgName, s.ProcNameNorm, StringComparison.OrdinalIgnoreCase);

                if (inForeground)
                {
                    bool doSend = false;
                    lock (_accrualLock)
                    {
                        // The session may have been replaced or stopped between the unlocked read
                        // above and this lock; a stale tick must not touch it.
                        if (!ReferenceEquals(_accrual, s) || s.Done) return;
                        // With 30s ticks and a 60s send threshold, a send happens every second
                        // foreground tick: 30 -> no send, 60 -> send, 90 -> no send, 120 -> send.
                        // At the 14400s cap the difference stays 0, so sends stop.
                        s.CumulativeSeconds = Math.Min(MaxAccrualSeconds, s.CumulativeSeconds + AccrualTickSeconds);
                        s.LastForegroundUtc = now;
                        if (s.CumulativeSeconds - s.LastSentSeconds >= AccrualSendEverySeconds)
                        {
                            s.LastSentSeconds = s.CumulativeSeconds;
                            doSend = true;
                        }
                    }
                    // The send runs outside the lock because it does network I/O;
                    // AccrueCurrentAsync catches its own errors, so discarding the task is
                    // acceptable.
                    if (doSend) _ = AccrueCurrentAsync();
                }
                else if ((now - s.LastForegroundUtc).TotalSeconds > AccrualGraceSeconds)
                {
                    // User backgrounded it (or walked away) longer than the grace — stop this live
                    // tick. The last total sent is already on the server.
                    lock (_accrualLock)
                    {
                        _accrualTimer?.Dispose();
                        _accrualTimer = null;
                    }
                    Diag($"accrual paused (not foreground {AccrualGraceSeconds}s): {s.GameKey} at {s.CumulativeSeconds}s");
                }
            }
            catch (Exception ex)
            {
                Diag($"accrual tick error: {ex.Message}");
            }
        }

        // Idempotent refresh of the game's pot to the current total.
        private async Task AccrueCurrentAsync()
        {
            AccrualSession? s;
            lock (_accrualLock) { s = _accrual; }
            if (s == null || s.Done) return;
            // The client is resolved per call, so a missing registration just skips the send.
            var client = App.Services?.GetService<PlayToAddClient>();
            if (client == null) return;
            try
            {
                // The server receives the full running total each time, not a delta, so resending
                // the same total is harmless.
                await client.AccrueAsync(s.GameKey, s.DisplayName, s.CumulativeSeconds).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Diag($"accrue error: {ex.Message}");
            }
        }

        /// <summary>Ends the live tick for a game (after Add releases it, or on dismiss/decline).</summary>
        private void StopAccrual(string gameKey)
        {
            lock (_accrualLock)
            {
                // Done is set and the timer disposed only when the key matches, so stopping
                // another key leaves a different game's ticking alone.
                if (_accrual != null && string.Equals(_accrual.GameKey, gameKey, StringComparison.Ordinal))
                {
                    _accrual.Done = true;
                    _accrualTimer?.Dispose();
                    _accrualTimer = null;
                }
            }
        }

        private static string SafeProcName(int pid)
        {
            // A pid of 0 means no foreground process was found, which never counts as the game
            // being in front.
            if (pid == 0) return string.Empty;
            try
            {
                // The process may have exited between the pid lookup and this call, which throws;
                // that reads as not in foreground.
                using var p = System.Diagnostics.Process.GetProcessById(pid);
                return (p.ProcessName ?? string.Empty).Trim().ToLowerInvariant();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Builds the in-memory "played now" stand-in: the only evidence is a process that actually
        /// ran this exact exe, so it is marked INSTALLED with that exe as its confirmed executable.
        /// </summary>
        private static GameData BuildPlayedStandIn(PlayToAddResolvedGame resolved)
            => new GameData
            {
                Name = resolved?.ResolvedName ?? string.Empty,
                Platform = "EvmeRen",
                Status = "INSTALLED",
                Path = FolderHolding(resolved?.ExePath),
                PrimaryExecutablePath = resolved?.ExePath ?? string.Empty,
                ExecutablePaths = !string.IsNullOrWhiteSpace(resolved?.ExePath)
                    ? new List<string> { resolved!.ExePath! }
                    : new List<string>(),
                ExeConfirmed = true
            };

        /// <summary>
        /// The in-app Add button was pressed on the overlay: the live accrual stops, a library row
        /// is created (<c>ManualGameCreationService.CreateManualGame</c> +
        /// <c>GamePersistenceService.AddGameAsync</c>) already linked to the running exe, and the
        /// escrow is released through <see cref="PlayToAddClient.ReleaseAsync"/>. If the add is
        /// refused but a row of the same name is already in the library, the played install state
        /// is adopted into that row instead; if neither, the user is told.
        /// </summary>
        private void OnDialogAdd(PlayToAddResolvedGame resolved, string gameKey, MainWindow mainWindow)
        {
            // Accrual stops before the background work, so no tick can refresh the pot after the
            // release below.
            StopAccrual(gameKey);
            _ = Task.Run(async () =>
            {
                try
                {
                    if (mainWindow == null)
                    {
                        Diag("add: no MainWindow — cannot persist");
                        return;
                    }

                    // A year of 0 or less is treated as unknown and saved as an empty string.
                    var releaseYear = resolved.ReleaseYear > 0
                        ? resolved.ReleaseYear.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        : string.Empty;

                    var game = EvmeRen.Services.Platform.ManualGameCreationService.CreateManualGame(
                        resolved.ResolvedName, resolved.Developer, resolved.Publisher, resolved.Genre,
                        releaseYear, resolved.Description, resolved.CoverLocalPath, resolved.CoverLocalPath);
                    if (game == null)
                    {
                        Diag("add: CreateManualGame returned null");
                        return;
                    }

                    // Link it before the first save: the running exe is the definitive proof.
                    game.Path = FolderHolding(resolved.ExePath);
                    game.PrimaryExecutablePath = resolved.ExePath;
                    game.ExecutablePaths = new List<string> { resolved.ExePath! };
                    game.ExeConfirmed = true;

                    var perPersistence = new GamePersistenceService(mainWindow);
                    var added = await perPersistence.AddGameAsync(game, false).ConfigureAwait(false);

                    // A false return is NOT automatically a failure: when a row of the same name
                    // already exists, stamp the just-proven executable into it instead, so the click
                    // always advances (and releases the escrow). Only when no row can be linked at
                    // all do we fall through to the failure path below.
                    GameData? existing = added ? null : FindInLibraryByName(mainWindow.ViewModel, resolved.ResolvedName);
                    if (!added && existing == null)
                    {
                        PlayToAddCoordinator.Diag("add: refused/failed and '" + resolved.ResolvedName + "' is not in the library — telling the user");
                        NotifyAddProblem(text => mainWindow.ShowNotificationText(text), resolved.ResolvedName);
                        return;
                    }

                    if (existing != null)
                    {
                        // The freshly built row is used only as the source of install state for
                        // the existing row; it is not saved itself.
                        AdoptInstallStateFromPlay(existing, game, () =>
                        {
                            try { mainWindow.SaveGamesAsync(); } catch { }
                            try { mainWindow.RefreshListItems(); } catch { }
                            try { mainWindow.QueueGroupedRefilter(); } catch { }
                        });
                        PlayToAddCoordinator.Diag("add: '" + resolved.ResolvedName + "' was already in the library — marked INSTALLED from live play, releasing escrow anyway");
                    }

                    // Escrow is released both for a new row and for an adopted existing row, so
                    // the Add click always pays out when a row can be linked.
                    var client = App.Services?.GetService<PlayToAddClient>();
                    (long Cr, long Gs, long Xp)? awarded = null;
                    if (client != null)
                        awarded = await client.ReleaseAsync(gameKey).ConfigureAwait(false);

                    PlayToAddCoordinator.Diag($"added '{resolved.ResolvedName}' + released escrow awarded={(awarded.HasValue ? $"{awarded.Value.Cr}CR/{awarded.Value.Gs}GS/{awarded.Value.Xp}XP" : "null")}");

                    // The row is real now: show the library-added toast.
                    try { EvmeRen.Controls.GameAddedToast.Show(existing ?? game); } catch { }
                }
                catch (Exception ex)
                {
                    Diag($"add error: {ex.GetType().Name}: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Reads the pending escrow for the game, then on the UI thread either repairs an existing
        /// library row of the same name in place (adopting the played install state, then
        /// releasing the escrow) and returns true, or shows the PlayToAdd dialog and returns false.
        /// </summary>
        private async Task<bool> ShowPlayToAddOverlayAsync(PlayToAddResolvedGame resolved, string gameKey)
        {
            try
            {
                if (resolved == null) return false;

                // Pending escrow accrued so far for this game, shown at once in the dialog.
                long cr = 0, gs = 0, xp = 0;
                var client = App.Services?.GetService<PlayToAddClient>();
                if (client != null)
                {
                    // Make sure the pot is fresh for THIS run, then read the live escrow total.
                    PlayToAddClient.PendingTotals? pending = null;
                    // A session for another game is not used; the pot is then only read, not
                    // refreshed.
                    AccrualSession? s; lock (_accrualLock) { s = _accrual; }
                    if (s != null && !s.Done && string.Equals(s.GameKey, gameKey, StringComparison.Ordinal))
                        pending = await client.AccrueAsync(gameKey, s.DisplayName, s.CumulativeSeconds).ConfigureAwait(false);
                    // A null result from the refresh falls back to a plain read of the pending
                    // totals.
                    pending ??= await client.FetchPendingAsync(gameKey).ConfigureAwait(false);
                    if (pending.HasValue) { cr = pending.Value.Cr; gs = pending.Value.Gs; xp = pending.Value.Xp; }
                }

                var app = System.Windows.Application.Current;
                if (app == null) return false;

                bool autoMerged = false; EvmeRen.Models.GameData? mergedRow = null;
                // The library lookup and dialog both run on the UI thread; FindInLibraryByName and
                // AdoptInstallStateFromPlay invoke the dispatcher again, which runs inline when
                // already on that thread.
                app.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        var mainWindow = app.MainWindow as MainWindow;

                        // FIND-EXISTING → AUTO-MERGE by normalized name in the current library.
                        var existing = mainWindow == null
                            ? null
                            : PlayToAddCoordinator.FindInLibraryByName(mainWindow.ViewModel, resolved.ResolvedName);

                        if (existing != null && mainWindow != null)
                        {
                            // Merge the played evidence INTO the existing row and repair it in place.
                            PlayToAddCoordinator.AdoptInstallStateFromPlay(existing, BuildPlayedStandIn(resolved), () =>
                            {
                                try { mainWindow.SaveGamesAsync(); } catch { }
                                try { mainWindow.RefreshListItems(); } catch { }
                                try { mainWindow.QueueGroupedRefilter(); } catch { }
                            });
                            autoMerged = true;
                            mergedRow = existing;
                            return;
                        }

                        // First meeting (no existing row to merge into) → the dialog.
                        Action<PlayToAddDialogViewModel> onAdd = _ => OnDialogAdd(resolved, gameKey, mainWindow!);
                        Action<PlayToAddDialogViewModel> onDismiss = _ => OnDialogDismiss(gameKey);
                        Action<PlayToAddDialogViewModel> onNever = _ => OnDialogNever(gameKey);

                        var vm = new PlayToAddDialogViewModel(onAdd, onDismiss, onNever)
                        {
                            GameTitle = resolved.ResolvedName,
                            GameKey = gameKey,
                            PendingCr = cr,
                            PendingGs = gs,
                            PendingXp = xp
                        };
                        vm.SetCoverFromPath(resolved.CoverLocalPath);
                        EvmeRen.Controls.PlayToAddOverlay.Current?.Show(vm);
                    }
                    catch (Exception ex)
                    {
                        PlayToAddCoordinator.Diag($"overlay show error: {ex.Message}");
                    }
                });

                // The dialog path returns false at once; escrow there is released only when Add is
                // pressed.
                if (!autoMerged) return false;

                // Existing-row auto-merge: release the escrow outside the Dispatcher.Invoke above,
                // so its network I/O doesn't hold the UI thread up.
                StopAccrual(gameKey);
                if (client != null)
                {
                    var released = await client.ReleaseAsync(gameKey).ConfigureAwait(false);
                    PlayToAddCoordinator.Diag($"auto-merged '{resolved.ResolvedName}' -> INSTALLED at {resolved.ExePath}; released {(released.HasValue ? $"{released.Value.Item1}CR/{released.Value.Item2}GS/{released.Value.Item3}XP" : "nothing")}");
                }
                if (mergedRow != null)
                {
                    try { EvmeRen.Controls.GameAddedToast.Show(mergedRow); } catch { }
                }
                return true;
            }
            catch (Exception ex)
            {
                Diag($"ShowPlayToAddOverlayAsync error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Adds the parent and grandparent folders of a played game's install to the game scan
        /// roots, so games installed next to it are found too. Drive roots and the Windows folder
        /// are refused.
        /// </summary>
        private static void RememberInstallNeighborhood(string exePath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(exePath)) return;
                var exeFolder = System.IO.Path.GetDirectoryName(exePath.Trim());
                if (string.IsNullOrWhiteSpace(exeFolder)) return;

                var candidates = new List<string>();
                try
                {
                    // Both parent and grandparent of the exe folder are offered, e.g.
                    // D:\Games\Foo\bin\foo.exe gives D:\Games\Foo and D:\Games.
                    var parent = System.IO.Directory.GetParent(exeFolder)?.FullName;
                    if (!string.IsNullOrWhiteSpace(parent)) candidates.Add(parent);
                    var grandParent = string.IsNullOrWhiteSpace(parent) ? null : System.IO.Directory.GetParent(parent)?.FullName;
                    if (!string.IsNullOrWhiteSpace(grandParent)) candidates.Add(grandParent);
                }
                catch { }
                if (candidates.Count == 0) return;

                List<string> scanRoots;
                try
                {
                    scanRoots = SettingsService.GetDirectoriesToScanForGames() ?? new List<string>();
                }
                catch { return; }

                var known = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var root in scanRoots)
                {
                    if (!string.IsNullOrWhiteSpace(root)) known.Add(NormalizeFolder(root));
                }

                var learned = new List<string>();
                foreach (var folder in candidates)
                {
                    if (IsUnsafeScanRoot(folder))
                    {
                        Diag($"neighborhood: refusing '{folder}' (drive root or system folder)");
                        continue;
                    }
                    var normalized = NormalizeFolder(folder);
                    // Duplicates are detected on normalized full paths, but the folder is stored
                    // as given; the shared set also stops parent and grandparent from being added
                    // twice.
                    if (string.IsNullOrWhiteSpace(normalized) || !known.Add(normalized)) continue;
                    scanRoots.Add(folder);
                    learned.Add(folder);
                }
                // Settings are written only when at least one new root was learned.
                if (learned.Count == 0) return;

                try
                {
                    SettingsService.SaveDirectoriesToScanForGames(scanRoots);
                    Diag($"neighborhood: now watching {string.Join(" | ", learned)} (learned from a played game)");
                }
                catch (Exception ex)
                {
                    Diag($"neighborhood save error: {ex.Message}");
                }
            }
            catch (Exception ex)
            {
                Diag($"neighborhood error: {ex.Message}");
            }
        }

        private static string NormalizeFolder(string p)
        {
            try
            {
                // Trailing separators are trimmed so C:\Games and C:\Games\ compare equal.
                return System.IO.Path.GetFullPath(p).TrimEnd('\\', '/').ToLowerInvariant();
            }
            catch
            {
                return (p ?? string.Empty).Trim().TrimEnd('\\', '/').ToLowerInvariant();
            }
        }

        private static bool IsUnsafeScanRoot(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return true;
                var full = System.IO.Path.GetFullPath(path);
                var root = System.IO.Path.GetPathRoot(full);
                // A path equal to its own root, such as a drive root, is refused because scanning
                // it would cover the whole drive.
                if (!string.IsNullOrEmpty(root)
                    && string.Equals(full.TrimEnd('\\', '/'), root.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                    return true;
                var windowsFolder = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                // This is a prefix test, so any folder whose path begins with the Windows folder
                // path is refused too.
                if (!string.IsNullOrWhiteSpace(windowsFolder) && full.StartsWith(windowsFolder, StringComparison.OrdinalIgnoreCase))
                    return true;
                return false;
            }
            catch
            {
                // Any path that cannot be resolved is treated as unsafe rather than added.
                return true;
            }
        }

        private static string FolderHolding(string? exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath)) return string.Empty;
            try
            {
                var folder = System.IO.Path.GetDirectoryName(exePath.Trim());
                // A path with no directory part yields the trimmed path itself.
                return string.IsNullOrWhiteSpace(folder) ? exePath.Trim() : folder;
            }
            catch
            {
                return exePath.Trim();
            }
        }

        /// <summary>Finds a non-removed library row whose normalized name matches, on the UI thread.</summary>
        private static GameData? FindInLibraryByName(EvmeRen.ViewModels.MainViewModel viewModel, string name)
        {
            try
            {
                if (viewModel == null || string.IsNullOrWhiteSpace(name)) return null;
                var target = GOGGameAdder.NormalizeGameName(name);
                if (string.IsNullOrWhiteSpace(target)) return null;
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return null;
                return dispatcher.Invoke<GameData?>(() =>
                {
                    try
                    {
                        foreach (var row in viewModel.Games)
                        {
                            // Rows removed from the library are skipped, so a removed game goes
                            // through the dialog rather than being silently restored.
                            if (row == null || row.IsRemovedFromLibrary) continue;
                            // Both sides use the same name normalization, so names differing only
                            // in whatever it strips still match.
                            if (string.Equals(GOGGameAdder.NormalizeGameName(row.Name ?? string.Empty), target, StringComparison.Ordinal))
                                return row;
                        }
                    }
                    catch { }
                    return null;
                });
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Merges the played install state into an existing row on the UI thread and marks it
        /// INSTALLED. If the merge would change the row's internal id, its previous path fields are
        /// restored so it keeps its identity. Then persists and refreshes.
        /// </summary>
        private static void AdoptInstallStateFromPlay(GameData existing, GameData played, Action persistAndRefresh)
        {
            try
            {
                if (existing == null || played == null) return;
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return;
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        var previousPath = existing.Path ?? string.Empty;
                        var previousPrimaryExe = existing.PrimaryExecutablePath ?? string.Empty;
                        var previousExePaths = existing.ExecutablePaths;
                        // The internal id is compared before and after the merge; if the merge
                        // changed it, the old path fields are put back so economy data keyed by
                        // that id stays attached.
                        var idBefore = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(existing);
                        LibraryDeduplicator.MergeInstallStateInto(existing, played);
                        var idAfter = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(existing);
                        if (!string.Equals(idBefore, idAfter, StringComparison.Ordinal))
                        {
                            existing.Path = previousPath;
                            existing.PrimaryExecutablePath = previousPrimaryExe;
                            existing.ExecutablePaths = previousExePaths;
                        }
                        // INSTALLED is set even when the path fields were restored.
                        existing.Status = "INSTALLED";
                    }
                    catch { }
                    // Persist and refresh run even if the merge threw, so the row's status change
                    // is still saved where it happened.
                    try { persistAndRefresh?.Invoke(); } catch { }
                });
            }
            catch { }
        }

        private static void NotifyAddProblem(Action<string> show, string gameName)
        {
            try
            {
                if (show == null) return;
                var dispatcher = System.Windows.Application.Current?.Dispatcher;
                if (dispatcher == null) return;
                dispatcher.Invoke(() =>
                {
                    try
                    {
                        var name = string.IsNullOrWhiteSpace(gameName) ? Tr("this game") : gameName;
                        // The format string is translated before the name is inserted, so
                        // translations must keep the {0} placeholder.
                        show(string.Format(Tr("{0} could not be added to your library. You can add it from the + button at the top left."), name));
                    }
                    catch { }
                });
            }
            catch { }
        }

        private static string Tr(string s) => EvmeRen.Helpers.Localization.LocalizationManager.Tr(s);

        private void OnDialogDismiss(string gameKey)
        {
            // Escrow intentionally NOT released.
            StopAccrual(gameKey);
            Diag($"dismissed for this run (will ask again later): {gameKey}");
        }

        private void OnDialogNever(string gameKey)
        {
            // Only the blocklist entry is written; the pending escrow is left on the server.
            StopAccrual(gameKey);
            try
            {
                SettingsService.AddDeclinedPlayGame(gameKey);
                Diag($"blocklisted forever: {gameKey}");
            }
            catch (Exception ex)
            {
                Diag($"never-record error: {ex.Message}");
            }
        }

        private static void Diag(string message)
        {
            EvmeRen.Helpers.DebugLog.WriteToDebugFiles(
                "play-to-add-diag.txt",
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [coordinator] {message}{Environment.NewLine}");
        }
    }
}
