using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace EvmeRen.Models
{
    /// <summary>
    /// A named group of history games (Hall of Fame and the user's own). Members are kept by
    /// <see cref="GameData.InternalHistoryId"/>; a new collection gets a fresh unique Id.
    /// </summary>
    public class HistoryCollection
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = string.Empty;
        public string Icon { get; set; } = string.Empty;
        public bool IsBuiltIn { get; set; }
        public List<string> GameIds { get; set; } = new List<string>();
    }

    /// <summary>One card of the history insights strip ("Back to the Vault", "Finish It", ...).</summary>
    public class HistoryInsightItem
    {
        public string Category { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
        public string StatLine { get; set; } = string.Empty;
        public string ActionLabel { get; set; } = string.Empty;
        /// <summary>Kind of insight: vault, finish, mistake, gem, developer, habit, return.</summary>
        public string InsightType { get; set; } = string.Empty;
        public GameData? RelatedGame { get; set; }
        public BitmapImage? Thumbnail { get; set; }
    }
}
