using System;

namespace EvmeRen.Services.Server;

/// <summary>
/// Result of a plan change: the server's result ("upgraded", "downgrade_scheduled",
/// "checkout"), the plan, the checkout url to open and when the change takes effect.
/// </summary>
public sealed record ChangePlanResult(
    bool Ok,
    string? Result,
    string? Plan,
    string? Url,
    DateTime? EffectiveAtUtc,
    string? Error);
