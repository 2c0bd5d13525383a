namespace EvmeRen.Controls;

/// <summary>The answer the new-games card closes with: add the offered games, ask again later,
/// or never offer them again.</summary>
public enum NewGamesCardChoice
{
    Later,
    Add,
    Never,
}
