/*
 * Pairs a resolved play-to-add game with its resolve outcome.
 */
namespace EvmeRen.Services.GameAdding
{
    public readonly record struct PlayToAddResolveResult(EvmeRen.Models.Playtime.PlayToAddResolvedGame Game, PlayToAddResolveOutcome Outcome);
}
