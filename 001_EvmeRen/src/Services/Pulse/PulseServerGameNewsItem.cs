/*
 * Plain settable record of one news item: its id, headline, link, source name, UTC publish time
 * and image address, with empty strings as defaults.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvmeRen.Services.Pulse
{
    public sealed class PulseServerGameNewsItem
    {
        public string   Id           { get; set; } = string.Empty;
        public string   Title        { get; set; } = string.Empty;
        public string   Link         { get; set; } = string.Empty;
        public string   SourceName   { get; set; } = string.Empty;
        public DateTime PublishedUtc { get; set; }
        public string   ImageUrl     { get; set; } = string.Empty;
    }
}
