using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;

namespace EvmeRen.Controls.Social;

/// <summary>
/// Modal overlay raised once the sender's invite has been sent —
/// <c>&lt;SentTo&gt; is on their way</c> plus a one-button <c>Launch?</c> that starts that
/// game through <see cref="GameLaunchOrchestrator.PlayAsync"/>.
/// Clicking the scrim, <c>Not Now</c>/<c>Close</c> or an external <c>Dismiss()</c> closes it.
/// All motion animates transform + opacity only; cleanup is generation-guarded so a completed
/// animation can only tear down the open it belongs to. An onboarding lock defers the open via
/// PopupTrafficController; calls hop to the UI dispatcher.
/// </summary>
public partial class InviteSentOverlay : UserControl
{
    /// <summary>The instance in the tree, set by the constructor and reused by
    /// <see cref="Show"/>.</summary>
    internal static InviteSentOverlay? Current;

    private bool _dismissing;
    private int _generation;

    public InviteSentOverlay()
    {
        InitializeComponent();
        Current = this;
    }

    private static string Tr(string key) => LocalizationManager.Tr(key);

    private static bool IsOnboardingLocked()
    {
        // A missing or throwing service counts as unlocked, so the overlay is never held back by
        // an error.
        try { return App.Services?.GetService<OnboardingLockService>()?.IsLocked == true; }
        catch { return false; }
    }

    /// <summary>
    /// Raise the overlay for a successfully-sent invite. <paramref name="toName"/> is the
    /// invitee's display name. Safe from any thread; onboarding locks defer it via
    /// <see cref="PopupTrafficController"/>.
    /// </summary>
    public static void Show(string? toName, string? gameName, string? platform, string? appId)
    {
        string gn = gameName ?? string.Empty, pf = platform ?? string.Empty, ai = appId ?? string.Empty;
        // Without a game name there is nothing to offer launching, so no overlay is shown.
        if (string.IsNullOrWhiteSpace(gn)) return;
        var app = Application.Current;
        if (app is null) return;
        try
        {
            if (app.Dispatcher.CheckAccess()) Open();
            else app.Dispatcher.BeginInvoke(new Action(Open));
        }
        catch (Exception ex) { CrashLogger.Breadcrumb("InviteSentOverlay.Show dispatch (suppressed): " + ex.Message); }

        void Open()
        {
            try
            {
                // Under an onboarding lock the whole Open is queued again, so the lock is
                // rechecked and the instance looked up afresh when it runs.
                if (IsOnboardingLocked()) { PopupTrafficController.RunWhenClear(Open); return; }
                // Normally the constructor has already set Current; a new instance is created only
                // when none exists yet.
                var inst = Current ?? new InviteSentOverlay();
                inst.OpenFor(toName ?? string.Empty, gn, pf, ai);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("InviteSentOverlay.Show (suppressed): " + ex.Message); }
        }
    }

    /// <summary>UI thread only (via Show). (Re)launch the animation for a fresh invite.</summary>
    private void OpenFor(string toName, string gameName, string platform, string appId)
    {
        // Cleared before mounting so a Dismiss that arrived during a previous exit cannot block
        // the dismissal of this new open.
        _dismissing = false;
        // Every open takes a new generation so completion handlers from an earlier dismissal can
        // tell they are stale.
        int gen = ++_generation;
        if (!OverlayHost.Mount(this, 999999260))
        {
            CrashLogger.Breadcrumb("InviteSentOverlay: no MainWindow to mount into — not shown.");
            return;
        }
        _gameName = gameName;
        _platform = platform;
        _appId = appId;
        SentToLine.Text = string.IsNullOrWhiteSpace(toName)
            ? Tr("Your invite is on its way.")
            : string.Format(Tr("Your invite is on its way to {0}."), toName);
        // Decides which of two layouts is shown: a running game hides LAUNCH and relabels the
        // other button CLOSE.
        bool running = FindGame()?.IsRunning == true;
        LaunchQuestion.Text = running ? string.Format(Tr("{0} is already running."), gameName)
                                      : string.Format(Tr("Launch {0} now?"), gameName);
        LaunchButton.Visibility = running ? Visibility.Collapsed : Visibility.Visible;
        NotNowButton.Content = Tr(running ? "CLOSE" : "NOT NOW");
        Visibility = Visibility.Visible;
        SetButtonsEnabled(true);
        ResetToClosed();
        RunArrival(gen);
        // The arrival deserves the sender's eyes even when they've switched to another window.
        TaskbarAttention.RequestMainWindow();
    }

