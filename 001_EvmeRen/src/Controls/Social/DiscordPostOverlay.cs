using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animation;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using EvmeRen.Services.Economy;
using EvmeRen.Services.Server;
using Application = System.Windows.Application;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace EvmeRen.Controls.Social;

/// <summary>
/// Floating Discord-poster, positioned over whatever it's anchored to so its little
/// tail can point down at it. Mounts as a child of the MAIN window's
/// OverlayHost (same mechanism as the HUD/notifications/export overlays), so it can
/// appear over the main window from anywhere.
/// </summary>
public partial class DiscordPostOverlay : System.Windows.Controls.UserControl
{
    // The four posting targets. KeyGeneral/KeyBragging are open to everyone;
    // the Pro pair is gated on EvmeRen Pro.
    private const string KeyGeneral = "general";
    private const string KeyBragging = "bragging";
    private const string KeyProChat = "pro_chat";
    private const string KeyProBragging = "pro_bragging";

    private const string NameGeneral = "#general-chat";
    private const string NameBragging = "#bragging-rights";
    private const string NameProChat = "#pro-chat";
    private const string NameProBragging = "#pro-bragging-rights";

    /// <summary>
    /// True when this install is on EvmeRen Pro — the Pro rows post to the live
    /// channels. False otherwise, and those rows take the user to EvmeRen Pro
    /// instead of posting, because the server would refuse them anyway.
    /// </summary>
    private static bool IsProUser
    {
        get
        {
            // Any failure to read the entitlement counts as not Pro, so the Pro rows lead to the
            // upgrade page rather than a post.
            try { return App.Services?.GetService<EntitlementsService>()?.IsPro ?? false; }
            catch { return false; }
        }
    }

    /// <summary>
    /// A pressed channel row. Without Pro, the Pro rows open the Pro page
    /// instead of posting.
    /// </summary>
    private void Post(string channelKey, string channelName, bool pro)
    {
        // The Pro rows are checked here, before any network call, so users without Pro are never
        // sent into a request the server would turn down.
        if (pro && !IsProUser)
        {
            OpenProWindow();
            return;
        }

        // Fire-and-forget: PostAsync takes care of its own status display and its staleness
        // checks.
        _ = PostAsync(channelKey, channelName);
    }

    /// <summary>
    /// Closes the card first, then hands off to the main window's EvmeRen Pro page.
    /// </summary>
    private void OpenProWindow()
    {
        // Dismissing first and opening the Pro page at Background priority lets the fade-out start
        // before the main window switches pages.
        Dismiss();
        var d = Application.Current?.Dispatcher;
        if (d != null)
        {
            d.BeginInvoke(DispatcherPriority.Background, new Action(OpenProWindowInner));
        }
        else
        {
            OpenProWindowInner();
        }
    }

    private static void OpenProWindowInner()
    {
        try
        {
            if (Application.Current?.MainWindow is MainWindow main)
                main.Pro_Click(null, null);
        }
        catch (Exception ex) { CrashLogger.Breadcrumb("DiscordPostOverlay.OpenProWindow (suppressed): " + ex.Message); }
    }

    private async Task PostAsync(string channelKey, string channelName)
    {
        int gen = _generation;
        var client = App.Services?.GetService<OverlayBroadcastClient>();
        if (client == null)
        {
            SetStatus(Tr("Posting isn't available right now."), isProblem: true);
            return;
        }

        SetRowsEnabled(false);
        SetStatus(Tr("Posting…"));

        string message = BuildMessage();
        // The cover is read before the request is built; a null result only means the post goes
        // out text-only.
        string? cover = await ReadCoverBase64Async(_coverPath).ConfigureAwait(true);

        var result = await client.BroadcastAsync(channelKey, message,
            _gameName, cover, default, "added", _storeUrl).ConfigureAwait(true);

        // Each open and each Dismiss bumps _generation, so a post that outlives its card drops its
        // result here instead of writing status into a closed card or into a card reopened for a
        // later game.
        if (gen != _generation) return; // dismissed (or a later Show superseded this) while the POST was in flight

        if (result.Posted)
        {
            SetStatus(string.Format(Tr("Posted to {0}."), channelName));
            await Task.Delay(1400).ConfigureAwait(true);
            // Checked again after the 1400 ms pause: a click-outside or a new Show during the
            // pause has already bumped the generation, and dismissing here would close that newer
            // card.
            if (gen == _generation) Dismiss();
        }
        else
        {
            // Rows are re-enabled before the Pro page opens as well, so a card that is still
            // visible is never left with every row locked.
            SetRowsEnabled(true);
            // A server-side "pro_required" is sent to the Pro page rather than shown as text, so
            // it matches the local check in Post when the entitlement read and the server
            // disagree.
            if (string.Equals(result.Reason, "pro_required", StringComparison.Ordinal))
            {
                OpenProWindow();
                return;
            }

            SetStatus(ReasonToText(result), isProblem: true);
        }
    }

