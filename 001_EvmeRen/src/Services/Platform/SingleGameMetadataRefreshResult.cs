using System;
using System.Collections.Generic;

namespace EvmeRen.Services.Platform;

/// <summary>
/// Outcome of a single-game metadata refresh.
/// </summary>
public sealed class SingleGameMetadataRefreshResult
{
    /// <summary>True when newly fetched hero/background art is better than what the game already had.</summary>
    public bool HeroArtImproved { get; internal set; }

    /// <summary>True when a logo was added to the game.</summary>
    public bool LogoAdded { get; internal set; }

    /// <summary>How many fields the refresh filled.</summary>
    public int FieldsFilled { get; internal set; }

    /// <summary>The description from the fresh fetch; empty when none was provided.</summary>
    public string Description { get; internal set; } = string.Empty;

    /// <summary>Candidate descriptions from the fresh fetch.</summary>
    public IReadOnlyList<string> DescriptionCandidates { get; internal set; } = Array.Empty<string>();
}
