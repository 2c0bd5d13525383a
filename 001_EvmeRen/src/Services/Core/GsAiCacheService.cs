namespace EvmeRen.Services.Core;

/// <summary>
/// The cache of the assistant's answers; registered at start-up.
/// </summary>
public sealed class GsAiCacheService
{
}
