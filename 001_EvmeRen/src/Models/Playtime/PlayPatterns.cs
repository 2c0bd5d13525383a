namespace EvmeRen.Models.Playtime;

/// <summary>
/// The play-pattern figures of the career profile's Playtime charts, built from the session store
/// by <see cref="EvmeRen.Services.Career.PlayPatternService"/>: active time by local start hour
/// and weekday, the session-length distribution, binge sessions, the longest session and the
/// week-over-week trend. A new instance is the empty state.
/// </summary>
public class PlayPatterns
{
    /// <summary>Active seconds by local start hour, 0 to 23.</summary>
    public int[] HourHistogram { get; set; } = new int[24];
    /// <summary>Active seconds by local start weekday, Sunday = 0.</summary>
    public int[] DayOfWeekHistogram { get; set; } = new int[7];
    public int BingeSessionCount { get; set; }
    public long LongestSessionSeconds { get; set; }
    public string? LongestSessionGameName { get; set; }
    public List<SessionLengthBucket> SessionDistribution { get; set; } = new();
    /// <summary>Active hours of the last 7 days against the 7 before, in percent.</summary>
    public double WeekOverWeekTrendPct { get; set; }

    /// <summary>One column of the session-length chart: its bucket and how many sessions fell in it.</summary>
    public sealed record SessionLengthBucket(string Bucket, int Count)
    {
        public const string UnderThirtyMin = "<30m";
        public const string ThirtyMinToOne = "30-60m";
        public const string OneToTwo = "1-2h";
        public const string TwoToThree = "2-3h";
        public const string ThreeToFour = "3-4h";
        public const string FourToFive = "4-5h";
        public const string FiveToSix = "5-6h";
        public const string SixPlus = "6h+";
    }
}
