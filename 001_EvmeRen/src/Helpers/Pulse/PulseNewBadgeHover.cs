using System;
using System.Windows;
using EvmeRen.Models.Pulse;
using EvmeRen.Services.Pulse;

namespace EvmeRen.Helpers.Pulse
{
    /// <summary>
    /// Retires a card's NEW badge as soon as the pointer enters it, instead of waiting for the
    /// next open: the tile's own <c>IsNew</c> flag on its bound model is dropped, and the item is
    /// recorded in the seen-item store under its category.
    /// <para>
    /// Handles deal tiles (<c>PulseDealTile</c>) and free-game tiles (<c>PulseFreeGameTile</c>);
    /// any other data context, or a tile that isn't new, is left alone.
    /// </para>
    /// </summary>
    public static class PulseNewBadgeHover
    {
        public static void ClearNewFor(object? sender)
        {
            try
            {
                // Only framework elements carry a DataContext; anything else is ignored.
                if (sender is not FrameworkElement fe) return;
                var dataContext = fe.DataContext;
                if (dataContext is PulseDealTile hotDeal)
                {
                    Retire(hotDeal.IsNew, "deal", hotDeal.Title, hotDeal.StoreDisplay,
                        () => hotDeal.IsNew = false);
                }
                else if (dataContext is PulseFreeGameTile freeGame)
                {
                    Retire(freeGame.IsNew, "freegame", freeGame.Title, freeGame.StoreDisplay,
                        () => freeGame.IsNew = false);
                }
            }
            catch { /* hover-only cleanup, never worth crashing the card over */ }
        }

        private static void Retire(bool isNew, string category, string title, string? store,
            Action clearFlag)
        {
            // Already-seen tiles return here, so repeated hovers do no store writes.
            if (!isNew) return;
            // The flag is cleared before the key check, so the badge disappears even when no key
            // can be built.
            clearFlag();
            var key = PulseSeenItemStore.MakeKey(title, store);
            // An empty key would collide across items, so nothing is recorded for it.
            if (key.Length == 0) return;
            PulseSeenItemStore.Instance.MarkSeenNow(category, key);
        }
    }
}
