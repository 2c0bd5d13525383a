namespace EvmeRen.Models.Playtime
{
    /// <summary>
    /// A foreground process that looks like a game but matches no library row; the play-to-add
    /// flow offers to add it.
    /// </summary>
    public class UnmatchedGameCandidate
    {
        public string ExePath { get; set; } = string.Empty;
        public string ProcessName { get; set; } = string.Empty;
        public string WindowTitle { get; set; } = string.Empty;
        public DateTime FirstSeenUtc { get; set; }
    }
}
