/*
 * Message search results: each hit places a message in a conversation with a snippet, and the
 * container adds an ok flag, an error, HasMore and ScanTruncated.
 */
namespace EvmeRen.Models.Social;

public sealed class MessageSearchHit
{
    public long MessageId { get; set; }
    public long ConversationId { get; set; }
    public string PublicId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Snippet { get; set; } = "";
    public DateTime CreatedUtc { get; set; }
    public bool Mine { get; set; }

    /// <summary>
    /// A default CreatedUtc gives an empty string; any other value is shown in local time as
    /// month/day/year, with the AM/PM designator taken from the current culture.
    /// </summary>
    public string WhenText => CreatedUtc == default
        ? ""
        : CreatedUtc.ToLocalTime().ToString("MM/dd/yyyy h:mm tt", System.Globalization.CultureInfo.CurrentCulture);
}

public sealed class MessageSearchResults
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public List<MessageSearchHit> Hits { get; set; } = new();
    public bool HasMore { get; set; }
    public bool ScanTruncated { get; set; }
}
