namespace EvmeRen.Services.Telemetry;

/// <summary>
/// The banner telemetry collector; opt-in and off by default.
/// </summary>
public interface IBannerTelemetryCollector
{
}
