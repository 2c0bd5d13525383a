/*
 * Manages a cancellable library refresh run and a one-time sweep that corrects stored release
 * dates. It also keeps retro ROM backlog entries in sync with the ROM library, connects the
 * platform account that reads local installs, and opens the saved-games dialog. A refresh run is
 * tracked by one shared CancellationTokenSource field plus a plate-ownership flag:
 * BeginLibraryRefreshRun publishes them, and CancelLibraryRefresh cancels the run and lowers the
 * UI signals. Retro backlog entries exist twice, as RetroGame records in the ROM library service
 * and as GameData projections in the single- and multi-player bucket lists. Wired projections push
 * their field edits back to the rom through SyncRetroBacklogAsync. UI collections and view models
 * are touched on the dispatcher thread, and background results are marshalled back before they
 * change games.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using EvmeRen.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;
using EvmeRen.Services;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Core;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Epic;
using EvmeRen.Services.Platform.Riot;
using EvmeRen.Services.Platform.Steam;
using EvmeRen.Services.Platform.Xbox;
using EvmeRen.Services.Server;
using EvmeRen.Views;
using EvmeRen.Views.Dialogs;
using L = EvmeRen.Helpers.Localization.LocalizationManager;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using QRCoder;
using SkiaSharp;
using static ScreenRecorderLib.Recorder;
using static System.Net.Mime.MediaTypeNames;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using RadioButton = System.Windows.Controls.RadioButton;
using WpfButton = System.Windows.Controls.Button;
using WpfCursors = System.Windows.Input.Cursors;
using WpfPoint = System.Windows.Point;
using WpfTextBox = System.Windows.Controls.TextBox;
namespace EvmeRen
{
    public partial class MainWindow : Window
    {
        // Token of the running library refresh run; an already-cancelled token when
        // no run is active.
        internal CancellationToken LibraryRefreshToken
        {
            get
            {
                // With no run active the field is null, so callers get a token that is already
                // cancelled and any work checking it stops at once instead of running unowned.
                try { return Volatile.Read(ref _libraryRefreshCts)?.Token ?? new CancellationToken(true); }
                catch { return CancellationToken.None; }
            }
        }

        /// <summary>True while a library refresh run (early or final) is in progress.</summary>
        internal bool IsLibraryRefreshRunActive
        {
            get { try { return Volatile.Read(ref _libraryRefreshCts) != null; } catch { return false; } }
        }

        /// <summary>True when the busy status plate belongs to the refresh run.</summary>
        internal bool IsRefreshPlateOwnedByRun
        {
            get { try { return Volatile.Read(ref _libraryRefreshPlateOwned) != 0; } catch { return false; } }
        }

        /// <summary>
        /// Starts a refresh run: cancels any still-running prior run, registers a fresh
        /// CancellationTokenSource, and flips the refresh flags. Dispose the return value
        /// to tear the run down.
        /// </summary>
        private IDisposable BeginLibraryRefreshRun(bool showStatusPlate, params double[] stageWeights)
        {
            // The new source is created first so the swap below can publish it in one atomic step.
            var cts = new CancellationTokenSource();
            try
            {
                // Interlocked.Exchange installs the new source and returns the one it replaced, so
                // two overlapping starts each cancel exactly the run they displaced.
                var prior = Interlocked.Exchange(ref _libraryRefreshCts, cts);
                if (prior != null)
                {
                    // The prior run is cancelled before its source is disposed, so its workers
                    // observe cancellation rather than a disposed token source.
                    try { prior.Cancel(); } catch { }
                    try { prior.Dispose(); } catch { }
                }
                if (ViewModel != null)
                {
                    ViewModel.IsLibraryRefreshing = true;
                    if (showStatusPlate)
                    {
                        ViewModel.IsRefreshStatusVisible = true;
                        // The stage plan is kept in a field so later progress reports can map each
                        // stage's share of the weights onto the plate's progress bar.
                        _refreshStagePlan = ViewModel.BeginRefreshProgress(stageWeights);
                    }
                }
                // The run owns the plate only when it raised it.
                Volatile.Write(ref _libraryRefreshPlateOwned, showStatusPlate && ViewModel != null ? 1 : 0);
                // Refresh->Stop: the control becomes a cancel button while the run is live.
                ApplyRefreshButtonLabel(true);
            }
            catch { }
            // A scope is returned even if the setup above threw, so the caller's dispose path
            // always has something to tear down.
            return new LibraryRefreshRunScope(this, cts, showStatusPlate);
        }

        /// <summary>Lets the pulse loop apply the same Refresh/Stop label flip.</summary>
        internal void ApplyPulseRefreshButtonLabel(bool refreshing) => ApplyRefreshButtonLabel(refreshing);

        /// <summary>
        /// Shared by the run start, the cancel path and the pulse loop so all three show the same
        /// label for the same state.
        /// </summary>
        private void ApplyRefreshButtonLabel(bool refreshing)
        {
            try
            {
                // The named button can still be null before the window's content has loaded, and
                // the label is then simply left alone.
                if (RefreshLibraryButton == null) return;
                // Tag carries the translated Refresh / STOP word.
                RefreshLibraryButton.Tag = refreshing ? L.Tr("STOP") : L.Tr("Refresh");
            }
            catch { }
        }

        /// <summary>Cancel the live refresh run (Refresh->Stop) and tear its UI signals down.</summary>
        internal void CancelLibraryRefresh()
        {
            // Cancelling does not clear the field here. The source stays registered, and its token
            // reports cancellation to every worker holding it.
            var cts = Volatile.Read(ref _libraryRefreshCts);
            if (cts == null) return;
            try { cts.Cancel(); } catch { }
            try
            {
                // Only clear the plate if this run still owns it.
                bool ownsPlate = Interlocked.Exchange(ref _libraryRefreshPlateOwned, 0) != 0;
                if (ViewModel != null)
                {
                    // Keep the busy plate up while a per-platform fetch is still running.
                    if (!ViewModel.IsPlatformFetching) ViewModel.IsLibraryRefreshing = false;
                    if (ownsPlate) ViewModel.IsRefreshStatusVisible = false;
                }
                // The button goes back to its Refresh label even when a per-platform fetch keeps
                // the busy flag raised.
                ApplyRefreshButtonLabel(false);
            }
            catch { }
        }

        /// <summary>
        /// Runs at most once per process because of the field below, and at most until one complete
        /// sweep because of the persisted mark.
        /// </summary>
        private void StartReleaseDateHeal()
        {
            try
            {
                if (_releaseDateHealStarted) return;
                _releaseDateHealStarted = true;
                // The persisted mark is exactly "1" after a complete sweep. A missing, blank or
                // other value lets the sweep run again.
                var mark = SettingsService.GetSetting<string>(ReleaseDateHealSettingKey, "") ?? "";
                if (string.Equals(mark.Trim(), "1", StringComparison.Ordinal)) return;
                // The sweep is deferred until the app has settled so it does not compete with
                // startup work.
                RunWhenAppSettled(() => RunReleaseDateHealAsync());
            }
            catch { }
        }

        /// <summary>
        /// Copies the game list, asks the release date service for original dates, and keeps only
        /// corrections that move a date earlier or fill a gap. It saves only when something changed
        /// and marks the work done only when the sweep was complete.
        /// </summary>
        private async Task RunReleaseDateHealAsync()
        {
            try
            {
                // Snapshot on the UI thread (Games is UI-thread owned).
                List<GameData> snapshot;
                try
                {
                    var ordered = ViewModel?.Games;
                    if (ordered == null || ordered.Count == 0) return;
                    // The count check above reads the collection directly. The copy itself is made
                    // on the dispatcher so enumeration cannot race UI-thread edits.
                    snapshot = Dispatcher.Invoke(() => new List<GameData>(ordered));
                }
                catch { return; }
                // Keyed by position in the snapshot so colliding titles cannot merge rows.
                var requests = new List<OriginalReleaseDateService.Request>(snapshot.Count);
                var byKey = new Dictionary<string, GameData>(StringComparer.Ordinal);
                // Keys are snapshot positions, for example "3" and "7" for two games that share a
                // title, so each result maps back to exactly one GameData.
                for (var i = 0; i < snapshot.Count; i++)
                {
                    var g = snapshot[i];
                    // Nameless or null entries are skipped but still consume their index, so keys
                    // are not contiguous.
                    if (g == null || string.IsNullOrWhiteSpace(g.Name)) continue;
                    var key = i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    byKey[key] = g;
                    requests.Add(new OriginalReleaseDateService.Request(key,
                        g.Name, g.Platform ?? "", g.AppId ?? ""));
                }
                if (requests.Count == 0) return;

                // ConfigureAwait(false) resumes on a pool thread, which is why the changes below
                // go back through the dispatcher.
                var result = await OriginalReleaseDateService.ResolveManyAsync(
                    requests, CancellationToken.None).ConfigureAwait(false);

                int changed = 0;
                // Awaiting InvokeAsync means changed holds its final count before the save
                // decision reads it.
                await Dispatcher.InvokeAsync(() =>
                {
                    foreach (var resolved in result.Dates)
                    {
                        if (!byKey.TryGetValue(resolved.Key, out var g) || g == null) continue;
                        var stored = g.ReleaseDate;
                        if (!ShouldReplaceReleaseDate(stored, resolved.Value))
                            continue;
                        g.ReleaseDate = resolved.Value;
                        // The year is derived only when the new date parses. Otherwise the old
                        // ReleaseYear is left beside the new date.
                        if (OriginalReleaseDateService.TryParse(resolved.Value, out var dt))
                            g.ReleaseYear = dt.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        changed++;
                    }
                });

                if (changed > 0)
                {
                    // A save failure is swallowed. The completion mark below can still be written,
                    // so the corrected dates would then live only in memory for this session.
                    try { await SaveGamesAsync().ConfigureAwait(false); } catch { }
                }
                // An incomplete result, where some lookup failed, leaves the mark unset so the
                // whole sweep repeats on the next launch.
                if (result.Complete)
                {
                    // Only a complete sweep retires the heal; an incomplete one retries next launch.
                    try { SettingsService.SetSetting(ReleaseDateHealSettingKey, "1"); } catch { }
                }
                try
                {
                    EvmeRen.Helpers.CrashLogger.Breadcrumb(
                        $"ReleaseDateHeal v{"1"}: {changed} "
                        + $"of {requests.Count} game(s) corrected to their original release date; "
                        + (result.Complete ? "sweep complete." : "sweep INCOMPLETE (a lookup failed) - will retry next launch."));
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// True when the resolved original release date is earlier than the stored one,
        /// or when the stored date is missing or unparseable.
        /// </summary>
        private static bool ShouldReplaceReleaseDate(string stored, string resolved)
        {
            // An empty or unparseable resolved value never overwrites anything.
            if (string.IsNullOrWhiteSpace(resolved)) return false;
            if (!OriginalReleaseDateService.TryParse(resolved, out var resolvedDt)) return false;
            // A stored value that is missing or does not parse is always replaced by a valid
            // resolved one.
            if (!OriginalReleaseDateService.TryParse(stored, out var storedDt))
                return true; // no usable stored date: the verified original fills the hole
            // Replacement only ever moves a date earlier: a resolved year of 2012 over a stored
            // 2015 is taken, while an equal or later resolved date is ignored.
            return resolvedDt < storedDt;
        }

        // Retro ROM library service.
        private Services.Retro.IRomLibraryService RomLib =>
            App.Services.GetService<Services.Retro.IRomLibraryService>()!;

        /// <summary>Whether a rom is currently in the user's backlog (and not already
        /// marked completed).</summary>
        internal bool IsRetroInBacklog(EvmeRen.Models.Retro.RetroGame rom)
        {
            // A completed rom counts as out of the backlog even if its projection is still listed.
            if (rom == null) return false;
            if (rom.BacklogCompleted) return false;
            // Either a live projection in a bucket or a non-empty BacklogType on the rom itself is
            // enough to count as in the backlog.
            return FindRetroBacklogProjection(rom.Id) != null || !string.IsNullOrEmpty(rom.BacklogType);
        }

        /// <summary>
        /// Marks a Retro backlog projection completed, drops it from the bucket lists and
        /// mirrors the completion flag onto the source rom.
        /// </summary>
        internal async Task OnRetroGameCompletedAsync(string retroId)
        {
            // Any failure is logged as a breadcrumb and swallowed, so callers awaiting this never
            // see an exception.
            try
            {
                if (string.IsNullOrEmpty(retroId)) return;
                GameData projection = FindRetroBacklogProjection(retroId);
                if (projection != null)
                {
                    // If the projection was wired, setting this raises PropertyChanged and also
                    // starts SyncRetroBacklogAsync for the rom.
                    projection.BacklogCompleted = true;
                    // The projection is removed from both buckets because the caller does not know
                    // which one holds it, and removing from the other list leaves it unchanged.
                    _backlogViewModel.SinglePlayerBacklogGames.Remove(projection);
                    _backlogViewModel.MultiPlayerBacklogGames.Remove(projection);
                    // The detail panel is cleared only when it was showing this exact projection
                    // object.
                    if (ReferenceEquals(_lastSelectedBacklogGame, projection))
                    {
                        _lastSelectedBacklogGame = null;
                        PopulateBacklogDetailPanel(null);
                    }
                    _backlogViewModel.NotifyStatsChanged();
                    // The board is rebuilt only when it is the active view. The list view follows
                    // the collections directly.
                    if (ViewModel.IsBacklogBoardView) RefreshBacklogBoard();
                }
                // Mirror the completion flag onto the source rom.
                var romSvc = RomLib;
                var rom = romSvc?.Games.FirstOrDefault(r => string.Equals(r.Id, retroId, StringComparison.Ordinal));
                // The rom is written only when it is in the backlog and not yet completed, which
                // also covers roms that have no loaded projection.
                if (rom != null && !string.IsNullOrEmpty(rom.BacklogType) && !rom.BacklogCompleted)
                {
                    rom.BacklogCompleted = true;
                    if (romSvc != null) await romSvc.AddOrUpdateGameAsync(rom);
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("OnRetroGameCompletedAsync (suppressed): " + ex.Message);
            }
        }

        /// <summary>Finds the backlog projection for a rom.</summary>
        private GameData FindRetroBacklogProjection(string retroId)
        {
            // Does a linear scan of the single-player bucket and then the multi-player bucket. It
            // returns the first retro projection whose RetroId matches exactly (ordinal,
            // case-sensitive), or null.
            if (string.IsNullOrEmpty(retroId)) return null;
            return _backlogViewModel.SinglePlayerBacklogGames
                       .Concat(_backlogViewModel.MultiPlayerBacklogGames)
                       .FirstOrDefault(g => g.IsRetro && string.Equals(g.RetroId, retroId, StringComparison.Ordinal));
        }

        /// <summary>Adds a rom to the user's single-player backlog.
        /// Notifies if already there.</summary>
        internal async Task AddRetroGameToBacklogAsync(EvmeRen.Models.Retro.RetroGame rom)
        {
            // The order matters: the duplicate check and the feature gate both run before the fee
            // charge, so a user is never charged for an add that would be refused.
            if (rom == null) return;
            Sfx.Window();
            if (IsRetroInBacklog(rom))
            {
                ShowNotificationText(string.Format(L.Tr("{0} is already in your backlog."), rom.Title));
                return;
            }

            if (!ViewModel.IsFeatureUnlocked("backlog_page_unlocked"))
            {
                ShowPaywallOverlay("backlog_page_unlocked",
                    L.Tr("Backlog Page"),
                    L.Tr("Organize and manage your game backlog"),
                    "img\\backlogdemo.jpg");
                return;
            }

            // A false result, for example when the user declines the fee, ends the add with the
            // rom left untouched.
            if (!await Services.Economy.ActionFeeService.TryChargeAsync(Services.Economy.ActionFeeService.AddToBacklog, "backlog_add", "Added '" + rom.Title + "' to backlog"))
            {
                return; // cancelled
            }

            // New retro adds always go to the single-player bucket. Only roms loaded by
            // PopulateBacklogFromRetroAsync can land in multiplayer.
            rom.BacklogType = "SINGLE-PLAYER";
            rom.BacklogDateAdded = DateTime.UtcNow;
            rom.BacklogCompleted = false;

            var lib = RomLib;
            // The rom is persisted before the projection is built, so the projection is mapped
            // from the saved backlog fields.
            if (lib != null) await lib.AddOrUpdateGameAsync(rom);

            // Append the one affected projection directly.
            var projection = RetroBacklogMapper.ToBacklogGameData(rom);
            WireRetroProjection(projection);
            // Checked again after the awaits above, because the UI thread may have projected the
            // same rom in the meantime. The freshly wired projection is then simply not added.
            if (FindRetroBacklogProjection(rom.Id) == null)
                _backlogViewModel.SinglePlayerBacklogGames.Add(projection);
            // Activity and achievement signals are best-effort, and a failure there does not block
            // the toast.
            try { ActivityEvents.RecordBacklogAdded(projection.ID); } catch { }
            try { Services.Career.AchievementProgressSignals.BacklogItemAdded(); } catch { }
            AchievementToast.ShowAchievementToast(
                MainContentGrid,
                "🎮",
                projection.Name,
                string.Format(L.Tr("Added to {0} backlog"), L.Instance["SINGLE-PLAYER"]),
                "#4CAF50",
                0,
                0,
                L.Tr("ADDED TO BACKLOG"),
                0,
                "",
                "",
                Helpers.Achievements.AchievementIconMapper.FirstUsableCover(
                    projection.RowThumbnailPath, projection.CoverImagePath));
        }

        /// <summary>Removes a rom from the user's backlog (clears its backlog fields).</summary>
        internal async Task RemoveRetroGameFromBacklogAsync(EvmeRen.Models.Retro.RetroGame rom)
        {
            // The projection is taken out before the rom fields are cleared. The projection object
            // is discarded and its change handler no longer reaches the rom.
            if (rom == null) return;
            // Take the one projection out and reset the panel if it was shown.
            var projection = FindRetroBacklogProjection(rom.Id);
            if (projection != null)
            {
                _backlogViewModel.SinglePlayerBacklogGames.Remove(projection);
                _backlogViewModel.MultiPlayerBacklogGames.Remove(projection);
                if (ReferenceEquals(_lastSelectedBacklogGame, projection))
                {
                    _lastSelectedBacklogGame = null;
                    PopulateBacklogDetailPanel(null);
                }
            }

            // Resetting these fields makes IsRetroInBacklog false for this rom even with no
            // projection present.
            rom.BacklogType = null;
            rom.BacklogDateAdded = null;
            rom.BacklogPriority = null;
            rom.BacklogNotes = null;
            rom.BacklogCompleted = false;
            rom.BacklogStatus = null;
            rom.BacklogProgressPercent = null;

            var lib = RomLib;
            if (lib != null) await lib.AddOrUpdateGameAsync(rom);
        }

        /// <summary>Loads Retro-sourced backlog projections from the RomLibraryService and
        /// adds the missing ones to the bucket lists.</summary>
        internal async Task PopulateBacklogFromRetroAsync()
        {
            // Adds projections only for roms that are in the backlog, are not completed and are
            // not already projected, so it can be called repeatedly without duplicating rows.
            try
            {
                var lib = RomLib;
                if (lib == null) return;
                // Load a cold/empty cache before projecting.
                if (lib.Games.Count == 0)
                {
                    try { await lib.LoadAsync(); } catch { }
                }
                foreach (var rom in lib.Games)
                {
                    if (string.IsNullOrEmpty(rom.BacklogType) || rom.BacklogCompleted) continue;
                    // Skip roms already projected so repeated calls add no duplicates.
                    if (FindRetroBacklogProjection(rom.Id) != null) continue;
                    var projection = RetroBacklogMapper.ToBacklogGameData(rom);
                    WireRetroProjection(projection);
                    // Only a BacklogType of "MULTIPLAYER" in any letter case goes to the
                    // multi-player bucket. Every other non-empty value goes to single-player.
                    if (string.Equals(rom.BacklogType, "MULTIPLAYER", StringComparison.OrdinalIgnoreCase))
                        _backlogViewModel.MultiPlayerBacklogGames.Add(projection);
                    else
                        _backlogViewModel.SinglePlayerBacklogGames.Add(projection);
                }
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("PopulateBacklogFromRetroAsync (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Re-persists a Retro backlog projection's metadata (notes, custom tags) to the
        /// source rom whenever one of its backlog fields changes.
        /// </summary>
        private void WireRetroProjection(GameData projection)
        {
            // Non-retro projections have no source rom, so they get no handler.
            if (projection == null || !projection.IsRetro) return;
            // The handler captures the projection, and each call adds one more subscription. A
            // projection wired twice would sync twice per change.
            projection.PropertyChanged += (s, e) =>
            {
                switch (e.PropertyName)
                {
                    case nameof(GameData.BacklogType):
                    case nameof(GameData.BacklogPriority):
                    case nameof(GameData.BacklogNotes):
                    case nameof(GameData.BacklogDateAdded):
                    case nameof(GameData.BacklogCompleted):
                    case nameof(GameData.BacklogStatus):
                    case nameof(GameData.BacklogProgressPercent):
                    case nameof(GameData.BacklogDeadline):
                    case nameof(GameData.CustomTags):
                    case nameof(GameData.MainStoryHours):
                    case nameof(GameData.CompletionistHours):
                        // The sync runs fire-and-forget. SyncRetroBacklogAsync catches and logs
                        // its own failures, so nothing escapes from the event.
                        _ = SyncRetroBacklogAsync(projection);
                        break;
                }
            };
        }

        /// <summary>
        /// Copies every backlog field of the projection onto the matching rom and persists it.
        /// CustomBackgroundImagePath is copied along with any triggering change but does not start
        /// a sync by itself.
        /// </summary>
        private async Task SyncRetroBacklogAsync(GameData g)
        {
            try
            {
                var lib = RomLib;
                var rom = lib?.Games.FirstOrDefault(r => string.Equals(r.Id, g.RetroId, StringComparison.Ordinal));
                // A projection whose rom is no longer in the library is silently dropped.
                if (lib == null || rom == null) return;
                rom.BacklogType = g.BacklogType;
                rom.BacklogDateAdded = g.BacklogDateAdded;
                rom.BacklogPriority = g.BacklogPriority;
                rom.BacklogCompleted = g.BacklogCompleted;
                // The completion time is stamped the first time completion is seen and kept on
                // later syncs. It is cleared only when the projection becomes uncompleted again.
                if (g.BacklogCompleted && rom.BacklogCompletedUtc == null)
                    rom.BacklogCompletedUtc = DateTime.UtcNow;
                else if (!g.BacklogCompleted)
                    rom.BacklogCompletedUtc = null;
                rom.BacklogNotes = g.BacklogNotes;
                rom.BacklogStatus = g.BacklogStatus;
                rom.BacklogProgressPercent = g.BacklogProgressPercent;
                rom.BacklogDeadline = g.BacklogDeadline;
                rom.MainStoryHours = g.MainStoryHours;
                rom.CompletionistHours = g.CompletionistHours;
                // Tags are copied into a fresh list, and a null array becomes an empty list rather
                // than null.
                rom.CustomTags = g.CustomTagsArray?.ToList() ?? new List<string>();
                rom.CustomBackgroundImagePath = g.CustomBackgroundImagePath;
                await lib.AddOrUpdateGameAsync(rom);
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("SyncRetroBacklogAsync (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// The inner border's brush is set again after the button has loaded.
        /// </summary>
        private void ConnectRiotButton_Loaded(object sender, RoutedEventArgs e)
        {
            // Re-assert the chrome edge brush on the inner border once the button has loaded.
            try
            {
                ConnectRiotButtonBorder.BorderBrush = ChromeEdgeBrush();
            }
            catch { }
        }

        private void RiotConnectButton_MouseEnter(object sender, MouseEventArgs e)
        {
            try
            {
                // The wide hero logo is swapped on hover. A failure there still lets the heading
                // text below update.
                HomeHeroLogo.Apply(HomePlatformLogoViewbox, HomePlatformLogo, "pack://application:,,,/img/riotwide.png");
            }
            catch { }
            // The hovered platform is recorded for other code that reads it later.
            _lastHoveredHomeLibraryPlatform = "Riot";
            ViewModel.HomeLibraryHeading = L.Tr("ADD YOUR RIOT GAMES LIBRARY");
            ViewModel.HomeLibraryDescription = L.Tr("Detect and add the Riot Games titles installed on this PC");
        }
        /// <summary>
        /// This is an async void handler, so the outer catch is the only thing keeping an exception
        /// from reaching the dispatcher.
        /// </summary>
        private async void ConnectRiot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Track button click in career stats
                ViewModel.CareerStats.TotalMouseClicks++;
                Sfx.Navigation();

                // Already connected -> open the manage popup, never log in again.
                if (AuthViewModel.IsRiotAuthenticated && AuthViewModel.RiotCredentials != null)
                {
                    HandlePlatformAccountPopup("Riot", AuthViewModel.RiotCredentials,
                        ConnectRiotButton, ConnectRiotButtonBorder,
                        () =>
                        {
                            AuthViewModel.IsRiotAuthenticated = false;
                            AuthViewModel.RiotCredentials = null;
                        });
                    return;
                }

                // The gate can refuse the start, for example while another sign-in is in progress,
                // and the click then does nothing.
                if (!PlatformSignInGate.TryStartSignIn("riot", "Riot Games", this))
                    return;

                // Riot has no login - it reads the Riot Client's own install list. The
                // file work runs off the UI thread before we claim "connected".
                bool clientInstalled = await Task.Run(() => RiotLocalLibraryReader.IsRiotClientInstalled()).ConfigureAwait(true);
                var installed = await Task.Run(() => RiotLocalLibraryReader.GetGames()).ConfigureAwait(true);
                int installedCount = installed?.Count ?? 0;

                // A missing client is checked before the game count, so a user without the client
                // is offered its download rather than told no games exist.
                if (!clientInstalled)
                {
                    // Offer the Riot Client download page.
                    var choice = DarkMessageBox.Show(
                        L.Tr("The Riot Client was not found on this PC. Install the Riot Client and at least one Riot game, then connect again."),
                        L.Tr("RIOT GAMES"), MessageBoxButton.OKCancel, MessageBoxImage.None, this,
                        "DOWNLOAD RIOT CLIENT");
                    if (choice == MessageBoxResult.OK)
                        AppLinkRouter.Open("https://www.riotgames.com/en/download");
                    return;
                }
                if (installedCount == 0)
                {
                    DarkMessageBox.Show(
                        L.Tr("The Riot Client is installed, but no Riot games were found on this PC. Install a Riot game, then connect again."),
                        L.Tr("RIOT GAMES"), MessageBoxButton.OK, MessageBoxImage.None, this);
                    return;
                }

                // Name the connected account from the installed Riot account.
                var riotAccount = await RiotAccountIdentity.ResolveAsync().ConfigureAwait(true);
                // The profile name comes from ResolveDisplayName(null), while country and member
                // date come from the resolved account. Null values become empty strings.
                AuthViewModel.RiotCredentials = new PlatformCredentials
                {
                    Platform = "Riot",
                    ProfileName = RiotAccountIdentity.ResolveDisplayName(null),
                    CountryCode = riotAccount.CountryCode ?? "",
                    MemberSince = riotAccount.MemberSince ?? ""
                };
                AuthViewModel.IsRiotAuthenticated = true;
                // Credentials are persisted before the button is marked, so a failure after this
                // point still leaves the platform connected on the next launch.
                Services.Platform.PlatformCredentialStore.Save(AuthViewModel);
                MarkLoginButtonAsAuthenticated(ConnectRiotButton, ConnectRiotButtonBorder, L.Tr("RIOT GAMES CONNECTED"));
                bool riotImportedNow = await ShowContinueButton("riot");
                // A background prefetch runs only when the user did not import right away from the
                // continue button.
                if (!riotImportedNow) BeginPlatformPrefetch("Riot");
                // Duplicate reconciliation and the filter rebuild run after either choice, because
                // the library may now hold entries from this platform.
                await ReconcileLibraryDuplicatesAsync();
                try { RebuildPlatformFilterToggles(); } catch { }
            }
            catch (Exception ex)
            {
                try { EvmeRen.Helpers.CrashLogger.Breadcrumb("ConnectRiot_Click (suppressed): " + ex.Message); } catch { }
            }
        }

        /// <summary>
        /// Re-resolves the Riot connected account's profile name from the installed
        /// account so an account swap shows the right name. No-op when Riot is not
        /// connected.
        /// </summary>
        internal void WarmRiotAccountName()
        {
            try
            {
                // Single-flight + no-op guard up front.
                if (_riotNameWarmInFlight) return;
                // The method returns when neither credentials nor the authenticated flag is set.
                // Either one alone lets the refresh proceed.
                if (AuthViewModel?.RiotCredentials == null && AuthViewModel?.IsRiotAuthenticated != true) return;
                // The flag is raised before queuing and cleared in the lambda's finally block, so
                // only one refresh is queued at a time.
                _riotNameWarmInFlight = true;
                // The queued work is not awaited, so this method returns before the name is
                // resolved.
                Dispatcher.InvokeAsync(async () =>
                {
                    try
                    {
                        // Live display name straight from the installed account.
                        var account = await RiotAccountIdentity.ResolveAsync().ConfigureAwait(true);
                        if (!account.HasName) return;
                        var current = AuthViewModel?.RiotCredentials;
                        if (current == null) return;
                        // An unchanged name writes nothing and does not touch the store.
                        if (string.Equals(current.ProfileName, account.DisplayName, StringComparison.Ordinal))
                            return;
                        // Credentials are replaced rather than mutated so bindings on
                        // RiotCredentials see a new object. Blank fresh country or member fields
                        // fall back to the current values, and the flag URL and avatar are always
                        // kept.
                        AuthViewModel.RiotCredentials = new PlatformCredentials
                        {
                            Platform = "Riot",
                            ProfileName = account.DisplayName,
                            CountryCode = !string.IsNullOrWhiteSpace(account.CountryCode)
                                ? account.CountryCode : current.CountryCode,
                            CountryFlagUrl = current.CountryFlagUrl,
                            MemberSince = !string.IsNullOrWhiteSpace(account.MemberSince)
                                ? account.MemberSince : current.MemberSince,
                            AvatarUrl = current.AvatarUrl
                        };
                        PlatformCredentialStore.Save(AuthViewModel);
                    }
                    catch (Exception ex)
                    {
                        try { EvmeRen.Helpers.CrashLogger.Breadcrumb("WarmRiotAccountName (suppressed): " + ex.Message); } catch { }
                    }
                    finally { _riotNameWarmInFlight = false; }
                });
            }
            catch { _riotNameWarmInFlight = false; }
        }

        private void DetailSavedGames_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var g = CurrentDetailGame;
                // With no game open in the detail view the button does nothing.
                if (g == null) return;
                var dlg = new Views.Dialogs.SavedGamesDialog(g, this);
                dlg.ShowDialog();
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("DetailSavedGames_Click (suppressed): " + ex.Message);
            }
        }

        // Public entry that lets external callers open the SavedGamesDialog by game ID.
        public void OpenSavedGamesForGameId(string gameId)
        {
            try
            {
                if (string.IsNullOrEmpty(gameId)) return;
                // Off-thread callers are marshalled synchronously. The re-entered call passes this
                // check and opens the dialog on the UI thread.
                if (!base.Dispatcher.CheckAccess())
                {
                    base.Dispatcher.Invoke(new Action(() => OpenSavedGamesForGameId(gameId)));
                    return;
                }
                // Resolve GameData from ViewModel.Games by internal ID.
                var g = FindGameByInternalId(gameId);
                if (g == null) return;
                // The dialog is modal, so the caller waits until it is closed.
                new Views.Dialogs.SavedGamesDialog(g, this).ShowDialog();
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.CrashLogger.Breadcrumb("OpenSavedGamesForGameId (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Computes the internal ID of each game in turn and compares it to gameId ignoring case.
        /// It returns the first match, or null when none matches or the scan throws.
        /// </summary>
        private GameData FindGameByInternalId(string gameId)
        {
            try
            {
                var vm = ViewModel;
                if (vm != null && vm.Games != null)
                {
                    foreach (var game in vm.Games)
                    {
                        if (game == null) continue;
                        if (string.Equals(Services.Economy.InternalIdHelper.ComputeInternalId(game), gameId, StringComparison.OrdinalIgnoreCase))
                            return game;
                    }
                }
            }
            catch { }
            return null;
        }
        /// <summary>
        /// Property-changed callback for the account display dependency property. Each new value
        /// re-runs WireAccountHeal on the owning window.
        /// </summary>
        private static void OnAccountDisplayVmChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MainWindow)?.WireAccountHeal();
        }

        /// <summary>
        /// Backed by a dependency property so XAML can bind to it. The setter is private, so only
        /// this window replaces the view model.
        /// </summary>
        public ViewModels.AccountDisplayViewModel AccountDisplayVm
        {
            get => (ViewModels.AccountDisplayViewModel)GetValue(AccountDisplayVmProperty);
            private set => SetValue(AccountDisplayVmProperty, value);
        }

        // Alias for AccountDisplayVm.
        private ViewModels.AccountDisplayViewModel _accountDisplayVm
        {
            // Both directions go through AccountDisplayVm, so writes through the alias still raise
            // the dependency property callback.
            get => AccountDisplayVm;
            set => AccountDisplayVm = value;
        }
        /// <summary>
        /// Property-changed callback for the now-playing dependency property. Each new value
        /// re-runs WireNowPlayingHeal.
        /// </summary>
        private static void OnNowPlayingVmChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            (d as MainWindow)?.WireNowPlayingHeal();
        }

        /// <summary>
        /// Same pattern as AccountDisplayVm: readable from bindings, and replaced only by this
        /// window through SetValue so the callback above fires.
        /// </summary>
        public ViewModels.NowPlaying.NowPlayingViewModel NowPlayingVm
        {
            get => (ViewModels.NowPlaying.NowPlayingViewModel)GetValue(NowPlayingVmProperty);
            private set => SetValue(NowPlayingVmProperty, value);
        }
    }
}
