namespace EvmeRen.Services.Retro;

/// <summary>
/// The ROM metadata source the retro enricher asks; registered at start-up.
/// </summary>
public sealed class GeminiRomMetadataService
{
}
