namespace EvmeRen.Helpers;

/// <summary>The alloy each level of the level track is cast in, five levels to a band, the last band running to the cap.</summary>
public static class LevelAlloyVisual
{
    private static readonly string[] Alloys =
        { "Iron", "Copper", "Bronze", "Brass", "Steel", "Silver", "Gold", "Platinum", "Titanium", "Cobalt", "Obsidian" };

    public static string AlloyName(int level)
    {
        int band = Math.Clamp((Math.Max(level, 1) - 1) / 5, 0, Alloys.Length - 1);
        return EvmeRen.Helpers.Localization.LocalizationManager.Tr(Alloys[band]);
    }
}
