/*
 * Handles the settings window's data-management buttons: creating a backup file with live
 * progress, deleting all cover art images, and emptying the game library. Each handler finds the
 * first open MainWindow through Application.Current.Windows. The backup handler first asks it to
 * flush pending saves, so the backup includes the latest edits. The two delete handlers change the
 * games in memory, persist them with SaveGamesAsync and only then call RefreshListItems. Results
 * and errors reach the user through the backup status text or through ConfirmationDialog boxes.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using EvmeRen.Helpers.Animations;
using EvmeRen.Services.Core;
using NAudio.CoreAudioApi;
using System.Linq;
using EvmeRen.Services.Data;
using System.Text.Json;
using System.Net.Http;
using System.Windows.Controls;
using EvmeRen.Views.Dialogs;
using Microsoft.Web.WebView2.Core;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using Microsoft.Win32;

namespace EvmeRen.Views.Windows;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// The values are numbered explicitly, so each member keeps its number even if members are
    /// reordered.
    /// </summary>
    private enum DevicesStatusKind
    {
        None = 0,
        SignIn = 1,
        Loading = 2,
        LoadError = 3,
        Empty = 4,
        Removed = 5,
    }

    /// <summary>
    /// Runs as async void, so the outer catch is the only place its exceptions are handled; any of
    /// them ends up as a red status message.
    /// </summary>
    private async void BackupButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var saveDialog = new SaveFileDialog
            {
                Filter = $"{LocalizationManager.Tr("EvmeRen Backup")} (*.evmeren)|*.evmeren",
                Title = LocalizationManager.Tr("EVMEREN — CREATE BACKUP"),
                DefaultExt = "evmeren",
                FileName = $"EvmeRen_{LocalizedFileName.Part("Backup", "EvmeRen")}_{DateTime.Now:yyyyMMdd_HHmmss}.evmeren"
            };

            // ShowDialog returns a nullable bool, so comparing with true treats both a cancel
            // (false) and null as "do nothing".
            if (saveDialog.ShowDialog() != true) return;

            // Show progress UI
            SetBackupStatus(() =>
            {
                BackupStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 83));
                BackupStatusText.Text = LocalizationManager.Tr("Creating backup...");
            });
            // The bar and percentage are reset before any work starts, so a previous run's
            // progress never shows.
            BackupProgressBorder.Visibility = Visibility.Visible;
            BackupProgressBar.Width = 0;
            BackupProgressText.Text = "0%";

            // Flush pending library saves first so the backup includes the latest edits.
            var mainWindow = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
            if (mainWindow != null)
            {
                // A failed flush does not stop the backup; the user sees a warning and the backup
                // still goes ahead with whatever was last saved.
                try { await mainWindow.FlushPendingSavesAsync(); }
                catch (Exception captureEx)
                {
                    // Persist failed - surface it so the user knows the backup may lack the latest edits.
                    try { CrashLogger.Breadcrumb("Backup pre-flush failed: " + captureEx.Message); } catch { }
                    SetBackupStatus(() => BackupStatusText.Text = LocalizationManager.Tr("Couldn't save your latest changes before backing up - the backup may not include them."));
                }
            }

            // Create backup
            var success = await BackupService.CreateBackupAsync(saveDialog.FileName, (status, percent) =>
            {
                // Dispatcher.Invoke runs the update on the window's UI thread, so the progress
                // callback works whichever thread BackupService raises it from.
                Dispatcher.Invoke(() =>
                {
                    SetBackupStatus(() =>
                    {
                        BackupStatusText.Text = status;
                        BackupStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 200, 83));
                    });
                    BackupProgressText.Text = $"{percent}%";
                    // 338 is the inner width of the progress track, 370 minus 16 of padding on
                    // each side.
                    var maxWidth = 338.0; // 370 - 16 - 16
                    // Dividing by 100.0 keeps the division in floating point; for example, 50
                    // percent gives 0.5 * 338 = 169 pixels.
                    BackupProgressBar.Width = (percent / 100.0) * maxWidth;
                });
            });

            if (success)
            {
                var backupFile = new FileInfo(saveDialog.FileName);
                // Files under 1048576 bytes (1 MB) are shown in KB, the rest in MB, each with one
                // decimal; for example, 524288 bytes shows "512.0 KB" and 3145728 bytes shows "3.0
                // MB".
                var sizeStr = backupFile.Length < 1048576L
                    ? $"{backupFile.Length / 1024.0:F1} KB"
                    : $"{backupFile.Length / 1048576.0:F1} MB";
                var savedAt = DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss");
                SetBackupStatus(() =>
                {
                    BackupStatusText.Text = string.Format(LocalizationManager.Tr("Backup created successfully! | {0} | {1}"), sizeStr, savedAt);
                });
                BackupProgressBorder.Visibility = Visibility.Collapsed;

                // Keep a lightweight metadata-only history entry (the backup file itself is untouched).
                await BackupHistoryService.RecordBackupAsync(saveDialog.FileName, backupFile.Length);
                await LoadBackupHistoryAsync();
            }
            else
            {
                // CreateBackupAsync reported failure without throwing; the text turns red and the
                // bar is hidden.
                SetBackupStatus(() =>
                {
                    BackupStatusText.Text = LocalizationManager.Tr("Backup failed. Check disk space and try again.");
                    BackupStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 58, 58));
                });
                BackupProgressBorder.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            SetBackupStatus(() =>
            {
                BackupStatusText.Text = string.Format(LocalizationManager.Tr("Backup error: {0}"), ex.Message);
                BackupStatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(200, 58, 58));
            });
            BackupProgressBorder.Visibility = Visibility.Collapsed;
        }
    }

    private async void DeleteAllCoverartButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Get MainWindow from the same app domain
            var app = Application.Current;
            // If no MainWindow is open, the handler does nothing and shows no dialog.
            MainWindow? mainWindow = app?.Windows.OfType<MainWindow>().FirstOrDefault();
            if (mainWindow != null)
            {
                // First check if there are any games in the library
                if (mainWindow.ViewModel.LibraryGameCount == 0)
                {
                    var noGamesDialog = new ConfirmationDialog(
                        "NO GAMES",
                        () => Tr("There are no games in the library to delete cover art from."),
                        showCancel: false);
                    noGamesDialog.ShowDialog();
                    return;
                }

                // Show custom confirmation dialog
                var confirmDialog = new ConfirmationDialog(
                    "DELETE ALL COVER ART",
                    () => Tr("Are you sure you want to delete all cover art? This action cannot be undone."),
                    showCancel: true);
                confirmDialog.ShowDialog();

                // The handler stops here unless the user confirmed.
                if (!confirmDialog.Result)
                    return;

                // Counts files deleted in both passes below; it feeds the success message.
                int deletedImageCount = 0;

                // Resolve and validate the cover image directory before the loop and deletion of paths
                string imgDirFull = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "img")).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

                // First pass: delete each game's cover files, but only those inside Data\img, then
                // clear the game's cover references.
                foreach (var game in mainWindow.ViewModel.LibraryGames)
                {
                    // Check both Cover and CustomCoverImagePath properties
                    var coverPaths = new[] { game.CoverImagePath, game.CustomCoverImagePath };

                    foreach (var coverPath in coverPaths)
                    {
                        // Null or blank paths are skipped, so a game with no cover still has its
                        // references cleared below.
                        if (string.IsNullOrWhiteSpace(coverPath))
                            continue;

                        try
                        {
                            // Resolve path (absolute or relative to AppDomain.BaseDirectory)
                            var resolvedPath = Path.IsPathRooted(coverPath)
                                ? coverPath
                                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, coverPath);
                            // GetFullPath resolves ".." segments, so a relative path cannot escape
                            // Data\img and pass the prefix check.
                            var fullPath = Path.GetFullPath(resolvedPath);

                            // Appending a separator makes the prefix match stop at a folder
                            // boundary; for example, "C:\App\Data\img2\a.jpg" does not match
                            // "C:\App\Data\img\". The comparison ignores case.
                            bool isWithinImgDir = (fullPath + Path.DirectorySeparatorChar).StartsWith(imgDirFull, StringComparison.OrdinalIgnoreCase);

                            // Covers outside Data\img are never deleted, but the game still loses
                            // its reference to them below.
                            if (isWithinImgDir && File.Exists(fullPath))
                            {
                                File.Delete(fullPath);
                                deletedImageCount++;
                            }
                        }
                        catch
                        {
                            // Ignore errors when deleting individual cover art files
                        }
                    }

                    // Clear the cover references from the game
                    game.Cover = null;
                    // The references are cleared even when the file was outside Data\img or could
                    // not be deleted.
                    game.CoverImagePath = null;
                    game.CustomCoverImagePath = null;
                }

                // Second pass: delete every remaining .jpg in the top level of Data\img, including
                // files no game referenced. Files deleted in the first pass are no longer listed,
                // so none is counted twice.
                var imgDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "img");
                if (Directory.Exists(imgDir))
                {
                    var imageFiles = Directory.GetFiles(imgDir, "*.jpg");
                    foreach (var imageFile in imageFiles)
                    {
                        try
                        {
                            File.Delete(imageFile);
                            deletedImageCount++;
                        }
                        catch
                        {
                            // Ignore errors when deleting individual files
                        }
                    }
                }

                // Persist the cleared cover paths through the open MainWindow's own store.
                await mainWindow.SaveGamesAsync();

                // Refresh the UI to remove the deleted cover art references
                mainWindow.RefreshListItems();

                // The second argument adds a plural "s"; a count of 1 reads "image", and 0 or 2
                // read "images".
                var successDialog = new ConfirmationDialog(
                    "SUCCESS",
                    () => string.Format(Tr("Successfully deleted {0} cover art image{1}. Only custom covers were affected."),
                        deletedImageCount, deletedImageCount == 1 ? "" : "s"),
                    showCancel: false);
                successDialog.ShowDialog();
            }
        }
        catch (Exception)
        {
            // Reached by failures outside the per-file catches, such as SaveGamesAsync throwing.
            // Game objects cleared before the failure stay cleared in memory.
            var errorDialog = new ConfirmationDialog(
                "ERROR",
                () => Tr("An error occurred while deleting cover art"),
                showCancel: false);
            errorDialog.ShowDialog();
        }
    }

    private async void DeleteAllGamesButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Get MainWindow from the same app domain
            var app = Application.Current;
            // If no MainWindow is open, the handler does nothing and shows no dialog.
            MainWindow? mainWindow = app?.Windows.OfType<MainWindow>().FirstOrDefault();
            if (mainWindow != null)
            {
                // First check if there are any games in the library
                if (mainWindow.ViewModel.LibraryGameCount == 0)
                {
                    var noGamesDialog = new ConfirmationDialog(
                        "NO GAMES",
                        () => Tr("There are no games in the library to delete."),
                        showCancel: false);
                    noGamesDialog.ShowDialog();
                    return;
                }

                // Show custom confirmation dialog
                var confirmDialog = new ConfirmationDialog(
                    "DELETE ALL GAMES",
                    () => Tr("Are you sure you want to empty your library? Every game will be removed from the PC GAMES page. Your History page keeps the full record of them, so nothing about when you added, installed or played them is lost."),
                    showCancel: true);
                confirmDialog.ShowDialog();

                // The handler stops here unless the user confirmed.
                if (!confirmDialog.Result)
                    return;

                // Mark every game as removed from the library instead of deleting its entry, so the
                // History page still lists it.
                foreach (var game in mainWindow.ViewModel.Games)
                {
                    // Iterates ViewModel.Games rather than LibraryGames and skips null entries.
                    // Games are only flagged as removed, so no entry is deleted from the
                    // collection.
                    if (game != null) game.IsRemovedFromLibrary = true;
                }

                // Persist through the open MainWindow's own store.
                await mainWindow.SaveGamesAsync();
                // The list is refreshed after the save finishes, so the UI matches what was
                // persisted.
                mainWindow.RefreshListItems();

                var successDialog = new ConfirmationDialog(
                    "SUCCESS",
                    () => Tr("Your library is now empty. Every game is still listed on your History page."),
                    showCancel: false);
                successDialog.ShowDialog();
            }
        }
        catch (Exception)
        {
            // Any exception from flagging, saving or refreshing shows this generic error. Games
            // flagged before the failure stay flagged in memory.
            var errorDialog = new ConfirmationDialog(
                "ERROR",
                () => Tr("An error occurred while deleting games"),
                showCancel: false);
            errorDialog.ShowDialog();
        }
    }
}
