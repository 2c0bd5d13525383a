namespace EvmeRen.Models.Retro;

/// <summary>
/// A user playlist of retro games: a fixed list of game ids, or a smart playlist whose members
/// come from the rules stored in SmartQuery.
/// </summary>
public class RetroPlaylist
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsSmart { get; set; }
    /// <summary>The smart playlist's rules as JSON.</summary>
    public string? SmartQuery { get; set; }
    public List<string> GameIds { get; set; } = new();
    public string? IconPath { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
