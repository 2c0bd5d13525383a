namespace EvmeRen.Services.Core;

/// <summary>
/// The program's windows, registered with the core services; the window auto-align service places
/// game windows through it.
/// </summary>
public sealed class WindowManager
{
}
