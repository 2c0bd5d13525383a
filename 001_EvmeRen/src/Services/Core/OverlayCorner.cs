using EvmeRen.Services.Core;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Where the passive toast overlay's cards are anchored: top-left,
    /// top-center or top-right.
    /// </summary>
    public enum OverlayCorner { TopLeft, TopCenter, TopRight }
}
