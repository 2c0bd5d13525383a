namespace EvmeRen.Services.Core;

/// <summary>
/// The library scan, registered with the core services at start-up; the scans themselves run in the
/// platform and drive scanners.
/// </summary>
public sealed class ScanService
{
}