    private string _gameName = string.Empty;
    private string _platform = string.Empty;
    private string _appId = string.Empty;

    private void SetButtonsEnabled(bool enabled)
    {
        try { LaunchButton.IsEnabled = enabled; NotNowButton.IsEnabled = enabled; }
        catch { /* ignore */ }
    }

    /// <summary>The library game the invite was for. Ambiguity (same name on two stores)
    /// resolves to the invite's platform.</summary>
    private GameData? FindGame()
    {
        try
        {
            var main = Application.Current?.MainWindow as MainWindow;
            var games = main?.ViewModel?.Games;
            if (games is null) return null;
            // Exact AppId first.
            if (!string.IsNullOrWhiteSpace(_appId))
            {
                // An AppId match counts only when the platform also matches, or when the invite
                // names no platform.
                var byId = games.FirstOrDefault(g => g is not null
                    && string.Equals(g.AppId?.Trim(), _appId.Trim(), StringComparison.OrdinalIgnoreCase)
                    && (string.IsNullOrWhiteSpace(_platform) || string.Equals(g.Platform, _platform, StringComparison.OrdinalIgnoreCase)));
                if (byId != null) return byId;
            }
            // Sorting on the boolean puts a same-platform match first; otherwise the first name
            // match in library order is returned.
            return games
                .Where(g => g is not null && string.Equals(g.Name?.Trim(), _gameName.Trim(), StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(g => string.Equals(g.Platform, _platform, StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
        }
        catch { return null; }
    }

    private void Launch_Click(object sender, RoutedEventArgs e) => _ = LaunchAsync();

    private async Task LaunchAsync()
    {
        // Captured so a failure after a reopen does not re-enable the buttons of the newer open.
        int gen = _generation;
        try
        {
            var main = Application.Current?.MainWindow as MainWindow;
            if (main is null) return;
            var game = FindGame();
            if (game is null)
            {
                LaunchQuestion.Text = Tr("That game isn't in your library.");
                LaunchButton.Visibility = Visibility.Collapsed;
                NotNowButton.Content = Tr("CLOSE");
                return;
            }
            // The game may have started after the overlay opened, so IsRunning is checked again at
            // click time.
            if (game.IsRunning) { Dismiss(); return; } // already open — nothing to launch
            // Disabled before dismissing so a second click during the exit animation cannot start
            // another launch.
            SetButtonsEnabled(false);
            Dismiss();
            await GameLaunchOrchestrator.PlayAsync(game, main).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("InviteSentOverlay.Launch (suppressed): " + ex.Message);
            // Buttons are re-enabled only when no open or dismiss has happened since the click.
            if (gen == _generation) SetButtonsEnabled(true);
        }
    }

    private void NotNow_Click(object sender, RoutedEventArgs e) => Dismiss();

    private void Scrim_MouseDown(object sender, MouseButtonEventArgs e) => Dismiss();

    private static DoubleAnimation Fps(DoubleAnimation a)
    {
        try { Timeline.SetDesiredFrameRate(a, 60); } catch { /* cosmetic */ }
        return a;
    }

    /// <summary>Hard reset to the fully-closed state. Stops every card/body animation BEFORE the
    /// closed state is set, so no stale fill value or pending completed-handler fights the next
    /// open.</summary>
    private void ResetToClosed()
    {
        // Passing null removes the running animation and its held fill value; without this the
        // plain assignments below would be masked by the last animated value.
        Card.BeginAnimation(OpacityProperty, null);
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        BodyHost.BeginAnimation(OpacityProperty, null);
        BodyMove.BeginAnimation(TranslateTransform.YProperty, null);
        Card.Opacity = 0;
        CardScale.ScaleX = StartScaleX;
        CardScale.ScaleY = StartScaleY;
        BodyHost.Opacity = 0;
        BodyMove.Y = 18;
    }

    // Geometry of the closed card.
    private const double StartScaleX = 0.58;
    private const double StartScaleY = 0.045;

    private void RunArrival(int gen)
    {
        if (gen != _generation) return;
        var qOut = new QuarticEase { EasingMode = EasingMode.EaseOut };
        var cOut = new CubicEase { EasingMode = EasingMode.EaseOut };
        Card.BeginAnimation(OpacityProperty,
            Fps(new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(70)) { EasingFunction = cOut }));
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            Fps(new DoubleAnimation(StartScaleX, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = qOut }));
        // ScaleY waits 140 ms and runs to 560 ms, so the card widens first and then opens
        // vertically; the body fades in at 470 ms, once the card is nearly full height.
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            Fps(new DoubleAnimation(StartScaleY, 1, TimeSpan.FromMilliseconds(420))
                { BeginTime = TimeSpan.FromMilliseconds(140), EasingFunction = cOut }));
        BodyHost.BeginAnimation(OpacityProperty,
            Fps(new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                { BeginTime = TimeSpan.FromMilliseconds(470), EasingFunction = cOut }));
        BodyMove.BeginAnimation(TranslateTransform.YProperty,
            Fps(new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(200))
                { BeginTime = TimeSpan.FromMilliseconds(470), EasingFunction = cOut }));
    }

