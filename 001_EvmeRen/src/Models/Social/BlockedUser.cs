/*
 * Holds one blocked account's public identity, avatar, the UTC time it was blocked, and its level,
 * prestige and role flags; Level starts at 1 when not set.
 */
namespace EvmeRen.Models.Social;

public class BlockedUser
{
    public string PublicId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? AvatarPath { get; set; }
    public DateTime BlockedUtc { get; set; }
    public int Level { get; set; } = 1;

    public bool IsPro { get; set; }
    public bool IsFounder { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsModerator { get; set; }
    public int Prestige { get; set; }
}
