namespace EvmeRen.Models.Platform
{
    /// <summary>A close in progress as the UI shows it: its step and, while closing, the seconds left before force is offered.</summary>
    public sealed class GameCloseProgress
    {
        public string GameId { get; init; } = string.Empty;
        public GameCloseState State { get; init; }
        public int SecondsRemaining { get; init; }
    }
}
