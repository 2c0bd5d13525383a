using EvmeRen.Models;

namespace EvmeRen.Helpers.Pulse;

/// <summary>
/// The reference id a library game goes by when stories are matched to it: its title key, in the
/// alphabet story tags use (<see cref="PulseTitleKey"/>).
/// </summary>
public static class EligibilityReferenceResolver
{
    /// <summary>The game's title key; empty for a game without a name.</summary>
    public static string GameReferenceId(GameData? game) => PulseTitleKey.Normalize(game?.Name);
}
