using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.ViewModels.NowPlaying;

namespace EvmeRen.Controls.NowPlaying;

/// <summary>
/// Centered modal card covering its host grid. Created on demand via the
/// static <see cref="Show"/>; never part of the visual tree until then.
/// Dismissed by the close button, clicking outside the card, or Escape.
/// </summary>
public partial class NowPlayingOverlay : UserControl
{
    /// <summary>
    /// Static so at most one overlay exists across the app; Show reuses it instead of stacking a
    /// second one.
    /// </summary>
    private static NowPlayingOverlay? _current;
    private Panel? _host;
    /// <summary>
    /// Per instance, so a new overlay created after removal starts undismissed.
    /// </summary>
    private bool _dismissing;

    /// <summary>True while the overlay is attached to its host.</summary>
    public static bool IsShowing => _current is not null;

    public NowPlayingOverlay()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Grab focus so Escape dismisses.
        try { Focus(); Keyboard.Focus(this); } catch { /* focus is optional */ }

        try { EvmeRen.Helpers.Animations.Motion.PopIn(CardScale, CardTranslate, OverlayCard); }
        catch { /* motion is eye-candy */ }
    }

    /// <summary>
    /// Attach the overlay over <paramref name="host"/>; if one is already
    /// showing it is focused instead. No-op when the host or view-model is missing.
    /// </summary>
    public static void Show(Grid host, NowPlayingViewModel vm)
    {
        if (host is null || vm is null) return;
        if (_current is not null)
        {
            try { _current.Focus(); } catch { /* focus is optional */ }
            return;
        }

        var overlay = new NowPlayingOverlay { DataContext = vm };
        overlay._host = host;

        // A very high ZIndex draws the overlay above every sibling in the host grid.
        Panel.SetZIndex(overlay, 999_999_000);
        host.Children.Add(overlay);
        // _current is set only after the add succeeds, so a failed add doesn't block later Show
        // calls.
        _current = overlay;
    }

    /// <summary>Detach the overlay from its host. Safe to call repeatedly.</summary>
    public void Dismiss()
    {
        // Re-entrancy guard: once the dismiss is in flight it owns the single
        // removal, so subsequent calls are no-ops.
        if (_dismissing) return;
        _dismissing = true;

        // The pop-out animation can fail to complete if its completion
        // action is lost (e.g. the visual is detached before BeginInvoke
        // runs). A DispatcherTimer failsafe guarantees the overlay
        // still leaves so the user is never stuck behind a glitched card.
        bool removed = false;
        // Both the animation callback and the timer may call this; the removed flag makes the
        // second call a no-op.
        var removeOnce = new Action(() =>
        {
            if (removed) return;
            removed = true;
            try { _host?.Children.Remove(this); } catch { /* already detached */ }
            // _current is cleared only if it still points here, so a newer overlay's slot is left
            // alone.
            if (ReferenceEquals(_current, this)) _current = null;
        });

        try
        {
            EvmeRen.Helpers.Animations.Motion.PopOut(CardScale, CardTranslate, OverlayCard,
                onComplete: () => Dispatcher.BeginInvoke(removeOnce));
        }
        catch { removeOnce(); /* motion is eye-candy */ }

        // Failsafe removal; a no-op if the animation already removed the overlay.
        try
        {
            // 450ms is meant to outlast the pop-out, so the normal path removes the overlay first
            // and the timer does nothing.
            var failsafe = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(450)
            };
            failsafe.Tick += (_, _) =>
            {
                // Stopped on its first tick so it fires once rather than every 450ms.
                failsafe.Stop();
                removeOnce();
            };
            failsafe.Start();
        }
        catch { removeOnce(); }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Dismiss();

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Dismiss();
            // Marked handled so Escape is not routed on to the window after the overlay closes.
            e.Handled = true;
        }
    }

    // A click on the dimmed backdrop (outside the card) dismisses.
    private void OnRootMouseDown(object sender, MouseButtonEventArgs e) => Dismiss();

    // A click on the card itself must not reach the backdrop handler.
    private void OnCardMouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
}
