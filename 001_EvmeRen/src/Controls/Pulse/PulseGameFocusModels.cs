using System;
using System.Windows.Media.Animation;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>The header bar's two faces: the front page's filters or the in-page browser's URL bar.</summary>
    public enum PulseHeaderMode { FrontPage, Browser }

    /// <summary>
    /// The height change the game focus panel is about to animate, so the page can move its
    /// scroll offset in step with the same duration and easing.
    /// </summary>
    public sealed class PulseGameFocusMotion
    {
        public double TargetHeight { get; init; }
        public TimeSpan Duration { get; init; }
        public IEasingFunction? Ease { get; init; }
        /// <summary>True while opening, false while collapsing.</summary>
        public bool Opening { get; init; }
    }

    /// <summary>What the game focus panel's header binds: title, art, ownership line, store and wishlist buttons.</summary>
    public sealed class PulseGameFocusState
    {
        public string Title { get; set; } = string.Empty;
        public string ImagePath { get; set; } = string.Empty;
        public int ArtIndex { get; set; } = 1;
        public string OwnershipLabel { get; set; } = string.Empty;
        public PulseChipTone OwnershipTone { get; set; } = PulseChipTone.Neutral;
        public string NewsHeading { get; set; } = string.Empty;
        public string StoreUrl { get; set; } = string.Empty;
        public bool HasStoreUrl { get; set; }
        public bool IsOnWishlist { get; set; }
        public string WishlistLabel { get; set; } = string.Empty;
    }
}
