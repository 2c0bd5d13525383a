using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Pulse;
using EvmeRen.Models.Pulse;

namespace EvmeRen.Controls.Pulse;

/// <summary>
/// The single header bar on the Pulse page. Two mutually exclusive layouts live on
/// it: the front-page NAVIGATION PILLS (the For You / TOP NEWS / … filters) and the
/// BROWSER TOOLS (back / forward / reload / the address bar). Their visibility is
/// driven by <see cref="HeaderMode"/> alone — the pills show only while the front
/// page owns the content area, the tool group replaces them the moment the
/// browser takes it over, and vice versa.
/// </summary>
public partial class PulseHeaderBar : UserControl
{
    /// <summary>
    /// Starting X offset, in device-independent pixels, for the slide-in. The shown group moves
    /// from 6 to 0 while its opacity goes from 0 to 1.
    /// </summary>
    private const double SwapShift = 6d;

    /// <summary>
    /// The default is FrontPage, so the pills and front tools show until a host sets Browser. The
    /// callback fires only on a real value change, so setting the same mode twice doesn't fade
    /// again.
    /// </summary>
    public static readonly DependencyProperty HeaderModeProperty =
        DependencyProperty.Register(
            nameof(HeaderMode),
            typeof(PulseHeaderMode),
            typeof(PulseHeaderBar),
            new PropertyMetadata(PulseHeaderMode.FrontPage, OnHeaderModeChanged));

    public PulseHeaderBar()
    {
        InitializeComponent();
        UrlBox.TextChanged += OnUrlBoxTextChanged;
        UrlBox.PreviewKeyDown += OnUrlBoxPreviewKeyDown;
        WireShareButton();
        // The tooltip text comes from LocalizationManager, so it is refreshed when the language
        // changes as well as after a theme toggle.
        LocalizationRefresh.OnLanguageChanged(this, UpdatePageThemeButton);
    }

    /// <summary>
    /// Which child group is showing: the front-page pills or the browser tools.
    /// </summary>
    public PulseHeaderMode HeaderMode
    {
        get => (PulseHeaderMode)GetValue(HeaderModeProperty);
        set => SetValue(HeaderModeProperty, value);
    }

