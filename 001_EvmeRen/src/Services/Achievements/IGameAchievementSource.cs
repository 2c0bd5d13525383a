using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Achievements
{
    /// <summary>
    /// A launcher-independent source of real game achievements.
    /// </summary>
    public interface IGameAchievementSource
    {
        /// <summary>
        /// Check this before GetAsync; only sources that report true should be asked.
        /// </summary>
        bool CanHandle(GameData game);
        /// <summary>
        /// A null result means no achievement set came back.
        /// </summary>
        Task<GameAchievementSet?> GetAsync(GameData game, CancellationToken ct);
    }
}
