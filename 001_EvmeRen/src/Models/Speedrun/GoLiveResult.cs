/*
 * Carries the outcome of an attempt to go live together with a message. Each static factory pairs
 * one GoLiveOutcome with the given text, and IsLive is true only for the Live outcome. The
 * init-only setters leave results unchanged after they are built.
 */
namespace EvmeRen.Models.Speedrun
{
    public sealed class GoLiveResult
    {
        public GoLiveOutcome Outcome { get; init; }
        public string Message { get; init; } = string.Empty;
        public bool IsLive => Outcome == GoLiveOutcome.Live;
        public static GoLiveResult Live(string m) => new() { Outcome = GoLiveOutcome.Live, Message = m };
        public static GoLiveResult NotSignedIn(string m) => new() { Outcome = GoLiveOutcome.NotSignedIn, Message = m };
        public static GoLiveResult ObsNotDetected(string m) => new() { Outcome = GoLiveOutcome.ObsNotDetected, Message = m };
        public static GoLiveResult Failed(string m) => new() { Outcome = GoLiveOutcome.Failed, Message = m };
        public static GoLiveResult Stopped(string m) => new() { Outcome = GoLiveOutcome.Stopped, Message = m };
    }
}
