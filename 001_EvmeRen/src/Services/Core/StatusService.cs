namespace EvmeRen.Services.L8;

/// <summary>
/// The status service of the eighth layer; registered at start-up.
/// </summary>
public sealed class L8StatusService
{
}
