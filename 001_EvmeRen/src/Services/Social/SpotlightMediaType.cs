namespace EvmeRen.Services.Social;

/// <summary>Spotlight media kind.</summary>
public enum SpotlightMediaType
{
    Screenshot,
    Video,
}
