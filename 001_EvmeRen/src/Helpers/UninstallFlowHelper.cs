using System;
using System.Threading.Tasks;
using System.Windows;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Platform;
using EvmeRen.Views.Dialogs;

namespace EvmeRen.Helpers;

/// <summary>
/// Shared "perform this library entry's uninstall" flow used by every
/// surface that exposes an UNINSTALL GAME affordance — the same
/// confirm-then-act sequence plus the same outcome toast wording, written
/// once so every surface stays consistent.
/// </summary>
/// <remarks>
/// Owns only the shared method→prompt→execute→toast sequence; button
/// gating and dialog handling stay at each call site.
/// </remarks>
public static class UninstallFlowHelper
{
    /// <summary>
    /// Runs the full uninstall flow for <paramref name="game"/>. Returns
    /// <c>false</c> when nothing was performed (null game or service, already
    /// marked uninstalled per its stored Status, nothing to uninstall, or a
    /// declined confirm).
    /// </summary>
    public static async Task<bool> RunUninstallAsync(
        GameData game,
        Window? owner,
        UninstallService service,
        Action<string>? notify,
        Func<Task> saveAsync)
    {
        // Nothing is shown for a null game or service.
        if (game == null || service == null) return false;

        // Entries not marked INSTALLED are refused up front, regardless of
        // the call sites' own button-visibility gates.
        if (!string.Equals(game.Status, "INSTALLED",
                StringComparison.OrdinalIgnoreCase))
        {
            DarkMessageBox.Show(
                string.Format(
                    LocalizationManager.Tr("{0} is already uninstalled."),
                    game.Name),
                LocalizationManager.Tr("UNINSTALL GAME"),
                MessageBoxButton.OK,
                MessageBoxImage.Information,
                owner);
            return false;
        }

        var method = service.ResolveMethod(game);
        // No dialog and no toast here; the method result alone decides.
        if (method.Kind == UninstallMethodKind.AlreadyNotInstalled) return false;

        // Methods other than the two prompted kinds below always run with JustUninstall.
        UninstallChoice choice = UninstallChoice.JustUninstall;

        if (method.Kind == UninstallMethodKind.LocalNoUninstaller)
        {
            var choiceDlg = new UninstallChoiceDialog(game.Name);
            if (owner != null)
            {
                // If setting the owner fails, the dialog still shows, just unowned.
                try { choiceDlg.Owner = owner; } catch { }
            }
            choiceDlg.ShowDialog();
            choice = choiceDlg.Result;
            // Cancel stops before the service is called, so nothing is changed or saved.
            if (choice == UninstallChoice.Cancel) return false;
        }
        else if (method.Kind == UninstallMethodKind.DeleteGameFolder)
        {
            // CAUTIONARY PROMPT — no uninstaller shipped with this game, so the
            // only thing this button can do is permanently delete its files.
            // Kept as a separate explicit confirm so the user is told, in plain
            // words, that what's about to happen is destructive and
            // irreversible before anything is touched or deleted.
            var confirm = new ConfirmationDialog(
                "UNINSTALL GAME",
                () => string.Format(
                    LocalizationManager.Tr("{0} has no separate uninstaller, so uninstalling permanently deletes its files from your disk. Continue?"),
                    game.Name),
                isWarning: true);
            if (owner != null)
            {
                try { confirm.Owner = owner; } catch { }
            }
            confirm.ShowDialog();
            if (!confirm.Result) return false;
            // DeleteGameFolder always runs with DeleteFiles once confirmed.
            choice = UninstallChoice.DeleteFiles;
        }
        else
        {
            var confirm = new ConfirmationDialog(
                "UNINSTALL GAME",
                () => string.Format(LocalizationManager.Tr("Uninstall {0}?"), game.Name),
                isWarning: true);
            if (owner != null)
            {
                try { confirm.Owner = owner; } catch { }
            }
            confirm.ShowDialog();
            if (!confirm.Result) return false;
        }

        // saveAsync is passed through to the service, which decides when to persist.
        bool performed = await service.ExecuteAsync(
            game, method, choice, saveAsync);

        if (performed)
        {
            // Status is read again after execution, because the service may or may not have
            // changed it.
            bool nowUninstalled = !string.Equals(game.Status,
                "INSTALLED", StringComparison.OrdinalIgnoreCase);

            // Toast copy is keyed off the outcome the player actually ended
            // up with, not the method alone — e.g. an AppxPackage that still
            // reads INSTALLED gets a different line than one already gone.
            string msg = method.Kind switch
            {
                UninstallMethodKind.DeleteGameFolder =>
                    string.Format(
                        LocalizationManager.Tr("{0} uninstalled — files removed."),
                        game.Name),

                UninstallMethodKind.AppxPackage =>
                    nowUninstalled
                        ? string.Format(LocalizationManager.Tr("{0} uninstalled."), game.Name)
                        : string.Format(LocalizationManager.Tr("Opened the Microsoft Store to finish uninstalling {0}."), game.Name),

                UninstallMethodKind.StoreLauncherUri
                    or UninstallMethodKind.RegistryUninstallString =>
                    string.Format(LocalizationManager.Tr("Uninstall started for {0} — finish it in the store."), game.Name),

                UninstallMethodKind.LocalUninstallerExe =>
                    string.Format(LocalizationManager.Tr("Uninstall started for {0}."), game.Name),

                UninstallMethodKind.LocalNoUninstaller when choice == UninstallChoice.DeleteFiles =>
                    string.Format(LocalizationManager.Tr("{0} files deleted — marked uninstalled."), game.Name),

                _ => string.Format(LocalizationManager.Tr("{0} marked uninstalled."), game.Name),
            };

            // The message is sent only when something was performed; a null notify drops it
            // silently.
            notify?.Invoke(msg);
        }

        return performed;
    }
}
