/*
 * Shows a full-pane art backdrop for a game. ShowFor builds a key, asks GameArtCollagePicker for a
 * plan, decodes the planned images on ImageWorkQueue, then builds either one full-bleed image or a
 * mosaic of equal columns with gradient seams, and fades ArtHost in. Hide fades the art out and
 * clears everything once that fade ends, unless a new show has begun. _showing and _currentGameKey
 * are checked after every await so that late results for an earlier game are dropped. Events
 * report when the art fade starts, when it completes, and when the backdrop is fully hidden.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using EvmeRen.Helpers.Animations;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models;

namespace EvmeRen.Controls;

public partial class NowPlayingBackdrop : UserControl
{
    /// <summary>
    /// Width in pixels passed to GatedBitmap.FromFile for Hero, Single and other full-bleed
    /// layouts; PanelDecodeWidth is used for each Mosaic column instead.
    /// </summary>
    private const int DecodeWidth  = 1280;
    private const int PanelDecodeWidth = 560;

    private bool   _showing;
    private string _currentGameKey    = string.Empty;
    /// <summary>
    /// Holds only the most recent game whose plan had no art. Another no-art game replaces it, so
    /// returning to the first one builds its plan again.
    /// </summary>
    private string _noArtGameKey      = string.Empty;

    public bool IsShowing      => _showing;
    public string CurrentGameKey => _currentGameKey;

    public NowPlayingBackdrop()
    {
        InitializeComponent();
    }

    public event Action<TimeSpan>? ArtFadeStarting;
    public event Action? ArtFadeCompleted;
    public event Action? FullyHidden;

    public async void ShowFor(GameData game)
    {
        try
        {
            var key = GameArtCollagePicker.BuildGameKey(game);
            if (game is null || string.IsNullOrWhiteSpace(key)) return;
            // Repeat calls for the game already showing do nothing. Keys are compared ignoring
            // case, so keys that differ only in case count as the same game.
            if (_showing && string.Equals(key, _currentGameKey, StringComparison.OrdinalIgnoreCase)) return;
            if (string.Equals(key, _noArtGameKey, StringComparison.OrdinalIgnoreCase)) return;

            // These are set before the first await so that a Hide or another ShowFor during the
            // await changes them, and the re-checks below then abandon this run.
            _currentGameKey = key;
            _showing        = true;
            Visibility      = Visibility.Visible;

            // A reused base fill may still carry a paused no-art exit animation; remove
            // animated ownership so a new game cannot restore an old near-zero value.
            PriorityMotion.CancelFade(BaseFill);
            BaseFill.Opacity = 1;

            // 1) Pick the art.
            var plan = await GameArtCollagePicker.BuildAsync(game).ConfigureAwait(true);

            // Drop stale results if the game changed while we awaited.
            if (!_showing || !string.Equals(plan.GameKey, _currentGameKey, StringComparison.OrdinalIgnoreCase))
                return;

            if (!plan.HasArt)
            {
                // Remembering the key makes later ShowFor calls for this game return at once,
                // without building the plan again.
                _noArtGameKey = key;
                _showing    = false;
                _currentGameKey = string.Empty;
                Clear();

                try { FullyHidden?.Invoke(); }
                catch { /* backdrop teardown must never disturb overlay logic */ }
                return;
            }

            // 2) Decode off-thread via ImageWorkQueue.
            var decoded = await DecodeArtAsync(plan).ConfigureAwait(true);

            // Re-check.
            if (!_showing || !string.Equals(plan.GameKey, _currentGameKey, StringComparison.OrdinalIgnoreCase))
                return;

            // 3) Build UI and fade the art layer in.
            BuildArt(plan, decoded);
            // A fade-out still running from an earlier Hide would otherwise keep controlling
            // Opacity and fight this fade-in.
            PriorityMotion.CancelFade(ArtHost);
            try { ArtFadeStarting?.Invoke(PriorityMotion.BackdropIn); }
            catch { /* priority notification must not block the visual transition */ }
            PriorityMotion.FadeTo(
                ArtHost, 1, PriorityMotion.BackdropIn, PriorityMotion.EaseInOut(),
                onComplete: () =>
                {
                    // If Hide ran during the fade, listeners are not told that the art finished
                    // appearing.
                    if (_showing)
                    {
                        try { ArtFadeCompleted?.Invoke(); }
                        catch { /* hint timing must not disturb image loading */ }
                    }
                });
        }
        catch { /* overlay failure must not break app flow */ }
    }

    public void Hide()
    {
        try
        {
            // When nothing is showing, the visuals are cleared synchronously and FullyHidden is
            // still raised, so a listener gets its signal even on a repeated Hide.
            if (!_showing)
            {
                Clear();
                try { FullyHidden?.Invoke(); } catch { }
                return;
            }

            _showing        = false;
            _currentGameKey = string.Empty;

            // Both fades are cancelled first so that a fade-in still in progress cannot override
            // the fade-out that follows.
            PriorityMotion.CancelFade(ArtHost);
            PriorityMotion.CancelFade(BaseFill);

            // Fade art out; Clear on completion.
            PriorityMotion.FadeTo(
                ArtHost, 0, PriorityMotion.BackdropOut, PriorityMotion.EaseInOut(),
                onComplete: () =>
                {
                    if (_showing) return; // a new game took over
                    Clear();
                    try { FullyHidden?.Invoke(); }
                    catch { /* parent cleanup is non-critical */ }
                });
        }
        catch { Clear(); try { FullyHidden?.Invoke(); } catch { } }
    }

    private void Clear()
    {
        try
        {
            Visibility = Visibility.Collapsed;

            PanelHost.Children.Clear();
            PanelHost.ColumnDefinitions.Clear();
            LogoWatermark.Source = null;
            LogoWatermark.Visibility = Visibility.Collapsed;
            ArtHost.Opacity  = 0;
            BaseFill.Opacity = 0;
        }
        catch { }
    }

    // Decode the planned panels (plus logo) through ImageWorkQueue, the same decode lane
    // as every ordinary art surface.
    private static Task<Dictionary<string, BitmapImage>> DecodeArtAsync(GameArtCollagePlan plan)
    {
        // The TaskCompletionSource hands the queued work's result back to the awaiting ShowFor. It
        // completes with the map even when decoding throws partway, so panels decoded before the
        // failure are kept.
        var tcs = new TaskCompletionSource<Dictionary<string, BitmapImage>>();
        var map = new Dictionary<string, BitmapImage>(StringComparer.OrdinalIgnoreCase);

        ImageWorkQueue.Enqueue(() =>
        {
            try
            {
                // Mosaic panels are half-width so a smaller decode keeps memory lean.
                var width = plan.Layout == GameArtCollageLayout.Mosaic ? PanelDecodeWidth : DecodeWidth;

                foreach (var path in plan.Panels)
                {
                    // Duplicate paths are decoded only once. The map's comparer ignores case, so
                    // paths that differ only in case share one bitmap.
                    if (map.ContainsKey(path))
                    {
                        continue;
                    }
                    var bmp = GatedBitmap.FromFile(path, width);
                    if (bmp != null) map[path] = bmp;
                }

                if (!string.IsNullOrWhiteSpace(plan.LogoPath) && !map.ContainsKey(plan.LogoPath))
                {
                    // The logo is decoded at 320 px wide. If the same path is already a panel, its
                    // bitmap is reused.
                    var logo = GatedBitmap.FromFile(plan.LogoPath!, 320);
                    if (logo != null) map[plan.LogoPath!] = logo;
                }
            }
            catch { /* a failed decode leaves a missing panel, never a throw */ }

            try { tcs.TrySetResult(map); } catch { }
        });

        return tcs.Task;
    }

    private void BuildArt(GameArtCollagePlan plan, Dictionary<string, BitmapImage> decoded)
    {
        // Panels and logo are reset first so that new art never stacks on top of a previous
        // game's.
        PanelHost.Children.Clear();
        PanelHost.ColumnDefinitions.Clear();
        LogoWatermark.Source = null;
        LogoWatermark.Visibility = System.Windows.Visibility.Collapsed;

        if (!plan.HasArt) return;

        switch (plan.Layout)
        {
            case GameArtCollageLayout.Mosaic:
                BuildMosaic(plan, decoded);
                break;

            case GameArtCollageLayout.Hero:
            case GameArtCollageLayout.Single:
            default:
                // Uses Panels[0], so a plan that has art is expected to carry at least one panel.
                BuildFullBleed(plan.Panels[0], decoded);
                break;
        }

        // Logo watermark
        if (!string.IsNullOrWhiteSpace(plan.LogoPath))
        {
            decoded.TryGetValue(plan.LogoPath!, out var logoBmp);
            if (logoBmp != null)
            {
                LogoWatermark.Source     = logoBmp;
                LogoWatermark.Visibility = System.Windows.Visibility.Visible;
            }
        }
    }

    private void BuildFullBleed(string path, Dictionary<string, BitmapImage> decoded)
    {
        var img = MakePanelImage(path, decoded);
        // A panel that failed to decode adds nothing, and only BaseFill shows behind the empty
        // host.
        if (img is null) return;
        PanelHost.Children.Add(img);
    }

    private void BuildMosaic(GameArtCollagePlan plan, Dictionary<string, BitmapImage> decoded)
    {
        // One equal column per panel.
        for (var i = 0; i < plan.Panels.Count; i++)
            PanelHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // A failed panel leaves its column empty but keeps the column. For example, with three
        // panels and the second failing, columns 0 and 2 show art and column 1 stays blank.
        for (var i = 0; i < plan.Panels.Count; i++)
        {
            var img = MakePanelImage(plan.Panels[i], decoded);
            if (img is null) continue;
            Grid.SetColumn(img, i);
            PanelHost.Children.Add(img);
        }

        // Soft seams between columns using a gradient divider.
        for (var i = 1; i < plan.Panels.Count; i++)
        {
            // One seam is added per boundary: three panels get two seams, at columns 1 and 2. Each
            // seam is 90 wide and shifted 45 left, so it straddles the edge between column i-1 and
            // column i.
            var col = i;
            var seam = new System.Windows.Shapes.Rectangle
            {
                Width               = 90,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Margin              = new Thickness(-45, 0, 0, 0),
                IsHitTestVisible    = false,
                Fill                = SeamBrush()
            };
            Grid.SetColumn(seam, col);
            PanelHost.Children.Add(seam);
        }
    }

    private static System.Windows.Media.Brush SeamBrush()
    {
        var br = new LinearGradientBrush
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint   = new System.Windows.Point(1, 0)
        };
        // Alpha goes from 0 to 200 and back to 0, so the seam is darkest right on the column
        // boundary and fades out on both sides.
        br.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0,   10, 10, 10), 0.0));
        br.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(200, 10, 10, 10), 0.5));
        br.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromArgb(0,   10, 10, 10), 1.0));
        // A frozen brush cannot be changed afterwards, which lets WPF skip change tracking for it.
        br.Freeze();
        return br;
    }

    private static System.Windows.Controls.Image? MakePanelImage(string path, Dictionary<string, BitmapImage> decoded)
    {
        try
        {
            // A missing or null bitmap returns null so that callers skip the panel instead of
            // adding an empty Image.
            if (!decoded.TryGetValue(path, out var bmp) || bmp is null) return null;
            var img = new System.Windows.Controls.Image
            {
                Source              = bmp,
                Stretch             = Stretch.UniformToFill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment   = System.Windows.VerticalAlignment.Center,
                IsHitTestVisible    = false
            };
            // Decoded bitmaps are scaled up to fill the pane, and high-quality scaling makes that
            // enlargement look smoother.
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
            return img;
        }
        catch { return null; }
    }
}
