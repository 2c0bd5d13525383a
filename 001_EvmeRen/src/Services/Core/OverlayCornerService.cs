using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Hands out the top corners of the game's screen to the passive overlay cards (the launch
    /// toast and its notices), so two cards never sit on top of each other. An owner keeps its
    /// corner until it releases it; a new owner gets the user's preferred corner
    /// (<see cref="OverlayPreferences.CornerPreference"/>) when free, else the next free one, and
    /// shares the preferred one when all three are taken.
    /// </summary>
    public sealed class OverlayCornerService
    {
        /// <summary>Gap between a card and the edges of the work area, in DIPs.</summary>
        public const double EdgeMargin = 24;

        private readonly object _lock = new();
        private readonly Dictionary<string, OverlayCorner> _held = new(StringComparer.Ordinal);

        public OverlayCorner ReserveCorner(string ownerKey, double width, double height)
        {
            lock (_lock)
            {
                if (_held.TryGetValue(ownerKey ?? string.Empty, out var mine)) return mine;
                var preferred = Preferred();
                var order = new[] { preferred }.Concat(Enum.GetValues<OverlayCorner>().Where(c => c != preferred));
                var corner = order.FirstOrDefault(c => !_held.ContainsValue(c), preferred);
                _held[ownerKey ?? string.Empty] = corner;
                return corner;
            }
        }

        public void ReleaseCorner(string ownerKey)
        {
            lock (_lock) _held.Remove(ownerKey ?? string.Empty);
        }

        /// <summary>Where a card of this size goes in <paramref name="workArea"/> (DIPs).</summary>
        public Point GetCornerTopLeft(OverlayCorner corner, double width, double height, Rect workArea)
        {
            double top = workArea.Top + EdgeMargin;
            return corner switch
            {
                OverlayCorner.TopCenter => new Point(workArea.Left + (workArea.Width - width) / 2, top),
                OverlayCorner.TopRight => new Point(workArea.Right - width - EdgeMargin, top),
                _ => new Point(workArea.Left + EdgeMargin, top),
            };
        }

        private static OverlayCorner Preferred()
        {
            try { return Enum.TryParse<OverlayCorner>(OverlayPreferences.CornerPreference, out var c) ? c : OverlayCorner.TopLeft; }
            catch { return OverlayCorner.TopLeft; }
        }
    }
}
