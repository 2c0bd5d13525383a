/*
 * Turns backup results from a SaveBackupService into UI feedback. A successful backup lights the
 * main window's auto-saved indicator, queued on the UI thread through the dispatcher. A
 * "no_saves_found" result raises a toast that names the game and can open its saved-games view
 * when clicked. Every other status is ignored, and exceptions are swallowed at each level so the
 * UI never fails the backup flow.
 */
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.SaveBackup;
using EvmeRen.Services.Data.SaveBackup;

namespace EvmeRen.Controls
{
    public static class SaveBackupToast
    {
        /// <summary>
        /// Each call adds another subscription, so attaching the same service twice shows the
        /// feedback twice per backup.
        /// </summary>
        public static void Attach(SaveBackupService service)
        {
            if (service == null) return;
            service.BackupCompleted += OnBackupCompleted;
        }

        private static void OnBackupCompleted(SaveBackupResult result)
        {
            if (result == null) return;
            try
            {
                if (result.Status == "ok")
                {
                    var app = System.Windows.Application.Current;
                    // BeginInvoke queues the indicator update on the UI thread without blocking
                    // the code that raised the event.
                    app?.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        try
                        {
                            if (app.MainWindow is MainWindow mw) mw.ShowAutoSavedIndicator();
                        }
                        catch { }
                    }));
                }
                else if (result.Status == "no_saves_found")
                {
                    var gameLabel = string.IsNullOrWhiteSpace(result.GameName)
                        ? LocalizationManager.Tr("this game")
                        : result.GameName;
                    var onClick = BuildOpenSavedGamesAction(result.GameId);
                    Show(
                        "no saves found",
                        string.Format(LocalizationManager.Tr("Couldn't find saves for {0}. Set the folder in Settings > Save Backups."), gameLabel),
                        result.CoverPath,
                        onClick);
                }
            }
            catch { }
        }

        /// <summary>
        /// With no game id the toast gets a null action and is not clickable; the id is copied into
        /// a non-null local for the closure.
        /// </summary>
        private static System.Action? BuildOpenSavedGamesAction(string? gameId)
        {
            if (string.IsNullOrEmpty(gameId)) return null;
            string id = gameId!;
            return () =>
            {
                try
                {
                    var window = System.Windows.Application.Current?.MainWindow;
                    if (window is MainWindow mw)
                    {
                        mw.Dispatcher.BeginInvoke(new System.Action(
                            () => mw.OpenSavedGamesForGameId(id)));
                    }
                }
                catch { }
            };
        }

        public static void Show(string headerText, string title, string? thumbnailPath = null, System.Action? onClick = null)
        {
            try
            {
                // Reuses the recap toast with an empty second text line; a null thumbnail becomes
                // an empty string.
                AchievementToast.ShowRecapToast(title, string.Empty, headerText, thumbnailPath ?? string.Empty, onClick, "SaveBackups");
            }
            catch { }
        }
    }
}
