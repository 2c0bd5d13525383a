using System.Collections.Generic;
using EvmeRen.Models;
using EvmeRen.Services.Platform;

namespace EvmeRen.Helpers.Imaging
{
    /// <summary>
    /// Loads a list row's cover art (RowThumbnail) on the shared image lane instead of the UI
    /// thread. A game already waiting in the lane is not queued again.
    /// </summary>
    public static class RowThumbnailLoader
    {
        private static readonly HashSet<GameData> _pending = new(ReferenceEqualityComparer.Instance);

        public static void Request(GameData? game)
        {
            if (game == null || game.RowThumbnail != null) return;
            lock (_pending)
                if (!_pending.Add(game)) return;
            ImageWorkQueue.Enqueue(() =>
            {
                try
                {
                    if (game.RowThumbnail == null) ImageStorageService.LoadCoverImageForRow(game);
                }
                finally
                {
                    lock (_pending) _pending.Remove(game);
                }
            });
        }
    }
}
