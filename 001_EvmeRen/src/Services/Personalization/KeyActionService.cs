namespace EvmeRen.Services.Personalization;

/// <summary>
/// The key actions that announcements point at; the announcement popup service requires it.
/// </summary>
public sealed class KeyActionService
{
}
