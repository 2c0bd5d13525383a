using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Controls.Speedrun;

/// <summary>In-app stream-event alert: a Twitch-/YouTube-branded slide-down toast
/// (new follower, subscriber, bits, raid, member, Super Chat). Overlapping alerts
/// are queued and shown one after another.
/// <para>
/// The card is tinted with the platform's accent: the logo medallion's border and
/// glow, the soft background glow, and a lightened headline colour.
/// </para></summary>
public partial class StreamAlertToast : UserControl
{
    // Headline uses a lightened accent; medallion and glow use the accent itself.
    private static readonly Color TwitchAccent    = Color.FromRgb(0x91, 0x46, 0xFF);
    /// <summary>
    /// The headline colours below are these accents blended 35% toward white, e.g. Twitch 0x91 →
    /// 0x91 + 0.35 × (0xFF − 0x91) ≈ 0xC4.
    /// </summary>
    private static readonly Color YouTubeAccent   = Color.FromRgb(0xFF, 0x00, 0x33);
    private static readonly Color TwitchHeadline  = Color.FromRgb(0xc4, 0xa5, 0xff); // lighten(.35)
    private static readonly Color YouTubeHeadline = Color.FromRgb(0xff, 0x8a, 0x9c); // lighten(.35)

    private readonly Queue<StreamAlertInfo> _queue = new();
    private readonly System.Windows.Threading.DispatcherTimer _hold = new()
    { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// True from the first ShowNext until the queue drains; while it is set, Enqueue only queues.
    /// </summary>
    private bool _showing;

    public StreamAlertToast()
    {
        InitializeComponent();
        // The timer is one-shot: it stops itself so PlayOut runs once per alert.
        _hold.Tick += (_, __) => { _hold.Stop(); PlayOut(); };
    }

    /// <summary>Queue (or immediately show) an alert.</summary>
    public void Enqueue(StreamAlertInfo info)
    {
        // A null alert is dropped instead of entering the queue.
        if (info == null) return;
        _queue.Enqueue(info);
        // If a toast is already on screen, this one waits until the fade-out of the current one
        // completes.
        if (!_showing) ShowNext();
    }

    private void ShowNext()
    {
        // An empty queue ends the cycle: the flag clears and the control collapses so it takes no
        // space.
        if (_queue.Count == 0) { _showing = false; Visibility = Visibility.Collapsed; return; }
        _showing = true;
        Apply(_queue.Dequeue());
        Visibility = Visibility.Visible;
        PlayIn();
        // Restart the 5s hold so a queued alert also gets its own
        // full window rather than inheriting the leftover timer.
        _hold.Stop();
        // Hold starts together with the slide-in, so the card stays fully visible for about 4.6s
        // of the 5s.
        _hold.Start();
    }

    // ---- content / theming -----------------------------------------------------

    private static bool IsYouTube(StreamAlertKind k) =>
        k == StreamAlertKind.SuperChat || k == StreamAlertKind.Member;

    private void Apply(StreamAlertInfo info)
    {
        // Only SuperChat and Member count as YouTube; every other kind, including unknown ones, is
        // styled as Twitch.
        bool yt = IsYouTube(info.Kind);
        Color accent = yt ? YouTubeAccent : TwitchAccent;

        Headline.Text = HeadlineFor(info.Kind);
        // A blank name falls back to the localized "Someone" so the name line never renders empty.
        NameText.Text = string.IsNullOrWhiteSpace(info.Name) ? Tr("Someone") : info.Name;
        DetailText.Text = info.Detail ?? "";
        // A blank detail collapses its line so the card shrinks instead of leaving a gap.
        DetailText.Visibility = string.IsNullOrWhiteSpace(info.Detail)
            ? Visibility.Collapsed : Visibility.Visible;

        Headline.Foreground = new SolidColorBrush(yt ? YouTubeHeadline : TwitchHeadline);
        IconDisc.BorderBrush = new SolidColorBrush(accent);
        IconGlow.Color = accent;

        BrandLogo.Brand = yt ? "youtube" : "twitch";
        // Alpha steps 90 → 32 → 0 fade the glow from the icon side out to the card edge.
        GlowInner.Color = Color.FromArgb(90, accent.R, accent.G, accent.B);
        GlowMid.Color   = Color.FromArgb(32, accent.R, accent.G, accent.B);
        GlowOuter.Color = Color.FromArgb(0, accent.R, accent.G, accent.B);
    }

    private static string HeadlineFor(StreamAlertKind k) => k switch
    {
        StreamAlertKind.Follow   => Tr("NEW FOLLOWER"),
        StreamAlertKind.Sub      => Tr("NEW SUBSCRIBER"),
        StreamAlertKind.Bits     => Tr("BITS CHEERED"),
        StreamAlertKind.Raid     => Tr("INCOMING RAID"),
        StreamAlertKind.Member   => Tr("NEW MEMBER"),
        _                        => Tr("SUPER CHAT"),
    };

    /// <summary>Localized text for a key.</summary>
    private static string Tr(string key) => LocalizationManager.Instance[key];

    // ---- motion ----------------------------------------------------------------

    private void PlayIn()
    {
        // Slide -44 -> 0 over 420ms ease-out, opacity 0 -> 1 over 300ms.
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
        var slide = new DoubleAnimation(-44, 0, TimeSpan.FromSeconds(0.42)) { EasingFunction = ease };
        var fade = new DoubleAnimation(0, 1, TimeSpan.FromSeconds(0.30));
        SlideT.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
        Card.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    private void PlayOut()
    {
        var ease = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };
        var slide = new DoubleAnimation(0, -44, TimeSpan.FromSeconds(0.36)) { EasingFunction = ease };
        // The fade starts 60ms late and ends at 360ms, together with the slide.
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromSeconds(0.30)) { BeginTime = TimeSpan.FromSeconds(0.06) };
        // The next alert is shown only after the fade ends, so two cards never overlap.
        fade.Completed += (_, __) => ShowNext();
        SlideT.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, slide);
        Card.BeginAnimation(UIElement.OpacityProperty, fade);
    }
}
