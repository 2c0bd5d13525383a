/*
 * Runs a looping card carousel where the five-second DispatcherTimer and the arrow and dot
 * handlers all lead into GoTo. GoTo fades the card layer out, swaps the current card, then slides
 * and fades it back in. _index and _animating are the shared state, and while _animating is set,
 * further requests are dropped, so only one transition runs at a time. FeatureCard supplies the
 * cards and looks up their title and body by key on each read, so a language change only has to
 * make every card re-announce those texts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

using System.Collections.ObjectModel;
using System.ComponentModel;

using EvmeRenSetup.Localization;

namespace EvmeRenSetup.Controls;

/// <summary>
/// A feature showcase showing one card at a time. The left/right arrows at the
/// container edges page through the cards; the dots under them jump directly,
/// with the active dot marked by a white border. Switching cards cross-fades and
/// slides in. Auto-advances every five seconds; manual navigation resets the timer.
/// </summary>
public partial class FeatureShowcase : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Each tick calls Advance(+1); the timer runs between Loaded and Unloaded and is restarted on
    /// every user navigation.
    /// </summary>
    private readonly DispatcherTimer _auto;
    private int _index;
    /// <summary>
    /// Set from the start of fade-out until fade-in completes; GoTo ignores every target while it
    /// is set.
    /// </summary>
    private bool _animating;

    /// <summary>Currently shown card, exposed for binding.</summary>
    private FeatureCard _current = null!;
    public FeatureCard Current { get => _current; private set { _current = value; OnChanged(nameof(Current)); } }

    /// <summary>All cards, in display order. Built from the single ordered list.</summary>
    public ObservableCollection<FeatureCard> Cards { get; } = FeatureCard.BuildAll();

    public FeatureShowcase()
    {
        InitializeComponent();
        _index = 0;
        // The field is set directly, so the first card appears without a transition; an empty
        // Cards would throw here.
        _current = Cards[0];
        Cards[0].IsCurrent = true;

        _auto = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5.0) };
        _auto.Tick += (_, _) => Advance(+1, userInitiated: false);
        Loaded += (_, _) => _auto.Start();
        Unloaded += (_, _) => _auto.Stop();



        InstallerLoc.Instance.PropertyChanged += OnLocChanged;
    }

    private void OnLocChanged(object? sender, PropertyChangedEventArgs e)
    {
        foreach (var c in Cards) c.RefreshText();
    }

    private void Prev_Click(object sender, RoutedEventArgs e) => Advance(-1, userInitiated: true);
    private void Next_Click(object sender, RoutedEventArgs e) => Advance(+1, userInitiated: true);

    private void Dot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is FeatureCard card)
        {
            // Direction comes from comparing indices, so a dot jump never wraps: card 2 to 9
            // slides forward, and 9 to 2 slides backward.
            int target = Cards.IndexOf(card);
            if (target >= 0 && target != _index)
                GoTo(target, target > _index ? +1 : -1, userInitiated: true);
        }
    }

    /// <summary>Step one card forward (+1) or backward (-1), wrapping, with animation.</summary>
    private void Advance(int direction, bool userInitiated)
    {
        // Adding Count before the second modulo keeps negative steps in range: with 16 cards,
        // index 0 and -1 give ((-1 % 16) + 16) % 16 = 15, and index 15 with +1 gives 0.
        int target = ((_index + direction) % Cards.Count + Cards.Count) % Cards.Count;
        GoTo(target, direction, userInitiated);
    }

    private void GoTo(int target, int direction, bool userInitiated)
    {
        // The restart comes before the guard, so a click that is ignored mid-animation still
        // delays the next auto-advance by a full five seconds.
        if (userInitiated) RestartAuto();
        if (target == _index || _animating) return;
        _animating = true;

        bool fwd = direction >= 0;
        double slide = fwd ? 34 : -34;

        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150)) { EasingFunction = _easeOut };
        fadeOut.Completed += (_, _) =>
        {
            // _index still holds the old card here, because _animating blocks any other change
            // during fade-out.
            Cards[_index].IsCurrent = false;
            _index = target;
            Cards[_index].IsCurrent = true;
            Current = Cards[_index];

            CardSlide.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(slide, 0, TimeSpan.FromMilliseconds(420)) { EasingFunction = _easeOut });
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300)) { EasingFunction = _easeOut };
            // The flag clears after the 300 ms fade-in, so a new transition can start while the
            // 420 ms slide is still running.
            fadeIn.Completed += (_, _) => _animating = false;
            CardLayer.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        };
        CardLayer.BeginAnimation(UIElement.OpacityProperty, fadeOut);
    }

    private readonly CubicEase _easeOut = new() { EasingMode = EasingMode.EaseOut };

    private void RestartAuto()
    {
        // Calling Stop and then Start resets the countdown, so the next tick comes five seconds
        // after this call.
        try { _auto.Stop(); _auto.Start(); } catch { }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnChanged(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>One friendly feature card: an icon glyph, a title, and a short description.</summary>
public sealed class FeatureCard : INotifyPropertyChanged
{
    public FeatureCard(string glyph, string titleKey, string bodyKey)
    {
        Glyph = glyph;
        TitleKey = titleKey;
        BodyKey = bodyKey;
    }

    public string Glyph { get; }
    public string TitleKey { get; }
    public string BodyKey { get; }
    /// <summary>
    /// Evaluated through InstallerLoc.T on every read, so it follows the current language without
    /// storing text.
    /// </summary>
    public string Title => InstallerLoc.T(TitleKey);
    public string Body => InstallerLoc.T(BodyKey);

    private bool _isCurrent;
    /// <summary>
    /// Raises only on a real change; GoTo turns it off on the old card and on for the new one.
    /// </summary>
    public bool IsCurrent { get => _isCurrent; set { if (_isCurrent == value) return; _isCurrent = value; Raise(nameof(IsCurrent)); } }

    public void RefreshText() { Raise(nameof(Title)); Raise(nameof(Body)); }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    /// <summary>Builds an icon glyph string from its code point.</summary>
    private static string G(int codepoint) => char.ConvertFromUtf32(codepoint);

    /// <summary>
    /// Builds a new collection on each call; list order is display order, and the first entry is
    /// shown at startup.
    /// </summary>
    public static ObservableCollection<FeatureCard> BuildAll() => new()
    {
        new(G(0xE930), "Feature1_Title",  "Feature1_Body"),
        new(G(0xE70B), "Feature2_Title",  "Feature2_Body"),
        new(G(0xE8FD), "Feature3_Title",  "Feature3_Body"),
        new(G(0xE7FC), "Feature4_Title",  "Feature4_Body"),
        new(G(0xE916), "Feature5_Title",  "Feature5_Body"),
        new(G(0xE714), "Feature6_Title",  "Feature6_Body"),
        new(G(0xE91B), "Feature7_Title",  "Feature7_Body"),
        new(G(0xE909), "Feature8_Title",  "Feature8_Body"),
        new(G(0xE734), "Feature9_Title",  "Feature9_Body"),
        new(G(0xE787), "Feature10_Title", "Feature10_Body"),
        new(G(0xE71B), "Feature11_Title", "Feature11_Body"),
        new(G(0xE740), "Feature12_Title", "Feature12_Body"),
        new(G(0xE74E), "Feature13_Title", "Feature13_Body"),
        new(G(0xE72D), "Feature14_Title", "Feature14_Body"),
        new(G(0xE81C), "Feature15_Title", "Feature15_Body"),
        new(G(0xE790), "Feature16_Title", "Feature16_Body"),
    };
}
