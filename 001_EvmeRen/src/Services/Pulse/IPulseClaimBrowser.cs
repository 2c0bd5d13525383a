using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Pulse
{
    /// <summary>
    /// Opens a claim page and tries to click its button.
    /// </summary>
    public interface IPulseClaimBrowser
    {
        /// <summary>
        /// Navigates the in-app browser to <paramref name="url"/> and tries
        /// <paramref name="clickScript"/> until it reports a click or
        /// <paramref name="giveUpMs"/> elapses.
        /// </summary>
        Task<bool> OpenAndTryClickAsync(string url, string clickScript, int giveUpMs, CancellationToken ct);
    }
    /// <summary>
    /// Opened means the page loaded but no click was reported. The service and the view model
    /// name some outcomes differently; those names stand for the same values.
    /// </summary>
    public enum PulseClaimOutcome
    {
        NoUrl, NoBrowser, Opened, Clicked, ControlNotFound,
        AutoClicked = Clicked, ButtonNotFound = ControlNotFound, MissingUrl = NoUrl, LaunchFailed = NoBrowser,
    }
}
