/*
 * A friend's presence and their current or last game, with IsPlayingNow and an optional title, id
 * and last-played time.
 */
namespace EvmeRen.Models.Social;

public class PlayTogetherEntry
{
    public string PublicId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Presence { get; set; } = "offline";
    public string? AvatarPath { get; set; }
    public bool IsPlayingNow { get; set; }
    public string? GameTitle { get; set; }
    public string? GameId { get; set; }
    public DateTime? LastPlayedUtc { get; set; }
}
