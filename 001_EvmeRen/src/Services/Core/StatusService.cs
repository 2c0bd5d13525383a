namespace EvmeRen.Services.Core;

/// <summary>
/// The status service; registered at start-up.
/// </summary>
public sealed class StatusService
{
}
