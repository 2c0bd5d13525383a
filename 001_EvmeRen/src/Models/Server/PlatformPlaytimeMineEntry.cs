namespace EvmeRen.Models.Server;

/// <summary>
/// A playtime the server holds for the signed-in account on one platform game
/// (<c>/api/platform/playtime/mine</c>).
/// </summary>
public sealed class PlatformPlaytimeMineEntry
{
    public string Provider { get; set; } = string.Empty;
    public string ProviderGameId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public double PlaytimeMinutes { get; set; }
    /// <summary>When the playtime was reported (UTC).</summary>
    public DateTime ReportedUtc { get; set; }
}
