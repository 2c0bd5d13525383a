using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using EvmeRen.Models.Rig;
using EvmeRen.Services.Rig;
using EvmeRen.Services.Server;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls.Rig;

public partial class BenchmarkOverlay : UserControl
{
    // ---- opening and dissolving the panel ----

    private bool _previousTopmost;
    private bool _closing;
    private int _dissolveGen;

    // the dissolve: the panel breaks up into small tiles that scatter one by one
    private const int TileStaggerMs = 380;
    private const double TileSizePixels = 58.0;

    // the opening: the panel slams down with a small bounce, and the display behind it blurs
    private const double EntranceDropPixels = 80.0;
    private const double EntranceScaleFrom = 1.32;
    private const int EntranceTravelMs = 150;
    private int _entranceWarmupFrames;

    // what the card says once it's effectively finished. The dynamic parts (the
    // score delta, the comparison lines) are localized; this records which of
    // those lines is on show so they can be redrawn when the user switches
    // language instead of staying frozen in the old one.
    private enum ResultCaptionKind { StillStands, SinceLastRun, FirstResult }
    private ResultCaptionKind _resultCaptionKind = ResultCaptionKind.FirstResult;
    private long _resultGainValue;
    private long _resultFinalScore;
    private bool _resultCountingUp;
    private long _lastShownRank;
    private void ApplyBackdropBlur(bool on)
    {
        try
        {
            var host = OverlayHost.ResolveHost();
            if (host == null) return;
            foreach (UIElement child in host.Children)
            {
                try
                {
                    // The overlay itself is skipped, so the panel being shown never blurs itself.
                    if (ReferenceEquals(child, this)) continue;
                    if (!on)
                    {
                        child.Effect = null;
                        child.CacheMode = null;
                        continue;
                    }
                    // Only children visible right now are blurred. Turning the blur off still
                    // clears every child, including ones that were hidden.
                    if (child.Visibility != Visibility.Visible) continue;
                    child.Effect = new BlurEffect
                    {
                        Radius = 9,
                        KernelType = KernelType.Gaussian,
                        RenderingBias = RenderingBias.Performance
                    };
                    // A cached layer at half scale keeps the blur from re-rendering the backdrop
                    // at full resolution every frame.
                    child.CacheMode = new BitmapCache { RenderAtScale = 0.5 };
                }
                catch { /* one layer the blur can't take stays sharp */ }
            }
        }
        catch { }
    }

    // Keep the main window on top while the benchmark runs.
    private void SetForegroundLock(bool on)
    {
        try
        {
            var win = Application.Current?.MainWindow;
            if (win == null) return;
            if (on)
            {
                // The previous Topmost value is saved only when the lock is turned on. Turning it
                // off twice restores that same saved value.
                _previousTopmost = win.Topmost;
                // A minimized window cannot be brought forward, so it is restored first.
                if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
                win.Activate();
                win.Topmost = true;
            }
            else
            {
                win.Topmost = _previousTopmost;
            }
        }
        catch { }
    }

    // The animated backdrop is one of the most expensive things on the screen. While a
    // benchmark overlay is up it would compete with the test for the GPU and skew the
    // scores, so it's collapsed until the overlay closes.
    private static void SetAuroraActive(bool active)
    {
        try
        {
            if (Application.Current?.MainWindow is not MainWindow mw) return;
            if (mw.AppAnimatedBackground is not { } aurora) return;
            aurora.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        }
        catch { }
    }

    // ---- lifecycle: the user hides it; it dissolves, then raises Closed so the host removes it ----

    public void Hide()
    {
        // A second Hide during the dissolve is ignored until FinishClose clears the flag.
        if (_closing) return;
        _closing = true;
        try
        {
            CancelEntranceWarmup();
            // The render loop is stopped before the dissolve so that per-frame writes stop
            // competing with the tile animations.
            StopRendering();
            _running = false;
            // Cancelling the token is what stops the running benchmark. _running is cleared here
            // too, but OnStartClick's finally block also clears it.
            try { _runCts?.Cancel(); } catch { }
            ApplyBackdropBlur(false);
            SetForegroundLock(false);
            _ = DissolveAndCloseAsync();
        }
        catch { FinishClose(); }
    }

    // The panel shatters into tiles that fan out and fall away one after another, while the
    // scrim fades out behind it. If no tiles could be built, the panel slides away instead.
    private async Task DissolveAndCloseAsync()
    {
        int gen = _dissolveGen;
        try
        {
            if (BuildDissolveTiles() > 0)
            {
                Animate(CardContent, UIElement.OpacityProperty, 1, 0, 300);
                // The 470 ms wait lets the content fade and most tiles cover the card before its
                // real background is removed. The last tile is fully opaque at 380 + 60 ms.
                await Task.Delay(470);
                if (gen != _dissolveGen) return;
                // the real card gives way to the tiles
                Card.Background = Brushes.Transparent;
                Card.BorderThickness = new Thickness(0);
                await Task.Delay(60);
                if (gen != _dissolveGen) return;
                Animate(Scrim, UIElement.OpacityProperty, 1, 0, 340);
                await Task.Delay(360);
                if (gen != _dissolveGen) return;
            }
            else
            {
                SlideAwayAndClose();
                return;
            }
        }
        catch { }
        // This also runs when a tile step throws, so Closed is always raised on the tile path.
        if (gen != _dissolveGen) return;
        FinishClose();
    }

    // Tiles cover the card's shape. Each one sinks and shrinks while it fades, in a fixed
    // shuffled order spread across roughly 380ms, seeded so every run dissolves the same
    // way. All motion is compositor-side (opacity and transforms), so it's smooth even
    // while the benchmark's heavy work is still running.
    private int BuildDissolveTiles()
    {
        try
        {
            double w = CardStack.ActualWidth, h = CardStack.ActualHeight;
            // A card that is not laid out, or is under 40 px either way, gets the slide-away close
            // instead.
            if (w < 40 || h < 40) return 0;

            DissolveLayer.Children.Clear();
            DissolveLayer.Width = w;
            DissolveLayer.Height = h;
            // The clip matches the card's 13 px corner radius, so the square tiles do not poke out
            // at the corners.
            DissolveLayer.Clip = new RectangleGeometry(new Rect(0, 0, w, h), 13, 13);
            DissolveLayer.Visibility = Visibility.Visible;

            // For example, a 760 x 520 card gives 14 x 9 = 126 tiles. Partial tiles at the edges
            // are cut off by the clip.
            int cols = (int)Math.Ceiling(w / TileSizePixels), rows = (int)Math.Ceiling(h / TileSizePixels);
            int count = cols * rows;
            // More than 600 tiles gives up on the dissolve and falls back to sliding the panel
            // away.
            if (count <= 0 || count > 600) return 0;

            var tileBrush = new SolidColorBrush(Color.FromRgb(12, 12, 12));
            tileBrush.Freeze();

            var order = new int[count];
            for (int i = 0; i < count; i++) order[i] = i;
            // A fixed seed makes every dissolve use the same order. The loop below is a
            // Fisher-Yates shuffle.
            var rng = new Random(4242);
            for (int i = count - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }

            for (int k = 0; k < count; k++)
            {
                int cell = order[k];
                // Each tile starts in order of its shuffled position, spread across 380 ms. For
                // example, the middle tile starts at 190 ms.
                double delay = TileStaggerMs * ((double)k / count);

                var tileScale = new ScaleTransform(1, 1);
                var tileSlide = new TranslateTransform();
                var tileXform = new TransformGroup();
                tileXform.Children.Add(tileScale);
                tileXform.Children.Add(tileSlide);

                var tile = new Rectangle
                {
                    Width = TileSizePixels + 1, Height = TileSizePixels + 1,
                    Fill = tileBrush, Opacity = 0,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    RenderTransform = tileXform
                };
                Canvas.SetLeft(tile, (cell % cols) * TileSizePixels);
                Canvas.SetTop(tile, (cell / cols) * TileSizePixels);
                DissolveLayer.Children.Add(tile);

                // fade up to cover the panel, hold while it's whole, then let go
                // (eased in, so each tile accelerates away)
                var fade = new DoubleAnimationUsingKeyFrames();
                fade.KeyFrames.Add(Linear(0, delay));
                fade.KeyFrames.Add(Linear(1, delay + 60));
                fade.KeyFrames.Add(Linear(1, delay + 150));
                fade.KeyFrames.Add(EaseIn(0, delay + 430));
                tile.BeginAnimation(UIElement.OpacityProperty, fade);

                // the whole tile sinks and shrinks, not just a corner of it
                var shrink = new DoubleAnimationUsingKeyFrames();
                shrink.KeyFrames.Add(Linear(1, delay + 150));
                shrink.KeyFrames.Add(EaseIn(0, delay + 430));
                tileScale.BeginAnimation(ScaleTransform.ScaleXProperty, shrink);
                tileScale.BeginAnimation(ScaleTransform.ScaleYProperty, shrink);

                var drop = new DoubleAnimationUsingKeyFrames();
                drop.KeyFrames.Add(Linear(0, delay + 150));
                drop.KeyFrames.Add(EaseIn(34, delay + 430));
                tileSlide.BeginAnimation(TranslateTransform.YProperty, drop);
            }
            return count;
        }
        catch { return 0; }
    }

