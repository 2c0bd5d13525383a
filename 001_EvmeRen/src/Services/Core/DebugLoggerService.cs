namespace EvmeRen.Services.Core;

/// <summary>
/// The program-wide exception logger, registered first at start-up so that every later service
/// shares the one log (Log, CrashLogger) and its timestamps line up.
/// </summary>
public sealed class DebugLoggerService
{
}
