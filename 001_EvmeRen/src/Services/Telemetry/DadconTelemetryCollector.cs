namespace EvmeRen.Services.Telemetry;

/// <summary>
/// Collects the dadcon telemetry; opt-in and off by default, registered at start-up.
/// </summary>
public sealed class DadconTelemetryCollector
{
}
