/*
 * One ranked friends-leaderboard row with identity, level, score and badge flags; IsSelf marks the
 * user's own row and Level defaults to 1.
 */
namespace EvmeRen.Models.Social;

public class FriendBoardRow
{
    public int Rank { get; set; }
    public string PublicId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? AvatarPath { get; set; }
    public int Level { get; set; } = 1;
    public long Score { get; set; }
    public bool IsSelf { get; set; }
    public bool IsPro { get; set; }
    public bool IsFounder { get; set; }
    public int Prestige { get; set; }
}
