namespace EvmeRen.Models.Server;

/// <summary>
/// One row of the account's Platform Library on the server (<c>/api/platform/library</c>):
/// a game on a connected platform, keyed by provider and the provider's id.
/// </summary>
public sealed class ServerLibraryGame
{
    public string Provider { get; set; } = string.Empty;
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int PlaytimeMinutes { get; set; }
    /// <summary>When the server last read this row from the platform (UTC).</summary>
    public DateTime FetchedUtc { get; set; }
    /// <summary>True when the server confirmed the ownership with the platform.</summary>
    public bool Verified { get; set; }
}
