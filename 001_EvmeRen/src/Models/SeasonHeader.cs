using System;

namespace EvmeRen.Models
{
    /// <summary>
    /// Season header: number, status, start and end, time remaining and length in days.
    /// </summary>
    public sealed record SeasonHeader(
        int Number,
        string Status,
        DateTimeOffset StartUtc,
        DateTimeOffset EndUtc,
        TimeSpan EndsIn,
        int LengthDays);
}
