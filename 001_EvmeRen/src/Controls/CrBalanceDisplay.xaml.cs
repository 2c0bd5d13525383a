using System;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Animations;
using EvmeRen.Services.Economy;

namespace EvmeRen.Controls;

/// <summary>
/// Drop-in, animated, privacy-aware CR balance display. Binds to the SHARED
/// <see cref="CrBalanceHub.Instance"/> singleton — a new instance immediately shows the current
/// balance (no spin from zero) and animates on every hub change.
/// <para>
/// Composition: the value text is the long-lived <see cref="NumberTicker"/> (Suffix defaults to
/// <c>" CR"</c>). When <c>MaskWhenPrivate</c> is on and the account is private
/// (<see cref="AccountPreferences.PrivacyActive"/>) it swaps to the
/// <c>•••</c> mask. ShowDelta: on a non-zero change the existing
/// <c>CrDeltaFloater</c> floats the delta at the display ON TOP (additive: the ticker still
/// animates the jump itself, the floater only adds the floating number alongside it).
/// </para>
/// </summary>
public partial class CrBalanceDisplay : UserControl
{
    /// <summary>
    /// A null default lets Loaded tell "never set" from an explicit value and apply the " CR"
    /// fallback there.
    /// </summary>
    public static readonly DependencyProperty SuffixProperty = DependencyProperty.Register(
        nameof(Suffix), typeof(string), typeof(CrBalanceDisplay),
        new PropertyMetadata(null, OnSuffixChanged));

    public static readonly DependencyProperty ShowDeltaProperty = DependencyProperty.Register(
        nameof(ShowDelta), typeof(bool), typeof(CrBalanceDisplay), new PropertyMetadata(true));

    public static readonly DependencyProperty MaskWhenPrivateProperty = DependencyProperty.Register(
        nameof(MaskWhenPrivate), typeof(bool), typeof(CrBalanceDisplay),
        new PropertyMetadata(false, OnMaskWhenPrivateChanged));

    public string Suffix { get => (string)GetValue(SuffixProperty); set => SetValue(SuffixProperty, value); }

    public bool ShowDelta { get => (bool)GetValue(ShowDeltaProperty); set => SetValue(ShowDeltaProperty, value); }

    public bool MaskWhenPrivate
    {
        get => (bool)GetValue(MaskWhenPrivateProperty);
        set => SetValue(MaskWhenPrivateProperty, value);
    }

    private CrBalanceHub _hub;
    private bool _subscribed;
    private bool _prefsHooked;
    private bool _availableHooked;

    public CrBalanceDisplay()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private static void OnSuffixChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Changes before the template exists are skipped; OnLoaded copies Suffix onto the ticker
        // once it is built.
        if (d is CrBalanceDisplay c && c.Ticker != null) c.Ticker.Suffix = e.NewValue as string ?? string.Empty;
    }

    private static void OnMaskWhenPrivateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as CrBalanceDisplay)?.ApplyMask();
    }

    // ---------- lifecycle ----------

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // An unset Suffix falls back to " CR"; an explicit empty string is kept, so no suffix
        // shows.
        if (Ticker != null) Ticker.Suffix = Suffix ?? " CR";
        Subscribe();
        Paint();
        ApplyMask();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => Unsubscribe();

    private void Subscribe()
    {
        // The preferences hook is independent of the hub, so privacy masking works even while the
        // hub is still missing.
        if (!_prefsHooked) { AccountPreferences.Changed += OnPrefsChanged; _prefsHooked = true; }
        if (_subscribed) return;
        // A null Instance means the hub has not been created yet; wiring is deferred to its
        // Available announcement.
        _hub = CrBalanceHub.Instance;
        if (_hub == null)
        {
            // Balance hub not yet created. Listen once for its Available announcement and wire
            // then, instead of polling.
            if (!_availableHooked) { CrBalanceHub.Available += OnHubAvailable; _availableHooked = true; }
            return;
        }
        _hub.Changed += OnBalanceChanged;
        _subscribed = true;
    }

    private void OnHubAvailable()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Available may fire on a background thread; re-enter on the UI thread before touching the
        // ticker.
        if (dispatcher != null && !dispatcher.CheckAccess()) { dispatcher.BeginInvoke(new Action(OnHubAvailable)); return; }
        // One-shot: detach first so a second announcement cannot subscribe twice.
        if (_availableHooked) { try { CrBalanceHub.Available -= OnHubAvailable; } catch { } _availableHooked = false; }
        Subscribe();
        Paint();
    }

    /// <summary>
    /// Each hook is undone only if it was made, so a repeated Unloaded is harmless and a later
    /// Loaded rewires cleanly.
    /// </summary>
    private void Unsubscribe()
    {
        if (_subscribed && _hub != null)
        {
            try { _hub.Changed -= OnBalanceChanged; } catch { }
            _subscribed = false;
        }
        if (_prefsHooked) { try { AccountPreferences.Changed -= OnPrefsChanged; } catch { } _prefsHooked = false; }
        if (_availableHooked) { try { CrBalanceHub.Available -= OnHubAvailable; } catch { } _availableHooked = false; }
    }

    private void OnPrefsChanged()
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.BeginInvoke(new Action(ApplyMask));
        else ApplyMask();
    }

    // ---------- state application ----------

    /// <summary>Seed the ticker from the current hub value (no animation).</summary>
    private void Paint()
    {
        if (Ticker == null) return;
        // Late wire: the display may bind before the hub is ever created. Re-attempt the lazy
        // bind here so the next Paint/Loaded picks up a hub created since Subscribe last ran.
        if (_hub == null) Subscribe();
        // Until the hub is ready the ticker shows its loading state and keeps whatever value it
        // had.
        bool ready = _hub?.Ready ?? false;
        Ticker.Ready = ready;
        if (ready) Ticker.Value = _hub.Balance;
    }

    /// <summary>Masked branch: swap Visibility (no reparenting — safe under repeated apply).</summary>
    private void ApplyMask()
    {
        if (Ticker == null || MaskText == null) return;
        // Masking needs both the opt-in property and an active privacy preference; either one off
        // shows the value.
        bool masked = MaskWhenPrivate && AccountPreferences.PrivacyActive;
        MaskText.Visibility = masked ? Visibility.Visible : Visibility.Collapsed;
        Ticker.Visibility = masked ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnBalanceChanged(CrBalanceHub.Change change)
    {
        if (Ticker == null) return;
        // The hub may flip Ready true after this display bound. Mirror that so the ticker stops
        // reading as a loading skeleton.
        Ticker.Ready = change.Ready;
        // Balance and delta are ignored while not ready, so no jump or floater is shown from a
        // placeholder value.
        if (!change.Ready) return;
        Ticker.Value = change.Balance;
        if (!ShowDelta || change.Delta == 0) return;
        // The floater is skipped for a display that is off screen or not loaded, where it would
        // float at a hidden spot.
        if (!IsLoaded || !VisualTreeFinder.IsOnScreen(this)) return;
        // Privacy suppresses the floater even when MaskWhenPrivate is off, so no amount leaks as a
        // floating number.
        if (AccountPreferences.PrivacyActive) return;
        // Additive: floater rides on top of the ticker's own motion.
        CrDeltaFloater.Show(this, change.Delta, FontSize);
    }
}
