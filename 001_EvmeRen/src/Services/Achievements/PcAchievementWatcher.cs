using EvmeRen.Models;

namespace EvmeRen.Services.Achievements;

/// <summary>
/// Raises AchievementUnlocked (off the UI thread) when a PC game's earned achievement count goes
/// up; App shows the toast over the game or in the main window.
/// </summary>
public sealed class PcAchievementWatcher
{
    private readonly Dictionary<string, int> _earned = new();

    public event EventHandler<PcAchievementProgress>? AchievementUnlocked;

    public void Report(GameData game, int earned, int total)
    {
        bool raised;
        lock (_earned)
        {
            raised = _earned.TryGetValue(game.Name ?? "", out int before) && earned > before;
            _earned[game.Name ?? ""] = earned;
        }
        if (raised) AchievementUnlocked?.Invoke(this, new PcAchievementProgress(game, earned, total));
    }
}
