/*
 * Shows one shared hover card with platform details next to a SystemBadge, and hides it after a
 * short delay. RequestShow builds the view model and creates the popup, card and 220 ms close
 * timer on first use. It then watches the badge and reopens the popup on it. RequestHide and
 * leaving the card start the timer, and entering the card stops it. While the card is shown, a
 * change to the badge's token or display name closes it at once. ComputePlacement keeps the card
 * inside the owning window, or inside the monitor working area when no window is usable.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Controls.Retro;
using EvmeRen.Controls.Shared;
using EvmeRen.ViewModels.Retro;
using Forms = System.Windows.Forms;

namespace EvmeRen.Helpers.Platform;

public sealed class SystemInfoHoverController
{
    /// <summary>
    /// Single shared instance. The private constructor prevents any others, so every badge drives
    /// the same popup, card and timer.
    /// </summary>
    public static SystemInfoHoverController Instance { get; } = new SystemInfoHoverController();

    // Hard fallbacks, used only if the popup has not measured yet or the target has no measurable source.
    private const double FallbackCardWidth = 498.0;
    private const double FallbackCardHeight = 650.0;

    private Popup? _popup;
    private ConsoleInfoCard? _card;
    /// <summary>
    /// Delays closing so the pointer can cross from the badge onto the card. Stopping the timer
    /// cancels a pending close.
    /// </summary>
    private DispatcherTimer? _closeTimer;
    private SystemBadge? _trackedBadge;
    private readonly EventHandler _badgePlatformChangedHandler;
    private static readonly System.ComponentModel.DependencyPropertyDescriptor s_tokenDescriptor =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            SystemBadge.PlatformTokenProperty, typeof(SystemBadge));
    private static readonly System.ComponentModel.DependencyPropertyDescriptor s_displayNameDescriptor =
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
            SystemBadge.PlatformDisplayNameProperty, typeof(SystemBadge));

    private SystemInfoHoverController()
    {
        _badgePlatformChangedHandler = OnTrackedBadgePlatformChanged;
    }

    private void EnsureBuilt()
    {
        if (_popup is not null) return;

        _card = new ConsoleInfoCard();
        // Entering the card cancels the close that leaving the badge scheduled.
        _card.MouseEnter += (_, _) => _closeTimer?.Stop();
        _card.MouseLeave += (_, _) => ScheduleClose();

        // StaysOpen true stops outside clicks from closing the popup, so only the timer or a badge
        // change closes it. Focusable false keeps keyboard focus elsewhere.
        _popup = new Popup
        {
            Child = _card,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            StaysOpen = true,
            Focusable = false,
            Placement = PlacementMode.Custom,
            CustomPopupPlacementCallback = ComputePlacement,
            VerticalOffset = 6,
        };

        _closeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        _closeTimer.Tick += (_, _) =>
        {
            // Returning without stopping the timer keeps it ticking every 220 ms. It closes the
            // card on the first tick after the context menu is gone, unless the close is cancelled
            // meanwhile.
            if (_card is not null && _card.IsContextMenuOpen) return;
            CloseNow();
        };
    }

    // Callback runs on any move/resize/measure. Desired: open below, X clamped to the visible area.
    private CustomPopupPlacement[] ComputePlacement(Size popupSize, Size targetSize, Point offset)
    {
        double cardWidth = popupSize.Width > 0 ? popupSize.Width : FallbackCardWidth;
        double cardHeight = popupSize.Height > 0 ? popupSize.Height : FallbackCardHeight;

        // What the base algorithm wants: directly below the badge, at its left edge.
        var base_ = new CustomPopupPlacement(
            new Point(offset.X, targetSize.Height + offset.Y),
            PopupPrimaryAxis.Horizontal);

        // With no FrameworkElement target there is nothing to clamp against, so the default spot
        // is used.
        if (_popup?.PlacementTarget is not FrameworkElement target)
            return new[] { base_ };

        if (!TryResolveClampSpace(target, out Point areaOrigin, out double areaWidth, out double areaHeight))
            return new[] { base_ };          // resolution failed -> keep the legacy placement

        // areaOrigin is the badge's top-left inside the clamp area, so this value is the badge's
        // bottom edge. offset.Y then adds the vertical gap.
        double popupTop = areaOrigin.Y + targetSize.Height;  // just below the badge
        double desiredTop = popupTop + offset.Y;
        double flippedTop = areaOrigin.Y - offset.Y - cardHeight; // just above the badge
        bool fitsBelow = desiredTop + cardHeight <= areaHeight;
        bool fitsAbove = flippedTop >= 0;

        double chosenTop;
        if (fitsBelow) chosenTop = desiredTop;
        else if (fitsAbove) chosenTop = flippedTop;
        else
        {
            // Neither side fits: pin to the side with more room.
            double spaceBelow = areaHeight - desiredTop;
            double spaceAbove = areaOrigin.Y - offset.Y;
            // Example with the badge at y 500 and 24 high, a card 650 high, an area 900 high and a
            // gap of 6: 530 + 650 exceeds 900 and 500 − 6 − 650 is negative, so neither side fits.
            // Space below is 370 and space above is 494, so the card pins at the top.
            chosenTop = spaceBelow >= spaceAbove
                ? Math.Max(0, areaHeight - cardHeight)     // pinned at bottom
                : 0;                                       // pinned at top
        }

        // X clamp: keep the card horizontally inside the clamp area.
        double desiredLeft = areaOrigin.X + offset.X;
        // Math.Max keeps maxLeft at 0 or more, so Math.Clamp never gets a minimum above its
        // maximum. A card wider than the area starts at the area's left edge. Example: an area 800
        // wide, a card 498 wide and a badge at x 600 give a left of 302.
        double maxLeft = Math.Max(0, areaWidth - cardWidth);
        double clampedLeft = Math.Clamp(desiredLeft, 0, maxLeft);

        // The placement point is relative to the target's top-left.
        var shifted = new Point(clampedLeft - areaOrigin.X, chosenTop - areaOrigin.Y);
        return new[]
        {
            new CustomPopupPlacement(shifted, PopupPrimaryAxis.Horizontal)
        };
    }

    // Resolves the clamp rectangle. Prefer the owner window; fall back to the monitor for windowless controls.
    // Result: target's top-left relative to the clamp area, in device-independent units.
    private static bool TryResolveClampSpace(FrameworkElement target,
        out Point targetTopLeftInClampSpace, out double clampWidth, out double clampHeight)
    {
        targetTopLeftInClampSpace = default;
        clampWidth = 0;
        clampHeight = 0;

        try
        {
            // PointToScreen throws when the element has no presentation source, and the catch
            // turns that into false.
            var targetPhysical = target.PointToScreen(new Point(0, 0)); // physical px

            var source = PresentationSource.FromVisual(target);
            if (source?.CompositionTarget is null) return false;
            // Converts physical pixels to device-independent units using this source's DPI. For
            // example, 1500 px at 150% scaling becomes 1000.
            var fromDevice = source.CompositionTarget.TransformFromDevice;
            var targetDep = fromDevice.Transform(targetPhysical);

            Window? window = Window.GetWindow(target);
            // A hidden or unmeasured window is skipped, and the monitor is used instead.
            if (window is not null && window.IsVisible && window.ActualWidth > 0 && window.ActualHeight > 0)
            {
                var windowPhysical = window.PointToScreen(new Point(0, 0)); // client area top-left
                var windowSource = PresentationSource.FromVisual(window);
                var windowFromDevice = windowSource?.CompositionTarget?.TransformFromDevice ?? fromDevice;
                var windowDepPx = windowFromDevice.Transform(windowPhysical);

                targetTopLeftInClampSpace = new Point(
                    targetDep.X - windowDepPx.X,
                    targetDep.Y - windowDepPx.Y);

                clampWidth = window.ActualWidth;
                clampHeight = window.ActualHeight;
                return true;
            }

            // Fallback for windowless hosts (e.g. tray popup): use the monitor's working area.
            var screen = Forms.Screen.FromPoint(new System.Drawing.Point(
                (int)Math.Round(targetPhysical.X), (int)Math.Round(targetPhysical.Y)));
            // WorkingArea is the monitor area without the taskbar. The monitor is picked from the
            // badge's top-left, rounded to whole pixels.
            var work = screen.WorkingArea; // physical px

            var workDep = fromDevice.Transform(new Point(work.Left, work.Top));
            var workMaxDep = fromDevice.Transform(new Point(work.Right, work.Bottom));

            targetTopLeftInClampSpace = new Point(
                targetDep.X - workDep.X,
                targetDep.Y - workDep.Y);

            clampWidth = workMaxDep.X - workDep.X;
            clampHeight = workMaxDep.Y - workDep.Y;
            return clampWidth > 0 && clampHeight > 0;
        }
        catch (Exception)
        {
            targetTopLeftInClampSpace = default;
            clampWidth = 0;
            clampHeight = 0;
            return false;
        }
    }

    public void RequestShow(SystemBadge badge, string? token, string? display)
    {
        // A null view model turns the request into a delayed hide instead of showing an empty
        // card.
        var vm = PulseSystemInfoResolver.Build(token, display);
        if (vm is null)
        {
            RequestHide();
            return;
        }

        EnsureBuilt();
        // Cancels any close still pending from the previously shown badge.
        _closeTimer!.Stop();
        _card!.DataContext = vm;

        // TrackBadge unsubscribes from any previous badge before subscribing to this one.
        TrackBadge(badge);

        // Placement-relevant property change is not monitored, so close and reopen.
        _popup!.IsOpen = false;
        _popup.PlacementTarget = badge;
        _popup.IsOpen = true;
    }

    public void RequestHide() => ScheduleClose();

    private void ScheduleClose()
    {
        if (_closeTimer is null) return;
        // Stop followed by Start restarts the full interval, so repeated hide requests push the
        // close back.
        _closeTimer.Stop();
        _closeTimer!.Start();
    }

    private void CloseNow()
    {
        _closeTimer?.Stop();
        if (_popup is not null)
        {
            _popup.IsOpen = false;
            _popup.PlacementTarget = null;
        }
        if (_card is not null)
            _card.DataContext = null;
        UntrackBadge();
    }

    private void TrackBadge(SystemBadge badge)
    {
        UntrackBadge();
        _trackedBadge = badge;
        // Both properties share one handler, so a change in either closes the card.
        s_tokenDescriptor.AddValueChanged(badge, _badgePlatformChangedHandler);
        s_displayNameDescriptor.AddValueChanged(badge, _badgePlatformChangedHandler);
    }

    private void UntrackBadge()
    {
        // Does nothing when no badge is tracked.
        if (_trackedBadge is null) return;
        s_tokenDescriptor.RemoveValueChanged(_trackedBadge, _badgePlatformChangedHandler);
        s_displayNameDescriptor.RemoveValueChanged(_trackedBadge, _badgePlatformChangedHandler);
        _trackedBadge = null;
    }

    private void OnTrackedBadgePlatformChanged(object? sender, EventArgs e) => CloseNow();
}
