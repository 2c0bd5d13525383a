/*
 * A user returned by friend search, with profile details and role flags; Relationship is a string
 * that defaults to "none", and Level defaults to 1.
 */
namespace EvmeRen.Models.Social;

public class FriendSearchResult
{
    public string PublicId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string? AvatarPath { get; set; }
    public int Level { get; set; } = 1;
    public string? CountryCode { get; set; }
    public string Relationship { get; set; } = "none";
    /// <summary>Active EvmeRen Pro.</summary>
    public bool IsPro { get; set; }
    public bool IsFounder { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsModerator { get; set; }
    public int Prestige { get; set; }
}
