using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

/// <summary>
/// Makes sure a game's completion metadata is populated by delegating to
/// MainWindow.EnsureCompletionMetadataAsync.
/// </summary>
public static class CompletionMetadataEnsurer
{
    /// <summary>
    /// Populates the game's completion metadata through the main window;
    /// no-ops on a null game, a missing main window or any failure.
    /// </summary>
    public static async Task EnsureAsync(GameData game)
    {
        if (game == null) return;
        try
        {
            // A missing main window is a silent no-op, as are any errors in the metadata call.
            var mw = UiDispatch.GetMainWindow("completion metadata: main window");
            if (mw != null) await mw.EnsureCompletionMetadataAsync(game);
        }
        catch { /* best effort */ }
    }
}
