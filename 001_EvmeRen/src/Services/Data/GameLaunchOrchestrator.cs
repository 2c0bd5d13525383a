/*
 * Drives install and play actions for a game from the main window, picking the platform launcher
 * and falling back step by step when an attempt fails. Install first checks that the launcher
 * client is present. For PSN it tries Remote Play before the store page; for other platforms it
 * asks the launcher to install, then either marks the game pending with InstallStateWatcher or
 * opens the store page in the in-app browser. Play tries a local executable, then the launcher,
 * then the store page, and finally asks the user to pick an exe. Notification calls are wrapped so
 * a UI error never stops the flow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Platform;
using EvmeRen.Services.Platform.Executables;
using EvmeRen.Services.Platform.Launching;
using EvmeRen.Services.Server;
using EvmeRen.Views.Dialogs;
using Microsoft.Win32;

namespace EvmeRen.Services.Data;

public static class GameLaunchOrchestrator
{
    public static async Task InstallAsync(GameData game, MainWindow main)
    {
        // With no launcher for the game, the install ends with a notice only.
        var launcher = PlatformLauncherFactory.Get(game);
        if (launcher == null)
        {
            try { main.ShowNotificationText(string.Format(LocalizationManager.Tr("No launcher available to install {0}."), game.Name)); } catch { }
            return;
        }

        // If the platform's client is missing, the user gets the download prompt instead and
        // nothing is attempted.
        if (!launcher.IsLauncherInstalled())
        {
            try
            {
                main.ShowLauncherRequired(launcher.LauncherName, launcher.LauncherDownloadUrl, game.Name ?? string.Empty, game.Platform ?? string.Empty);
            }
            catch { }
            return;
        }

        var platformLabel = ResolvePlatformLabel(game);
        try { main.ShowNotificationText(string.Format(LocalizationManager.Tr("Opening {0} for {1}..."), platformLabel, game.Name)); } catch { }

        // For PSN, a successful Remote Play launch ends the action; only if it fails is the store
        // page tried, and a failed store call ends without a message.
        if (game.Platform == "PSN")
        {
            bool remotePlayStarted;
            try { remotePlayStarted = await launcher.TryLaunchAsync(game); }
            catch { remotePlayStarted = false; }
            if (remotePlayStarted)
            {
                try { main.ShowNotificationText(string.Format(LocalizationManager.Tr("PS Remote Play is opening. Connect to your console there to play {0}."), game.Name)); } catch { }
                return;
            }

            bool storeOpened;
            try { storeOpened = await launcher.TryInstallAsync(game); }
            catch { storeOpened = false; }
            if (storeOpened)
                try { main.ShowNotificationText(string.Format(LocalizationManager.Tr("The PlayStation Store page for {0} is opening in your browser."), game.Name)); } catch { }
            return;
        }

        bool launched;
        try { launched = await launcher.TryInstallAsync(game); }
        catch { launched = false; }

        // A successful install request is recorded as activity and handed to InstallStateWatcher
        // through MarkPendingInstall when that service is registered.
        if (launched)
        {
            ActivityEvents.RecordGameInstalled(game.ID, game.Name);

            var watcher = App.Services.GetService<InstallStateWatcher>();
            watcher?.MarkPendingInstall(game);

            var startedTemplate = ResolveInstallStartedTemplate(game);
            if (startedTemplate != null)
                try { main.ShowNotificationText(string.Format(LocalizationManager.Tr(startedTemplate), game.Name)); } catch { }
        }
        else
        {
            // When the launcher fails, the store fallback URL opens in the in-app browser, titled
            // with the game name.
            var url = launcher.BuildStoreFallbackUrl(game);
            try { main.OpenInPulseBrowser(url, game.Name + " — Store"); } catch { }
        }
    }

    public static async Task PlayAsync(GameData game, MainWindow main)
    {
        // PSN games run on the PlayStation console and have no local executable, so playing goes through Remote Play.
        if (string.Equals(game.Platform, "PSN", StringComparison.OrdinalIgnoreCase))
        {
            // Reusing the install path gives PSN play the same Remote Play attempt, notices and
            // store fallback.
            await InstallAsync(game, main);
            return;
        }

        var launcher = PlatformLauncherFactory.Get(game);
        if (launcher == null) return;

        // The launch is recorded before any attempt, so it counts even if every fallback later
        // fails.
        GameLaunchRecorder.RecordLaunch(game.ID, game.Name, game.Platform, true);

        // Whether the exe exists is noted before trying to start it, so a failed start of an
        // existing exe can be told apart from a missing one. For example, if the user declines the
        // elevation prompt, Process.Start throws and StartExeCore returns false; with RunAsAdmin
        // set, the method stops there.
        bool hadLocalExe = !string.IsNullOrWhiteSpace(game.ExecutablePath) && await Task.Run(() => File.Exists(game.ExecutablePath));

        bool startedLocalExe = await TryStartExeAsync(game.ExecutablePath, game);
        if (startedLocalExe) return;

        // The exe is here but could not be started elevated: don't fall back to the platform launcher or store page.
        if (game.RunAsAdmin && hadLocalExe) return;

        bool launched;
        try { launched = await launcher.TryLaunchAsync(game); }
        catch { launched = false; }
        if (launched) return;

        var storeUrl = launcher.BuildStoreFallbackUrl(game);
        bool pulseOpened;
        try
        {
            main.OpenInPulseBrowser(storeUrl, game.Name + " — Store");
            pulseOpened = true;
        }
        catch { pulseOpened = false; }

        // The exe prompt is reached only when opening the in-app browser throws.
        if (!pulseOpened)
        {
            await PromptForExeAndLaunchAsync(game, main);
        }
    }

    public static async Task PromptForExeAndLaunchAsync(GameData game, MainWindow main)
    {
        DarkMessageBox.Show(
            string.Format(LocalizationManager.Tr("We couldn't launch {0} automatically."), game.Name)
            + "\n\n"
            + LocalizationManager.Tr("Please locate the game's .exe to launch."),
            LocalizationManager.Tr("LOCATE GAME EXE"),
            System.Windows.MessageBoxButton.OK,
            System.Windows.MessageBoxImage.Information,
            main);

        var dlg = new OpenFileDialog { Filter = "Executable files (*.exe)|*.exe|All files (*.*)|*.*" };
        // The file dialog starts in the game's install folder when that folder exists.
        if (!string.IsNullOrEmpty(game.Path) && Directory.Exists(game.Path)) dlg.InitialDirectory = game.Path;

        bool? result;
        try { result = dlg.ShowDialog(main); }
        catch { result = false; }
        // Cancelling, a dialog error or an empty choice leaves the game unchanged.
        if (result != true || string.IsNullOrWhiteSpace(dlg.FileName)) return;

        try
        {
            game.ExecutablePath = dlg.FileName;
            game.ExecutablePaths ??= new System.Collections.Generic.List<string>();
            // The chosen path goes to the front of ExecutablePaths only if it isn't already
            // listed, compared case-insensitively; an existing entry keeps its place.
            if (!game.ExecutablePaths.Contains(dlg.FileName, StringComparer.OrdinalIgnoreCase))
                game.ExecutablePaths.Insert(0, dlg.FileName);
            game.ExeConfirmed = true;

            // If the chosen file exists, the status also changes to INSTALLED.
            if (File.Exists(dlg.FileName) && !string.Equals(game.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
            {
                game.Status = "INSTALLED";
            }

            // The game list is saved and the process watcher reindexed with the new path; any
            // error here is swallowed.
            await main.SaveGamesAsync();
            GameService.ReindexProcessWatcher();
            try { main.ShowNotificationText(string.Format(LocalizationManager.Tr("Saved launch executable for {0}"), game.Name)); } catch { }
        }
        catch { }

        // The start attempt runs even if saving failed, using whatever ExecutablePath now holds.
        await TryStartExeAsync(game.ExecutablePath, game);
    }

    /// <summary>
    /// Runs the file check and process start on a worker thread, then attaches session tracking
    /// after the await.
    /// </summary>
    private static async Task<bool> TryStartExeAsync(string exePath, GameData game = null)
    {
        var (started, proc) = await Task.Run(() => StartExeCore(exePath, game));
        if (!started) return false;
        AttachLaunchedProcess(game, proc);
        return true;
    }

    /// <summary>
    /// Returns false for a blank or missing path, or when starting throws. Through the shell, the
    /// exe starts in its own folder, and runas requests elevation when RunAsAdmin is set.
    /// Process.Start can return null while the result still reads true; AttachLaunchedProcess then
    /// does nothing.
    /// </summary>
    private static (bool, Process) StartExeCore(string exePath, GameData game)
    {
        if (string.IsNullOrWhiteSpace(exePath)) return (false, null);
        if (!File.Exists(exePath)) return (false, null);
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? string.Empty
            };
            if (game != null && game.RunAsAdmin)
                psi.Verb = "runas";
            return (true, Process.Start(psi));
        }
        catch { return (false, null); }
    }

    private static void AttachLaunchedProcess(GameData game, Process proc)
    {
        if (proc == null || game == null) return;
        var monitor = App.Services.GetService<ModernGameSessionMonitor>();
        if (monitor != null)
        {
            var id = EvmeRen.Services.Economy.InternalIdHelper.ComputeInternalId(game);
            // Without an internal ID, the session is tracked under "modern:" plus the name, or
            // "modern:unknown".
            if (string.IsNullOrEmpty(id)) id = "modern:" + (game.Name ?? "unknown");
            monitor.BeginTracking(proc, id, game.Name ?? string.Empty, game.Platform);
        }

        // The running image's path is passed to LaunchCaptureHelper for this game even when no
        // session monitor is registered.
        var imagePath = EvmeRen.Services.Platform.Executables.LaunchCaptureHelper.ReadProcessImagePath(proc);
        EvmeRen.Services.Platform.Executables.LaunchCaptureHelper.CaptureFromImagePath(game, imagePath);
    }

    /// <summary>
    /// Returns an untranslated template that the caller passes through Tr; only GOG and EA get an
    /// extra hint, and null means no notice is shown.
    /// </summary>
    private static string ResolveInstallStartedTemplate(GameData game)
    {
        if (game.Platform == "GOG")
            return "Opened {0} in GOG Galaxy. Press Install there to choose where to install it.";
        if (game.Platform == "EA")
            return "EA app opened for {0}. Find it in your Library and press Download.";
        return null;
    }

    /// <summary>
    /// Platform names are matched exactly. Xbox is checked first and also covers games flagged
    /// IsXboxGame whatever their platform string; unknown platforms read as "the launcher".
    /// </summary>
    private static string ResolvePlatformLabel(GameData game)
    {
        if (game.IsXboxGame || game.Platform == "Xbox") return "Xbox app";
        if (game.Platform == "Epic") return "Epic Games Launcher";
        if (game.Platform == "GOG") return "GOG Galaxy";
        if (game.Platform == "EA") return "EA app";
        if (game.Platform == "Valdemex") return "Valdemex Connect";
        if (game.Platform == "Battlenet") return "Battle.net";
        if (game.Platform == "Riot") return "Riot Client";
        if (game.Platform == "PSN") return "PS Remote Play";
        if (game.Platform == "itch") return "itch";
        return "the launcher";
    }
}
