/*
 * Wires up the settings-area commands that export or import a career backup and open the data
 * folder. Both backup paths get the GameScoreService and WalletService from the app's service
 * container and pass them to a new CareerExportImportService. They report the outcome (success,
 * cancellation, services not ready, or a caught exception) through EditStatus and its change
 * notification. Opening the data folder hands the settings data path to the shell and reports any
 * failure the same way.
 */
using System;
using System.Threading.Tasks;
using EvmeRen.Commands;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Helpers;

namespace EvmeRen.ViewModels.Pages;

public sealed partial class CareerProfilePageViewModel
{
    private void InitSettingsCommands()
    {
        // The returned task is discarded, so the command returns at once. This works because each
        // async method catches every exception itself and writes it to EditStatus.
        ExportCareerBackupCommand = new RelayCommand(_ => _ = ExportCareerBackupAsync());
        ImportCareerBackupCommand = new RelayCommand(_ => _ = ImportCareerBackupAsync());
        OpenDataFolderCommand = new RelayCommand(_ => OpenDataFolder());
    }

    private async Task ExportCareerBackupAsync()
    {
        try
        {
            var gameScore = App.Services?.GetService<GameScoreService>();
            var wallet = App.Services?.GetService<WalletService>();
            if (gameScore is null || wallet is null) { EditStatus = L("Backup unavailable (services not ready)."); OnChanged(nameof(EditStatus)); return; }
            var ok = await new CareerExportImportService().ExportCareerDataAsync(gameScore, wallet);
            // A false result from the service is reported as a cancellation, not a failure. Errors
            // that are thrown go to the catch block instead.
            EditStatus = ok ? L("Career backup exported.") : L("Backup cancelled.");
            OnChanged(nameof(EditStatus));
        }
        catch (Exception ex)
        {
            EditStatus = string.Format(L("Backup error: {0}"), FriendlyError.For(ex));
            OnChanged(nameof(EditStatus));
        }
    }

    private async Task ImportCareerBackupAsync()
    {
        try
        {
            var gameScore = App.Services?.GetService<GameScoreService>();
            var wallet = App.Services?.GetService<WalletService>();
            if (gameScore is null || wallet is null) { EditStatus = L("Restore unavailable (services not ready)."); OnChanged(nameof(EditStatus)); return; }
            var ok = await new CareerExportImportService().ImportCareerDataAsync(gameScore, wallet);
            EditStatus = ok ? L("Career backup restored.") : L("Restore cancelled.");
            OnChanged(nameof(EditStatus));
        }
        catch (Exception ex)
        {
            EditStatus = string.Format(L("Restore error: {0}"), FriendlyError.For(ex));
            OnChanged(nameof(EditStatus));
        }
    }

    private void OpenDataFolder()
    {
        try
        {
            var path = SettingsService.GetDataFolderPath();
            // UseShellExecute lets the operating system open the folder path with its default
            // handler instead of trying to run the path as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            EditStatus = string.Format(L("Couldn't open data folder: {0}"), FriendlyError.For(ex));
            OnChanged(nameof(EditStatus));
        }
    }
}
