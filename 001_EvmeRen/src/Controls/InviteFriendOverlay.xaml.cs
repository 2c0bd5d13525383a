/*
 * Shows an invite card centred over the host area. Show builds a fresh view model, binds it to the
 * card, starts its load without waiting, sizes and places the card, derives the scale origin from
 * an optional anchor, then animates in and raises Opened. Hide animates out and, on completion,
 * collapses the overlay and raises Closed. A shared generation counter lets a later Show or Hide
 * cancel an earlier hide's completion. The host window's tunnelling mouse-down, hooked on Loaded
 * and unhooked on Unloaded, dismisses on clicks outside the card.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;

namespace EvmeRen.Controls;

/// <summary>
/// Overlay that shows the Invite a Friend UI in a card centred in the host area.
/// The card fades and scales in on show, and out on dismiss; a click outside the
/// card dismisses it.
/// </summary>
public partial class InviteFriendOverlay : UserControl
{
    private ViewModels.Dialogs.InviteFriendViewModel? _vm;
    private bool _dismissing;
    /// <summary>
    /// Incremented by every Show and Hide; a hide's completion handler only runs its reset if no
    /// later Show or Hide has happened since.
    /// </summary>
    private int _generation;
    private Window? _hostWindow;
    private DispatcherTimer? _copyRevertTimer;
    /// <summary>
    /// Hold the copy button's template text and icon as first captured, so the timer can restore
    /// them.
    /// </summary>
    private string? _copyBtnOriginalText;
    private Geometry? _copyBtnOriginalIcon;

    /// <summary>Global instance so any host view can subscribe.</summary>
    public static InviteFriendOverlay? Current { get; private set; }

    public event EventHandler? Opened;
    public event EventHandler? Closed;

    public InviteFriendOverlay()
    {
        InitializeComponent();
        Loaded   += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Points at whichever instance was loaded most recently.
        Current = this;
        var w = Window.GetWindow(this);
        // Re-subscribes only when the window changes, so repeated Loaded events do not attach the
        // handler twice.
        if (!ReferenceEquals(w, _hostWindow))
        {
            if (_hostWindow != null) _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
            _hostWindow = w;
            if (_hostWindow != null) _hostWindow.PreviewMouseDown += HostWindow_PreviewMouseDown;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow != null)
        {
            _hostWindow.PreviewMouseDown -= HostWindow_PreviewMouseDown;
            _hostWindow = null;
        }
    }

    /// <summary>Show the overlay. The optional anchor element sets the point the card scales from.</summary>
    public void Show(FrameworkElement? anchor = null)
    {
        _dismissing = false;
        // Bumping the generation makes any pending hide completion a no-op, so a quick re-show is
        // not collapsed by the old animation.
        _generation++;

        _vm = new ViewModels.Dialogs.InviteFriendViewModel();
        Card.DataContext = _vm;
        _vm.PropertyChanged += Vm_PropertyChanged;
        // Not awaited; the progress fraction arrives later and is applied through
        // Vm_PropertyChanged.
        _vm.LoadAsync();

        Visibility = Visibility.Visible;
        // Forces a layout pass so ActualWidth and ActualHeight are valid right after becoming
        // visible; unmeasured sizes fall back to 1200 by 800.
        UpdateLayout();

        double containerWidth = ActualWidth > 0 ? ActualWidth : 1200;
        double containerHeight = ActualHeight > 0 ? ActualHeight : 800;

        // Width is the container less 64, kept within 360 to 960: a 1200 container gives 960, a
        // 300 container gives 360.
        double panelWidth = Math.Min(960, Math.Max(360, containerWidth - 64));
        Card.Width = panelWidth;
        Card.MaxHeight = Math.Max(360, containerHeight - 56);

        // Second layout pass measures the card at its new width before its height is read.
        UpdateLayout();

        double panelHeight = Card.ActualHeight > 0 ? Card.ActualHeight
            : Card.DesiredSize.Height > 0 ? Card.DesiredSize.Height
            : Math.Min(820, containerHeight - 56);

        // Centres the card, clamped to at least 12 and 24 from the edges; with 1200 by 800 and a
        // 960 by 600 card this gives 120, 100.
        var anchorX = (containerWidth - panelWidth) / 2;
        var anchorY = (containerHeight - panelHeight) / 2;
        anchorX = Math.Max(12, anchorX);
        anchorY = Math.Max(24, anchorY);

        Canvas.SetLeft(Card, anchorX);
        Canvas.SetTop(Card, anchorY);

        var origin = new Point(0.5, 0.5);
        if (anchor != null)
        {
            try
            {
                var transform = anchor.TransformToVisual(this);
                var anchorCenter = transform.Transform(new Point(
                    anchor.RenderSize.Width / 2,
                    anchor.RenderSize.Height / 2));
                // Maps the anchor's centre to a 0..1 fraction of the card. An anchor centred at
                // 600, 100 with the card at 120, 100 and 960 by 600 gives an origin of 0.5, 0.
                var localX = panelWidth > 0 ? (anchorCenter.X - anchorX) / panelWidth : 0.5;
                var localY = panelHeight > 0 ? (anchorCenter.Y - anchorY) / panelHeight : 0.5;
                origin = new Point(Math.Min(1, Math.Max(0, localX)), Math.Min(1, Math.Max(0, localY)));
            }
            catch { origin = new Point(0.5, 0.5); }
        }
        Card.RenderTransformOrigin = origin;

        AnimateIn();
        Opened?.Invoke(this, EventArgs.Empty);
    }

    private void AnimateIn()
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Opacity runs 0 to 1 over 150 ms and scale 0.92 to 1 over 170 ms, both easing out.
        var opacityAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = ease };
        var scaleAnim = new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease };
        Helpers.Animation.SmoothMotion.HoldFor(Card, 170, 1.0);
        Card.BeginAnimation(OpacityProperty, opacityAnim);
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
    }

    /// <summary>Begin dismiss animation. The card shrinks and fades; the overlay collapses when complete.</summary>
    public void Hide()
    {
        // A repeat call while dismissing, or a call while not visible, just collapses at once with
        // no animation and no Closed event.
        if (_dismissing || Visibility != Visibility.Visible) { Visibility = Visibility.Collapsed; return; }
        _dismissing = true;
        var gen = ++_generation;

        var ease = new CubicEase { EasingMode = EasingMode.EaseIn };
        // Starts from the current opacity so hiding during the fade-in does not jump.
        var opacityAnim = new DoubleAnimation(Card.Opacity, 0, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease };
        var scaleAnim = new DoubleAnimation(1, 0.94, TimeSpan.FromMilliseconds(120)) { EasingFunction = ease };
        opacityAnim.Completed += (_, _) =>
        {
            if (gen != _generation) return;
            // Removing the animations is needed before the local values below can take effect,
            // since finished animations keep holding their end values.
            Card.BeginAnimation(OpacityProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            Card.Opacity = 0;
            // Resets scale to the value AnimateIn starts from.
            CardScale.ScaleX = 0.92;
            CardScale.ScaleY = 0.92;
            Visibility = Visibility.Collapsed;
            _dismissing = false;
            Closed?.Invoke(this, EventArgs.Empty);
        };
        Card.BeginAnimation(OpacityProperty, opacityAnim);
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
    }

    // ───────── Outside click ─────────

    private void HostWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // PreviewMouseDown tunnels from the window, so it sees every click before any child can
        // handle it.
        if (Visibility != Visibility.Visible || _dismissing) return;
        if (e.OriginalSource is DependencyObject src && IsDescendantOf(src, Card)) return;
        Hide();
    }

    /// <summary>
    /// Marks mouse-downs on the card handled so they bubble no further.
    /// </summary>
    private void Card_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    // ───────── Buttons ─────────

    private void Close_Click(object sender, RoutedEventArgs e) => Hide();

    // The load fills the fraction after Show, and an empty name means every property changed.
    private void Vm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(_vm.CrProgressFraction))
            SizeCrFill();
    }

    /// <summary>
    /// The fill is an absolute width, so it must be recomputed whenever the track resizes.
    /// </summary>
    private void CrTrack_SizeChanged(object sender, SizeChangedEventArgs e) => SizeCrFill();

    /// <summary>Sizes the CR fill to the track's width times the progress fraction, kept within the track.</summary>
    private void SizeCrFill()
    {
        if (_vm == null) return;
        // Track 300 and fraction 0.4 give 120; a fraction above 1 is capped at 300 and a negative
        // one floors at 0.
        CrFill.Width = Math.Max(0, Math.Min(CrTrack.ActualWidth, CrTrack.ActualWidth * _vm.CrProgressFraction));
    }

    // ───────── Copy invite link ─────────

    private void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        var vm = _vm;
        // Before the link is ready only an amber toast is shown and the clipboard is left
        // untouched.
        if (vm == null || !vm.CanCopyLink)
        {
            FlashToast(Helpers.Localization.LocalizationManager.Tr("Your invite link is still loading — please try again in a moment."), ready: false);
            return;
        }
        var copied = false;
        try
        {
            // If SetDataObject throws, SetText is tried once; if both throw, no feedback is shown.
            Clipboard.SetDataObject(vm.ShareUrl ?? string.Empty, copy: true);
            copied = true;
        }
        catch
        {
            try { Clipboard.SetText(vm.ShareUrl ?? string.Empty); copied = true; }
            catch { /* clipboard busy — user can copy from the field manually */ }
        }
        if (copied)
        {
            FadeInOut(LinkCopiedLabel);
            FlashToast(Helpers.Localization.LocalizationManager.Tr("Invite link copied to your clipboard"), ready: true);
            // Only the inline button gets the text and icon swap; other senders just get the label
            // and toast.
            if (sender == CopyLinkButton) SetInlineButtonCopied();
        }
    }

    /// <summary>Toast below the link box — visible proof that the link really landed in the clipboard.</summary>
    private void FlashToast(string text, bool ready)
    {
        if (CopiedToast == null) return;
        try
        {
            CopiedToast.Text = text;
            // Green for a successful copy, amber for the not-ready message.
            CopiedToast.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ready ? "#00E676" : "#FFB300"));
            // Fades in by 0.18 s, holds until 1.9 s, fades out by 2.4 s, starting from whatever
            // opacity the toast has now.
            var anim = new DoubleAnimationUsingKeyFrames();
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.18))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.9))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.0,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.4))));
            CopiedToast.BeginAnimation(OpacityProperty, anim);
        }
        catch { }
    }

    private static void FadeInOut(UIElement? el)
    {
        if (el == null) return;
        try
        {
            // Same shape as the toast but reaching full opacity by 0.15 s.
            var anim = new DoubleAnimationUsingKeyFrames();
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.15))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1.0,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.9))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(0.0,
                KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.4))));
            el.BeginAnimation(OpacityProperty, anim);
        }
        catch { }
    }

    private void SetInlineButtonCopied()
    {
        try
        {
            var template = CopyLinkButton?.Template;
            if (template == null) return;
            var copyText = template.FindName("CopyText", CopyLinkButton) as TextBlock;
            var copyIcon = template.FindName("CopyIcon", CopyLinkButton) as System.Windows.Shapes.Path;
            if (copyText == null || copyIcon == null) return;

            // Captured only once, so a second click during the copied state does not record the
            // swapped text and icon as the originals.
            if (_copyBtnOriginalText == null) _copyBtnOriginalText = copyText.Text;
            if (_copyBtnOriginalIcon == null) _copyBtnOriginalIcon = copyIcon.Data;

            copyText.Text = Helpers.Localization.LocalizationManager.Tr("COPIED");
            copyIcon.Data = Geometry.Parse("M9,20.42L2.79,14.21L5.62,11.38L9,14.77L18.88,4.88L21.71,7.71L9,20.42Z");

            // One timer is reused: stopping and restarting makes each click restart the 2.2 s
            // countdown, and removing before adding keeps a single Tick handler.
            if (_copyRevertTimer == null)
                _copyRevertTimer = new DispatcherTimer();
            _copyRevertTimer.Stop();
            _copyRevertTimer.Interval = TimeSpan.FromSeconds(2.2);
            _copyRevertTimer.Tick -= CopyRevertTimer_Tick;
            _copyRevertTimer.Tick += CopyRevertTimer_Tick;
            _copyRevertTimer.Start();
        }
        catch { /* Template inline state is cosmetic. */ }
    }

    private void CopyRevertTimer_Tick(object? sender, EventArgs e)
    {
        // Stopped first so the revert runs once per countdown.
        _copyRevertTimer?.Stop();
        try
        {
            var template = CopyLinkButton?.Template;
            if (template == null) return;
            var copyText = template.FindName("CopyText", CopyLinkButton) as TextBlock;
            var copyIcon = template.FindName("CopyIcon", CopyLinkButton) as System.Windows.Shapes.Path;
            if (copyText != null && _copyBtnOriginalText != null) copyText.Text = _copyBtnOriginalText;
            if (copyIcon != null && _copyBtnOriginalIcon != null) copyIcon.Data = _copyBtnOriginalIcon;
        }
        catch { /* Template inline state is cosmetic. */ }
    }

    private static bool IsDescendantOf(DependencyObject? node, DependencyObject ancestor)
    {
        while (node != null)
        {
            if (ReferenceEquals(node, ancestor)) return true;
            // Visual and Visual3D nodes climb the visual tree; other nodes, such as content
            // elements inside text, have no visual parent and climb the logical tree instead.
            node = node is Visual || node is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        return false;
    }
}
