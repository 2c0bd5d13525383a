namespace EvmeRen.Models
{
    /// <summary>
    /// One saved video of a game (a YouTube id), kept in <see cref="GameData.Videos"/> by
    /// GameVideoMetadataService. Kind holds the PulseVideoKind as an int; Order is the position
    /// within that kind, 0 being the default shown.
    /// </summary>
    public class GameVideoLink
    {
        public int Kind { get; set; }
        public string Id { get; set; }
        public string Title { get; set; }
        public string Channel { get; set; }
        public long? Views { get; set; }
        public int Order { get; set; }
    }
}
