namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// A game just added from one store that the library already had from other stores: the new
    /// row and the platforms it was already owned on. Announced as a new copy, not a new game.
    /// </summary>
    public sealed record NewPlatformCopy(GameData Game, IReadOnlyList<string> AlreadyOwnedOn);
}
