/*
 * Outcomes and kinds for streaming: going live, alert kinds, sign-in results and the stream
 * provider.
 */
namespace EvmeRen.Models.Speedrun
{
    public enum GoLiveOutcome
    {
        Live,
        NotSignedIn,
        ObsNotDetected,
        Failed,
        Stopped
    }

    public enum StreamAlertKind
    {
        Follow,
        Sub,
        Bits,
        Raid,
        Member,
        SuperChat
    }

    public enum StreamAuthOutcome
    {
        Connected,
        NotConfigured,
        Cancelled,
        Failed
    }

    /// <summary>
    /// None is 0, so a provider left unset reads as None.
    /// </summary>
    public enum StreamProvider
    {
        None,
        Twitch,
        YouTube
    }
}
