namespace EvmeRen.Services.Telemetry;

/// <summary>
/// Collects launcher-class telemetry; opt-in and off by default, registered at start-up.
/// </summary>
public sealed class LauncherClassTelemetryCollector
{
}