    /// <summary>Dismiss the whole overlay. Closed state + unmount at the end of the final
    /// animation; hide + unmount if any of that throws; guarded so repeated calls can't restack
    /// teardown.</summary>
    internal void Dismiss()
    {
        // Repeated clicks on the scrim or buttons land here while the exit animation runs; without
        // this flag each would restart the animations from their current values.
        if (_dismissing) return;
        _dismissing = true;
        // Bumping the generation here invalidates any pending arrival and any earlier fade's
        // Completed handler, so only this dismissal's fade may collapse and unmount; a later
        // OpenFor bumps it again, so a fade still running from this dismissal never hides the
        // reopened card.
        int gen = ++_generation;
        try
        {
            var cIn = new CubicEase { EasingMode = EasingMode.EaseIn };
            var qIn = new QuarticEase { EasingMode = EasingMode.EaseIn };
            // Each exit animation starts from the property's current value, so dismissing
            // mid-arrival shrinks from wherever the card is instead of jumping.
            BodyHost.BeginAnimation(OpacityProperty,
                Fps(new DoubleAnimation(BodyHost.Opacity, 0, TimeSpan.FromMilliseconds(110)) { EasingFunction = cIn }));
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty,
                Fps(new DoubleAnimation(CardScale.ScaleY, StartScaleY, TimeSpan.FromMilliseconds(300))
                    { BeginTime = TimeSpan.FromMilliseconds(80), EasingFunction = cIn }));
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty,
                Fps(new DoubleAnimation(CardScale.ScaleX, StartScaleX, TimeSpan.FromMilliseconds(180))
                    { BeginTime = TimeSpan.FromMilliseconds(330), EasingFunction = qIn }));
            // The card fade starts at 430 ms, after the X shrink (330 + 180 = 510 ms) is mostly
            // done, and finishes at 520 ms, making it the last step and the right one to carry the
            // teardown handler.
            var fade = Fps(new DoubleAnimation(Card.Opacity, 0, TimeSpan.FromMilliseconds(90))
                { BeginTime = TimeSpan.FromMilliseconds(430), EasingFunction = cIn });
            fade.Completed += (_, _) =>
            {
                // A reopen or second dismissal after this fade started has moved _generation on,
                // so this handler must not collapse or unmount the overlay now showing.
                if (gen != _generation) return;
                Visibility = Visibility.Collapsed;
                OverlayHost.Unmount(this);
            };
            Card.BeginAnimation(OpacityProperty, fade);
        }
        catch
        {
            try { Visibility = Visibility.Collapsed; OverlayHost.Unmount(this); } catch { /* ignore */ }
        }
    }
}
