namespace EvmeRen.Services.Goldberg;

/// <summary>
/// The bridge service for the Goldberg emulator; registered at start-up.
/// </summary>
public sealed class CRosettaBridgeService
{
}
