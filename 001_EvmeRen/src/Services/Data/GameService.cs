using EvmeRen.Models;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Career;
using EvmeRen.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace EvmeRen.Services.Data
{
    public class GameService
    {
        /// <summary>
        /// Width passed to the logo loader for the launch overlay logo.
        /// </summary>
        private const int LaunchOverlayLogoDecodeWidth = 420;

        /// <summary>
        /// Runs the logo load on the shared image work queue and exposes it as a task.
        /// RunContinuationsAsynchronously stops the awaiting launch code from resuming inline on
        /// the queue's thread when TrySetResult fires. Any exception becomes a null result, so the
        /// task does not fault and the overlay simply shows no logo.
        /// </summary>
        private static Task<BitmapImage> LoadLaunchOverlayLogoAsync(string gameName)
        {
            var tcs = new TaskCompletionSource<BitmapImage>(TaskCreationOptions.RunContinuationsAsynchronously);

            Helpers.Imaging.ImageWorkQueue.Enqueue(() =>
            {
                BitmapImage result = null;
                try
                {
                    result = ImageStorageService.LoadLogoFromImgFolder(gameName, null, LaunchOverlayLogoDecodeWidth);
                }
                catch (Exception)
                {
                    result = null;
                }

                tcs.TrySetResult(result);
            });

            return tcs.Task;
        }

        private static bool TryStartShellTarget(string target)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = target,
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The UI is reached only through the callbacks, and every overlay change is wrapped in
        /// dispatcher.InvokeAsync. Launch order is: Steam handoff when Steam reports the app
        /// installed, then a resolved executable, then a last Steam attempt. Any exception ends in
        /// the outer catch, which hides the overlay and shows a generic error instead of
        /// propagating.
        /// </summary>
        public static async Task LaunchGameAsync(
            GameData game,
            Dispatcher dispatcher,
            Action<string> showNotification,
            Action<BlurEffect> setBlurEffect,
            Action clearBlurEffect,
            Action<string> setStatusText,
            Action<ImageSource> setLogoImage,
            Action<string> setNameText,
            Action<bool> setOverlayVisible,
            Action<double> setProgressBarValue,
            Action beginFadeInAnimation,
            Func<bool> getLaunchCancelled,
            bool showLaunchOverlay = true)
        {
            try
            {
                // Recorded before the cancellation check and before anything starts, so a
                // cancelled or failed launch still counts as a launch and awards economy.
                GameLaunchRecorder.RecordLaunch(game.ID, game.Name, game.Platform, awardEconomy: true);

                if (showLaunchOverlay)
                {
                    BitmapImage logoToShow = null;
                    if (!string.IsNullOrEmpty(game.Name))
                    {
                        // The logo is decoded before the dispatcher call, so the UI thread only
                        // assigns the finished bitmap.
                        logoToShow = await LoadLaunchOverlayLogoAsync(game.Name);
                    }

                    await dispatcher.InvokeAsync(() =>
                    {
                        setBlurEffect(new BlurEffect { Radius = 10 });
                        setStatusText("LAUNCHING GAME...");
                        setLogoImage(logoToShow);
                        setNameText(game.Name.ToUpper());
                        setOverlayVisible(true);
                        setProgressBarValue(100);
                        beginFadeInAnimation();
                    });
                }

                // Cancellation is read once, right after the overlay is shown. When set, the
                // overlay is torn down and nothing is started.
                if (getLaunchCancelled())
                {
                    await dispatcher.InvokeAsync(() =>
                    {
                        setOverlayVisible(false);
                        clearBlurEffect();
                        setStatusText("");
                    });
                    return;
                }

                if (showLaunchOverlay)
                {
                    await dispatcher.InvokeAsync(() =>
                    {
                        setOverlayVisible(false);
                        clearBlurEffect();
                        setStatusText("");
                    });
                }

                // Steam games: launch through steam:// when Steam reports the app as installed.
                bool steamOwnsThisLaunch =
                    game.IsSteamGame && !string.IsNullOrEmpty(game.AppId);
                // The installed check runs on the thread pool. If Steam does not report the app,
                // or the handoff below fails, control falls through to the executable lookup.
                if (steamOwnsThisLaunch)
                    steamOwnsThisLaunch = await Task.Run(() => Helpers.SteamHelper.IsAppInstalledBySteam(game.AppId));
                if (steamOwnsThisLaunch)
                {
                    bool steamStarted = await Task.Run(() =>
                        TryStartShellTarget($"steam://rungameid/{game.AppId}"));
                    if (steamStarted) return;
                }

                // ExecutablePath wins only if that file still exists; otherwise the install folder
                // is scanned. Example: a stale ExecutablePath with Path "C:\Games\X" returns the
                // first non-excluded .exe directly in C:\Games\X. Errors while listing the folder
                // are swallowed and give null.
                string exeToLaunch = await Task.Run(() =>
                {
                    if (!string.IsNullOrEmpty(game.ExecutablePath) && File.Exists(game.ExecutablePath))
                        return game.ExecutablePath;
                    try
                    {
                        if (!string.IsNullOrEmpty(game.Path) && Directory.Exists(game.Path))
                        {
                            // Only the top level of the folder is searched, uninstallers, setups
                            // and other tools left out, and the first remaining match in whatever
                            // order the file system returns is taken.
                            var exes = Directory.GetFiles(game.Path, "*.exe").Where(e => !Platform.Executables.ExecutableScanHeuristics.IsExcluded(e)).ToArray();
                            if (exes.Length > 0)
                                return exes[0];
                        }
                    }
                    catch { }
                    return null;
                });

                // Last-ditch Steam handoff if we still have neither an EXE nor
                // a real install directory.
                if (exeToLaunch == null && game.IsSteamGame && !string.IsNullOrEmpty(game.AppId))
                {
                    bool steamStarted = await Task.Run(() =>
                        TryStartShellTarget($"steam://rungameid/{game.AppId}"));
                    if (!steamStarted)
                    {
                        await dispatcher.InvokeAsync(() =>
                        {
                            setOverlayVisible(false);
                            clearBlurEffect();
                            setStatusText("");
                            showNotification("Couldn't reach Steam. Make sure Steam is installed, then try again.");
                        });
                    }
                    return;
                }

                if (exeToLaunch != null)
                {
                    // UseShellExecute is needed for the "runas" verb to raise an elevation prompt.
                    // The working directory is the executable's folder so the game resolves
                    // relative files from there, with an empty string when the path has no
                    // directory part.
                    var psi = new ProcessStartInfo
                    {
                        FileName = exeToLaunch,
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(exeToLaunch) ?? string.Empty
                    };
                    if (game.RunAsAdmin) psi.Verb = "runas";
                    // Declining elevation makes Process.Start throw, which lands in the outer
                    // catch. A null process skips tracking and capture without any message.
                    var proc = await Task.Run(() => Process.Start(psi));
                    if (proc != null)
                    {
                        // Hand the launched process to the play-time monitor.
                        var monitor = App.Services.GetService<ModernGameSessionMonitor>();
                        if (monitor != null)
                        {
                            // An empty internal id falls back to "modern:" plus the name. For
                            // example, "Doom" becomes "modern:Doom", and a null name gives
                            // "modern:unknown".
                            string internalId = Economy.InternalIdHelper.ComputeInternalId(game);
                            if (string.IsNullOrEmpty(internalId))
                                internalId = "modern:" + (game.Name ?? "unknown"); // safety fallback
                            monitor.BeginTracking(proc, internalId, game.Name ?? string.Empty, game.Platform);
                        }
                        // Remember the actual binary the launched process came from.
                        string learnedExePath = Platform.Executables.LaunchCaptureHelper.ReadProcessImagePath(proc);
                        Platform.Executables.LaunchCaptureHelper.CaptureFromImagePath(game, learnedExePath);
                    }
                }
                else
                {
                    // Game.Path may be empty or missing here, so the message can end with no
                    // folder.
                    showNotification("No .exe file found in " + game.Path);
                }
            }
            catch (Exception)
            {
                // Any failure along the launch path, including a refused elevation prompt, ends
                // here with the overlay cleared.
                await dispatcher.InvokeAsync(() =>
                {
                    setOverlayVisible(false);
                    clearBlurEffect();
                    setStatusText("");
                    showNotification("Error launching game");
                });
            }
        }

        /// <summary>
        /// Soft delete: the game stays in the collection, only flagged. The total size is then
        /// recomputed from the games not flagged, and the whole collection, removed entries
        /// included, is saved as historical games.
        /// </summary>
        public static async Task DeleteGameAsync(GameData game, ObservableCollection<GameData> games, ObservableCollection<GameData> historicalGames, CareerStats careerStats)
        {
            if (game == null)
                return;

            // Set before the size calculation so the filter below already excludes this game.
            game.IsRemovedFromLibrary = true;
            careerStats.TotalGameSize = GameDataService.CalculateTotalGameSize(games.Where(g => g != null && !g.IsRemovedFromLibrary));
            await Core.SettingsService.SaveHistoricalGamesAsync(games);
        }

        /// <summary>
        /// A blank name, a cancelled dialog or an unchanged name leaves everything untouched,
        /// including the save and activity record.
        /// </summary>
        public static async Task EditGameNameAsync(GameData game, Func<Task> saveGamesAsync)
        {
            var dlg = new Views.Dialogs.TextInputDialog("EDIT GAME NAME", "Enter new game name:", game.Name);
            if (dlg.ShowDialog() == true)
            {
                string newName = dlg.InputValue;
                if (!string.IsNullOrWhiteSpace(newName) && newName != game.Name)
                {
                    // Snapshot the saved-games folder name BEFORE the rename, since
                    // GetGameFolderName derives the folder from the game name.
                    string oldSavedFolder = string.Empty;
                    try
                    {
                        oldSavedFolder = Helpers.SaveBackup.SavedGamesPaths.GetGameFolderName(game);
                    }
                    catch { /* best effort – fall back to no migration */ }

                    // The rename happens between the two folder-name lookups so they yield the old
                    // and new folder names.
                    game.Name = newName;

                    // Migrate any stored saves / backups under the new name so
                    // renaming a game doesn't orphan its save folder.
                    try
                    {
                        string newSavedFolder = Helpers.SaveBackup.SavedGamesPaths.GetGameFolderName(game);
                        // Migration runs only when both folder names were produced. If the first
                        // lookup threw, oldSavedFolder stays empty and no rename is tried.
                        if (oldSavedFolder.Length > 0 && newSavedFolder.Length > 0)
                            Helpers.SaveBackup.SavedGamesPaths.TryRenameGameFolder(oldSavedFolder, newSavedFolder);
                    }
                    catch { /* best effort */ }

                    // Saving comes after the folder migration, and its failure is not caught here.
                    await saveGamesAsync();
                    Server.ActivityEvents.RecordMetadataEdit(game.ID);
                }
            }
        }

        /// <summary>
        /// Only non-blank input is accepted, so a release date cannot be cleared through this
        /// dialog.
        /// </summary>
        public static async Task EditReleaseDateAsync(GameData game, Action<string> showNotification, Func<Task> saveGamesAsync)
        {
            var dlg = new Views.Dialogs.TextInputDialog("EDIT RELEASE DATE", "Enter release date:", game.ReleaseDate ?? string.Empty);
            if (dlg.ShowDialog() == true)
            {
                string newDate = dlg.InputValue;
                if (!string.IsNullOrWhiteSpace(newDate))
                {
                    game.ReleaseDate = GameDataService.NormalizeDateFormat(newDate);
                    // The year is taken from the normalized string, not the raw input, so it
                    // matches the stored ReleaseDate.
                    game.ReleaseYear = Helpers.UtilityHelpers.ExtractYearFromFormattedDate(GameDataService.NormalizeDateFormat(newDate));
                    await saveGamesAsync();
                    Server.ActivityEvents.RecordMetadataEdit(game.ID);
                    // The notification echoes the raw input, not the normalized value that was
                    // stored.
                    showNotification($"Updated release date to {newDate}");
                }
            }
        }

        /// <summary>
        /// Edits the displayed description from the game's context menu and
        /// stores it as a custom description on the game.
        /// </summary>
        public static async Task EditDescriptionAsync(GameData game, Action<string> showNotification, Func<Task> saveGamesAsync)
        {
            string current = ResolveDisplayedDescription(game);

            var dlg = new Views.Dialogs.TextInputDialog(
                Helpers.Localization.LocalizationManager.Tr("EDIT DESCRIPTION"),
                Helpers.Localization.LocalizationManager.Tr("Enter the description:"),
                current, multiline: true);
            if (dlg.ShowDialog() == true)
            {
                // Input is trimmed before the blank check, so whitespace-only text is ignored and
                // the description cannot be cleared here.
                string newDescription = (dlg.InputValue ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(newDescription))
                {
                    game.ApplyCustomDescription(newDescription);
                    await saveGamesAsync();
                    Server.ActivityEvents.RecordMetadataEdit(game.ID);
                    showNotification(string.Format(
                        Helpers.Localization.LocalizationManager.Tr("Updated the description for {0}."),
                        game.Name));
                }
            }
        }

        /// <summary>
        /// Picks the description to seed the edit dialog with. Priority:
        ///   1. Non-blank <see cref="GameData.LongDescription"/>
        ///   2. Non-blank <see cref="GameData.BlurbDescription"/>
        ///   3. Empty string when nothing is stored anywhere.
        /// We call <see cref="InstalledGamesMetadataEnricher.IsBlankOrPlaceholderDescription"/>
        /// on both fields so a placeholder doesn't mask real content.
        /// </summary>
        private static string ResolveDisplayedDescription(GameData game)
        {
            // Null fields become empty strings so the placeholder check always receives a string.
            string longText = game.LongDescription ?? string.Empty;
            string blurb = game.BlurbDescription ?? string.Empty;

            if (!InstalledGamesMetadataEnricher.IsBlankOrPlaceholderDescription(longText))
                return longText;
            if (!InstalledGamesMetadataEnricher.IsBlankOrPlaceholderDescription(blurb))
                return blurb;
            return string.Empty;
        }

        /// <summary>
        /// The genre is stored exactly as typed, untrimmed, and blank input is ignored.
        /// </summary>
        public static async Task EditGenreAsync(GameData game, Action<string> showNotification, Func<Task> saveGamesAsync)
        {
            var dlg = new Views.Dialogs.TextInputDialog("EDIT GENRE", "Enter genre:", game.Genre ?? string.Empty);
            if (dlg.ShowDialog() == true)
            {
                string newGenre = dlg.InputValue;
                if (!string.IsNullOrWhiteSpace(newGenre))
                {
                    game.Genre = newGenre;
                    await saveGamesAsync();
                    Server.ActivityEvents.RecordMetadataEdit(game.ID);
                    showNotification($"Updated genre to {newGenre}");
                }
            }
        }

        /// <summary>
        /// The picked file becomes the primary executable and is marked confirmed. The game is
        /// promoted to INSTALLED if the file exists, then saved, and the process watcher is
        /// reindexed.
        /// </summary>
        public static async Task ChangeLaunchExeAsync(GameData game, System.Windows.Window ownerWindow, Action<string> showNotification, Func<Task> saveGamesAsync)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Executable files (*.exe)|*.exe|All files (*.*)|*.*"
            };

            // The picker opens at the install folder, else at the primary executable's folder,
            // else at the system default.
            string initialDir = ResolveExistingDirectory(game.Path, game.PrimaryExecutablePath);
            if (!string.IsNullOrEmpty(initialDir))
                openFileDialog.InitialDirectory = initialDir;

            bool? selected;
            try
            {
                // A picker failure is logged and reported, and nothing on the game changes.
                selected = openFileDialog.ShowDialog(ownerWindow);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("ChangeLaunchExeAsync ShowDialog failed (suppressed): " + ex.Message);
                showNotification("Couldn't open the file picker for " + game.Name);
                return;
            }
            if (selected == true && !string.IsNullOrWhiteSpace(openFileDialog.FileName))
            {
                try
                {
                    // ExecutablePath always takes the pick, but the list only gains it when no
                    // case-insensitive match exists. Example: with ["D:\a.exe"], picking
                    // "d:\A.EXE" sets ExecutablePath to "d:\A.EXE" and leaves the list as is.
                    game.ExecutablePath = openFileDialog.FileName;
                    if (game.ExecutablePaths == null) game.ExecutablePaths = new List<string>();
                    if (!game.ExecutablePaths.Contains(openFileDialog.FileName, StringComparer.OrdinalIgnoreCase))
                        game.ExecutablePaths.Insert(0, openFileDialog.FileName);
                    // Lock the user's pick in.
                    game.ExeConfirmed = true;

                    // If the EXE we just pointed at actually exists on disk, the game is
                    // at least INSTALLED.
                    if (File.Exists(openFileDialog.FileName)
                        && !string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
                    {
                        game.Status = "INSTALLED";
                    }

                    await saveGamesAsync();
                    // Reindexing comes after the save so the watcher sees the new executable path.
                    ReindexProcessWatcher();
                    showNotification($"Updated launch executable for {game.Name}");
                }
                catch (Exception ex)
                {
                    // A failed save is logged without a notification, and the fields changed above
                    // stay changed in memory.
                    Helpers.CrashLogger.Breadcrumb("ChangeLaunchExeAsync save failed (suppressed): " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Asks the ProcessWatcher to rebuild its in-memory index and poll right away.
        /// </summary>
        public static void ReindexProcessWatcher()
        {
            try
            {
                // The watcher is optional; when it is not registered, both calls are skipped. The
                // index is rebuilt before polling so the poll uses the new paths.
                var sp = App.Services.GetService<Services.Platform.ProcessWatcherService>();
                sp?.RebuildIndex();
                sp?.PollNow();
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("ReindexProcessWatcher (suppressed): " + ex.Message);
            }
        }

        /// <summary>
        /// Probe each candidate before assigning it as the picker's initial
        /// directory so the picker just opens at a default location when the
        /// metadata is bad.
        /// </summary>
        private static string ResolveExistingDirectory(params string[] pathCandidates)
        {
            // Candidates are tried in order, each either as a directory or through its parent
            // folder. Example: ("", "C:\G\x.exe") skips the blank one, finds "C:\G\x.exe" is not a
            // directory, and returns "C:\G" if it exists. Empty string when nothing matches.
            foreach (var candidate in pathCandidates)
            {
                if (string.IsNullOrWhiteSpace(candidate)) continue;
                try
                {
                    if (System.IO.Directory.Exists(candidate))
                        return candidate;
                    string? parent = System.IO.Path.GetDirectoryName(candidate);
                    if (!string.IsNullOrEmpty(parent) && System.IO.Directory.Exists(parent))
                        return parent;
                }
                catch
                {
                    // Skip paths that contain invalid characters; treat as not usable.
                }
            }
            return string.Empty;
        }

        public static async Task ChangeUninstallExeAsync(GameData game, System.Windows.Window ownerWindow, Action<string> showNotification, Func<Task> saveGamesAsync)
        {
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Executable files (*.exe)|*.exe|All files (*.*)|*.*"
            };

            // The uninstaller's own folder is tried before the game executable's.
            string initialDir = ResolveExistingDirectory(
                game.Path,
                game.UninstallerPath,
                game.PrimaryExecutablePath);
            if (!string.IsNullOrEmpty(initialDir))
                openFileDialog.InitialDirectory = initialDir;

            bool? selected;
            try
            {
                selected = openFileDialog.ShowDialog(ownerWindow);
            }
            catch (Exception ex)
            {
                Helpers.CrashLogger.Breadcrumb("ChangeUninstallExeAsync ShowDialog failed (suppressed): " + ex.Message);
                showNotification("Couldn't open the file picker for " + game.Name);
                return;
            }
            if (selected == true && !string.IsNullOrWhiteSpace(openFileDialog.FileName))
            {
                try
                {
                    // Unlike the launch executable, the uninstaller path is stored without an
                    // existence check, status change, activity record or watcher reindex.
                    game.UninstallerPath = openFileDialog.FileName;
                    await saveGamesAsync();
                    showNotification($"Updated uninstall executable for {game.Name}");
                }
                catch (Exception ex)
                {
                    // A failed save is logged only, and UninstallerPath keeps the new value in
                    // memory.
                    Helpers.CrashLogger.Breadcrumb("ChangeUninstallExeAsync save failed (suppressed): " + ex.Message);
                }
            }
        }
    }
}
