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
        /// <summary>processType: the session's executable name without extension, else its game id.</summary>
        public static void HandleSessionEnded(string? processType)
        {
            string key = processType?.Trim() ?? string.Empty;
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
            return exe.Length > 0 && new[] { game.ExecutablePath, game.PrimaryExecutablePath }.Concat(game.ExecutablePaths ?? new List<string>())
                .Any(p => string.Equals(Path.GetFileNameWithoutExtension(p), exe, StringComparison.OrdinalIgnoreCase));
        }
    }
}
