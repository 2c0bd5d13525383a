/*
 * The final outcome of closing a game, and the state it is in while it closes.
 */
namespace EvmeRen.Models.Platform
{
    public enum GameCloseOutcome { NotRunning, ClosedGracefully, ForceClosed, GaveUp, Failed }
    public enum GameCloseState { NotClosing, Closing, ShuttingDown, NeedsForce, Forcing }
}
