using System;

namespace EvmeRen.Controls;

/// <summary>Which hero stat tiles a <see cref="CreditsSpotlightScrim"/> spotlights; flags combine.</summary>
[Flags]
public enum ClaimSpotlightStats
{
    None = 0,
    Cr = 1,
    Gs = 2,
    Xp = 4,
}
