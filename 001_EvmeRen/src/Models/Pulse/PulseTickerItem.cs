/*
 * Holds one ticker entry: a numeric id, title, game tags that start as an empty list, subject and
 * rest text, a link and a source name.
 */
namespace EvmeRen.Models.Pulse;

public sealed class PulseTickerItem
{
    public long Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public List<string> GameTags { get; set; } = [];
    public string Subject { get; set; } = string.Empty;
    public string Rest { get; set; } = string.Empty;
    public string Link { get; set; } = string.Empty;
    public string SourceName { get; set; } = string.Empty;
}
