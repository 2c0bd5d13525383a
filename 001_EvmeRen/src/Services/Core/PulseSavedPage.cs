/*
 * Holds a page's URL, title, thumbnail path and UTC add time, with no behavior.
 */
using System;

namespace EvmeRen.Services.Core
{
    public sealed class PulseSavedPage
    {
        public string Url { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string ThumbnailPath { get; set; } = string.Empty;
        public DateTime AddedUtc { get; set; }
    }
}
