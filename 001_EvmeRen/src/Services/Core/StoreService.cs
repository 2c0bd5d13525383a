namespace EvmeRen.Services.Core;

/// <summary>
/// The version-driven update toasts of the store; registered at start-up.
/// </summary>
public sealed class StoreService
{
}
