namespace EvmeRen.Services.Core;

/// <summary>
/// The compendium of achievements that the rank story resolves points against; App configures the
/// engine's points resolver when it is registered.
/// </summary>
public sealed class CompendiumService
{
}
