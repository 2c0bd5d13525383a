namespace EvmeRen.Models.Platform
{
    /// <summary>A game the itch app has installed, as read from its local butler database.</summary>
    public sealed class ItchInstalledGame
    {
        public long GameId { get; init; }
        public string? Title { get; init; }
        public string InstallFolder { get; init; } = string.Empty;
        public string? Url { get; init; }
        public string? PublishedAt { get; init; }
        public string? ShortText { get; init; }
        public string? Classification { get; init; }
    }
}
