/*
 * Shows an explainer overlay whose Proceed and link-platforms buttons are either released at once
 * or held behind a one-second countdown timer. Each tick lowers the remaining count and rewrites
 * the Proceed label until it reaches zero. At zero the timer is stopped and the buttons are
 * released. Both button clicks stop the timer before raising their event, and Teardown lets a host
 * stop it too.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace EvmeRen.Controls.Onboarding;

public partial class WhyLinkPlatformsOverlay : UserControl
{
    private const int CountdownSeconds = 10;
    private DispatcherTimer? _timer;
    private int _remaining;

    public event EventHandler? ProceedRequested;
    public event EventHandler? LinkPlatformsRequested;

    public WhyLinkPlatformsOverlay(bool withCountdown)
    {
        InitializeComponent();

        if (withCountdown)
        {
            // The label reads (10) straight away, then 9 down to 1 on later ticks; the tenth tick
            // brings _remaining to 0 and ReleaseButtons replaces the label.
            _remaining = CountdownSeconds;
            ProceedButton.IsEnabled = false;
            LinkPlatformsButton.Visibility = Visibility.Collapsed;
            UpdateCountdownText();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += OnTick;
            _timer.Start();
        }
        else
        {
            ReleaseButtons();
        }

        Loaded += (_, _) =>
        {
            // A failed Focus call is swallowed so the overlay still appears.
            try { Focus(); } catch { }
        };

        // Eat Enter so it doesn't trigger anything here — this is a passive explainer, not a
        // text input. Staying focusable keeps keyboard nav sane.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) e.Handled = true;
        };
    }

    private void OnTick(object? sender, EventArgs e)
    {
        _remaining--;
        if (_remaining <= 0)
        {
            StopTimer();
            ReleaseButtons();
        }
        else
        {
            UpdateCountdownText();
        }
    }

    private void UpdateCountdownText()
    {
        var fmt = Helpers.Localization.LocalizationManager.Tr("PROCEED WITHOUT LINKING ({0})");
        // An empty or null lookup falls back to the untranslated format; a format that rejects the
        // argument falls back to plain concatenation.
        if (string.IsNullOrEmpty(fmt)) fmt = "PROCEED WITHOUT LINKING ({0})";
        try { ProceedButton.Content = string.Format(fmt, _remaining); }
        catch { ProceedButton.Content = "PROCEED WITHOUT LINKING (" + _remaining + ")"; }
    }

    private void ReleaseButtons()
    {
        ProceedButton.IsEnabled = true;
        ProceedButton.Content = Helpers.Localization.LocalizationManager.Tr("PROCEED WITHOUT LINKING");
        LinkPlatformsButton.Visibility = Visibility.Visible;
    }

    private void StopTimer()
    {
        try
        {
            if (_timer != null)
            {
                _timer.Stop();
                // Detaching and nulling the timer makes repeat calls no-ops, so clicks and
                // Teardown can each call StopTimer.
                _timer.Tick -= OnTick;
                _timer = null;
            }
        }
        catch { }
    }

    private void Proceed_Click(object sender, RoutedEventArgs e)
    {
        // Ignores a click that arrives while the countdown still has the button disabled.
        if (!ProceedButton.IsEnabled) return;
        StopTimer();
        ProceedRequested?.Invoke(this, EventArgs.Empty);
    }

    private void LinkPlatforms_Click(object sender, RoutedEventArgs e)
    {
        StopTimer();
        LinkPlatformsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void LinkingSafeFaq_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://help.example/faq#linking-safe",
                UseShellExecute = true,
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch { /* no browser installed / not reachable — overlay stays up, user reads the inline text */ }
    }

    /// <summary>External caller (onboarding controller) uses this to stop the timer when the user
    /// leaves the overlay via a path we don't otherwise see.</summary>
    public void Teardown()
    {
        StopTimer();
    }
}
