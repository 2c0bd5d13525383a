namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// One watched game process: the game it belongs to, its executable and its process id.
    /// </summary>
    public class ProcessWatchInfo
    {
        /// <summary>
        /// GameId, ExePath and Pid are independent settable fields; nothing here ties the pid to
        /// the path.
        /// </summary>
        public string GameId       { get; set; } = string.Empty;
        public string ExePath      { get; set; } = string.Empty;
        public int    Pid          { get; set; }
    }
}
