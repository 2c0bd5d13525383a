namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Custom toast activation routing. A toast can carry an action argument
    /// (<see cref="ActionKey"/>) that asks the running EvmeRen instance to
    /// open a screen.
    /// </summary>
    public static class ToastRoute
    {
        /// <summary>Argument key naming the route to open.</summary>
        public const string ActionKey = "action";

        /// <summary>
        /// Conversation id the toast points at. Rides along with
        /// <see cref="OpenMessage"/>.
        /// </summary>
        public const string ConversationIdKey = "conversationId";

        /// <summary>Friend message notice.</summary>
        public const string OpenMessage = "openMessage";

        /// <summary>Patch-notes toast.</summary>
        public const string OpenUpdates = "openUpdates";

        /// <summary>"New version ready - restart" toast.</summary>
        public const string OpenUpdateReady = "openUpdateReady";

        /// <summary>Show the library.</summary>
        public const string OpenLibrary = "openLibrary";

        /// <summary>Open the Retro Games tab.</summary>
        public const string OpenRetro = "openRetro";

        /// <summary>Play-to-Add prompt.</summary>
        public const string OpenPlayToAdd = "openPlayToAdd";
    }
}
