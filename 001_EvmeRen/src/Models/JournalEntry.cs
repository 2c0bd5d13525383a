namespace EvmeRen.Models
{
    /// <summary>One journal book: an RTF page about a game, shown on the shelf by its spine colour.</summary>
    public class JournalEntry
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Title { get; set; } = string.Empty;
        public string GameName { get; set; } = string.Empty;
        public string? CoverImagePath { get; set; }
        public string SpineColor { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        /// <summary>RTF text of the page.</summary>
        public string Content { get; set; } = string.Empty;
        public string Tags { get; set; } = string.Empty;
        public string Mood { get; set; } = string.Empty;
        public int Rating { get; set; }
        public bool IsFavorite { get; set; }
        public int WordCount { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime ModifiedAt { get; set; } = DateTime.UtcNow;

        /// <summary>The title, or "Untitled Entry" while it is blank.</summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public string DisplayTitle => string.IsNullOrWhiteSpace(Title)
            ? EvmeRen.Helpers.Localization.LocalizationManager.Tr("Untitled Entry")
            : Title;
    }
}
