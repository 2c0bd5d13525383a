using System;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// One Steam news story kept by PulseStoryStore in its encrypted file. The link is the story's
    /// identity; HasPublishDate tells whether PublishedDateUtc was sent, and FetchedUtc stands in
    /// for it when pruning.
    /// </summary>
    public class PulseStoredStory
    {
        public string GameAppId { get; set; } = string.Empty;
        public string GameName { get; set; } = string.Empty;
        public string Headline { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Link { get; set; } = string.Empty;
        public DateTime PublishedDateUtc { get; set; }
        public bool HasPublishDate { get; set; }
        public DateTime FetchedUtc { get; set; }
        public string Source { get; set; } = string.Empty;
        public string CoverImagePath { get; set; } = string.Empty;
        public string HeaderImagePath { get; set; } = string.Empty;
        public string HeroImagePath { get; set; } = string.Empty;
        public string LandscapeImagePath { get; set; } = string.Empty;
    }
}