    private static LinearDoubleKeyFrame Linear(double value, double atMillis) =>
        new LinearDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(atMillis)));

    private static EasingDoubleKeyFrame EaseIn(double value, double atMillis) =>
        new EasingDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(atMillis)))
        { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };

    // Fallback close when there are no tiles: slide down and fade out
    private void SlideAwayAndClose()
    {
        try
        {
            // The drop distance reuses the 150 value of EntranceTravelMs as a pixel distance.
            var slide = new DoubleAnimation { To = EntranceTravelMs, Duration = TimeSpan.FromMilliseconds(190), EasingFunction = new QuarticEase { EasingMode = EasingMode.EaseIn } };
            CardSlide.BeginAnimation(TranslateTransform.YProperty, slide);
            Animate(Card, UIElement.OpacityProperty, 1, 0, 190);
            var fade = new DoubleAnimation { To = 0, BeginTime = TimeSpan.FromMilliseconds(90), Duration = TimeSpan.FromMilliseconds(150) };
            // Closing is tied to the scrim fade, which ends at 90 + 150 = 240 ms and is the last
            // of these animations to finish.
            fade.Completed += (_, __) => FinishClose();
            Scrim.BeginAnimation(UIElement.OpacityProperty, fade);
        }
        catch { FinishClose(); }
    }

    private void FinishClose()
    {
        try
        {
            Visibility = Visibility.Collapsed;
            DissolveLayer.Visibility = Visibility.Collapsed;
            DissolveLayer.Children.Clear();
            ApplyBackdropBlur(false);
            SetAuroraActive(true);
            RestoreCardChrome();
        }
        catch { }
        // The flag is cleared before Closed is raised, so a handler that reopens the panel is not
        // blocked.
        _closing = false;
        _dissolveGen++;
        try { Closed?.Invoke(this, EventArgs.Empty); } catch { }
    }

    // the dissolve strips the card's background and border and fades its content;
    // put the chrome back to its XAML values
    private void RestoreCardChrome()
    {
        try
        {
            var panelBg = new SolidColorBrush(Color.FromRgb(12, 12, 12));
            panelBg.Freeze();
            Card.Background = panelBg;
            Card.BorderThickness = new Thickness(1);
            ClearAnim(CardContent, UIElement.OpacityProperty);
            CardContent.Opacity = 1;
        }
        catch { }
    }

    // ---- opening: the machine slams down ----

    public void Present()
    {
        try
        {
            if (_running) return; // a run is already in progress
            // A dissolve that is still running is cut short with FinishClose, which also raises
            // Closed right away.
            if (_closing) FinishClose(); // a dissolve still in flight gets cut short so re-open sees a clean panel

            Visibility = Visibility.Visible;
            ResetToPrompt();

            Animate(Scrim, UIElement.OpacityProperty, 0, 1, EntranceTravelMs);
            // start hidden and off position so there's no blank first frame
            Card.Opacity = 0;
            CardSlide.Y = -EntranceDropPixels;
            // The card is set to its starting offset and scale before the first frame, so it
            // cannot flash at rest before dropping in.
            CardScale.ScaleX = CardScale.ScaleY = EntranceScaleFrom;
            SetAuroraActive(false);
            ApplyBackdropBlur(true);

            QueueEntrance();
        }
        catch { }
    }

    // The slam starts only after the panel has been composited for a couple of frames
    // with the card still invisible, so the entrance doesn't begin on the frame that
    // first lays out the full-screen card.
    private void QueueEntrance()
    {
        // The handler is detached first, so repeated calls never attach it twice.
        CancelEntranceWarmup();
        _entranceWarmupFrames = 2;
        CompositionTarget.Rendering += OnEntranceWarmup;
    }

    private void CancelEntranceWarmup()
    {
        try { CompositionTarget.Rendering -= OnEntranceWarmup; } catch { }
        _entranceWarmupFrames = 0;
    }

    private void OnEntranceWarmup(object? sender, EventArgs e)
    {
        // The slam starts on the second Rendering tick after it is queued.
        if (--_entranceWarmupFrames > 0) return;
        CancelEntranceWarmup();
        StartEntrance();
    }

    private void StartEntrance()
    {
        try
        {
            Card.Opacity = 1;
            // The card is cached at 1.4x while it scales down from 1.32x, so its text stays sharp
            // during the drop.
            try { Card.CacheMode = new BitmapCache { RenderAtScale = 1.4 }; } catch { }
            var ease = new QuarticEase { EasingMode = EasingMode.EaseIn };
            var scale = new DoubleAnimation { From = EntranceScaleFrom, To = 1, Duration = TimeSpan.FromMilliseconds(EntranceTravelMs), EasingFunction = ease };
            var slide = new DoubleAnimation { From = -EntranceDropPixels, To = 0, Duration = TimeSpan.FromMilliseconds(EntranceTravelMs), EasingFunction = ease };
            slide.Completed += (_, __) =>
            {
                // if the panel dissolved or closed before this landed, the card is no
                // longer shown; drop the layer cache and skip the impact
                if (_closing || Visibility != Visibility.Visible)
                {
                    ReleaseCardCache();
                    return;
                }
                PlayImpact();
                _ = ReleaseCardCacheSoonAsync();
            };
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
            CardSlide.BeginAnimation(TranslateTransform.YProperty, slide);
        }
        catch { }
    }

    // once the entrance and its impact have settled, drop the bitmap cache the card
    // was animated with so it renders live again
    private async Task ReleaseCardCacheSoonAsync()
    {
        // The 420 ms wait outlasts the impact's longest part, the 320 ms ring.
        try { await Task.Delay(420); } catch { }
        ReleaseCardCache();
    }

    private void ReleaseCardCache()
    {
        try { Card.CacheMode = null; } catch { }
    }

    private void PlayImpact()
    {
        try
        {
            // over-squash then settle, so the panel reads as landing rather than simply appearing
            var flatten = new DoubleAnimationUsingKeyFrames();
            // The height squashes to 0.912 while the width swells to 1.068, then both settle back
            // to 1 by 155 ms.
            flatten.KeyFrames.Add(Key(0.912, 45));
            flatten.KeyFrames.Add(Key(1.018, 95));
            flatten.KeyFrames.Add(Key(1.0, 155));
            var flatten2 = new DoubleAnimationUsingKeyFrames();
            flatten2.KeyFrames.Add(Key(1.068, 45));
            flatten2.KeyFrames.Add(Key(0.988, 95));
            flatten2.KeyFrames.Add(Key(1.0, 155));
            // These keyframes replace the entrance scale animation, picking up from its final
            // value of 1.
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, flatten);
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, flatten2);

            // a short damped shimmy, down first
            var yShake = new DoubleAnimationUsingKeyFrames();
            yShake.KeyFrames.Add(Key(15, 30));
            yShake.KeyFrames.Add(Key(-9.5, 62));
            yShake.KeyFrames.Add(Key(5, 92));
            yShake.KeyFrames.Add(Key(-2, 120));
            yShake.KeyFrames.Add(Key(0, EntranceTravelMs));
            var xShake = new DoubleAnimationUsingKeyFrames();
            xShake.KeyFrames.Add(Key(-6.5, 30));
            xShake.KeyFrames.Add(Key(4.5, 62));
            xShake.KeyFrames.Add(Key(-2, 92));
            xShake.KeyFrames.Add(Key(0, 130));
            CardShake.BeginAnimation(TranslateTransform.YProperty, yShake);
            CardShake.BeginAnimation(TranslateTransform.XProperty, xShake);

            // a white smudge that goes as fast as it comes
            var flash = new DoubleAnimationUsingKeyFrames();
            flash.KeyFrames.Add(Key(0.75, 40));
            flash.KeyFrames.Add(Key(0, 260));
            ImpactFlash.BeginAnimation(UIElement.OpacityProperty, flash);

            // an expanding ring out from the card's edge
            Animate(ImpactRing, UIElement.OpacityProperty, 0.85, 0, 300);
            var ring = new DoubleAnimation { From = 1, To = 1.09, Duration = TimeSpan.FromMilliseconds(320), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            ImpactRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, ring);
            ImpactRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, ring);
        }
        catch { }
    }

    // ---- running the benchmark ----

    // the result card: the delta against the previous run (or why there is none), then
    // the standing score counting up
    private async Task ShowResultAsync(long score, long? gain, bool beatRecord)
    {
        PhaseText.Text = Tr("FINISHED");
        Dot1.Opacity = Dot2.Opacity = Dot3.Opacity = 0.25;
        TitleText.Text = Tr("BENCHMARK COMPLETE");
        SubtitleText.Text = Tr("This is what your machine measured");

        // When a previous result exists and was not beaten, the delta number is hidden and only
        // the caption shows. Its gain would be zero here anyway.
        if (!beatRecord && gain.HasValue)
        {
            ReadoutValue.Visibility = Visibility.Collapsed;
            // The cached readout text is cleared so that the next frame compares against empty
            // text and writes the readout again.
            _lastReadoutText = "";
            ReadoutUnit.Text = Tr("YOUR BEST STILL STANDS");
            _resultCaptionKind = ResultCaptionKind.StillStands;
        }
        else if (gain.HasValue)
        {
            long g = gain.Value;
            _resultGainValue = g;
            // The sign is added by hand, because the "#,0" format only writes a minus. For
            // example, 1500 becomes "+1,500" and -20 becomes "-20".
            _lastReadoutText = (g >= 0 ? "+" : "") + g.ToString("#,0");
            ReadoutValue.Text = _lastReadoutText;
            ReadoutValue.Visibility = Visibility.Visible;
            _resultCaptionKind = ResultCaptionKind.SinceLastRun;
            ReadoutValue.FontSize = 50;
            ReadoutValue.FontFamily = new FontFamily("Segoe UI");
            ReadoutValue.Foreground = new SolidColorBrush(Color.FromRgb(124, 255, 176));
            ReadoutUnit.Text = Tr("SINCE YOUR LAST RUN");
        }
        else
        {
            ReadoutValue.Visibility = Visibility.Collapsed;
            _lastReadoutText = "";
            ReadoutUnit.Text = Tr("FIRST RESULT");
            _resultCaptionKind = ResultCaptionKind.FirstResult;
        }
        ReadoutUnit.Foreground = new SolidColorBrush(Color.FromRgb(78, 142, 104));

        Animate(StatusPanel, UIElement.OpacityProperty, 1, 0, 200);
        await Task.Delay(210);
        StatusPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Visibility = Visibility.Visible;
        Animate(ResultPanel, UIElement.OpacityProperty, 0, 1, 260);
        DoneRow.Visibility = Visibility.Visible;
        Animate(DoneRow, UIElement.OpacityProperty, 0, 1, 260);

        // A negative score shows as 0.
        long finalScore = score < 0 ? 0 : score;
        _resultFinalScore = finalScore;
        // While this flag is set, a language change leaves the score text to this loop instead of
        // overwriting it mid-count.
        _resultCountingUp = true;
        var sw = Stopwatch.StartNew();
        // The count-up runs for 900 ms with an ease-out cubic curve. At t = 0.5 it already shows
        // 87.5% of the score.
        while (sw.ElapsedMilliseconds < 900)
        {
            double t = sw.ElapsedMilliseconds / 900.0;
            double eased = 1 - Math.Pow(1 - t, 3);
            ResultScore.Text = Math.Round(finalScore * eased).ToString("#,0");
            await Task.Delay(16);
        }
        // The exact score is written after the loop, because the last frame inside it can stop
        // short of 100%.
        ResultScore.Text = finalScore.ToString("#,0");
        _resultCountingUp = false;
    }

    // the leaderboard rank drops in under the readout and lands with a small bounce
    public void ShowRank(long rank)
    {
        try
        {
            // A rank of zero or less means none was found, and nothing is shown.
            if (rank <= 0) return;
            _lastShownRank = rank;
            RankLine.Text = string.Format(Tr("{0} ON BEST PC"), "#" + rank.ToString("#,0"));
            RankLine.Visibility = Visibility.Visible;
            // Earlier animations are cleared first, because a held animation value would otherwise
            // override the properties set below.
            ClearAnim(RankLine, UIElement.OpacityProperty);
            RankLineSlide.BeginAnimation(TranslateTransform.YProperty, null);
            RankLineScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            RankLineScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            RankLine.Opacity = 1;

            var ease = new QuarticEase { EasingMode = EasingMode.EaseIn };
            var scale = new DoubleAnimation { From = 2, To = 1, Duration = TimeSpan.FromMilliseconds(105), EasingFunction = ease };
            var slide = new DoubleAnimation { From = -40, To = 0, Duration = TimeSpan.FromMilliseconds(105), EasingFunction = ease };
            // The squash and bounce start only once the drop lands, which chains the landing after
            // the fall.
            slide.Completed += (_, __) =>
            {
                try
                {
                    var squashY = new DoubleAnimationUsingKeyFrames();
                    squashY.KeyFrames.Add(Key(0.84, 32));
                    squashY.KeyFrames.Add(Key(1.03, 82));
                    squashY.KeyFrames.Add(Key(1.0, 142));
                    var squashX = new DoubleAnimationUsingKeyFrames();
                    squashX.KeyFrames.Add(Key(1.16, 32));
                    squashX.KeyFrames.Add(Key(0.982, 82));
                    squashX.KeyFrames.Add(Key(1.0, 142));
                    RankLineScale.BeginAnimation(ScaleTransform.ScaleYProperty, squashY);
                    RankLineScale.BeginAnimation(ScaleTransform.ScaleXProperty, squashX);

                    var bounce = new DoubleAnimationUsingKeyFrames();
                    bounce.KeyFrames.Add(Key(7, 24));
                    bounce.KeyFrames.Add(Key(-4, 52));
                    bounce.KeyFrames.Add(Key(1.5, 80));
                    bounce.KeyFrames.Add(Key(0, 110));
                    RankLineSlide.BeginAnimation(TranslateTransform.YProperty, bounce);
                }
                catch { }
            };
            Animate(RankLine, UIElement.OpacityProperty, 0, 1, 55);
            RankLineScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            RankLineScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
            RankLineSlide.BeginAnimation(TranslateTransform.YProperty, slide);
        }
        catch { }
    }

    // a percentile badge slams in beside the gauge, squashes, bounces and flashes
    private void SlamBadge(UIElement panel, TextBlock value, TranslateTransform slide, ScaleTransform scale,
                           TextBlock label, UIElement flashLayer, string phaseName, double topPercent)
    {
        try
        {
            label.Text = phaseName;
            // The percent is formatted with one decimal. For example, 3.14 gives "TOP 3.1%".
            value.Text = string.Format(Tr("TOP {0}%"), topPercent.ToString("0.0"));
            // Earlier animations are cleared first, so a badge shown again starts from rest.
            ClearAnim(panel, UIElement.OpacityProperty);
            ClearAnim(flashLayer, UIElement.OpacityProperty);
            slide.BeginAnimation(TranslateTransform.YProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            panel.Opacity = 1;
            flashLayer.Opacity = 0;

            var ease = new QuarticEase { EasingMode = EasingMode.EaseIn };
            var grow = new DoubleAnimation { From = 1.75, To = 1, Duration = TimeSpan.FromMilliseconds(100), EasingFunction = ease };
            var drop = new DoubleAnimation { From = -46, To = 0, Duration = TimeSpan.FromMilliseconds(100), EasingFunction = ease };
            drop.Completed += (_, __) =>
            {
                try
                {
                    var squashY = new DoubleAnimationUsingKeyFrames();
                    squashY.KeyFrames.Add(Key(0.86, 35));
                    squashY.KeyFrames.Add(Key(1.025, 85));
                    squashY.KeyFrames.Add(Key(1.0, 145));
                    var squashX = new DoubleAnimationUsingKeyFrames();
                    squashX.KeyFrames.Add(Key(1.13, 35));
                    squashX.KeyFrames.Add(Key(0.985, 85));
                    squashX.KeyFrames.Add(Key(1.0, 145));
                    scale.BeginAnimation(ScaleTransform.ScaleYProperty, squashY);
                    scale.BeginAnimation(ScaleTransform.ScaleXProperty, squashX);

                    var bounce = new DoubleAnimationUsingKeyFrames();
                    bounce.KeyFrames.Add(Key(8, 26));
                    bounce.KeyFrames.Add(Key(-4.5, 55));
                    bounce.KeyFrames.Add(Key(1.5, 82));
                    bounce.KeyFrames.Add(Key(0, 112));
                    slide.BeginAnimation(TranslateTransform.YProperty, bounce);

                    var flash = new DoubleAnimationUsingKeyFrames();
                    flash.KeyFrames.Add(Key(0.75, 35));
                    flash.KeyFrames.Add(Key(0, 240));
                    flashLayer.BeginAnimation(UIElement.OpacityProperty, flash);
                }
                catch { }
            };
            Animate(panel, UIElement.OpacityProperty, 0, 1, 55);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, grow);
            slide.BeginAnimation(TranslateTransform.YProperty, drop);
        }
        catch { }
    }

    private void ApplyLocalizedResultText()
    {
        try
        {
            PhaseText.Text = Tr("FINISHED");
            TitleText.Text = Tr("BENCHMARK COMPLETE");
            SubtitleText.Text = Tr("This is what your machine measured");

            switch (_resultCaptionKind)
            {
                case ResultCaptionKind.StillStands:
                    ReadoutUnit.Text = Tr("YOUR BEST STILL STANDS");
                    break;
                case ResultCaptionKind.SinceLastRun:
                    ReadoutUnit.Text = Tr("SINCE YOUR LAST RUN");
                    // if the number roll already settled, redraw the delta; a live
                    // count-up writes its own text on the next frame
                    if (!_resultCountingUp)
                    {
                        var d = (_resultGainValue >= 0 ? "+" : "") + _resultGainValue.ToString("#,0");
                        _lastReadoutText = d;
                        ReadoutValue.Text = d;
                    }
                    break;
                case ResultCaptionKind.FirstResult:
                    ReadoutUnit.Text = Tr("FIRST RESULT");
                    break;
            }

            if (!_resultCountingUp) ResultScore.Text = _resultFinalScore.ToString("#,0");

            // a rank line already on show is redrawn in the new language
            if (RankLine is not null && RankLine.Visibility == Visibility.Visible && _lastShownRank > 0)
            {
                RankLine.Text = string.Format(Tr("{0} ON BEST PC"), "#" + _lastShownRank.ToString("#,0"));
            }

            RelabelShownBadges();
        }
        catch { }
    }

    private async void OnStartClick(object sender, RoutedEventArgs e)
    {
        if (_running) return;
        _running = true;
        try
        {
            ApplyBackdropBlur(false);
            SetAuroraActive(false);
            SetForegroundLock(true);

            Animate(ButtonRow, UIElement.OpacityProperty, 1, 0, 160);
            Animate(AdvicePanel, UIElement.OpacityProperty, 1, 0, 160);
            await Task.Delay(170);
            ButtonRow.Visibility = Visibility.Collapsed;
            AdvicePanel.Visibility = Visibility.Collapsed;

            TitleText.Text = Tr("GET READY");
            SubtitleText.Text = Tr("Starting in a moment");

            // the setup runs while the countdown plays, so nobody waits on it
            _specs = null;
            _newBench = null;
            _previousBench = null;
            // The specs and the stored result are gathered off the UI thread while the countdown
            // plays, so the countdown is not held up by them.
            var prepare = Task.Run(async () =>
            {
                // the stored result is what this run's score is compared against
                var previous = await RigBenchmarkService.PeekCachedAsync();
                var specs = new SystemSpecsService().GatherRig();
                return (previous, specs);
            });
            // The countdown takes about 4.35 s: five steps of 640 + 230 ms.
            await RunCountdownAsync();

            try
            {
                var (previous, specs) = await prepare;
                _previousBench = previous;
                _specs = specs;
            }
            catch { /* the countdown will have run regardless; _specs stays null */ }

            if (_closing || Visibility != Visibility.Visible) return;

            TitleText.Text = Tr("BENCHMARKING YOUR PC");
            SubtitleText.Text = Tr("Leave the PC alone until this finishes");

            StatusPanel.Visibility = Visibility.Visible;
            Animate(StatusPanel, UIElement.OpacityProperty, 0, 1, 220);

            await RunAllPhasesAsync();
            // The topmost lock is lifted as soon as the measuring ends, before the result and rank
            // animations. The finally block lifts it again if an exception skips this line.
            SetForegroundLock(false);

            // score both results once every phase is done; the delta is what this run is judged by
            long newScore = ScoreWith(_specs!, _newBench!);
            bool hadPrevious = _previousBench is not null && _previousBench.IsUsable;
            long previousScore = hadPrevious ? ScoreWith(_specs!, _previousBench!) : 0;
            // the card shows whichever score stands: the new one only if it beats the stored one
            bool beatRecord = !hadPrevious || newScore > previousScore;
            long standingScore = beatRecord ? newScore : previousScore;
            // The gain is zero when the record was not beaten, because the standing score is then
            // the previous score. It is null only when there was no previous result.
            long? gain = hadPrevious ? standingScore - previousScore : null;

            // Publishing starts before the result card animates, so the upload and leaderboard
            // polling overlap the roughly 1.1 s of result animation.
            var publish = PublishAsync();
            await ShowResultAsync(standingScore, gain, beatRecord);
            long rank = 0;
            try { rank = await publish; } catch { }
            // A rank that arrives after the panel started closing is not shown.
            if (rank > 0 && !_closing)
            {
                await Task.Delay(140);
                ShowRank(rank);
            }
        }
        catch { }
        finally
        {
            SetForegroundLock(false);
            // _running is cleared only here, so Present ignores reopen requests until the whole
            // run, including rank polling, has finished.
            _running = false;
        }
    }

    private async Task RunCountdownAsync()
    {
        CountdownText.Visibility = Visibility.Visible;
        for (int n = 5; n >= 1; n--)
        {
            CountdownText.Text = n.ToString();
            Animate(CountdownText, UIElement.OpacityProperty, 0, 1, 130);
            AnimateBack(CountdownScale, ScaleTransform.ScaleXProperty, 1.55, 1, 420);
            AnimateBack(CountdownScale, ScaleTransform.ScaleYProperty, 1.55, 1, 420);
            await Task.Delay(640);
            Animate(CountdownText, UIElement.OpacityProperty, 1, 0, 220);
            await Task.Delay(230);
        }
        CountdownText.Visibility = Visibility.Collapsed;
    }

    // ---- the three phases, Games -> Processor -> Memory ----

    private sealed class Phase
    {
        public RigBenchStage Stage;
        public string NameKey = "";
        public string UnitKey = "";
        public double DialCeiling = 1;
        public Border Chip = null!;
        public TextBlock ChipText = null!;
        public int PassesTotal = 1;
        /// <summary>
        /// These are the live figures for one run. BuildPhases makes new ones each time.
        /// </summary>
        public double Live;
        public double Best;
        public int PassesDone;
        public bool Complete;
        public bool BadgeShown;
        /// <summary>
        /// -1 means no verdict yet. PendingTop and CompletedAtMs use the same -1 convention.
        /// </summary>
        public double TopPercent = -1;
        // the badge's verdict, parked here until its hold is up and it can be rendered
        public double PendingTop = -1;
        // when, on the run's own clock, this phase's last pass landed; the badge's hold
        // counts from here
        public long CompletedAtMs = -1;
    }

    private List<Phase> _phases = new();
    private int _phaseIndex = -1;
    private RigSpecs? _specs;
    private RigBenchmark? _previousBench;
    private CancellationTokenSource? _runCts;
    private Stopwatch? _runClock;

    // the freshly run benchmark; scored once the run completes
    private RigBenchmark? _newBench;

    // uploads the result, then polls the best-PC leaderboard until it shows this
    // run's score; returns the rank it found, or 0
    private async Task<long> PublishAsync()
    {
        try
        {
            double? ourSize = null;
            var client = App.Services?.GetService<SystemSpecsClient>();
            if (client is not null)
            {
                // A score is asked for only if a benchmark result exists and the panel is neither
                // closing nor cancelled.
                bool wantsScore = _newBench is not null && !_closing && !(_runCts?.IsCancellationRequested ?? false);
                ourSize = await client.UploadAndReadScoreAsync(wantsScore);
                // When the upload client exists but returns no value, no leaderboard lookup is
                // made.
                if (ourSize is null) return 0;
            }

            var lb = App.Services?.GetService<LeaderboardsClient>();
            if (lb is null) return 0;
            // The uploaded value is truncated to a whole number so it can be compared with the
            // board's own value.
            long wantValue = ourSize.HasValue ? (long)ourSize.Value : 0;
            long bestRank = 0;
            // The first check waits 700 ms, and each later one 2 s, so all eight tries span about
            // 14.7 s. Closing the panel ends the loop at the next check.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                await Task.Delay(attempt == 0 ? 700 : 2000);
                if (_closing) return 0;
                var board = await lb.FetchBoardAsync("best_rig", "all", "global", 10, null);
                var rk = board?.YourRank ?? 0;
                // The last positive rank seen is kept, so a run of misses still returns that rank
                // even if the board never catches up with this score.
                if (rk > 0) bestRank = rk;
                // Without a target value, whatever the first fetch reports is returned as it is,
                // including 0.
                if (wantValue <= 0) return rk;
                // The loop stops early once the board reports exactly this run's value, since the
                // rank then reflects this run.
                if (board?.YourValue == wantValue) return rk;
            }
            return bestRank;
        }
        catch { return 0; }
    }

    private static long ScoreWith(RigSpecs specs, RigBenchmark bench) =>
        EvmeRen.Services.Rig.RigBenchmarkScorer.Score(specs, bench);

    // the website's standing for this phase, shown on its round badge once it arrives
    private async Task FetchStandingAsync(Phase phase)
    {
        try
        {
            var client = App.Services?.GetService<RigPercentileClient>();
            if (client is null) return;
            // Only the Graphics stage is sent as "gpu". Every other stage that reaches this point
            // is sent as "cpu".
            string metric = phase.Stage == RigBenchStage.Graphics ? "gpu" : "cpu";
            var standing = await client.FetchAsync(metric, phase.Best);
            if (standing.TopPercent is not { } top) return;
            // The close state and the shown flag are checked after the await, because the panel
            // may have closed or the badge may already be on screen by the time the answer
            // arrives.
            if (_closing || phase.BadgeShown) return;
            phase.TopPercent = top;
            phase.PendingTop = top;
            // while the render loop runs it releases the badge once its hold is up;
            // after the run has wrapped up nothing else will, so show it here
            if (!_rendering) TryShowPendingBadges(force: true);
        }
        catch { }
    }

    // releases any badge whose verdict is in once BadgeHoldMs has passed since its
    // phase finished; `force` skips the hold
    private const int BadgeHoldMs = 560;
    private void TryShowPendingBadges(bool force = false)
    {
        try
        {
            if (_closing) return;
            // the hold counts from when the badge's own phase finished
            long now = _runClock?.ElapsedMilliseconds ?? 0;
            for (int i = 0; i < _phases.Count; i++)
            {
                var phase = _phases[i];
                if (phase.BadgeShown || phase.PendingTop < 0 || phase.CompletedAtMs < 0) continue;
                // Without force, a badge waits until BadgeHoldMs (560 ms) has passed on the run
                // clock since its phase finished. For example, a phase done at 12,000 ms shows no
                // earlier than 12,560 ms.
                if (!force && now - phase.CompletedAtMs < BadgeHoldMs) continue;

                // The flag is set before the animation starts, so a later frame or a late fetch
                // never slams the same badge twice.
                phase.BadgeShown = true;
                // Graphics goes on the left badge. Any other phase goes on the right.
                if (phase.Stage == RigBenchStage.Graphics)
                    SlamBadge(LeftBadge, LeftBadgeValue, LeftBadgeSlide, LeftBadgeScale, LeftBadgeLabel, LeftBadgeFlash, Tr(phase.NameKey), phase.PendingTop);
                else
                    SlamBadge(RightBadge, RightBadgeValue, RightBadgeSlide, RightBadgeScale, RightBadgeLabel, RightBadgeFlash, Tr(phase.NameKey), phase.PendingTop);
            }
        }
        catch { }
    }

    private async Task RunAllPhasesAsync()
    {
        _phases = BuildPhases();
        _phaseIndex = 0;
        _runClock = Stopwatch.StartNew();
        // The first phase is entered before any progress arrives, so the chip and unit are already
        // lit when the gauge glow fades in.
        EnterPhase(_phases[0]);

        // now that there's something to look at, the gauge glow fades in and the
        // per-frame updates start
        Animate(GaugeGlow, UIElement.OpacityProperty, 0, 1, 400);
        StartRendering();

        var progress = new Progress<RigBenchProgress>(OnBenchProgress);

        // Any token source left from an earlier run is disposed before a new one is made. Hide
        // cancels whichever one is current.
        _runCts?.Dispose();
        _runCts = new CancellationTokenSource();
        try
        {
            _newBench = await RigBenchmarkRun.RunAsync(_specs!, progress, _runCts.Token);
        }
        catch { /* a cancelled or failed run still leaves the gauge where it last was */ }

        // let the last numbers sit for a beat before the result card replaces them
        await Task.Delay(900);
        StopRendering();

        // every badge whose verdict is already in shows now, hold or not
        TryShowPendingBadges(force: true);

        // The progress ring is forced to full even if the run was cancelled or failed partway.
        _donutValue = _donutTarget = 1;
        SetDonut(1);
    }

    private void OnBenchProgress(RigBenchProgress p)
    {
        try
        {
            if (p is null || _phases.Count == 0) return;

            // Progress is matched to a phase by its stage, not by arrival order. A report whose
            // stage has no phase is ignored.
            int idx = _phases.FindIndex(ph => ph.Stage == p.Stage);
            if (idx < 0) return;

            var phase = _phases[idx];
            // A zero or negative live value does not overwrite the last reading, and Best and
            // PassesDone only ever rise.
            if (p.Value > 0) phase.Live = p.Value;
            if (p.Best > phase.Best) phase.Best = p.Best;
            if (p.PassesDone > phase.PassesDone) phase.PassesDone = p.PassesDone;

            // move on to this phase the first time it reports anything
            if (idx != _phaseIndex && !phase.Complete)
            {
                _phaseIndex = idx;
                EnterPhase(phase);
            }

            if (!p.StageComplete) return;

            phase.Complete = true;
            phase.PassesDone = phase.PassesTotal;
            if (p.Best > 0) phase.Best = p.Best;
            // Once a phase completes, its readout settles on its best pass instead of the last one
            // measured.
            if (phase.Best > 0) phase.Live = phase.Best; // lock to the final best once the phase completes
            // The completion time is recorded before the standing is fetched, so the badge hold
            // counts from when the phase landed, not from when the website answered.
            phase.CompletedAtMs = _runClock?.ElapsedMilliseconds ?? 0;

            // the website's percentile badge, fired off as soon as this phase lands rather
            // than waiting for the whole run; TryShowPendingBadges shows it once the verdict
            // is in and its hold is up. Memory isn't percentile-scored, so no badge for it.
            if (phase.Stage != RigBenchStage.Memory && phase.Best > 0)
                _ = FetchStandingAsync(phase);
        }
        catch { }
    }

    private void EnterPhase(Phase p)
    {
        PhaseText.Text = Tr(p.NameKey);
        ReadoutUnit.Text = Tr(p.UnitKey);
        if (p.Chip is not null && p.ChipText is not null)
            SetStep(p.Chip, p.ChipText, true);

        // a fresh readout for each phase so no leftover number shows through
        _readoutValue = 0;
        _readoutTarget = 0;
        _lastReadoutText = "";
        ReadoutValue.Text = "0";
    }

    private List<Phase> BuildPhases() => new()
    {
        new Phase { NameKey = "GRAPHICS", UnitKey = "GB/s", Stage = RigBenchStage.Graphics,
                    Chip = StepGpu, ChipText = StepGpuText, DialCeiling = 1200, PassesTotal = 12 },
        new Phase { NameKey = "PROCESSOR", UnitKey = "M ops/s", Stage = RigBenchStage.Processor,
                    Chip = StepCpu, ChipText = StepCpuText, DialCeiling = 8000, PassesTotal = 15 },
        new Phase { NameKey = "MEMORY", UnitKey = "GB/s", Stage = RigBenchStage.Memory,
                    Chip = StepRam, ChipText = StepRamText, DialCeiling = 120, PassesTotal = 10 },
    };

    // keeps the UI moving between progress reports, once per rendered frame: the needle,
    // readout and progress ring ease toward their targets

    private void StartRendering()
    {
        if (_rendering) return;
        _rendering = true;
        CompositionTarget.Rendering += OnRender;
    }

    private void StopRendering()
    {
        if (!_rendering) return;
        _rendering = false;
        CompositionTarget.Rendering -= OnRender;
    }

    private void OnRender(object? sender, EventArgs e)
    {
        try
        {
            if (_phaseIndex >= 0 && _phaseIndex < _phases.Count)
            {
                var phase = _phases[_phaseIndex];
                // A phase that has reported no value yet leaves the previous targets in place, so
                // the needle holds still rather than dropping to zero.
                if (phase.Live > 0)
                {
                    // the needle is scaled to the phase's own ceiling, so every phase gets the full sweep
                    _needleTarget = phase.DialCeiling <= 0 ? 0 : Math.Max(0, Math.Min(1, phase.Live / phase.DialCeiling));
                    _readoutTarget = phase.Live;
                }

                int done = 0, total = 0;
                for (int i = 0; i < _phases.Count; i++)
                {
                    total += _phases[i].PassesTotal;
                    // Passes are capped per phase, so a report that overshoots its PassesTotal
                    // cannot push the ring past 100%.
                    done += Math.Min(_phases[i].PassesDone, _phases[i].PassesTotal);
                }
                _donutTarget = total <= 0 ? 0 : (double)done / total;

                PulseDots(_runClock?.ElapsedMilliseconds ?? 0);
            }

            // release any badge whose verdict is in and whose hold is up
            TryShowPendingBadges();

            // ease everything toward its target
            _needleValue += (_needleTarget - _needleValue) * 0.18;
            _readoutValue += (_readoutTarget - _readoutValue) * 0.18;
            _donutValue += (_donutTarget - _donutValue) * 0.18;

            SetNeedle(_needleValue);
            SetDonut(_donutValue);

            // only rewrite the strings when the rounded text would actually change,
            // otherwise the measure/arrange pass runs 60 times a second for nothing
            string txt = _readoutValue >= 100 ? Math.Round(_readoutValue).ToString("#,0") : _readoutValue.ToString("0.0");
            if (!string.Equals(txt, _lastReadoutText, StringComparison.Ordinal))
            {
                _lastReadoutText = txt;
                ReadoutValue.Text = txt;
            }

            // The glow runs from 0.25 opacity with the needle at rest up to 1 at full sweep.
            GaugeGlow.Opacity = 0.25 + _needleValue * 0.75;
        }
        catch { StopRendering(); }
    }

    private double _needleValue, _needleTarget;
    private double _readoutValue, _readoutTarget;
    private double _donutValue, _donutTarget;
    private bool _running;
    private bool _rendering;

    private string _lastReadoutText = "", _lastPercentText = "";

    // three dots that take turns lighting up, like a loading indicator
    private void PulseDots(long ms)
    {
        // Each dot is lit for 260 ms in turn, so a full cycle of three takes 780 ms. For example,
        // at 600 ms the step is 600 / 260 = 2, which lights Dot3.
        int which = (int)((ms / 260) % 3);
        Dot1.Opacity = which == 0 ? 1 : 0.25;
        Dot2.Opacity = which == 1 ? 1 : 0.25;
        Dot3.Opacity = which == 2 ? 1 : 0.25;
    }

    // A language change while the benchmark is under way: redraw the run's titles, the
    // current phase and any badges already shown in the new language.
    private void ApplyLocalizedRunText()
    {
        try
        {
            // The visible status panel is what marks a run in progress. Otherwise the run is taken
            // to be in its countdown.
            bool duringRun = StatusPanel is not null && StatusPanel.Visibility == Visibility.Visible;
            if (duringRun)
            {
                TitleText.Text = Tr("BENCHMARKING YOUR PC");
                SubtitleText.Text = Tr("Leave the PC alone until this finishes");
                if (_phaseIndex >= 0 && _phaseIndex < _phases.Count)
                {
                    var current = _phases[_phaseIndex];
                    PhaseText.Text = Tr(current.NameKey);
                    ReadoutUnit.Text = Tr(current.UnitKey);
                }
            }
            else
            {
                TitleText.Text = Tr("GET READY");
                SubtitleText.Text = Tr("Starting in a moment");
            }

            RelabelShownBadges();
        }
        catch { }
    }

    // Re-renders whatever percentile badge(s) the current run has already
    // revealed, straight into the active language, so none of them get left
    // frozen in the language they first appeared in.
    private void RelabelShownBadges()
    {
        foreach (var ph in _phases)
        {
            // A badge is relabelled only if it has actually been shown and has a percent.
            if (!ph.BadgeShown || ph.TopPercent < 0) continue;
            if (ph.Stage == RigBenchStage.Graphics)
            {
                LeftBadgeLabel.Text = Tr(ph.NameKey);
                LeftBadgeValue.Text = string.Format(Tr("TOP {0}%"), ph.TopPercent.ToString("0.0"));
            }
            else
            {
                RightBadgeLabel.Text = Tr(ph.NameKey);
                RightBadgeValue.Text = string.Format(Tr("TOP {0}%"), ph.TopPercent.ToString("0.0"));
            }
        }
    }

    /// <summary>Raised once the panel has fully dissolved, so the host can remove it from the visual tree.</summary>
    public event EventHandler? Closed;

    public BenchmarkOverlay()
    {
        InitializeComponent();
        GaugeFill.StrokeDashArray = _dialDash;
        DonutFill.StrokeDashArray = _donutDash;
        BuildTicks();
        WriteEstimatedDuration();
        LocalizationRefresh.OnLanguageChanged(this, ApplyLocalizedText);
    }

    // Every string this overlay writes in code gets redrawn here on a language
    // change: the idle prompt, the running benchmark, or the result while the
    // run is still wrapping up.
    private void ApplyLocalizedText()
    {
        try
        {
            // The prompt counts as showing only while the advice panel is visible and no run is
            // under way.
            bool atPrompt = AdvicePanel is not null && AdvicePanel.Visibility == Visibility.Visible && !_running;
            if (atPrompt)
            {
                TitleText.Text = Tr("BENCHMARK YOUR PC");
                SubtitleText.Text = Tr("Measure what this machine can really do");
                ReadoutUnit.Text = Tr("READY");
            }
            else if (_running)
            {
                // The result strings are redrawn only while _running is true. After the run
                // finishes, a language change leaves the result text as it is.
                if (ResultPanel is not null && ResultPanel.Visibility == Visibility.Visible)
                    ApplyLocalizedResultText();
                else
                    ApplyLocalizedRunText();
            }
            WriteEstimatedDuration();
        }
        catch { }
    }

    // routes the duration text through this control's own Tr, so a language
    // change redraws it rather than freezing it here - both on the prompt's
    // first show and after a switch
    private void WriteEstimatedDuration()
    {
        try
        {
            // Six seconds are added to the benchmark's own estimate before rounding to the nearest
            // five, with a floor of 5. For example, 42 + 6 = 48 rounds to 50.
            int total = RigBenchmarkRun.EstimatedSeconds + 6;
            int roundedToFive = (int)Math.Round(total / 5.0) * 5;
            if (roundedToFive < 5) roundedToFive = 5;
            AdviceDuration.Text = string.Format(
                Tr("Games, browsers, downloads, video calls and streaming software matter most. It takes about {0} seconds."),
                roundedToFive);
        }
        catch { }
    }

    // the dial's tick marks across the 270-degree sweep, every fifth one longer, thicker and a shade brighter
    private void BuildTicks()
    {
        try
        {
            var majorBrush = new SolidColorBrush(Color.FromRgb(58, 58, 58));
            var minorBrush = new SolidColorBrush(Color.FromRgb(34, 34, 34));
            majorBrush.Freeze();
            minorBrush.Freeze();
            // There are 25 ticks across the 270-degree sweep, one every 11.25 degrees. Ticks 0, 5,
            // 10, 15 and 20 are major, so the last tick at 24 is minor.
            const double start = -135, sweep = 270;
            for (int i = 0; i <= 24; i++)
            {
                double t = i / 24.0;
                bool major = i % 5 == 0;
                // Subtracting 90 degrees turns the needle angle, where 0 points straight up, into
                // the screen angle that cosine and sine expect, where 0 points right.
                double angle = (start + sweep * t - 90) * Math.PI / 180.0;
                // A major tick starts at radius 100 and a minor one at 108. Both end at 118 around
                // the 150,150 center.
                double outer = major ? 100 : 108;
                var tick = new Line
                {
                    X1 = 150 + Math.Cos(angle) * outer,
                    Y1 = 150 + Math.Sin(angle) * outer,
                    X2 = 150 + Math.Cos(angle) * 118,
                    Y2 = 150 + Math.Sin(angle) * 118,
                    StrokeThickness = major ? 2 : 1,
                    Stroke = major ? majorBrush : minorBrush,
                    SnapsToDevicePixels = true
                };
                TickLayer.Children.Add(tick);
            }
            // the ticks never change; cache them so the per-frame redraw covers only the moving parts
            TickLayer.CacheMode = new BitmapCache { RenderAtScale = 1 };
        }
        catch { }
    }

    // ---- back to the opening prompt ----

    private void ResetToPrompt()
    {
        ClearAnim(Scrim, UIElement.OpacityProperty);
        ClearAnim(Card, UIElement.OpacityProperty);
        ClearAnim(ButtonRow, UIElement.OpacityProperty);
        ClearAnim(AdvicePanel, UIElement.OpacityProperty);
        ClearAnim(StatusPanel, UIElement.OpacityProperty);
        ClearAnim(ResultPanel, UIElement.OpacityProperty);
        ClearAnim(DoneRow, UIElement.OpacityProperty);
        ClearAnim(CountdownText, UIElement.OpacityProperty);
        ClearAnim(GaugeGlow, UIElement.OpacityProperty);

        CountdownScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        CountdownScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

        CardSlide.BeginAnimation(TranslateTransform.YProperty, null);
        CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        CardShake.BeginAnimation(TranslateTransform.XProperty, null);
        CardShake.BeginAnimation(TranslateTransform.YProperty, null);
        CardSlide.Y = 0;
        CardShake.Y = CardShake.X = 0;
        CardScale.ScaleX = CardScale.ScaleY = 1;

        ClearAnim(ImpactFlash, UIElement.OpacityProperty);
        ClearAnim(ImpactRing, UIElement.OpacityProperty);
        ImpactRingScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        ImpactRingScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        ImpactFlash.Opacity = 0;
        ImpactRing.Opacity = 0;
        ImpactRingScale.ScaleX = ImpactRingScale.ScaleY = 1;

        DissolveLayer.Visibility = Visibility.Collapsed;
        DissolveLayer.Children.Clear();
        RestoreCardChrome();

        foreach (var badge in new[] { LeftBadge, RightBadge })
            ClearAnim(badge, UIElement.OpacityProperty);
        foreach (var slide in new[] { LeftBadgeSlide, RightBadgeSlide })
            slide.BeginAnimation(TranslateTransform.YProperty, null);
        foreach (var scale in new[] { LeftBadgeScale, RightBadgeScale })
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            scale.ScaleX = scale.ScaleY = 1;
        }
        foreach (var flash in new[] { LeftBadgeFlash, RightBadgeFlash })
        {
            ClearAnim(flash, UIElement.OpacityProperty);
            flash.Opacity = 0;
        }
        LeftBadge.Opacity = 0;
        RightBadge.Opacity = 0;
        LeftBadgeValue.Text = "";
        RightBadgeValue.Text = "";

        ClearAnim(RankLine, UIElement.OpacityProperty);
        RankLineSlide.BeginAnimation(TranslateTransform.YProperty, null);
        RankLineScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        RankLineScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        RankLineScale.ScaleX = RankLineScale.ScaleY = 1;
        RankLineSlide.Y = 0;
        RankLine.Opacity = 0;
        RankLine.Text = "";
        RankLine.Visibility = Visibility.Collapsed;

        // Both value and target are zeroed so the needle does not ease back from its old position.
        _needleTarget = _needleValue = 0;
        _readoutTarget = _readoutValue = 0;
        _donutTarget = _donutValue = 0;
        // -1 means no phase is current, which keeps the render loop from reading a phase from the
        // last run.
        _phaseIndex = -1;
        SetNeedle(0);
        SetDonut(0);

        TitleText.Text = Tr("BENCHMARK YOUR PC");
        SubtitleText.Text = Tr("Measure what this machine can really do");
        ReadoutValue.Text = "0";
        ReadoutUnit.Text = Tr("READY");

        AdvicePanel.Visibility = Visibility.Visible;
        AdvicePanel.Opacity = 1;
        StatusPanel.Visibility = Visibility.Collapsed;
        StatusPanel.Opacity = 0;
        ResultPanel.Visibility = Visibility.Collapsed;
        ResultPanel.Opacity = 0;
        ButtonRow.Visibility = Visibility.Visible;
        ButtonRow.Opacity = 1;
        DoneRow.Visibility = Visibility.Collapsed;
        DoneRow.Opacity = 0;

        CountdownText.Visibility = Visibility.Collapsed;
        CountdownText.Opacity = 0;
        CountdownScale.ScaleX = CountdownScale.ScaleY = 1;

        GaugeGlow.Opacity = 0;
        ResultScore.Text = "0";
        _lastReadoutText = "";
        _lastPercentText = "";

        ReadoutValue.Visibility = Visibility.Visible;
        ReadoutValue.FontSize = 40;
        // These undo what the result card changes on the readout.
        ReadoutValue.FontFamily = new FontFamily("Consolas");
        ReadoutValue.Foreground = new SolidColorBrush(Color.FromRgb(244, 255, 248));
        ReadoutUnit.Foreground = new SolidColorBrush(Color.FromRgb(94, 94, 94));

        SetStep(StepGpu, StepGpuText, false);
        SetStep(StepCpu, StepCpuText, false);
        SetStep(StepRam, StepRamText, false);
    }

    private void OnLaterClick(object sender, RoutedEventArgs e) => Hide();

    // ---- drawing ----

    // the dial ring is 62.83 dash units around; the fill covers up to 47.12 of them
    // (the 270-degree sweep) and the gap fills out the rest of the lap
    private const double DialFullCircleUnits = 62.83;
    /// <summary>
    /// 47.1225 is three quarters of 62.83, which matches the 270-degree sweep. It equals the dash
    /// in the XAML track's StrokeDashArray of 47.1225 and 15.7075.
    /// </summary>
    private const double DialArcUnits = 47.1225; // 270 degrees of the 62.83-unit ring
    /// <summary>
    /// This collection is changed in place every frame once it has been assigned to GaugeFill, so
    /// it must stay unfrozen.
    /// </summary>
    private readonly DoubleCollection _dialDash = new DoubleCollection { 0, DialFullCircleUnits };

    private void SetNeedle(double fraction)
    {
        double f = Math.Max(0, Math.Min(1, fraction));
        NeedleRotate.Angle = NeedleStartAngle + NeedleSweep * f;
        // Below 0.4% of the sweep the fill is hidden outright, so a near-zero dash never draws as
        // a stray cap on the ring.
        GaugeFill.Opacity = f < 0.004 ? 0 : 1;

        // the dash covers the same fraction of the sweep as the needle, the gap the rest of the ring
        _dialDash[0] = DialArcUnits * f;
        // The gap never drops to zero: at f = 1 the dash is 47.12 and the gap 15.71, and the 0.01
        // floor keeps the pair valid if the arc ever fills the whole ring.
        _dialDash[1] = Math.Max(0.01, DialFullCircleUnits - DialArcUnits * f);
    }

    // the needle sweeps 270 degrees, from -135 to +135
    private const double NeedleStartAngle = -135, NeedleSweep = 270;

    // the progress ring is 29.85 dash units around
    private const double DonutFullUnits = 29.85;
    /// <summary>
    /// Like the dial dash, this is changed in place on every donut update.
    /// </summary>
    private readonly DoubleCollection _donutDash = new DoubleCollection { 0, DonutFullUnits };

    private void SetDonut(double fraction)
    {
        double f = Math.Max(0, Math.Min(1, fraction));
        DonutFill.Opacity = f < 0.004 ? 0 : 1;
        _donutDash[0] = DonutFullUnits * f;
        // With the 0.01 floor the gap stays positive even at f = 1, where the dash is the full
        // 29.85 units.
        _donutDash[1] = Math.Max(0.01, DonutFullUnits - DonutFullUnits * f);

        // The label is rewritten only when the rounded percent changes, since this runs every
        // frame. For example, f = 0.437 gives "44%".
        string percent = Math.Round(f * 100).ToString("0") + "%";
        if (!string.Equals(percent, _lastPercentText, StringComparison.Ordinal))
        {
            _lastPercentText = percent;
            DonutPercent.Text = percent;
        }
    }

    private static void SetStep(Border chip, TextBlock text, bool active)
    {
        // New brushes are made on every call. This runs only when the phase changes or the panel
        // resets, not once per frame.
        chip.Background = new SolidColorBrush(active ? Color.FromRgb(8, 42, 22) : Color.FromRgb(18, 18, 18));
        chip.BorderBrush = new SolidColorBrush(active ? Color.FromRgb(0, 200, 83) : Color.FromRgb(35, 35, 35));
        text.Foreground = new SolidColorBrush(active ? Color.FromRgb(124, 255, 176) : Color.FromRgb(94, 94, 94));
    }

    // ---- small animation helpers ----

    private static void ClearAnim(UIElement target, DependencyProperty prop)
    {
        try { target.BeginAnimation(prop, null); } catch { }
    }

    // an eased-out keyframe for the shimmy
    private static EasingDoubleKeyFrame Key(double value, int atMillis) =>
        new EasingDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(atMillis)))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

    private static void Animate(UIElement target, DependencyProperty prop, double from, double to, int millis)
    {
        var a = new DoubleAnimation { From = from, To = to, Duration = TimeSpan.FromMilliseconds(millis), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        target.BeginAnimation(prop, a);
    }

    // overshoots past the target a little on the way
    private static void AnimateBack(Animatable target, DependencyProperty prop, double from, double to, int millis)
    {
        var a = new DoubleAnimation { From = from, To = to, Duration = TimeSpan.FromMilliseconds(millis), EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.35 } };
        target.BeginAnimation(prop, a);
    }

    private static string Tr(string english)
    {
        // An empty or missing translation, or a lookup failure, falls back to the English key.
        try { var s = EvmeRen.Helpers.Localization.LocalizationManager.Instance[english]; return string.IsNullOrEmpty(s) ? english : s; }
        catch { return english; }
    }
}
