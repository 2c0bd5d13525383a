/*
 * Four Play-to-Add resolve outcomes, with Resolved as 0 and the default.
 */
namespace EvmeRen.Services.GameAdding
{
    public enum PlayToAddResolveOutcome { Resolved, NotAGame, LookupFailed, NoMatch }
}
