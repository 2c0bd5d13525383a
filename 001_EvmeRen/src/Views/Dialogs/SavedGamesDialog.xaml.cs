/*
 * Shows one game's backup snapshots as cards and lets the user restore, open, protect or delete
 * each one, delete all of them, add or remove custom save folders, switch per-game auto-backup,
 * and preview which save locations a background scan finds. Every card is rebuilt from the game's
 * backup folder on disk by BuildList, which runs at startup and after each action. After a
 * manual-folder change, StartLocationPreview runs as well. Settings come from
 * SaveBackupSettingsStore in App.Services, keyed by the game's internal id. Restores run on a
 * worker thread and report progress to an overlay, and most failures are caught so the window
 * keeps working.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.SaveBackup;
using EvmeRen.Helpers.SaveBackup;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data.SaveBackup;
using EvmeRen.Services.Economy;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// "Saved versions" manager for one game's automatic save backups. Free
    /// keeps one save; Pro keeps timestamped snapshots (up to 3) and can
    /// protect up to 2 of them. Every action is opt-in via the buttons.
    /// </summary>
    public partial class SavedGamesDialog : Window
    {
        /// <summary>
        /// Protection cap per game, checked only when a snapshot is being switched on. Unprotecting
        /// is never blocked by it.
        /// </summary>
        private const int MaxProtectedPerGame = 2;
        /// <summary>
        /// Drives the placeholder cards in BuildList: Free always gets ProSlotCount - 1 locked
        /// cards, and Pro gets enough "available" cards to make up this count.
        /// </summary>
        private const int ProSlotCount = 3; // Pro save slots per game

        // Restore service owned by this dialog.
        private readonly SaveRestoreService _restore = new SaveRestoreService();

        // Folder-link palette for location rows.
        private const string LinkIdle   = "#8FBFA8";
        /// <summary>
        /// Hover colour for path links. BuildPathLink swaps between this and LinkIdle on MouseEnter
        /// and MouseLeave.
        /// </summary>
        private const string LinkHover  = "#00E676";
        /// <summary>
        /// Even and odd location rows alternate between these backgrounds by row index, starting
        /// with the even colour at row 0.
        /// </summary>
        private const string LocRowEven = "#161A20";
        private const string LocRowOdd  = "#10141A";
        private const string FolderGlyph = "\uE8B7"; // Segoe MDL2 folder

        /// <summary>
        /// Set once in the constructor and guaranteed non-null there. Every path, id and label in
        /// this window is derived from it.
        /// </summary>
        private readonly EvmeRen.Models.GameData _game;

        /// <summary>
        /// Call order matters here. InitializeComponent must run before any named element is
        /// touched. ApplyStaticLocalizedText fills GameNameText, which BuildList reads for the
        /// empty-state message and DoRestore reads for the confirmation text.
        /// </summary>
        public SavedGamesDialog(GameData game, Window? owner)
        {
            InitializeComponent();
            _game = game ?? throw new ArgumentNullException(nameof(game));
            if (owner != null) Owner = owner;

            ApplyStaticLocalizedText();
            // IsPro is evaluated once here, so the header Upgrade button does not change if the
            // plan changes while the window is open.
            UpgradeButton.Visibility = IsPro ? Visibility.Collapsed : Visibility.Visible;

            // Restore the per-game auto-backup toggle (defaults ON).
            InitAutoBackupToggle();

            LoadCover();
            BuildList();
            StartLocationPreview();

            // Only ApplyStaticLocalizedText is handed over for language changes. Cards, subtitle
            // and preview text built elsewhere keep the language they were built in until the next
            // BuildList or StartLocationPreview.
            LocalizationRefresh.OnLanguageChanged(this, ApplyStaticLocalizedText);
        }

        // Applies every raw XAML string that must follow the active language.
        private void ApplyStaticLocalizedText()
        {
            // A blank or whitespace name falls back to the translated "this game". The result
            // flows into the restore and delete-all prompts through GameNameText.Text.
            GameNameText.Text = string.IsNullOrWhiteSpace(_game.Name)
                ? LocalizationManager.Tr("this game")
                : _game.Name;
            SetLocationButton.Content = LocalizationManager.Tr("Set save location");
            DeleteAllButton.Content = LocalizationManager.Tr("Delete all backups");
            OpenRootButton.Content = LocalizationManager.Tr("Open Saved Games folder");
            UpgradeButton.Content = LocalizationManager.Tr("Upgrade to Pro");
            FooterCloseButton.Content = LocalizationManager.Tr("Close");
            ApplyHowSavesWorkText();
        }

        /// <summary>
        /// Resolves the entitlement service on every read, and one BuildList can read it several
        /// times. A missing service or any exception counts as Free.
        /// </summary>
        private bool IsPro
        {
            get
            {
                try { return App.Services.GetService<EntitlementsService>()?.IsPro ?? false; }
                catch { return false; }
            }
        }

        /// <summary>
        /// A retention value from the settings store wins when the store is available. Otherwise
        /// the plan decides: 3 for Pro, 1 for Free.
        /// </summary>
        private int Retention()
        {
            try
            {
                var store = App.Services.GetService<SaveBackupSettingsStore>();
                if (store != null) return store.GetRetention();
            }
            catch { }
            return IsPro ? 3 : 1;
        }

        // What's-kept copy depends on the current plan.
        private void ApplyHowSavesWorkText()
        {
            try
            {
                // Chosen from the plan at call time, so it follows the plan each time
                // ApplyStaticLocalizedText runs.
                HowSavesWorkText.Text = IsPro
                    ? LocalizationManager.Tr("EvmeRen automatically backs up this game's saves every time you close it. Pro keeps the latest 3 saves and lets you Protect up to 2 so they're never overwritten.")
                    : LocalizationManager.Tr("EvmeRen automatically backs up this game's saves every time you close it. Free keeps your latest 1 save. Pro keeps 3 and lets you Protect up to 2 so they're never overwritten.");
            }
            catch { }
        }

        // ------------- cover art -------------

        private void LoadCover()
        {
            // Letter fallback (first letter, upper-cased).
            string name = (_game.Name ?? "?").Trim();
            // A null name becomes "?". Otherwise the first character of the trimmed name is
            // upper-cased, so "  halo" gives "H". An all-space name trims to empty and also gives
            // "?".
            CoverFallback.Text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "?";

            // In-memory cover first.
            try
            {
                // An already-loaded cover is used directly with no disk access, and the letter
                // fallback is hidden.
                if (_game.Cover != null)
                {
                    CoverImage.Source = _game.Cover;
                    CoverFallback.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            catch { /* fall through */ }

            // Reached only when there is no in-memory cover. Null means no candidate path exists
            // on disk, and the letter stays visible.
            string? bestCoverPath = ResolveBestCoverPath();
            if (bestCoverPath == null) return;

            try
            {
                // If the helper returns null or throws, the image source is left unset and the
                // letter fallback remains.
                var bitmap = Helpers.Imaging.GatedBitmap.FromFile(bestCoverPath, 0, 0);
                if (bitmap == null) return;

                CoverImage.Source = bitmap;
                CoverFallback.Visibility = Visibility.Collapsed;
            }
            catch { /* keep letter fallback */ }
        }

        /// <summary>
        /// Returns the first candidate that exists as a file, as a full path, or null when none
        /// qualify.
        /// </summary>
        private string? ResolveBestCoverPath()
        {
            // Order is priority: a custom cover beats the regular cover, and so on down to the
            // background image. Null entries are allowed and skipped.
            string?[] candidates =
            {
                _game.CustomCoverImagePath,
                _game.CoverImagePath,
                _game.RowThumbnailPath,
                _game.HeaderImagePath,
                _game.CapsuleImagePath,
                _game.LogoImagePath,
                _game.LandscapeImagePath,
                _game.HeroImagePath,
                _game.BackgroundImagePath
            };

            foreach (string? candidate in candidates)
            {
                // Empty and whitespace-only entries are skipped before any path work, so Path
                // calls never see them.
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                // Skip "pack:" URIs — they're not on-disk files.
                if (candidate.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)) continue;

                try
                {
                    // Relative paths are resolved against the application base directory, so
                    // "Assets\cover.png" is looked up under the executable's folder.
                    string full = Path.IsPathRooted(candidate)
                        ? candidate
                        : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, candidate);

                    // An invalid path that makes Path or File throw only skips that candidate, and
                    // the loop moves on to the next one.
                    if (File.Exists(full)) return full;
                }
                catch { }
            }

            return null;
        }

        // ------------- busy overlay -------------

        private const double BusyBarTrackWidth = 340;

        /// <summary>
        /// Called through Progress&lt;RestoreProgress&gt;, which was created on the UI thread in
        /// DoRestore, so it updates controls safely while the restore runs on a worker.
        /// </summary>
        private void UpdateBusy(RestoreProgress p)
        {
            try
            {
                int done = p?.Done ?? 0;
                // A null report counts as 0 of 0, which leaves the bar and percentage as they
                // were.
                int total = p?.Total ?? 0; // estimate; hidden when unknown

                if (total > 0)
                {
                    // Clamped to the 0..1 range. For example, 45 of 180 gives 0.25, so the fill
                    // becomes 85 of the 340 track width and the text reads "25%". A count above
                    // the estimate caps at 100%.
                    double overall = Math.Max(0, Math.Min(1.0, (double)done / total));
                    BusyBarFill.Width = BusyBarTrackWidth * overall;
                    BusyPercent.Text = (100.0 * overall).ToString("0", CultureInfo.CurrentCulture) + "%";
                }

                // The location line is only replaced when a positive count and a non-blank label
                // arrive. Otherwise the previous location text stays.
                if (p != null && p.LocationCount > 0 && !string.IsNullOrWhiteSpace(p.LocationLabel))
                {
                    // LocationIndex is zero-based, so index 0 of 3 shows as "Location 1 of 3".
                    BusyLocation.Text = string.Format(LocalizationManager.Tr("Location {0} of {1} — {2}"), p.LocationIndex + 1, p.LocationCount, p.LocationLabel);
                }
                // The right-hand figure is never smaller than the left. If the estimate was 180
                // and 200 files are done, it shows "200 / 200".
                BusyDetail.Text = done.ToString("N0", CultureInfo.CurrentCulture) + " / " + Math.Max(done, total).ToString("N0", CultureInfo.CurrentCulture);
            }
            catch { }
        }

        // ------------- actions -------------

        // Copy a snapshot back over the live save location(s).
        private async void DoRestore(string folder)
        {
            // Captured before the await so the prompt uses the name shown at click time.
            string name = GameNameText.Text;
            MessageBoxResult confirm = DarkMessageBox.Show(
                string.Format(LocalizationManager.Tr("This will overwrite {0}'s current saves with this backup. Your current saves are copied to a safety folder first, so you can undo. Continue?"), name),
                LocalizationManager.Tr("Restore saved game"), MessageBoxButton.YesNo, MessageBoxImage.Warning, this);
            // Any answer other than Yes, including closing the box, cancels before the overlay
            // appears.
            if (confirm != MessageBoxResult.Yes) return;

            ShowBusy();
            // Built on the UI thread so progress callbacks come back to that thread.
            var progress = new Progress<RestoreProgress>(UpdateBusy);
            SaveRestoreResult result;
            try
            {
                // The copy runs off the UI thread so the overlay can keep updating. DateTime.Now
                // is taken at click time and passed to the service along with the snapshot folder.
                result = await System.Threading.Tasks.Task.Run(() => _restore.RestoreMulti(_game, folder, DateTime.Now, progress));
            }
            catch
            {
                // Any exception becomes an "error" status, which lands in the generic "files may
                // be in use" branch below.
                result = new SaveRestoreResult { Status = "error" };
            }
            // Runs after the await on the UI thread, whatever the outcome, so the list is always
            // unfrozen.
            HideBusy();

            // Only "ok" and "no_source" get their own messages. Every other status shares the
            // final warning.
            if (result.Status == "ok")
            {
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("Restored {0} files. Your previous saves were kept as a safety copy."), result.FilesRestored),
                    LocalizationManager.Tr("Restore complete"), MessageBoxButton.OK, MessageBoxImage.Information, this);
            }
            else if (result.Status == "no_source")
            {
                DarkMessageBox.Show(
                    LocalizationManager.Tr("Couldn't find where to restore these saves (the backup is missing its source folder)."),
                    LocalizationManager.Tr("Restore failed"), MessageBoxButton.OK, MessageBoxImage.Warning, this);
            }
            else
            {
                DarkMessageBox.Show(
                    LocalizationManager.Tr("Restore didn't complete. The files may be in use — close the game and try again."),
                    LocalizationManager.Tr("Restore failed"), MessageBoxButton.OK, MessageBoxImage.Warning, this);
            }
            // Refreshes the list because the restore may have changed the game folder. BuildList
            // filters out folders named with the "pre-restore_" prefix.
            BuildList();
        }


        // Opens a backup folder in Explorer.
        private void OpenFolder(string folder)
        {
            try
            {
                // With UseShellExecute, a folder path opens in the shell's default folder view. A
                // missing folder only throws into the empty catch.
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
            }
            catch { }
        }

        // Permanently deletes a single backup and refreshes the list.
        private void DoDelete(string folder)
        {
            MessageBoxResult confirm = DarkMessageBox.Show(
                LocalizationManager.Tr("Permanently delete this backup? This cannot be undone."),
                LocalizationManager.Tr("Delete saved version"), MessageBoxButton.YesNo, MessageBoxImage.Warning, this);
            // Anything but Yes leaves the snapshot untouched.
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // The delete is recursive, so the snapshot's files, manifest and protect marker
                // all go together. A folder that is already gone is a silent no-op.
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            catch
            {
                DarkMessageBox.Show(
                    LocalizationManager.Tr("Couldn't delete the saved version. The files may be in use — close the game and try again."),
                    LocalizationManager.Tr("Delete failed"), MessageBoxButton.OK, MessageBoxImage.Warning, this);
            }
            // Runs even after a failed delete, so the cards reflect whatever part of the folder
            // survived.
            BuildList();
        }

        // Deletes every backup for this game after a confirmation. Only removes
        // this game's backup folder — never the live save files.
        private void DeleteAll_Click(object sender, RoutedEventArgs e)
        {
            string name = GameNameText.Text;
            MessageBoxResult confirm = DarkMessageBox.Show(
                string.Format(LocalizationManager.Tr("Permanently delete ALL saved backups for {0}? This cannot be undone."), name),
                LocalizationManager.Tr("Delete all backups"), MessageBoxButton.YesNo, MessageBoxImage.Warning, this);
            if (confirm != MessageBoxResult.Yes) return;

            try
            {
                // The whole game backup folder is removed recursively. This includes protected
                // snapshots and any "pre-restore_" folders that the list hides.
                string gameFolder = SavedGamesPaths.GetGameFolder(_game);
                if (Directory.Exists(gameFolder)) Directory.Delete(gameFolder, true);
            }
            catch
            {
                DarkMessageBox.Show(
                    LocalizationManager.Tr("Couldn't delete the saved versions. The files may be in use — close the game and try again."),
                    LocalizationManager.Tr("Delete failed"), MessageBoxButton.OK, MessageBoxImage.Warning, this);
            }
            // Runs after success or failure, so the list reflects what is left on disk.
            BuildList();
        }

        // Lets the user point EvmeRen at a custom save folder for this game (e.g.
        // anywhere detection missed). Stored as a manual override path and
        // folded into the next backup. Uses the native Windows folder picker.
        private void SetLocation_Click(object sender, RoutedEventArgs e)
        {
            // A cancelled picker, or an error inside it, yields null, and nothing changes.
            string? folder = PickFolder();
            if (string.IsNullOrWhiteSpace(folder)) return;
            try
            {
                var store = App.Services.GetService<SaveBackupSettingsStore>();
                // A missing store returns from inside the try, which also skips the refresh calls
                // below.
                if (store == null) return;
                string internalId = InternalIdHelper.ComputeInternalId(_game);
                EvmeRenBackupSetting setting = store.GetGame(internalId);
                // The path is added to the loaded setting first, and UpsertGame then persists it.
                // Skipping UpsertGame would lose the change.
                AddManualPath(setting, folder);
                store.UpsertGame(setting);
                // Reported only after the path is saved. Its own errors are swallowed, so a failed
                // report never undoes the save.
                ReportManualPath(folder);
            }
            catch { }
            // Both views are refreshed: the card list and the preview, which re-reads manual paths
            // from the store.
            BuildList();
            StartLocationPreview();
        }

        // Add a folder to the game's manual (custom) paths, de-duplicated
        // case-insensitively.
        private static void AddManualPath(EvmeRenBackupSetting setting, string folder)
        {
            if (setting == null || string.IsNullOrWhiteSpace(folder)) return;
            // Normalized before comparing so the duplicate check works on the same list shape that
            // is stored.
            setting.NormalizeManualPaths();
            string trimmed = folder.Trim();
            // Compared after trimming and ignoring case, so "D:\Saves\Game " matches an existing
            // "d:\saves\game" and is not added twice.
            bool inManual = setting.ManualOverridePaths.Any(p => !string.IsNullOrWhiteSpace(p) && string.Equals(p.Trim(), trimmed, StringComparison.OrdinalIgnoreCase));
            // The trimmed form is what gets stored.
            if (!inManual) setting.ManualOverridePaths.Add(trimmed);
        }

        // Report the newly added folder when sharing save locations is enabled (non-fatal).
        private void ReportManualPath(string folder)
        {
            try
            {
                var store = App.Services.GetService<SaveBackupSettingsStore>();
                // Sharing is opt-in. With no store, or with the share setting off, nothing is
                // sent.
                if (store == null || !store.GetShareSaveLocations()) return;
                var bridge = App.Services.GetService<EvmeRen.Services.Server.ServerAuthBridge>();
                // A new reporter is built for each call from the bridge service. The bridge may be
                // null if it is not registered.
                var reporter = new EvmeRen.Services.Server.SaveLocationReporter(bridge);
                reporter.ReportManualFolder(_game, folder);
            }
            catch { }
        }

        // Native Windows folder picker.
        private static string? PickFolder()
        {
            try
            {
                // This is the Windows Forms picker used from WPF. Its description doubles as the
                // title, and the new-folder button is hidden so only existing folders can be
                // chosen.
                using var dlg = new System.Windows.Forms.FolderBrowserDialog
                {
                    Description = LocalizationManager.Tr("Choose this game's save folder"),
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = false
                };
                // Any result other than OK, such as Cancel, returns null.
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    return dlg.SelectedPath;
            }
            catch { }
            return null;
        }

        // A snapshot is protected when its folder carries the marker file.
        private static bool IsSnapshotProtected(string folder) => SaveProtectStore.IsProtected(folder);

        // How many of this game's snapshots are currently protected (pure filesystem read).
        private int CountProtected()
        {
            // A lookup error counts as 0 protected, which lets a protect request through the cap
            // check.
            try { return SaveProtectStore.CountProtected(SavedGamesPaths.GetGameFolder(_game)); }
            catch { return 0; }
        }

        // Toggle a snapshot's Protected state — Pro-only, capped at 2 per game.
        private void ToggleProtect(string folder, bool currentlyProtected)
        {
            try
            {
                // On Free, clicking goes to the upgrade flow, which closes this window.
                if (!IsPro)
                {
                    OpenProUpgrade(); // protection is a Pro feature
                    return;
                }
                // Only enabling is capped. With 2 already protected, a third Protect click shows
                // the limit message, while Unprotect always proceeds.
                if (!currentlyProtected && CountProtected() >= MaxProtectedPerGame)
                {
                    DarkMessageBox.Show(string.Format(LocalizationManager.Tr("You can protect up to {0} saves per game."), MaxProtectedPerGame),
                        LocalizationManager.Tr("Protect saved game"), MessageBoxButton.OK, MessageBoxImage.Information, this);
                    return;
                }
                // Writes the opposite of the state captured when the card was built. The BuildList
                // that follows rebuilds the cards so the next click sees fresh state.
                SaveProtectStore.SetProtected(folder, !currentlyProtected);
            }
            catch { }
            BuildList();
        }

        // Seed the Auto-backup toggle from the effective (inherited or per-game) setting.
        private void InitAutoBackupToggle()
        {
            try
            {
                if (AutoBackupLabel != null) AutoBackupLabel.Text = LocalizationManager.Tr("Auto-backup");
                // The controls are null-checked because this runs from the constructor and any
                // failure is swallowed.
                if (AutoBackupToggle != null) AutoBackupToggle.IsChecked = GetEffectiveBackupEnabled();
            }
            catch { }
        }

        private bool GetEffectiveBackupEnabled()
        {
            try
            {
                var store = App.Services.GetService<SaveBackupSettingsStore>();
                // The effective value comes from the store for this game's internal id. The store
                // decides how a per-game value and an inherited value combine.
                if (store != null) return store.GetEffectiveEnabled(InternalIdHelper.ComputeInternalId(_game));
            }
            catch { }
            return true; // default ON
        }

        // Persists the per-game auto-backup toggle.
        private void AutoBackupToggle_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var store = App.Services.GetService<SaveBackupSettingsStore>();
                if (store == null) return;
                // An indeterminate (null) check state is stored as off, because only an explicit
                // true maps to enabled.
                store.SetGameOverride(InternalIdHelper.ComputeInternalId(_game), AutoBackupToggle.IsChecked == true);
            }
            catch { }
        }

        private void BuildList()
        {
            // Clearing first makes every call a full rebuild from disk rather than an incremental
            // update.
            SnapshotListPanel.Children.Clear();

            string[] folders;
            int keep;
            try
            {
                string gameFolder = SavedGamesPaths.GetGameFolder(_game);
                // Only direct subfolders of the game folder count as snapshots. Folders whose
                // names start with "pre-restore_" are left out.
                folders = Directory.Exists(gameFolder)
                    ? Directory.GetDirectories(gameFolder)
                           .Where(d => !Path.GetFileName(d).StartsWith("pre-restore_", StringComparison.OrdinalIgnoreCase))
                           .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
                           .ToArray()
                    : Array.Empty<string>();
            }
            catch
            {
                folders = Array.Empty<string>();
            }

            // Read after the folder scan and passed to BuildSubtitle together with the snapshot
            // count.
            keep = Retention();
            SubtitleText.Text = BuildSubtitle(folders.Length, keep);
            // Rebuilt on every refresh so it uses the current game name.
            EmptyState.Text = string.Format(LocalizationManager.Tr("No saves yet for {0}. A backup is made automatically each time you close the game."), GameNameText.Text);

            try
            {
                // Newest first.
                foreach (string folder in folders)
                    SnapshotListPanel.Children.Add(BuildSnapshotCard(folder));

                // Fill the remaining slot placeholders.
                if (!IsPro)
                {
                    // Free: 1 real slot; the other 2 are Pro-locked.
                    for (int i = 0; i < ProSlotCount - 1; i++)
                        SnapshotListPanel.Children.Add(BuildGhostSlotCard());
                }
                else
                {
                    // Pro: all 3 slots usable — fill remaining slots with "available" cards.
                    int emptyPro = Math.Max(0, ProSlotCount - folders.Length);
                    // With 1 snapshot, 2 available cards follow. With 3 or more snapshots, none
                    // are added because of the Max with 0.
                    for (int i = 0; i < emptyPro; i++)
                        SnapshotListPanel.Children.Add(BuildAvailableSlotCard());
                }
            }
            finally
            {
                // Being in the finally block, this keeps the empty-state visibility in step with
                // whatever cards were added, even if building a card throws.
                EmptyState.Visibility = SnapshotListPanel.Children.Count == 0
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // "3 SAVED VERSIONS · KEEPS THE LATEST 3 SAVES" (upper-cased).
        private string BuildSubtitle(int count, int keep)
        {
            // The count is the number of listed snapshot folders, excluding "pre-restore_" ones.
            string saves = string.Format(LocalizationManager.Tr("{0} saved versions"), count);
            string keepLabel = IsPro
                ? LocalizationManager.Tr("Keeps the latest 3 saves")
                : LocalizationManager.Tr("Keeps the latest save (1) — Pro keeps 3");
            // The parts are joined with a spaced middle dot and then upper-cased using the current
            // culture.
            return (saves + "   ·   " + keepLabel).ToUpper(CultureInfo.CurrentCulture);
        }

        // One snapshot as a card: friendly timestamp over a meta line, with
        // locations/restore/open/protect/delete actions and collapsible
        // per-location details.
        private Border BuildSnapshotCard(string folder)
        {
            // Read once and shared by MetaLine and DescribeLocations. A null result gives a card
            // with no location details.
            SaveBackupManifest? manifest = ReadManifest(folder);

            var content = new StackPanel { Orientation = Orientation.Vertical };

            var mainRow = new Grid();
            mainRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            mainRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textStack = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock
            {
                Text = FriendlyStamp(folder),
                Foreground = Brush("#FFFFFF"),
                FontSize = FontScaleService.Scaled(14),
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            });
            // Read once when the card is built. The badge, the border styling and the Protect
            // button's click behaviour all depend on this value.
            bool isProtected = IsSnapshotProtected(folder);
            if (isProtected) titleRow.Children.Add(BuildProtectedBadge());
            textStack.Children.Add(titleRow);
            textStack.Children.Add(new TextBlock
            {
                Text = MetaLine(folder, manifest),
                Foreground = Brush("#9A9A9A"),
                FontSize = FontScaleService.Scaled(11),
                Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(textStack, 0);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var locations = DescribeLocations(folder, manifest);
            // The two layouts differ only in the extra "N locations" toggle and the collapsible
            // panel. Both carry Restore, Open folder, Protect and Delete in that order.
            if (locations.Count > 0)
            {
                var details = BuildLocationDetails(locations);
                // Starts collapsed. The toggle button's closure shows and hides this panel.
                details.Visibility = Visibility.Collapsed;

                var detailsButton = MakeButton(string.Format(LocalizationManager.Tr("{0} locations"), locations.Count));
                detailsButton.Click += (s, e) =>
                {
                    details.Visibility = details.Visibility == Visibility.Visible
                        ? Visibility.Collapsed : Visibility.Visible;
                };
                actions.Children.Add(detailsButton);

                var restoreDetailsBtn = MakeButton(LocalizationManager.Tr("Restore"));
                restoreDetailsBtn.Margin = new Thickness(8, 0, 0, 0);
                // The closure captures this card's folder, so each card restores its own snapshot.
                restoreDetailsBtn.Click += (s, e) => DoRestore(folder);
                actions.Children.Add(restoreDetailsBtn);

                var openDetailsBtn = MakeButton(LocalizationManager.Tr("Open folder"));
                openDetailsBtn.Margin = new Thickness(8, 0, 0, 0);
                openDetailsBtn.Click += (s, e) => OpenFolder(folder);
                actions.Children.Add(openDetailsBtn);

                actions.Children.Add(BuildProtectControl(folder, isProtected));

                var deleteDetailsBtn = MakeButton(LocalizationManager.Tr("Delete"));
                deleteDetailsBtn.Margin = new Thickness(8, 0, 0, 0);
                deleteDetailsBtn.Click += (s, e) => DoDelete(folder);
                actions.Children.Add(deleteDetailsBtn);

                Grid.SetColumn(actions, 1);
                mainRow.Children.Add(textStack);
                mainRow.Children.Add(actions);

                content.Children.Add(mainRow);
                // Added below the main row, so when expanded the panel spans the full card width.
                content.Children.Add(details);
            }
            else
            {
                // No per-location detail to reveal — keep the right column compact.
                var restoreBtn = MakeButton(LocalizationManager.Tr("Restore"));
                // This is the first button in the compact layout, so it has no left margin. Every
                // later button gets an 8-unit gap.
                restoreBtn.Click += (s, e) => DoRestore(folder);
                actions.Children.Add(restoreBtn);
                var openBtn = MakeButton(LocalizationManager.Tr("Open folder"));
                openBtn.Margin = new Thickness(8, 0, 0, 0);
                openBtn.Click += (s, e) => OpenFolder(folder);
                actions.Children.Add(openBtn);
                actions.Children.Add(BuildProtectControl(folder, isProtected));

                var deleteBtn = MakeButton(LocalizationManager.Tr("Delete"));
                deleteBtn.Margin = new Thickness(8, 0, 0, 0);
                deleteBtn.Click += (s, e) => DoDelete(folder);
                actions.Children.Add(deleteBtn);

                Grid.SetColumn(actions, 1);
                mainRow.Children.Add(textStack);
                mainRow.Children.Add(actions);
                content.Children.Add(mainRow);
            }

            var border = new Border
            {
                Background = Brush("#16181C"),
                BorderBrush = isProtected ? Brush("#1E5E37") : Brush("#2A2D33"),
                BorderThickness = new Thickness(isProtected ? 1.4 : 1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = content
            };
            return border;
        }

        // The green "Protected" pill.
        private Border BuildProtectedBadge()
        {
            // Lock glyph plus upper-cased label, placed next to the timestamp in the title row.
            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new TextBlock
            {
                Text = "\uE72E", // Lock
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = FontScaleService.Scaled(12),
                Foreground = Brush("#00C853"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            });
            row.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("Protected").ToUpperInvariant(),
                FontSize = FontScaleService.Scaled(10),
                FontWeight = FontWeights.Bold,
                Foreground = Brush("#00C853"),
                VerticalAlignment = VerticalAlignment.Center
            });
            return new Border
            {
                Background = Brush("#10311E"),
                BorderBrush = Brush("#1E5E37"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = row
            };
        }

        // Protect button on a real snapshot's right column. Pro toggles it;
        // Free sees it disabled with a tooltip explaining it's a Pro feature.
        private Button BuildProtectControl(string folder, bool isProtected)
        {
            // The label shows the state captured at build time. The card is rebuilt after a
            // toggle, so the label stays current.
            var btn = MakeButton(isProtected ? LocalizationManager.Tr("Protected") : LocalizationManager.Tr("Protect"));
            btn.Margin = new Thickness(8, 0, 0, 0);

            if (IsPro)
            {
                btn.ToolTip = new ToolTip { Content = LocalizationManager.Tr("Protected saves are never overwritten by automatic backups — keep up to 2 per game.") };
                // Passes the build-time state to ToggleProtect, which flips it.
                btn.Click += (s, e) => ToggleProtect(folder, isProtected);
            }
            else
            {
                // On Free the button is disabled and given no click handler, so it cannot change
                // protection at all.
                btn.IsEnabled = false;
                btn.Opacity = 0.5;
                btn.ToolTip = new ToolTip { Content = LocalizationManager.Tr("Protecting saves is a Pro feature.") };
            }

            return btn;
        }

        // Pro-locked slot card shown to Free users; the Upgrade button opens Pro.
        private Border BuildGhostSlotCard()
        {
            // Two columns: the text takes the remaining width, and the upgrade button sizes to its
            // content on the right.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var textStack = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(new TextBlock
            {
                Text = "\uE72E", // Lock
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = FontScaleService.Scaled(13),
                Foreground = Brush("#6B6F77"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 7, 0)
            });
            titleRow.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("Save slot — Pro"),
                Foreground = Brush("#8A8E96"),
                FontSize = FontScaleService.Scaled(14),
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
            textStack.Children.Add(titleRow);
            textStack.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("Upgrade to Pro to keep 3 saves per game and Protect up to 2."),
                Foreground = Brush("#6B6F77"),
                FontSize = FontScaleService.Scaled(11),
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(textStack, 0);

            var upgradeBtn = MakeButton(LocalizationManager.Tr("Upgrade to Pro"));
            upgradeBtn.VerticalAlignment = VerticalAlignment.Center;
            // The upgrade flow closes this window before handing off to the main window.
            upgradeBtn.Click += (s, e) => OpenProUpgrade();
            Grid.SetColumn(upgradeBtn, 1);

            row.Children.Add(textStack);
            row.Children.Add(upgradeBtn);

            return new Border
            {
                Background = Brush("#121316"),
                BorderBrush = Brush("#23262B"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = row
            };
        }

        // An empty-slot card (Pro only): green add glyph, text and a READY badge.
        private Border BuildAvailableSlotCard()
        {
            // Three columns: a fixed icon circle, stretching text, and a fixed READY badge.
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // The corner radius of 17 is half of the 34 by 34 size, so the border draws as a
            // circle.
            var dotBorder = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(17),
                Background = Brush("#10311E"),
                BorderBrush = Brush("#1E5E37"),
                BorderThickness = new Thickness(1),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                Child = new TextBlock
                {
                    Text = "\uE710", // Add
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = FontScaleService.Scaled(14),
                    Foreground = Brush("#00C853"),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            Grid.SetColumn(dotBorder, 0);

            var textStack = new StackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
            textStack.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("Save slot — available"),
                Foreground = Brush("#CFE9D8"),
                FontSize = FontScaleService.Scaled(14),
                FontWeight = FontWeights.SemiBold
            });
            textStack.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("Your next save for this game will be kept here automatically."),
                Foreground = Brush("#7E9A88"),
                FontSize = FontScaleService.Scaled(11),
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap
            });
            Grid.SetColumn(textStack, 1);

            var readyBadge = new Border
            {
                Background = Brush("#10311E"),
                BorderBrush = Brush("#1E5E37"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 3, 8, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0),
                Child = new TextBlock
                {
                    Text = LocalizationManager.Tr("READY"),
                    Foreground = Brush("#00C853"),
                    FontSize = FontScaleService.Scaled(10),
                    FontWeight = FontWeights.Bold
                }
            };
            Grid.SetColumn(readyBadge, 2);

            row.Children.Add(dotBorder);
            row.Children.Add(textStack);
            row.Children.Add(readyBadge);

            return new Border
            {
                Background = Brush("#0E1A12"),
                BorderBrush = Brush("#1B4530"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 0, 0, 10),
                Child = row
            };
        }

        // Defensive manifest read — never throws.
        private static SaveBackupManifest? ReadManifest(string folder)
        {
            // A missing manifest returns null early. Unreadable files or bad JSON end in the catch
            // and also return null.
            try
            {
                string p = Path.Combine(folder, "manifest.json");
                if (!File.Exists(p)) return null;
                // Uses default serializer options, so JSON property names must match the model's
                // casing.
                return JsonSerializer.Deserialize<SaveBackupManifest>(File.ReadAllText(p));
            }
            catch { return null; }
        }

        // Folder name is "yyyy-MM-dd_HH-mm-ss" → friendly local timestamp.
        private static string FriendlyStamp(string folder)
        {
            string name = Path.GetFileName(folder);
            // The folder name must match the pattern exactly. It is parsed with the invariant
            // culture and no time-zone adjustment.
            if (DateTime.TryParseExact(name, "yyyy-MM-dd_HH-mm-ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
            {
                // "f" is the culture's long date with short time.
                return dt.ToString("f", CultureInfo.CurrentCulture);
            }
            // A name that does not parse is shown with underscores turned to spaces, so
            // "manual_copy" becomes "manual copy".
            return name.Replace('_', ' ');
        }

        // "3 files · 1.2 MB · 2 locations". File count and size walk the
        // snapshot folder defensively, skipping the protect marker file.
        private string MetaLine(string folder, SaveBackupManifest? manifest)
        {
            int files = 0;
            long bytes = 0;
            try
            {
                // Counts every file in all subfolders. If the enumeration itself fails, the line
                // reads 0 files and 0.0 MB.
                foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                {
                    if (SaveProtectStore.IsMarkerFile(file)) continue; // internal, not a save file
                    files++;
                    // A file whose size cannot be read still counts as a file but adds 0 bytes.
                    try { bytes += new FileInfo(file).Length; } catch { }
                }
            }
            catch { }

            // For example, 1,258,291 bytes / 1,048,576 is about 1.2, shown as "1.2 MB".
            double mb = bytes / (1024.0 * 1024.0);

            int locations = 0;
            // The location count is only shown for schema version 2 or later. Older manifests add
            // nothing to the line.
            if (manifest != null && manifest.SchemaVersion >= 2 && manifest.Locations != null)
                locations = manifest.Locations.Count;

            string meta = string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} files · {1:0.0} MB"), files, mb);
            if (locations > 0)
                meta += "   ·   " + string.Format(LocalizationManager.Tr("{0} locations"), locations);
            return meta;
        }

        // Plain-English location label.
        private static string FriendlyKind(string? kind) => Helpers.SaveBackup.SaveLocationLabeler.Friendly(kind);

        // Location rows for the expandable per-snapshot details. v2 backups
        // list every location; legacy v1 backups carry a single source folder.
        private List<(string Kind, string Path, int Files, long Bytes, string RawKind)> DescribeLocations(string folder, SaveBackupManifest? manifest)
        {
            // An empty result makes BuildSnapshotCard use the compact layout with no location
            // toggle.
            var rows = new List<(string, string, int, long, string)>();
            if (manifest != null && manifest.SchemaVersion >= 2
                && manifest.Locations != null && manifest.Locations.Count > 0)
            {
                // Each tuple carries both the friendly label for display and the raw kind, which
                // OpenLocation needs to detect registry entries.
                foreach (var loc in manifest.Locations)
                    rows.Add((FriendlyKind(loc.Kind), loc.OriginalAbsolutePath ?? string.Empty, loc.FileCount, loc.TotalBytes, loc.Kind ?? string.Empty));
            }
            else if (manifest != null && !string.IsNullOrWhiteSpace(manifest.SourcePath))
            {
                // The legacy manifest becomes one row with the raw kind "folder", using the
                // manifest's overall file count and size.
                rows.Add((FriendlyKind("folder"), manifest.SourcePath, manifest.FileCount, manifest.TotalBytes, "folder"));
            }
            return rows;
        }

        // Collapsible inset panel: a list of location rows, each a styled path link.
        private Border BuildLocationDetails(List<(string Kind, string Path, int Files, long Bytes, string RawKind)> locations)
        {
            var panel = new StackPanel { Orientation = Orientation.Vertical };

            int row = 0;
            foreach (var loc in locations)
            {
                // Only the friendly kind, the counts and the path are displayed. The raw kind goes
                // to BuildPathLink for click handling.
                var (kind, path, files, bytes, rawKind) = loc;
                var content = new StackPanel { Orientation = Orientation.Vertical };

                // Meta line (kind + counts), then the path beneath it.
                var metaLine = new StackPanel { Orientation = Orientation.Horizontal };
                metaLine.Children.Add(new TextBlock
                {
                    Text = kind,
                    Foreground = Brush("#D6D6D6"),
                    FontSize = FontScaleService.Scaled(12),
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                metaLine.Children.Add(new TextBlock
                {
                    Text = "   " + string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} files · {1:0.0} MB"), files, bytes / (1024.0 * 1024.0)),
                    Foreground = Brush("#7C8088"),
                    FontSize = FontScaleService.Scaled(11),
                    VerticalAlignment = VerticalAlignment.Center
                });
                content.Children.Add(metaLine);

                content.Children.Add(BuildPathLink(path, rawKind));

                panel.Children.Add(new Border
                {
                    Background = Brush(row % 2 == 0 ? LocRowEven : LocRowOdd),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 8, 10, 8),
                    Margin = new Thickness(0, 0, 0, 6),
                    Child = content
                });
                // Incremented after each row so that the parity alternates.
                row++;
            }

            return new Border
            {
                Background = Brush("#0C0E11"),
                BorderBrush = Brush("#1F2227"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 8, 8, 2),
                Margin = new Thickness(0, 10, 0, 0),
                Child = panel
            };
        }

        // Path row as a hover-link: full path text (green and underlined on
        // hover) + a folder glyph; click opens the folder, highlights the file
        // in Explorer, or opens a registry key.
        private Border BuildPathLink(string? path, string? kind)
        {
            // Null path and kind become empty strings before the closures capture them.
            string p = path ?? string.Empty;
            string k = kind ?? string.Empty;

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var pathText = new TextBlock
            {
                Text = p,
                Foreground = Brush(LinkIdle),
                FontSize = FontScaleService.Scaled(11),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(pathText, 0);

            var icon = new TextBlock
            {
                Text = FolderGlyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = FontScaleService.Scaled(12),
                Foreground = Brush(LinkIdle),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 2, 0)
            };
            Grid.SetColumn(icon, 1);

            row.Children.Add(pathText);
            row.Children.Add(icon);

            // A transparent background, unlike a null one, makes the whole padded area
            // hit-testable for hover and click.
            var link = new Border
            {
                Background = Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                Padding = new Thickness(2, 1, 2, 1),
                Margin = new Thickness(0, 2, 0, 0),
                Child = row
            };

            // Every hover builds new brushes through Brush, and leaving restores the idle colour
            // and removes the underline.
            link.MouseEnter += (s, e) =>
            {
                pathText.Foreground = Brush(LinkHover);
                pathText.TextDecorations = TextDecorations.Underline;
                icon.Foreground = Brush(LinkHover);
            };
            link.MouseLeave += (s, e) =>
            {
                pathText.Foreground = Brush(LinkIdle);
                pathText.TextDecorations = null;
                icon.Foreground = Brush(LinkIdle);
            };
            // Acts on button release. The empty kind and path strings captured above are handled
            // by OpenLocation.
            link.MouseLeftButtonUp += (s, e) => OpenLocation(k, p);

            return link;
        }

        // Registry backups are keys, not files: a registry-typed "path" is an
        // HKEY_… key name that can't be found on disk. Hand registry keys to
        // regedit instead; everything else keeps the folder / select-file behaviour.
        private void OpenLocation(string? kind, string? path)
        {
            try
            {
                string p = (path ?? string.Empty).Trim();
                // A blank path does nothing.
                if (p.Length == 0) return;

                // Treated as a registry entry when the raw kind says "registry", or when the text
                // itself starts with "HKEY_", whatever the kind.
                bool isRegistry = string.Equals(kind, "registry", StringComparison.OrdinalIgnoreCase)
                    || p.StartsWith("HKEY_", StringComparison.OrdinalIgnoreCase);

                if (isRegistry)
                {
                    OpenRegistryKey(p);
                    return;
                }

                if (Directory.Exists(p))
                {
                    // An existing folder is opened directly.
                    Process.Start(new ProcessStartInfo { FileName = p, UseShellExecute = true });
                    return;
                }
                if (File.Exists(p))
                {
                    // For an existing file, Explorer opens its folder with the file selected. The
                    // path is quoted so spaces survive.
                    Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + p + "\"", UseShellExecute = true });
                    return;
                }

                // Missing target: walk up ancestors until an existing folder is found.
                string? current = p;
                // For a missing "C:\Games\X\save\slot1.dat", the loop checks "C:\Games\X\save" and
                // then "C:\Games\X", and opens the first one that exists.
                while (!string.IsNullOrEmpty(current))
                {
                    string? parent = Path.GetDirectoryName(current);
                    // GetDirectoryName returns null at a root such as "C:\", so the walk stops
                    // there and opens nothing.
                    if (string.IsNullOrEmpty(parent)) break;
                    if (Directory.Exists(parent))
                    {
                        Process.Start(new ProcessStartInfo { FileName = parent, UseShellExecute = true });
                        return;
                    }
                    current = parent;
                }
            }
            catch { }
        }

        // regedit can't be deep-linked on command lines; it restores its last
        // visited key from HKCU, so write LastKey first, then start regedit.
        private static void OpenRegistryKey(string keyPath)
        {
            try
            {
                string k = (keyPath ?? string.Empty).Trim();
                if (k.Length == 0) return;

                const string root = @"Computer\";
                // "HKEY_CURRENT_USER\Software\Foo" becomes
                // "Computer\HKEY_CURRENT_USER\Software\Foo". A path that already has the prefix is
                // kept as is.
                string lastKey = k.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                    ? k
                    : root + k;

                // CreateSubKey opens the key, or creates it when absent, with write access under
                // the current user.
                using (var regedit = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Applets\Regedit"))
                {
                    regedit?.SetValue("LastKey", lastKey, Microsoft.Win32.RegistryValueKind.String);
                }

                // Started only after LastKey is written. Starting it earlier would open at
                // whatever key was viewed last.
                Process.Start(new ProcessStartInfo { FileName = "regedit.exe", UseShellExecute = true });
            }
            catch { }
        }

        // ------------- "What gets backed up" (auto-located, read-only) -------------

        // Kick off a background location scan so the user sees where EvmeRen
        // would back this game up, then render the result on the UI thread.
        private void StartLocationPreview()
        {
            // Show a lightweight in-card "Scanning…" while the async resolve runs.
            try
            {
                WhatGetsBackedUpHeader.Text = LocalizationManager.Tr("What gets backed up");
                // This placeholder stays until the continuation below renders a result.
                WhatGetsBackedUpStatus.Text = LocalizationManager.Tr("Scanning…");
                WhatGetsBackedUpList.Children.Clear();
            }
            catch { }

            // The game and its manual paths are captured on the UI thread, so the background scan
            // never reads this window's fields or the store.
            var game = _game;
            var manualPaths = LoadManualPaths();
            Task.Run(() =>
            {
                try
                {
                    var resolver = new SaveLocationResolver();
                    // The scan covers DateTime.MinValue through the current UTC time and includes
                    // the manual paths captured above.
                    return resolver.ResolveAll(game, DateTime.MinValue, DateTime.UtcNow, manualPaths);
                }
                catch
                {
                    // A scan failure becomes an empty set, so the continuation renders the "no
                    // locations" state instead of faulting.
                    return new ResolvedSaveSet();
                }
            })
            .ContinueWith(t =>
            {
                var set = t.Result ?? new ResolvedSaveSet();
                try { RenderLocationPreview(set); }
                catch { /* UI must never crash */ }
            }, System.Threading.Tasks.TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Current manual/custom paths for this game (read-only; for the preview).
        private List<string> LoadManualPaths()
        {
            try
            {
                var store = App.Services.GetService<EvmeRen.Services.Data.SaveBackup.SaveBackupSettingsStore>();
                if (store != null)
                {
                    string internalId = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(_game);
                    var setting = store.GetGame(internalId);
                    // The effective manual paths are copied into a new list, so callers can
                    // enumerate it independently of the setting object.
                    if (setting != null) return setting.GetEffectiveManualPaths().ToList();
                }
            }
            catch { }
            return new List<string>();
        }

        // Render the resolved set: the detected locations, or an empty state.
        private void RenderLocationPreview(ResolvedSaveSet set)
        {
            // Clears the list first, so each render replaces the preview rather than appending to
            // it.
            WhatGetsBackedUpList.Children.Clear();

            // Manual folders on top, each with an X to remove it, above the
            // auto-detected locations.
            RenderManualFolders();

            var locations = set?.Locations ?? new List<ResolvedSaveLocation>();

            // With no detected locations, any manual folders already added stay above this
            // message, and the status count is cleared.
            if (locations.Count == 0)
            {
                WhatGetsBackedUpStatus.Text = string.Empty;
                WhatGetsBackedUpList.Children.Add(new TextBlock
                {
                    Text = LocalizationManager.Tr("No save locations detected yet — set one manually with “Set save location”."),
                    Foreground = Brush("#8A8E96"),
                    FontSize = FontScaleService.Scaled(12),
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            WhatGetsBackedUpStatus.Text = string.Format(LocalizationManager.Tr("{0} locations"), locations.Count);

            foreach (var loc in locations)
            {
                int fileCount = loc.Files?.Count ?? 0;
                long totalBytes = 0;
                // If summing the file lengths throws, the size shows as 0.0 MB while the file
                // count is kept.
                try { totalBytes = loc.Files?.Sum(f => f?.Length ?? 0) ?? 0; } catch { }

                var row = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, 7) };

                var metaLine = new StackPanel { Orientation = Orientation.Horizontal };
                metaLine.Children.Add(new TextBlock
                {
                    Text = FriendlyKind(loc.Kind),
                    Foreground = Brush("#D6D6D6"),
                    FontSize = FontScaleService.Scaled(12),
                    FontWeight = FontWeights.SemiBold
                });
                metaLine.Children.Add(new TextBlock
                {
                    Text = "   " + string.Format(CultureInfo.CurrentCulture, LocalizationManager.Tr("{0} files · {1:0.0} MB"), fileCount, totalBytes / (1024.0 * 1024.0)),
                    Foreground = Brush("#7C8088"),
                    FontSize = FontScaleService.Scaled(11),
                    VerticalAlignment = VerticalAlignment.Center
                });
                row.Children.Add(metaLine);

                // Uses the same link as the snapshot details, so registry locations open in
                // regedit here as well.
                row.Children.Add(BuildPathLink(loc.OriginalAbsolutePath, loc.Kind));

                WhatGetsBackedUpList.Children.Add(row);
            }
        }

        // Manual folders as a tidy list above the auto-detected locations, each
        // with an X that removes that folder instantly.
        private void RenderManualFolders()
        {
            var folders = LoadManualPaths();
            // With no manual folders, neither the heading nor the separator is added.
            if (folders.Count == 0) return;

            WhatGetsBackedUpList.Children.Add(new TextBlock
            {
                Text = LocalizationManager.Tr("Your custom save folders"),
                Foreground = Brush("#9AA0A8"),
                FontSize = FontScaleService.Scaled(11),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 5)
            });

            foreach (var folder in folders)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var link = BuildPathLink(folder, "manual");
                link.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(link, 0);

                string captured = folder;
                // Each row's remove button captures its own folder string.
                var remove = MakeButton("×");
                remove.FontSize = FontScaleService.Scaled(13);
                remove.Margin = new Thickness(8, 0, 0, 0);
                remove.ToolTip = new ToolTip { Content = LocalizationManager.Tr("Remove this folder") };
                remove.Click += (s, e) => RemoveManualPath(captured);
                Grid.SetColumn(remove, 1);

                row.Children.Add(link);
                row.Children.Add(remove);

                WhatGetsBackedUpList.Children.Add(new Border
                {
                    Background = Brush("#13161A"),
                    BorderBrush = Brush("#23262B"),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(10, 6, 8, 6),
                    Margin = new Thickness(0, 0, 0, 6),
                    Child = row
                });
            }

            // Separator between the manual list and the auto-detected one.
            WhatGetsBackedUpList.Children.Add(new Border
            {
                Height = 1,
                Background = Brush("#23262B"),
                Margin = new Thickness(0, 2, 0, 8)
            });
        }

        // Remove one folder from the manual list instantly and refresh.
        private void RemoveManualPath(string folder)
        {
            try
            {
                var store = App.Services.GetService<SaveBackupSettingsStore>();
                // A missing store returns without refreshing the views.
                if (store == null) return;
                string internalId = InternalIdHelper.ComputeInternalId(_game);
                var setting = store.GetGame(internalId);
                // Normalized before removal, so the comparison runs over the same list shape that
                // the add path uses.
                setting.NormalizeManualPaths();
                // Removes every entry equal to the folder after trimming, ignoring case, so
                // duplicates that differ only in case or spacing all go.
                setting.ManualOverridePaths.RemoveAll(p => !string.IsNullOrWhiteSpace(p) && string.Equals(p.Trim(), folder?.Trim(), StringComparison.OrdinalIgnoreCase));
                store.UpsertGame(setting);
            }
            catch { }
            // The preview is refreshed along with the list, so the removed folder disappears from
            // the custom folder section.
            BuildList();
            StartLocationPreview();
        }

        // ------------- shared helpers -------------

        // Shows the restore overlay, clears any prior progress, and freezes the
        // snapshot list while a restore is running.
        private void ShowBusy()
        {
            try
            {
                BusyTitle.Text = LocalizationManager.Tr("Restore saved game");
                // Resets what the previous restore left behind, since UpdateBusy only changes the
                // bar and percentage once a positive total arrives.
                BusyPercent.Text = "0%";
                BusyLocation.Text = string.Empty;
                BusyDetail.Text = string.Empty;
                BusyBarFill.Width = 0;
                BusyOverlay.Visibility = Visibility.Visible;
                // Disabling the panel blocks every card button, so a second restore or delete
                // cannot start mid-restore.
                SnapshotListPanel.IsEnabled = false;
            }
            catch { }
        }

        // Hides the busy overlay and unfreezes the snapshot list.
        private void HideBusy()
        {
            try
            {
                BusyOverlay.Visibility = Visibility.Collapsed;
                // Re-enabled here. DoRestore calls this after the await whatever the result.
                SnapshotListPanel.IsEnabled = true;
            }
            catch { }
        }

        /// <summary>
        /// Buttons use the shared "MiddleColumnButtonStyle" when the resource is found. Otherwise
        /// they keep the default button style.
        /// </summary>
        private Button MakeButton(string text)
        {
            var b = new Button { Content = text, Cursor = Cursors.Hand };
            if (TryFindResource("MiddleColumnButtonStyle") is Style s) b.Style = s;
            return b;
        }

        /// <summary>
        /// Builds a new brush from a "#RRGGBB" string on each call. An unparsable string would
        /// throw.
        /// </summary>
        private static SolidColorBrush Brush(string hex) =>
            new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));

        // ------------- chrome -------------

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only started for the left button. If the button is already released it
            // throws, and the catch handles that.
            try { if (e.ChangedButton == MouseButton.Left) DragMove(); }
            catch { }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        private void OpenRoot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This opens the root Saved Games folder, not this game's subfolder.
                string root = SavedGamesPaths.GetSavedGamesRoot();
                Process.Start(new ProcessStartInfo { FileName = root, UseShellExecute = true });
            }
            catch { }
        }

        private void Upgrade_Click(object sender, RoutedEventArgs e) => OpenProUpgrade();

        internal void OpenProUpgrade()
        {
            try
            {
                // The owner is read before Close, and the upgrade flow only starts if that owner
                // is a MainWindow. Otherwise the window simply closes.
                var owner = Owner as MainWindow;
                Close();
                // Called with this closed dialog as the sender and null event args.
                owner?.Pro_Click(this, null);
            }
            catch { }
        }
    }
}
