namespace EvmeRen.Models.Input
{
    // One row in the command palette's results list — either a game or a command.
    public sealed class PaletteResultItem
    {
        /// <summary>
        /// "game" rows use Game, command rows use CommandId; the other stays null.
        /// </summary>
        public string Kind { get; set; } = "game";
        public GameData? Game { get; set; }
        public string? CommandId { get; set; }
        public string Display { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
        // Letter shown when the row's cover image is unavailable; null for
        // rows without a game.
        public string? IconLetter { get; set; }
    }
}
