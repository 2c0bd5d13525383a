namespace EvmeRen.Models.Speedrun
{
    /// <summary>One row in the top players list.</summary>
    public sealed record SpeedrunChampion(
        string Console, string PublicId, string DisplayName, string AvatarPath,
        long Score, string ScoreDisplay, bool IsPro = false, bool IsFounder = false,
        bool IsAdmin = false, bool IsModerator = false,
        string? ConsoleDisplay = null, int Level = 1, int Prestige = 0);
}
