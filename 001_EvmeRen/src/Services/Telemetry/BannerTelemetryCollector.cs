namespace EvmeRen.Services.Telemetry;

/// <summary>
/// Collects banner telemetry; opt-in and off by default, registered at start-up.
/// </summary>
public sealed class BannerTelemetryCollector : IBannerTelemetryCollector
{
}
