/*
 * Holds one buffered telemetry event: a unique id, its name, string properties and when it
 * happened.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Services.Career;

public class AnalyticsEvent
{
    public Guid EventId { get; set; }
    public string EventName { get; set; } = string.Empty;
    public Dictionary<string, string> Properties { get; set; } = new();
    /// <summary>
    /// AnalyticsService sets this in UTC, and its date-range filter compares against it.
    /// </summary>
    public DateTime Timestamp { get; set; }
}
