namespace EvmeRen.Services.Social
{
    /// <summary>
    /// The result of sending a friend request to another desktop client.
    /// </summary>
    public sealed class FriendRequestOutcome
    {
        public bool Sent { get; init; }             // New request delivered
        /// <summary>
        /// Covers both already being friends and a request from us already pending; the two cases
        /// are not told apart.
        /// </summary>
        public bool AlreadyThere { get; init; }     // Either already friends, OR already requested by us
        public bool Blocked { get; init; }          // The request was blocked
        public string? Message { get; init; }       // Short UI-ready status line
    }
}
