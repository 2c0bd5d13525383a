namespace EvmeRen.Services.Telemetry;

/// <summary>How many times one kind of usage event (with its optional detail) happened in a batch.</summary>
public sealed record UsageCount(string Type, string? Detail, int Count);
