/*
 * One chat line holding author, colour, text and a system flag, all set only at creation.
 */
using System.Windows;

namespace EvmeRen.Models.Speedrun
{
    /// <summary>One line in the speedrun chat.</summary>
    public sealed class SpeedrunChatMessage
    {
        public string Author { get; init; } = string.Empty;
        public string AuthorColorHex { get; init; } = "#FF9147FF";
        public string Text { get; init; } = string.Empty;
        public bool IsSystem { get; init; }
        /// <summary>
        /// Gives ": " for ordinary lines and an empty string for system lines.
        /// </summary>
        public string Separator => IsSystem ? string.Empty : ": ";
    }
}
