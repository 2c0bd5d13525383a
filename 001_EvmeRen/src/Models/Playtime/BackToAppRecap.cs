namespace EvmeRen.Models.Playtime;

/// <summary>
/// One "while you were away" recap of <see cref="EvmeRen.Services.Career.BackToAppRecapService"/>:
/// a single session (game, length, what it earned) or a digest of several (daily or weekly: how
/// many sessions and how long).
/// </summary>
public class BackToAppRecap
{
    public string GameId { get; set; } = "";
    public string GameName { get; set; } = "";
    public long SessionTotalSeconds { get; set; }
    public long SessionActiveSeconds { get; set; }
    public long GsEarned { get; set; }
    public long CrEarned { get; set; }
    public bool BeatBest { get; set; }
    public bool IsDigest { get; set; }
    /// <summary>"daily" or "weekly" for a digest, empty for a single session.</summary>
    public string DigestKind { get; set; } = "";
    public int DigestSessionCount { get; set; }
    public long DigestTotalSeconds { get; set; }
    public DateTime GeneratedUtc { get; set; }
}
