using EvmeRen.Models;

namespace EvmeRen.Services.Achievements;

/// <summary>
/// A PC game's achievement progress as the watcher reports it.
/// </summary>
public sealed class PcAchievementProgress
{
    private readonly GameData _game;
    private readonly int _earnedCount;
    private readonly int _totalCount;

    public PcAchievementProgress(GameData game, int earnedCount, int totalCount)
    {
        _game = game;
        _earnedCount = earnedCount;
        _totalCount = totalCount;
    }

    public GameData Game => _game;
    public int EarnedCount => _earnedCount;
    public int TotalCount => _totalCount;
}
