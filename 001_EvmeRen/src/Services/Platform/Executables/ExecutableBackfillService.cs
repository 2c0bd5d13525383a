using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Executables;

/// <summary>
/// Fills in the executable of library games that have none: each game's resolver (Steam, GOG, Epic,
/// ...) is asked once per start, and only a confident answer is written. BackfillAsync returns how
/// many games changed, so the caller saves only when something did.
/// </summary>
public sealed class ExecutableBackfillService
{
    public async Task<int> BackfillAsync(IReadOnlyList<GameData> games)
    {
        int changed = 0;
        foreach (var game in games)
        {
            if (game == null || !string.IsNullOrWhiteSpace(game.ExecutablePath)) continue;
            try
            {
                var resolved = await ExecutableResolverFactory.For(game).ResolveAsync(game).ConfigureAwait(false);
                if (resolved == null || !resolved.Confident || string.IsNullOrWhiteSpace(resolved.PrimaryPath)) continue;
                game.ExecutablePath = resolved.PrimaryPath;
                if (string.IsNullOrWhiteSpace(game.PrimaryExecutablePath)) game.PrimaryExecutablePath = resolved.PrimaryPath;
                changed++;
            }
            catch (Exception ex)
            {
                EvmeRen.Helpers.Log.Debug($"[ExeBackfill] {game.Name}: {ex.Message}");
            }
        }
        return changed;
    }
}