    /// <summary>
    /// Builds the message body. When the user just added several games at once
    /// it mentions the others; otherwise it's empty.
    /// </summary>
    private string BuildMessage()
    {
        // With 3 new games this gives "...along with 2 more new games."; with exactly 2 the
        // singular "game" is used, and with 0 or 1 the body is empty.
        if (_totalNewGames > 1)
            return $"...along with {_totalNewGames - 1} more new {(_totalNewGames - 1 == 1 ? "game" : "games")}.";

        return string.Empty;
    }

    /// <summary>
    /// Reads the cover art off disk for broadcast. Returns null when there isn't one,
    /// when it's a save-pack entry ("pack:..."), when it's empty or too large, or when
    /// the file's unreadable — a text post is the right outcome then, not a failure.
    /// </summary>
    private static async Task<string?> ReadCoverBase64Async(string? path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return null;

            // A save-pack entry has no file to read here.
            if (path.StartsWith("pack:", StringComparison.OrdinalIgnoreCase)) return null;

            if (!File.Exists(path)) return null;
            byte[] bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            // Empty files and files over 8,000,000 bytes are left out; Base64 grows that limit to
            // roughly 10.7 MB of text.
            if (bytes.Length == 0 || bytes.Length > 8_000_000) return null;
            return Convert.ToBase64String(bytes);
        }
        catch { return null; } // best effort — the post goes out text-only instead
    }

    private static string ReasonToText(OverlayBroadcastClient.BroadcastResult r) => r.Reason switch
    {
        "cooldown" => r.RetryAfterSeconds > 0
            ? string.Format(Tr("You just posted — try again in {0} seconds."), r.RetryAfterSeconds)
            : Tr("You just posted — give it a moment before posting again."),
        "pro_required" => Tr("That channel is for EvmeRen Pro members."),
        "too_long" => Tr("That message is too long to post."),
        "blocked" => Tr("That message can't be posted."),

        "no_channel" => Tr("That channel isn't set up yet."),
        "disabled" => Tr("Posting to Discord is switched off right now."),
        "bad_channel" => Tr("That channel isn't set up yet."),
        "discord_not_linked" => Tr("Link your Discord account to post."),
        "empty" => Tr("There's nothing to post."),
        "signed_out" => Tr("Sign in to your EvmeRen account first."),
        _ => Tr("Couldn't post — try again shortly.")
    };

    public static DiscordPostOverlay? Current { get; private set; }

    private string _gameName = string.Empty;
    private string? _coverPath;
    private int _totalNewGames;
    private string _storeUrl = string.Empty;

    // Show() can fire several times in a row (two game-add events, or a re-show of the
    // same game) and we must never queue a stack of cards. Guarding on Visibility alone
    // is not enough: Show() runs from a Task and the dispatcher hop is async, so there
    // is a window between the first call and its dispatcher tick where Visibility is
    // still Collapsed — a second Show() slips through and opens a duplicate card.
    private int _generation;     // bumped on every open AND every dismiss; a queued open or a finished close checks it and bails out if superseded
    private bool _dismissing;    // synchronous re-entry guard for the double-fire close race
    private Window? _hostWindow; // the MAIN window we listen to for click-outside-dismiss

    public DiscordPostOverlay()
    {
        InitializeComponent();
        Current = this;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // The blocker reports the card as visible so that other popups can hold off while it is
        // open.
        try { PopupTrafficController.RegisterBlocker("DiscordPostOverlay", () => Current is DiscordPostOverlay w && w.Visibility == Visibility.Visible); } catch { }
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Current = this;
        // Wire (or re-wire) the MAIN window's preview-mouse-down so a click OUTSIDE the
        // overlay dismisses it, no matter which control the user clicked — including possibly
        // a disabled row, hence Preview (fires before any button gets the click). We attach to
        // this control's host window and detach on Unloaded / when the control is re-parented.
        try
        {
            var w = Window.GetWindow(this);
            // A re-load under a different window moves the listener; a re-load under the same
            // window skips re-subscribing so the handler is never attached twice.
            if (!ReferenceEquals(w, _hostWindow))
            {
                if (_hostWindow != null) _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
                _hostWindow = w;
                if (_hostWindow != null) _hostWindow.PreviewMouseDown += HostWindow_PreviewMouseDown;
            }
        }
        catch { /* swallow — best-effort */ }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Unmount might not always fire a clean Unloaded if the Window closes mid-animation;
        // detach defensively so we don't fire stale dismissal logic against a dead window.
        try
        {
            if (_hostWindow != null)
            {
                _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
                _hostWindow = null;
            }
        }
        catch { /* swallow — best-effort */ }
    }

    private static string Tr(string key) => LocalizationManager.Tr(key);

    private static bool IsOnboardingLocked()
    {
        try { return App.Services?.GetService<OnboardingLockService>()?.IsLocked == true; }
        catch { return false; }
    }

    /// <summary>
    /// Shows the overlay anchored over a landmark (the game's library tile). Without
    /// an anchor the card is centred. Does nothing while onboarding is locked.
    /// </summary>
    public static void Show(string gameName, string? coverPath, int totalNewGames, FrameworkElement? anchor = null, string? storeUrl = null)
    {
        if (string.IsNullOrWhiteSpace(gameName)) return;
        var app = Application.Current;
        if (app == null) return;

        void Open()
        {
            try
            {
                if (IsOnboardingLocked()) return;
                // Only one overlay is ever kept: the constructor and OnLoaded set Current, so
                // repeated Shows reuse that instance instead of stacking cards.
                var overlay = Current ?? new DiscordPostOverlay();
                overlay.OpenFor(gameName, coverPath, totalNewGames, anchor, storeUrl);
            }
            catch (Exception ex) { CrashLogger.Breadcrumb("DiscordPostOverlay.Show (suppressed): " + ex.Message); }
        }

        try
        {
            // Show may be called from a background task, so it is marshalled onto the UI thread;
            // the onboarding check runs inside Open so it reflects the state when the card
            // actually opens.
            if (app.Dispatcher.CheckAccess()) Open();
            else app.Dispatcher.BeginInvoke(new Action(Open));
        }
        catch (Exception ex) { CrashLogger.Breadcrumb($"DiscordPostOverlay.Show dispatch (suppressed): {ex.Message}"); }
    }

    private void OpenFor(string gameName, string? coverPath, int totalNewGames, FrameworkElement? anchor, string? storeUrl = null)
    {
        // Reopening clears the re-entry guard; otherwise a card shown again while its previous
        // fade-out was still running could never be dismissed.
        _dismissing = false;
        // Taking a fresh generation before mounting makes any pending arrival, post result or
        // earlier fade-out completion see itself as superseded and bail out.
        int gen = ++_generation;

        // If Mount fails, the generation has still been bumped, which invalidates any in-flight
        // post or fade for the previous card.
        if (!OverlayHost.Mount(this, 999999200))
        {
            // No main window to mount into (extremely early in app startup, essentially never in practice)
            CrashLogger.Breadcrumb("DiscordPostOverlay: no MainWindow to mount into — not shown.");
            return;
        }

        _gameName = gameName;
        _coverPath = coverPath;
        _totalNewGames = totalNewGames;
        _storeUrl = storeUrl ?? string.Empty;

        ApplyLabels();
        // Clears the status line left from the previous game.
        SetStatus(null);     // clear any status line left over from the previous game
        SetRowsEnabled(true);

        ResetPose();
        Visibility = Visibility.Visible;
        PositionOver(anchor);
        RunArrival(gen);
    }

    private void PositionOver(FrameworkElement? anchor)
    {
        try
        {
            // The layout pass is forced so that Card.ActualHeight is filled in on the first show,
            // before any render has taken place.
            UpdateLayout();
            double cardW = Card.ActualWidth > 0 ? Card.ActualWidth : Card.Width;
            double cardH = Card.ActualHeight;
            if (cardH <= 0 || double.IsNaN(cardW) || cardW <= 0)
            {
                Card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                // The 420 and 440 fallbacks only apply when neither ActualSize nor a measure
                // yields a size; 440 matches the Width given to the card in markup.
                if (cardH <= 0) cardH = Card.DesiredSize.Height > 0 ? Card.DesiredSize.Height : 420;
                if (double.IsNaN(cardW) || cardW <= 0) cardW = Card.DesiredSize.Width > 0 ? Card.DesiredSize.Width : 440;
            }

            double vw = ActualWidth > 0 ? ActualWidth : cardW + 40;
            double vh = ActualHeight > 0 ? ActualHeight : cardH + 40;

            double left, top, tailX;
            if (anchor != null && anchor.IsVisible)
            {
                Point p = anchor.TransformToVisual(this).Transform(new Point(0, 0));
                double aw = anchor.RenderSize.Width, ah = anchor.RenderSize.Height;
                tailX = p.X + aw / 2.0;                       // card's tip points here
                left = tailX - cardW / 2.0;
                top = p.Y - cardH - 10;                       // sit above, tail pointing down
                // Flips below the anchor when the card would sit less than 8 px from the top,
                // placing it 10 px under the anchor's bottom edge.
                if (top < 8) top = p.Y + ah + 10;             // no room above → below instead
            }
            else
            {
                left = (vw - cardW) / 2.0;
                top = (vh - cardH) / 2.0;
                tailX = vw / 2.0;
            }

            // Max(8, …) keeps the bounds valid when the card is wider or taller than the host: it
            // pins the card to the 8 px margin instead of letting the upper bound fall below the
            // lower.
            double maxL = Math.Max(8, vw - cardW - 8);
            double maxT = Math.Max(8, vh - cardH - 8);
            left = Math.Min(Math.Max(left, 8), maxL);
            top = Math.Min(Math.Max(top, 8), maxT);

            Canvas.SetLeft(Card, left);
            Canvas.SetTop(Card, top);

            // The scale origin follows the tail, so the card grows out of the anchored point.
            // Example: left 100, tailX 320, width 440 gives an origin of 0.5; clamping keeps it
            // inside the card after the edges are clamped.
            double origin = cardW > 0 ? Clamp01((tailX - left) / cardW) : 0.5;
            Card.RenderTransformOrigin = new Point(origin, 1.0);
        }
        catch
        {
            // If positioning throws, the card is pinned to the top-left margin so it still shows
            // on screen.
            Canvas.SetLeft(Card, 8);
            Canvas.SetTop(Card, 8);
        }
    }

    private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);

    private void ApplyLabels()
    {
        try
        {
            GeneralName.Text = NameGeneral;
            BraggingName.Text = NameBragging;
            ProChatName.Text = NameProChat;
            ProBraggingName.Text = NameProBragging;

            SubtitleText.Text = _totalNewGames > 1
                ? string.Format(Tr("Share {0} and the {1} other games you just added."), _gameName, _totalNewGames - 1)
                : string.Format(Tr("Share {0} with the EvmeRen community."), _gameName);
        }
        catch { /* keep */ }
    }

    /// <summary>Shows a status line under channels; pass null/empty to hide it again.</summary>
    private void SetStatus(string? text, bool isProblem = false)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                StatusText.Text = string.Empty;
                StatusText.Visibility = Visibility.Collapsed;
                return;
            }

            StatusText.Text = text;
            StatusText.Foreground = isProblem
                ? (System.Windows.Media.Brush)FindResource("Brush_E0A82E")   // amber
                : (System.Windows.Media.Brush)FindResource("Brush_9BD7AC"); // sage
            StatusText.Visibility = Visibility.Visible;
        }
        catch { /* swallow — best-effort */ }
    }

    /// <summary>
    /// Locks the rows while a post is in flight so a double-click can't fire the
    /// POST twice, and so pressing another channel mid-flight is impossible to
    /// misread as it hitting a different channel.
    /// </summary>
    private void SetRowsEnabled(bool enabled)
    {
        try
        {
            GeneralRow.IsEnabled = enabled;
            BraggingRow.IsEnabled = enabled;
            ProChatRow.IsEnabled = enabled;
            ProBraggingRow.IsEnabled = enabled;
        }
        catch { /* swallow — best-effort */ }
    }

    // ---- animation -------------------------------------------------------

    private void ResetPose()
    {
        Card.BeginAnimation(OpacityProperty, null);
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        // Any running animations are cleared first; otherwise their held values would override
        // these starting values of opacity 0 and scale 0.88.
        Card.Opacity = 0;
        CardScale.ScaleX = 0.88;
        CardScale.ScaleY = 0.88;
    }

    private void RunArrival(int gen)
    {
        // An arrival belonging to a superseded open does nothing.
        if (gen != _generation) return;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Declarative target-lock against the GUI pass — see SmoothMotion.HoldFor.
        SmoothMotion.HoldFor(Card, 150, 1.0);
        // Opacity reaches 1 at 130 ms, slightly ahead of the 150 ms scale, so the card is fully
        // visible before it finishes growing.
        Card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(130)) { EasingFunction = ease });
        var s = new DoubleAnimation(0.88, 1.0, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease };
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, s);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, s.Clone());
    }

    // ---- click-outside-to-dismiss ----------------------------------------

    private void Close_Click(object sender, RoutedEventArgs e) => Dismiss();

    private void Card_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Swallow clicks that land on the card itself (including the Close button) so
        // the host window's preview-mouse-down handler doesn't treat a card-internal
        // click as a click-outside dismiss.
        e.Handled = true;
    }

    private void HostWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (Visibility != Visibility.Visible || _dismissing) return;

        // Clicks that land on the card itself don't count as outside.
        if (e.OriginalSource is DependencyObject origin && IsDescendantOf(origin, Card)) return;

        Dismiss();
    }

    private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
    {
        while (node != null)
        {
            if (ReferenceEquals(node, ancestor)) return true;
            // Content elements such as the Run inside a row are not Visuals, so the walk moves to
            // the logical parent for those and the visual parent for everything else.
            node = node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                 : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }

    // ---- animated dismiss ------------------------------------------------

    internal void Dismiss()
    {
        // Dismiss can be reached twice in quick succession (close button, click-outside, post
        // success); the first call owns the close and later ones return without restarting the
        // fade.
        if (_dismissing) return;
        _dismissing = true;
        int gen = ++_generation;

        try
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
            var fadeAnim = new DoubleAnimation(Card.Opacity, 0, TimeSpan.FromMilliseconds(110)) { EasingFunction = ease };
            fadeAnim.Completed += (_, __) =>
            {
                // A fade-out that finishes after a later OpenFor has run must not collapse or
                // unmount the newly shown card, so only the generation that started this close may
                // finish it.
                if (gen != _generation) return;
                Visibility = Visibility.Collapsed;
                OverlayHost.Unmount(this);
            };

            // The close starts from the current scale and opacity, so dismissing mid-arrival
            // shrinks smoothly instead of jumping.
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(CardScale.ScaleX, 0.92, TimeSpan.FromMilliseconds(110)) { EasingFunction = ease });
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(CardScale.ScaleY, 0.92, TimeSpan.FromMilliseconds(110)) { EasingFunction = ease });
            // Declarative target-lock against the GUI pass — minimize-survival.
            SmoothMotion.HoldFor(Card, 110, 1.0);
            Card.BeginAnimation(OpacityProperty, fadeAnim);
        }
        catch
        {
            // If the animation can't be started, the card is hidden and unmounted straight away so
            // it never stays on screen.
            Visibility = Visibility.Collapsed;
            try { OverlayHost.Unmount(this); } catch { /* swallow — best-effort */ }
        }
    }

    // ---- channel rows ----------------------------------------------------

    private void General_Click(object sender, RoutedEventArgs e) => Post(KeyGeneral, NameGeneral, false);

    private void Bragging_Click(object sender, RoutedEventArgs e) => Post(KeyBragging, NameBragging, false);

    private void ProChat_Click(object sender, RoutedEventArgs e) => Post(KeyProChat, NameProChat, true);

    private void ProBragging_Click(object sender, RoutedEventArgs e) => Post(KeyProBragging, NameProBragging, true);
}