    private static void OnHeaderModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PulseHeaderBar header) header.ApplyMode(animate: true);
    }

    /// <summary>
    /// Visibility swap for the two groups. <paramref name="animate"/> fades the
    /// shown group in; without it (or with animations disabled) opacity and slide
    /// are reset at once.
    /// </summary>
    private void ApplyMode(bool animate)
    {
        // Any mode other than Browser counts as the front page.
        var browser = HeaderMode == PulseHeaderMode.Browser;
        PillsHost.Visibility = browser ? Visibility.Collapsed : Visibility.Visible;
        NavHost.Visibility = browser ? Visibility.Visible : Visibility.Collapsed;
        BrowserToolsHost.Visibility = browser ? Visibility.Visible : Visibility.Collapsed;
        FrontToolsHost.Visibility = browser ? Visibility.Collapsed : Visibility.Visible;

        // Resetting all three animated groups, not just the shown one, clears any leftover opacity
        // or offset from an earlier fade. FrontToolsHost has no transform and never fades.
        if (!animate || PerformanceSettings.DisableAnimations)
        {
            PillsHost.Opacity = 1; PillsShift.X = 0;
            NavHost.Opacity = 1; NavShift.X = 0;
            BrowserToolsHost.Opacity = 1; ToolsShift.X = 0;
            return;
        }
        // Only the group being shown is animated. The hidden one is already collapsed, so it needs
        // no fade-out.
        if (browser)
        {
            FadeIn(NavHost, NavShift);
            FadeIn(BrowserToolsHost, ToolsShift);
        }
        else FadeIn(PillsHost, PillsShift);
    }

    /// <summary>
    /// Each fade and slide lasts 140 ms.
    /// </summary>
    static readonly Duration SwapDuration = new(TimeSpan.FromMilliseconds(140));

    // Reveal the shown side with a fade and a short slide. The slide is a
    // translate so it needs no layout pass. If the animation can't start, the
    // element is simply shown in place.
    static void FadeIn(UIElement element, TranslateTransform shift)
    {
        try
        {
            // The start values are set before BeginAnimation so the first frame is not drawn at
            // full opacity in the final spot.
            element.Opacity = 0;
            shift.X = SwapShift;
            element.BeginAnimation(UIElement.OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, SwapDuration));
            shift.BeginAnimation(TranslateTransform.XProperty,
                new System.Windows.Media.Animation.DoubleAnimation(SwapShift, 0, SwapDuration));
        }
        catch
        {
            // If the animation throws, the fallback leaves the element fully visible and in place
            // rather than stuck at opacity 0.
            element.Opacity = 1;
            shift.X = 0;
        }
    }

    /// <summary>
    /// The active page-switch filter, as a Pulse token. Defaults to "foryou".
    /// Changed by a pill click, <see cref="SelectFilter(string)"/> or
    /// <see cref="SetActivePill(string)"/>.
    /// </summary>
    public string ActiveFilterToken { get; private set; } = "foryou";

    /// <summary>
    /// The address-box text changed (typing, clear). The arg is the raw text,
    /// never null.
    /// </summary>
    public event EventHandler<string>? SearchTextChanged;

    // Key events forwarded from the inner UrlBox as plain .NET events.
    public event EventHandler<int>? HighlightMoveRequested;
    public event EventHandler<PulseHeaderEnterEventArgs>? EnterPressed;
    public event EventHandler? DismissRequested;

    private void OnUrlBoxTextChanged(object sender, TextChangedEventArgs e)
    {
        // The null fallback keeps the promise that handlers never receive null.
        SearchTextChanged?.Invoke(this, UrlBox.Text ?? string.Empty);
    }

    private void UrlClear_Click(object sender, RoutedEventArgs e)
    {
        UrlBox.Text = string.Empty;
        // Focus goes back to the box so the user can type again at once. This also raises
        // SearchBoxRefocused through GotKeyboardFocus.
        UrlBox.Focus();
    }

    private void OnUrlBoxPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape, Return and the two arrows are intercepted here at preview
        // tunnel and re-raised as public events, so the host doesn't have to
        // subscribe to PreviewKeyDown on the inner TextBox. Return is only
        // marked handled when the host says so. Tab isn't trapped here.
        switch (e.Key)
        {
            case Key.Down:
                // +1 means move the highlight down and -1 means move it up. Both keys are always
                // handled so the TextBox caret doesn't move.
                HighlightMoveRequested?.Invoke(this, +1);
                e.Handled = true;
                break;
            case Key.Up:
                HighlightMoveRequested?.Invoke(this, -1);
                e.Handled = true;
                break;
            case Key.Return:
            {
                // A new args object is made for each press. If no handler is attached, Handled
                // stays false and the TextBox gets the key as usual.
                var args = new PulseHeaderEnterEventArgs();
                EnterPressed?.Invoke(this, args);
                if (args.Handled) e.Handled = true;
                break;
            }
            case Key.Escape:
                // Escape is swallowed even when no one listens, so it never reaches the TextBox or
                // its parents.
                DismissRequested?.Invoke(this, EventArgs.Empty);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Fires when the address box is clicked anywhere on <see cref="UrlBarBorder"/>
    /// (except the clear button) or when the inner UrlBox gets keyboard focus.
    /// Both paths are needed because the TextBox handles its own mouse events.
    ///
    /// Raised on a later dispatcher pass at Input priority rather than
    /// synchronously, so focus has settled before the host reacts.
    /// </summary>
    public event EventHandler? SearchBoxRefocused;

    private void UrlBarBorder_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Clicking the clear button is excluded so that clearing is not reported as a refocus.
        if (IsWithinClearButton(e.OriginalSource as DependencyObject)) return;
        RaiseSearchBoxRefocusedDeferred();
    }

    private void UrlBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        => RaiseSearchBoxRefocusedDeferred();

    private void RaiseSearchBoxRefocusedDeferred()
    {
        // Deferring the call also merges nothing. A click that gives focus can raise the event
        // twice: once from GotKeyboardFocus and once from the mouse-up.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Exceptions from handlers are swallowed here so a fault in the host cannot escape
            // from the dispatcher callback.
            try { SearchBoxRefocused?.Invoke(this, EventArgs.Empty); } catch { }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    private bool IsWithinClearButton(DependencyObject? source)
    {
        try
        {
            if (UrlClearButton == null || source == null) return false;
            // The loop walks up the visual tree from the clicked element. The clear button's
            // template parts count as the button.
            for (var cursor = source; cursor != null; cursor = VisualTreeHelper.GetParent(cursor))
                if (ReferenceEquals(cursor, UrlClearButton)) return true;
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Raised when a pill is clicked or a filter is selected from code. The arg
    /// carries the previous and the new filter token; the host owns the actual
    /// query, this element only tracks its active token and reports the change.
    /// A routed event rather than an Action delegate.
    /// </summary>
    public event RoutedPropertyChangedEventHandler<string> FilterChanged
    {
        add => AddHandler(FilterChangedEvent, value);
        remove => RemoveHandler(FilterChangedEvent, value);
    }

    /// <summary>
    /// Bubble routing lets any ancestor listen through AddHandler without holding a reference to
    /// this bar.
    /// </summary>
    public static readonly RoutedEvent FilterChangedEvent =
        EventManager.RegisterRoutedEvent(nameof(FilterChanged),
            RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<string>),
            typeof(PulseHeaderBar));

    private void Pill_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button pill) return;
        // A pill with no Tag, or a Tag that is not a string, does nothing.
        var token = pill.Tag as string ?? string.Empty;
        if (token.Length == 0) return;

        var previous = ActiveFilterToken;
        SetActivePill(token);
        // The event is raised even when the clicked pill is already active, so previous and new
        // can be equal.
        RaiseEvent(new RoutedPropertyChangedEventArgs<string>(previous, token, FilterChangedEvent));
    }

    /// <summary>
    /// Selects a filter from code and raises <see cref="FilterChanged"/> just as a
    /// pill click does. An empty or null token is ignored.
    /// </summary>
    public void SelectFilter(string token)
    {
        // Null and empty tokens are dropped before any state change, unlike SetActivePill, which
        // accepts them.
        var target = token ?? string.Empty;
        if (target.Length == 0) return;

        var previous = ActiveFilterToken;
        SetActivePill(target);
        RaiseEvent(new RoutedPropertyChangedEventArgs<string>(previous, target, FilterChangedEvent));
    }

    /// <summary>
    /// Sets which token reads as the current page switch. Raises no event; use it
    /// from code-behind for a token that didn't come from a click. Pass an empty
    /// string to clear it.
    /// </summary>
    public void SetActivePill(string token)
    {
        // A null token is stored as empty, so ActiveFilterToken is never null.
        ActiveFilterToken = token ?? string.Empty;
    }

    /// <summary>
    /// Re-labels the first pill with a localized label. The default XAML value
    /// remains the fallback when the label is blank.
    /// </summary>
    public void SetFirstPillLabel(string label)
    {
        if (!string.IsNullOrWhiteSpace(label)) PillForYou.Content = label;
    }

    /// <summary>
    /// Raised when the button that copies the current browser address is clicked.
    /// </summary>
    public event EventHandler? CopyAddressRequested;

    private void UrlCopy_Click(object sender, RoutedEventArgs e)
    {
        CopyAddressRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised when the address-bar Share button is pressed.
    /// </summary>
    public event EventHandler? ShareAddressRequested;

    /// <summary>Wires the Share button to the host event.</summary>
    private void WireShareButton()
    {
        try
        {
            if (UrlShareBtn == null) return;
            // The Share control is driven through its Command, not a Click handler. Any failure to
            // wire it leaves Share doing nothing rather than breaking construction.
            UrlShareBtn.Command = new EvmeRen.Commands.RelayCommand(_ => ShareAddressRequested?.Invoke(this, EventArgs.Empty));
        }
        catch { }
    }

    /// <summary>
    /// Raised when the header wishlist button is clicked.
    /// </summary>
    public event EventHandler? WishlistRequested;

    /// <summary>
    /// Raised when the Reset Layout button is pressed.
    /// </summary>
    public event EventHandler? ResetLayoutRequested;

    private void HeaderWishlist_Click(object sender, RoutedEventArgs e)
    {
        WishlistRequested?.Invoke(this, EventArgs.Empty);
    }

    private void ResetLayoutBtn_Click(object sender, RoutedEventArgs e)
    {
        ResetLayoutRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Toggles the Reset Layout button's enabled state. The button stays
    /// visible and only dims while disabled, so the row doesn't reshuffle.
    /// </summary>
    public void SetResetLayoutEnabled(bool enabled)
    {
        try
        {
            if (ResetLayoutBtn != null) ResetLayoutBtn.IsEnabled = enabled;
        }
        catch { }
    }

    /// <summary>
    /// Updates the page theme button's glyph and tooltip to describe the switch
    /// a click will make.
    /// </summary>
    public void UpdatePageThemeButton()
    {
        try
        {
            if (PageThemeIcon == null || PageThemeBtn == null) return;
            var light = PulseThemeManager.IsLight;
            // The glyph shows the mode a click will switch to, not the current mode.
            PageThemeIcon.Text = light ? "\uE708" : "\uE706"; // moon / sun
            PageThemeBtn.ToolTip = light
                ? LocalizationManager.Instance["Switch this page to dark"]
                : LocalizationManager.Instance["Switch this page to light"];
        }
        catch { }
    }

    private void PageTheme_Click(object sender, RoutedEventArgs e)
    {
        // The state is toggled first, so the button update reads the new IsLight value.
        PulseThemeManager.Toggle();
        UpdatePageThemeButton();
    }

    /// <summary>
    /// Wishlist-toggle event from a search-dropdown row's inline wishlist button.
    /// The arg is the row the button belongs to.
    /// </summary>
    public event EventHandler<PulseSearchRow>? RowWishlistToggleRequested;

    // The row button's DataContext is the PulseSearchRow itself, so the click
    // handler reads it from the sender and forwards it as the model.
    private void RowWishlist_Click(object sender, RoutedEventArgs e)
    {
        // Clicks whose DataContext is not a PulseSearchRow are ignored. Handlers always receive a
        // non-null row.
        if (sender is Button btn && btn.DataContext is PulseSearchRow row)
            RowWishlistToggleRequested?.Invoke(this, row);
    }
}
