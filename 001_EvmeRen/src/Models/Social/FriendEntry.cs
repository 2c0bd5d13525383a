/*
 * A friend or friend-request entry with its relationship status and direction, presence, profile
 * details, unread count and role flags.
 */
namespace EvmeRen.Models.Social;

public class FriendEntry
{
    public string PublicId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Status, Direction and Presence are plain strings with the defaults "pending", "accepted" and
    /// "offline"; Level defaults to 1.
    /// </summary>
    public string Status { get; set; } = "pending";
    public string Direction { get; set; } = "accepted";
    public string Presence { get; set; } = "offline";
    public string? AvatarPath { get; set; }
    public int Level { get; set; } = 1;
    public string? CountryCode { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public int UnreadCount { get; set; }
    /// <summary>Active EvmeRen Pro.</summary>
    public bool IsPro { get; set; }
    public bool IsFounder { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsModerator { get; set; }
    public int Prestige { get; set; }
}
