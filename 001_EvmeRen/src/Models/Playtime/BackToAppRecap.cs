namespace EvmeRen.Models.Playtime;

/// <summary>
/// One back-to-app recap card: either a single session's recap (time, CR and GS earned, a beaten
/// best) or a digest ("daily" or "weekly") summing the sessions of a window. Built by
/// <see cref="EvmeRen.Services.Career.BackToAppRecapService"/>.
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
    /// <summary>"daily" or "weekly" for a digest; empty for a session recap.</summary>
    public string DigestKind { get; set; } = "";
    public int DigestSessionCount { get; set; }
    public long DigestTotalSeconds { get; set; }

    public DateTime GeneratedUtc { get; set; }
}
