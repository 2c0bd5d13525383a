/*
 * Plain data holder for one Pulse news entry with no behavior of its own: the article's headline,
 * description, link and source, plus the game it belongs to with its app id and artwork paths. It
 * also carries library state and user flags for read, bookmarked and saved-page items. The two
 * DateTime properties are non-nullable and each sits beside a bool Has flag.
 */
using System;

namespace EvmeRen.Services.Core
{
    public class PulseNewsItem
    {
        public string GameName { get; set; } = string.Empty;
        public string Headline { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Link { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string GameAppId { get; set; } = string.Empty;
        public DateTime PublishedDate { get; set; }
        public bool HasPublishDate { get; set; }
        public string ArticleId { get; set; } = string.Empty;
        public bool IsRead { get; set; }
        public bool IsBookmarked { get; set; }
        public string CoverImagePath { get; set; } = string.Empty;
        public string HeaderImagePath { get; set; } = string.Empty;
        public string HeroImagePath { get; set; } = string.Empty;
        public string LandscapeImagePath { get; set; } = string.Empty;
        public bool IsInstalled { get; set; }
        public bool IsHallOfFame { get; set; }
        public DateTime LastPlayedDate { get; set; }
        public bool HasLastPlayed { get; set; }

        public bool IsSavedPage { get; set; }
    }
}
