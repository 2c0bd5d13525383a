using System;
using EvmeRen.Models;
using EvmeRen.Models.Platform;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The one "is this row not a game" ruling used before a row is added or announced: the
    /// server non-game blocklist by store id or exe signature, the user's own not-a-game reports,
    /// and the store's own non-game content types.
    /// </summary>
    public static class NotAGameGate
    {
        public static bool IsRuledNotAGame(GameData? game)
        {
            if (game == null) return false;
            try
            {
                if (ProcessIgnoreList.IsNonGameByStoreId(game.Platform, game.AppId)) return true;
                if (ProcessIgnoreList.IsNonGameContentType(game.StoreContentType)) return true;
                if (LocalNonGameStore.IsBlockedByName(game.Platform, game.Name)) return true;
                if (string.IsNullOrWhiteSpace(game.AppId))
                {
                    var id = ExeIdentitySignature.Capture(game);
                    if (id.HasSignature && ProcessIgnoreList.IsNonGameBySignature(id.NormalizedProduct, id.NormalizedCompany)) return true;
                }
            }
            catch { }
            return false;
        }
    }
}
