/*
 * Shows one game's details and acts on it: the window fades in on load and fades out before
 * closing, and it offers play or install, add to backlog, and uninstall. For a game not marked
 * installed, Play hands the install to GameLaunchOrchestrator. For a Steam game with an AppId,
 * when Steam is detected, it also reveals a progress panel and polls Steam's appmanifest files
 * every 3 seconds across the library folders. The poll timer is the shared state here; it is
 * stopped on completion or when the window closes. The play and status texts are stored by English
 * key so a language change can translate them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Models;
using System.Windows.Threading;
using EvmeRen.Views.Dialogs;
using System.Windows.Controls;
using EvmeRen.Services.Platform;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.Json;
using System.Net.Http;
using System.Net.WebSockets;
using EvmeRen.Services.Platform.Epic;
using Microsoft.Win32.SafeHandles;
using EvmeRen.Services.Completion;

namespace EvmeRen.Views.Windows
{
    /// <summary>
    /// Interaction logic for GameDetailsWindow.xaml
    /// </summary>
    public partial class GameDetailsWindow : Window
    {
        
        /// <summary>
        /// Chained first by the GameData constructor, whose DataContext assignment replaces the one
        /// made here. The Closed handler stops any running install poll, so no tick runs against a
        /// window that has already closed.
        /// </summary>
        public GameDetailsWindow()
        {
            InitializeComponent();
            DataContext = this;
            EvmeRen.Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, RebuildLiveLocalizedText);
            Closed += (s, e) => _installationMonitorTimer?.Stop();
        }

        /// <summary>
        /// These hold the untranslated keys so RebuildLiveLocalizedText can translate them again.
        /// While a key is null, its control keeps whatever text the XAML gave it.
        /// </summary>
        private string? _playButtonEnglishKey;
        private string? _installStatusEnglishKey;
        /// <summary>
        /// Null until StartInstallationMonitoring runs; afterwards it holds the single active poll
        /// timer.
        /// </summary>
        private DispatcherTimer? _installationMonitorTimer;

        /// <summary>
        /// The key is stored before the translation is shown, so a later language change produces
        /// the same "▶ " prefix with the new wording.
        /// </summary>
        private void SetPlayButtonText(string englishKey)
        {
            _playButtonEnglishKey = englishKey;
            PlayButton.Content = "▶ " + EvmeRen.Helpers.Localization.LocalizationManager.Tr(englishKey);
        }

        private void SetInstallStatusText(string englishKey)
        {
            _installStatusEnglishKey = englishKey;
            InstallationStatusText.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr(englishKey);
        }

        /// <summary>
        /// Runs on each language change and refreshes only the texts that were set through the two
        /// helpers above.
        /// </summary>
        private void RebuildLiveLocalizedText()
        {
            if (_playButtonEnglishKey != null) PlayButton.Content = "▶ " + EvmeRen.Helpers.Localization.LocalizationManager.Tr(_playButtonEnglishKey);
            if (_installStatusEnglishKey != null) InstallationStatusText.Text = EvmeRen.Helpers.Localization.LocalizationManager.Tr(_installStatusEnglishKey);
        }

        /// <summary>
        /// Animate the window in when it loads
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Opacity is zeroed before the window becomes visible, so it never appears at full
            // opacity before the animation starts.
            Opacity = 0;
            Visibility = Visibility.Visible;

            var fadeIn = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            BeginAnimation(OpacityProperty, fadeIn);
        }

        public GameData? GameData { get; set; }

        /// <summary>
        /// DataContext is switched to the game so the XAML bindings read GameData. The GameData
        /// property still gives the click handlers the same object.
        /// </summary>
        public GameDetailsWindow(GameData gameData) : this()
        {
            GameData = gameData;
            DataContext = gameData;

            // Entries without cover art yet: fetch the images in the background so
            // opening the window is never blocked.
            if (gameData.Cover == null)
            {
                // The work is queued on the UI dispatcher at Background priority, after pending
                // layout and render work. Any exception from image loading is discarded so the
                // window stays usable without art.
                Dispatcher.InvokeAsync(() =>
                {
                    try { EvmeRen.Services.Platform.ImageDownloadService.LoadAllImagesForGame(gameData); }
                    catch { }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }

            // The comparison is exact and case-sensitive, so any other value, including null,
            // counts as not installed. In that case Uninstall is dimmed and Play reads INSTALL.
            if (gameData.Status != "INSTALLED")
            {
                UninstallButton.IsEnabled = false;
                UninstallButton.Opacity = 0.5;
                SetPlayButtonText("INSTALL");
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Fade out animation
            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            // Close runs only after the 200 ms fade finishes, so the fade is seen in full.
            fadeOut.Completed += (s, args) => Close();

            BeginAnimation(OpacityProperty, fadeOut);

        }

        /// <summary>
        /// Uses the same exact "INSTALLED" test as the constructor to choose between launching and
        /// installing. A null GameData makes the click do nothing.
        /// </summary>
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GameData != null)
                {
                    // For installed games: close this window and play directly in main window
                    if (GameData.Status == "INSTALLED")
                    {
                        // Animate window closing
                        var fadeOut = new DoubleAnimation
                        {
                            From = 1,
                            To = 0,
                            Duration = TimeSpan.FromMilliseconds(200),
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                        };
                        // The details window closes before the main window launches the game, so
                        // the launch happens with this window already gone.
                        fadeOut.Completed += (s, args) =>
                        {
                            // Close this details window first
                            Close();

                            // NOW play the game in the main window behind it
                            var mainWindow = Application.Current.MainWindow as MainWindow;
                            mainWindow?.LaunchGameNow(GameData);
                        };
                        BeginAnimation(OpacityProperty, fadeOut);
                    }
                    else
                    {
            
                        // The install task is started without being awaited, so its exceptions
                        // never reach the catch below. With no MainWindow nothing is installed,
                        // yet the Steam progress branch can still run.
                        MainWindow? _mainWindow = Application.Current.MainWindow as MainWindow;
                        if (_mainWindow != null)
                            _ = EvmeRen.Services.Data.GameLaunchOrchestrator.InstallAsync(GameData, _mainWindow);

                        // Monitoring needs all three conditions because the poll looks for
                        // appmanifest_<AppId>.acf in the Steam library folders.
                        if (string.Equals(GameData.Platform, "Steam", StringComparison.OrdinalIgnoreCase) &&
                            EvmeRen.Services.Platform.Launching.SteamLauncher.IsSteamInstalled() &&
                            !string.IsNullOrEmpty(GameData.AppId))
                        {
                        // Show and animate the progress border
                        Storyboard showProgressStoryboard = (Storyboard)FindResource("ShowProgressStoryboard");
                        // FindResource throws when the storyboard resource is absent, and the
                        // outer catch then ends the handler silently.
                        showProgressStoryboard.Begin(this);

                        // Start monitoring Steam installation progress
                        StartInstallationMonitoring();
                        }

                    }
                     
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// The add is awaited inside the try, so an exception it throws is caught here instead of
        /// reaching the dispatcher from this async void handler.
        /// </summary>
        private async void AddToBacklogButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GameData != null)
                {
                    MainWindow? mainWindow = Application.Current.MainWindow as MainWindow;
                    if (mainWindow != null)
                    {
                        await mainWindow.AddGameToBacklogAsync(GameData);
                    }
                }
            }
            catch (Exception)
            {

                
            }
        }

        private async void UninstallButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (GameData == null) return;
                MainWindow? mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow == null) return;

                // GetService returns null when no UninstallService is registered, which leads to
                // the information box owned by this window instead of the flow.
                UninstallService? svc = App.Services.GetService<UninstallService>();
                if (svc == null)
                {
                    DarkMessageBox.Show(
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("Uninstall is unavailable right now."),
                        EvmeRen.Helpers.Localization.LocalizationManager.Tr("UNINSTALL GAME"),
                        MessageBoxButton.OK, MessageBoxImage.Information, this);
                    return;
                }

                // The helper gets the main window's notification method and a save callback, so
                // the library can be persisted after an uninstall.
                await EvmeRen.Helpers.UninstallFlowHelper.RunUninstallAsync(
                    GameData, this, svc,
                    mainWindow.ShowNotificationText,
                    () => mainWindow.SaveGamesAsync());
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Any earlier timer is stopped before a new one is made, so repeated Install clicks leave
        /// only one poll running. A DispatcherTimer first ticks after one interval, so the first
        /// check comes 3 seconds after the click.
        /// </summary>
        private void StartInstallationMonitoring()
        {
            if (GameData == null || string.IsNullOrEmpty(GameData.AppId)) return;

            // Create a timer to check installation progress every 3 seconds
            _installationMonitorTimer?.Stop();
            _installationMonitorTimer = new DispatcherTimer();
            _installationMonitorTimer.Interval = TimeSpan.FromSeconds(3);
            _installationMonitorTimer.Tick += CheckInstallationProgress;
            _installationMonitorTimer.Start();

        }

        /// <summary>
        /// Each tick finds the Steam root and its libraries, then reads the manifest from every
        /// library that has one. State 4 counts as installed and stops the search at once. States
        /// 1026, 6 and 1028 count as downloading but the search continues, so if library A reports
        /// 1026 and library B reports 4, the result is installed.
        /// </summary>
        private void CheckInstallationProgress(object? sender, EventArgs e)
        {
            if (GameData == null || string.IsNullOrEmpty(GameData.AppId)) return;

            // An empty path means none of the fixed folders exists. The tick returns without
            // touching the UI and the timer keeps polling.
            string steamPath = GetSteamInstallationPath();
            if (string.IsNullOrEmpty(steamPath)) return;

            // Check libraryfolders.vdf for installation location
            string[] librariesPaths = GetSteamLibraryFolders(steamPath);

            bool isInstalled = false;
            bool isDownloading = false;

            foreach (var libraryPath in librariesPaths)
            {
                string manifestPath = Path.Combine(libraryPath, "steamapps", $"appmanifest_{GameData.AppId}.acf");

                if (File.Exists(manifestPath))
                {
                    var manifestData = ParseAcfManifest(manifestPath);

                    // Check installation state
                    if (manifestData.TryGetValue("StateFlags", out string? stateFlags))
                    {
                        // A StateFlags value that does not parse becomes 0, which matches neither
                        // list and so falls through to the waiting branch.
                        int state = int.TryParse(stateFlags, out int s) ? s : 0;

                        // Game is fully installed
                        if (state == 4)
                        {
                            isInstalled = true;
                            break;
                        }
                        // Game is downloading or updating
                        else if (state == 1026 || state == 6 || state == 1028)
                        {
                            isDownloading = true;
                        }
                    }
                }
            }

            // Update UI based on state
            if (isInstalled)
            {
                // Stopping the timer first keeps a later tick from overwriting the completion text
                // and progress value.
                _installationMonitorTimer?.Stop();

                SetInstallStatusText("Installation complete!");
                InstallationProgressBar.IsIndeterminate = false;
                InstallationProgressBar.Value = 100;

                // Update PlayButton from "INSTALL" to "PLAY"
                SetPlayButtonText("PLAY");

                // Enable the Uninstall button now that the game is installed
                try { Dispatcher.Invoke(new Action(() => { UninstallButton.IsEnabled = true; UninstallButton.Opacity = 1; })); } catch { }

                // Hand the library entry to the install watcher, which marks it pending
                // until the install is confirmed on disk.
                try
                {
                    var main = Application.Current.MainWindow as MainWindow;
                    // Prefers the library entry with the same AppId that is marked as a Steam
                    // game, or else the one with the same name, both compared case-insensitively.
                    // It falls back to this window's GameData when no list exists or nothing
                    // matches.
                    var game = main?.ViewModel?.Games != null && GameData != null
                        ? main.ViewModel.Games.FirstOrDefault(g =>
                            (!string.IsNullOrWhiteSpace(GameData.AppId) && string.Equals(g.AppId, GameData.AppId, StringComparison.OrdinalIgnoreCase) && (g.IsSteamGame || string.Equals(g.Platform, "Steam", StringComparison.OrdinalIgnoreCase)))
                            || (!string.IsNullOrWhiteSpace(GameData.Name) && string.Equals(g.Name, GameData.Name, StringComparison.OrdinalIgnoreCase)))
                        ?? GameData
                        : GameData;
                    if (game != null)
                        App.Services.GetService<InstallStateWatcher>()?.MarkPendingInstall(game);
                }
                catch { }

                // Hide the progress border after a short delay
                System.Windows.Threading.DispatcherTimer closeTimer = new();
                // This timer is one-shot: its first tick stops it and then plays the hide
                // storyboard, 3 seconds after completion.
                closeTimer.Interval = TimeSpan.FromSeconds(3);
                closeTimer.Tick += (s, args) =>
                {
                    closeTimer.Stop();

                    // Hide the progress border
                    Storyboard hideStoryboard = (Storyboard)FindResource("HideProgressStoryboard");
                    hideStoryboard.Begin(this);
                };
                closeTimer.Start();
            }
            else if (isDownloading)
            {
                // Currently downloading/updating
                Dispatcher.Invoke(() =>
                {
                    // The progress bar switches to indeterminate because no percentage is read
                    // from the manifest.
                    SetInstallStatusText("Downloading and installing...");
                    InstallationProgressBar.IsIndeterminate = true;
                });
            }
            else
            {
                // Not yet started installing
                Dispatcher.Invoke(() =>
                {
                    // Reached when no manifest exists in any library or its state is in neither
                    // list, so the progress bar is reset to 0.
                    SetInstallStatusText("Waiting for Steam to start download...");
                    InstallationProgressBar.IsIndeterminate = false;
                    InstallationProgressBar.Value = 0;
                });
            }
        }

        /// <summary>
        /// Returns the first of four fixed folders that exists, checked in the listed order, or an
        /// empty string when none is found.
        /// </summary>
        private string GetSteamInstallationPath()
        {
            // Common Steam installation paths
            string[] possiblePaths = new[]
            {
                @"C:\Program Files (x86)\Steam",
                @"C:\Program Files\Steam",
                @"D:\Steam",
                @"E:\Steam"
            };

            foreach (var path in possiblePaths)
            {
                if (Directory.Exists(path))
                    return path;
            }

            return string.Empty;
        }

        /// <summary>
        /// The result always starts with the Steam root. Additional paths come from
        /// libraryfolders.vdf lines that contain the quoted "path" key, and a path is added only if
        /// it exists and is not already listed. This duplicate check is case-sensitive. A read or
        /// parse failure leaves the paths collected so far.
        /// </summary>
        private string[] GetSteamLibraryFolders(string steamPath)
        {
            List<string> libraryPaths = new List<string>();

            // Add main Steam library (contains steamapps folder)
            libraryPaths.Add(steamPath);

            // Parse libraryfolders.vdf to find additional Steam Libraries on other drives
            string libraryFoldersPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");

            if (File.Exists(libraryFoldersPath))
            {
                try
                {
                    var content = File.ReadAllText(libraryFoldersPath);
                    var lines = content.Split('\n');

                    foreach (var line in lines)
                    {
                        if (line.Contains("\"path\""))
                        {
                            // Extract path value between quotes
                            var pathIndex = line.IndexOf("\"path\"");
                            if (pathIndex >= 0)
                            {
                                var pathSection = line.Substring(pathIndex);
                                // The value must follow the key as the next token separated by
                                // tabs. For \t"path"\t\t"D:\\Lib", empty entries are dropped and
                                // parts[1] becomes "D:\\Lib".
                                var parts = pathSection.Split('\t', StringSplitOptions.RemoveEmptyEntries);
                                if (parts.Length >= 2)
                                {
                                    // Continuing that example, stripping quotes and collapsing the
                                    // doubled backslashes yields D:\Lib.
                                    var path = parts[1].Trim().Trim('"').Replace(@"\\", @"\");
                                    if (Directory.Exists(path) && !libraryPaths.Contains(path))
                                    {
                                        libraryPaths.Add(path);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }

            return libraryPaths.ToArray();
        }

        /// <summary>
        /// Reads the file as flat tab-separated pairs and ignores nesting. Lines without a tab,
        /// such as braces and section names, are skipped. A read failure returns an empty
        /// dictionary.
        /// </summary>
        private Dictionary<string, string> ParseAcfManifest(string manifestPath)
        {
            var result = new Dictionary<string, string>();

            try
            {
                var content = File.ReadAllText(manifestPath);
                var lines = content.Split('\n');

                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();

                    // Simple key-value parser for ACF format
                    if (trimmedLine.Contains("\t"))
                    {
                        var parts = trimmedLine.Split('\t');
                        var key = parts[0].Trim().Trim('"');
                        var value = "";

                        // Find the last non-empty value
                        for (int i = parts.Length - 1; i >= 1; i--)
                        {
                            // The value is taken from the last non-blank token, which skips the
                            // empty entries left by repeated tabs. For example "StateFlags"\t\t"4"
                            // splits into the key, an empty entry and "4", and gives StateFlags =
                            // 4.
                            if (!string.IsNullOrWhiteSpace(parts[i]))
                            {
                                value = parts[i].Trim().Trim('"');
                                break;
                            }
                        }

                        if (!string.IsNullOrEmpty(key))
                        {
                            // Keys from every nested block share one dictionary, so a key that
                            // appears again later in the file replaces the earlier value.
                            result[key] = value;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return result;
        }
    }
}
