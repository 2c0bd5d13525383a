namespace EvmeRen.Services.Core;

/// <summary>
/// The bridge window between the program and GSLauncher; registered at start-up.
/// </summary>
public sealed class GSBridgeWindowController
{
}
