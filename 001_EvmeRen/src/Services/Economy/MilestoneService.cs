namespace EvmeRen.Services.Economy;

/// <summary>
/// The wallet's milestones; looked up by the pulse image service when registered.
/// </summary>
public sealed class MilestoneService
{
}
