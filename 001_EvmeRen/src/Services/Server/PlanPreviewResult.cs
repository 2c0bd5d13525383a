using System;

namespace EvmeRen.Services.Server;

/// <summary>
/// Result of a plan-change preview.
/// </summary>
public sealed record PlanPreviewResult(
    bool Ok,
    string? ChangeType,
    string? CurrentPlan,
    string? TargetPlan,
    long ImmediateChargeCents,
    long PriceDisplayCents,
    string? Currency,
    DateTime? EffectiveAtUtc,
    string? Error);
