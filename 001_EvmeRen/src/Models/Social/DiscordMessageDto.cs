/*
 * A message from a DM or community source, fixed after creation through init-only properties.
 * Computed properties turn it into display labels: a fallback author name, a source tag, a mention
 * channel and a relative age.
 */
using EvmeRen.Helpers;

namespace EvmeRen.Models.Social;

public sealed class DiscordMessageDto
{
    public long Id { get; init; }
    /// <summary>dm | community</summary>
    public string Source { get; init; } = "dm";
    public string AuthorName { get; init; } = "";
    public string Content { get; init; } = "";
    public DateTime CreatedUtc { get; init; }
    /// <summary>
    /// Blank or whitespace author names fall back to "EvmeRen".
    /// </summary>
    public string AuthorDisplay => string.IsNullOrWhiteSpace(AuthorName) ? "EvmeRen" : AuthorName;
    /// <summary>
    /// Any Source other than "community", compared ignoring case, is labelled "DM", and that
    /// includes a blank Source.
    /// </summary>
    public string SourceLabel => string.Equals(Source, "community", StringComparison.OrdinalIgnoreCase) ? "COMMUNITY" : "DM";
    public string ChannelName { get; init; } = "";
    public bool IsMention { get; init; }
    /// <summary>
    /// A blank channel gives "MENTION"; otherwise "general" becomes "#general".
    /// </summary>
    public string MentionChannelLabel =>
        string.IsNullOrWhiteSpace(ChannelName) ? "MENTION" : "#" + ChannelName;
    public string RelativeTime
    {
        get
        {
            // ToUniversalTime treats an Unspecified or Local time as local and shifts it; a future
            // time gives a negative span, which reads "just now".
            var d = DateTime.UtcNow - CreatedUtc.ToUniversalTime();
            if (d.TotalSeconds < 60) return "just now";
            // Parts are truncated, so 90 minutes reads "1h ago"; at 7 days or more the local
            // day-month date is shown.
            if (d.TotalMinutes < 60) return $"{(int)d.TotalMinutes}m ago";
            if (d.TotalHours < 24) return $"{(int)d.TotalHours}h ago";
            if (d.TotalDays < 7) return $"{(int)d.TotalDays}d ago";
            return DateDisplayHelper.DayMonth(CreatedUtc.ToLocalTime());
        }
    }
}
