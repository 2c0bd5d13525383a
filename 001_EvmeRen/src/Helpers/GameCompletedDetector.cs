using System.IO;
using System.Windows;
using EvmeRen.Models;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Checks at the end of each game session whether the game that ran is now complete: the game is found in
    /// the library by its id or its executable's name, and when all its achievements are earned and it is not
    /// yet completed, it is recorded as a 100% completion, which queues the completion card.
    /// </summary>
    public static class GameCompletedDetector
    {
        // The session's process identity is matched by its text, whatever type carries it.
        public static void HandleSessionEnded(object? processType)
        {
            string key = processType?.ToString()?.Trim() ?? string.Empty;
            var dispatcher = Application.Current?.Dispatcher;
            if (key.Length == 0 || dispatcher == null) return;
            _ = dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    var games = (Application.Current?.MainWindow as MainWindow)?.ViewModel?.Games;
                    var game = games?.FirstOrDefault(g => Matches(g, key));
                    if (game == null || game.IsCompleted) return;
                    await AutoCompletionHelper.TryAutoAddHundredPercentAsync(game);
                }
                catch (Exception ex) { CrashLogger.Breadcrumb("completion check at session end (suppressed): " + ex.Message); }
            });
        }

        private static bool Matches(GameData game, string key)
        {
            if (string.Equals(game.ID, key, StringComparison.OrdinalIgnoreCase)) return true;
            string exe = Path.GetFileNameWithoutExtension(key);
            return exe.Length > 0 && new[] { game.ExecutablePath, game.PrimaryExecutablePath }
                .Any(p => string.Equals(Path.GetFileNameWithoutExtension(p), exe, StringComparison.OrdinalIgnoreCase));
        }
    }
}
