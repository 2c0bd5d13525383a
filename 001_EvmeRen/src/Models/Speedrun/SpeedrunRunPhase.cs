/*
 * Four run phases: Idle is 0 and the default, followed by Running, Paused and Finished.
 */
using EvmeRen.Services.Core;

namespace EvmeRen.Models.Speedrun
{
    public enum SpeedrunRunPhase
    {
        Idle,
        Running,
        Paused,
        Finished
    }
}
