/*
 * Builds the layered, hover-animated store tiles of the home hero, drives the After-Action Report
 * chip, and handles the two backlog random-pick buttons. BuildTile stacks translucent accent
 * layers, faded logo art, a dark shade, a hidden sheen and the text content in one clipped Grid.
 * It then hands the moving parts to an AddGamesTileHoverScope wired to the tile's MouseEnter and
 * MouseLeave. The chip code keeps the resolved service in _aarChipService. InitAfterActionChip
 * subscribes to that service's report event and to the static preference event, and
 * DisposeAfterActionChip must remove both. Both event handlers move to the UI thread before
 * calling ShowAfterActionChip or HideAfterActionChip, where visibility and the pulse and halo
 * animations are set.
 */
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Services.Economy;
using EvmeRen.Views.Dialogs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvmeRen;

public partial class MainWindow
{
    #region Home hero store tiles

    /// <summary>
    /// Layers are painted back to front in the order they are added: accent tint, radial glow,
    /// optional logo art, bottom shade, sheen, text layout, then the optional check mark. The
    /// decorative layers are not hit-test visible.
    /// </summary>
    private Border BuildTile(AddGamesStore s)
    {
        // ClipToBounds keeps the oversized, negatively margined art and the sliding sheen inside
        // the tile's rectangle.
        var tileGrid = new Grid { ClipToBounds = true };

        var tint = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        // The diagonal tint runs from the accent at alpha 46 (about 18%) in the top-left corner to
        // fully transparent 70% of the way toward the bottom-right.
        tint.GradientStops = new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(46, s.Accent.R, s.Accent.G, s.Accent.B), 0),
            new GradientStop(Color.FromArgb(0, s.Accent.R, s.Accent.G, s.Accent.B), 0.7)
        };
        // Stops are assigned before Freeze because a frozen brush can no longer be changed;
        // freezing lets WPF share the brush without tracking changes.
        tint.Freeze();
        tileGrid.Children.Add(new System.Windows.Shapes.Rectangle { IsHitTestVisible = false, Fill = tint });

        // The radial glow is centred a third of the way down, with alpha 64 at the centre fading
        // to 0 at the rim. The wash's 0.8 opacity brings that peak to about 20% accent (64/255 ×
        // 0.8).
        var glow = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.5, 0.3),
            Center = new Point(0.5, 0.3),
            RadiusX = 0.9,
            RadiusY = 0.8
        };
        glow.GradientStops = new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(64, s.Accent.R, s.Accent.G, s.Accent.B), 0),
            new GradientStop(Color.FromArgb(0, s.Accent.R, s.Accent.G, s.Accent.B), 1)
        };
        glow.Freeze();
        // The wash is kept in a variable because the hover scope receives it. BitmapCache lets it
        // be redrawn from a cached bitmap, and ClearType is off since it holds no text.
        var wash = new System.Windows.Shapes.Rectangle
        {
            IsHitTestVisible = false,
            Opacity = 0.8,
            Fill = glow,
            CacheMode = new BitmapCache { EnableClearType = false }
        };
        tileGrid.Children.Add(wash);

        // Both transforms are created even when no art is produced, so the hover scope always gets
        // non-null transforms while hoverArt may be null.
        var artScale = new ScaleTransform(1, 1);
        var artDrift = new TranslateTransform(0, 0);
        // The art is requested at 640 by 440; a null result skips the whole art layer.
        System.Windows.Controls.Image art = HomeHeroLogo.CreateLogo(s.LogoPack, 640, 440);
        if (art != null)
        {
            art.Opacity = 0.22;
            art.IsHitTestVisible = false;
            art.HorizontalAlignment = HorizontalAlignment.Right;
            art.VerticalAlignment = VerticalAlignment.Bottom;
            // Negative right and bottom margins push the art 108 and 72 units past the
            // bottom-right corner, where ClipToBounds crops it. The 0.85,0.85 origin makes scaling
            // grow from near that visible corner.
            art.Margin = new Thickness(0, 0, -108, -72);
            art.RenderTransformOrigin = new Point(0.85, 0.85);
            // Scale comes before translation in the group, so drift offsets are not multiplied by
            // the scale.
            var artTransform = new TransformGroup();
            artTransform.Children.Add(artScale);
            artTransform.Children.Add(artDrift);
            art.RenderTransform = artTransform;
            // Low-quality scaling and a cache rendered at 1.15 times size keep the faint art cheap
            // to redraw while it is transformed, with headroom for up to 15% enlargement before
            // the cached bitmap is upscaled.
            RenderOptions.SetBitmapScalingMode(art, BitmapScalingMode.LowQuality);
            art.CacheMode = new BitmapCache { RenderAtScale = 1.15, EnableClearType = false };
            tileGrid.Children.Add(art);
        }

        // The vertical shade goes from transparent at the top, through alpha 43 at mid-height, to
        // alpha 168 (about 66%) near-black at the bottom, darkening the area behind the name, bio
        // and badge.
        var shade = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        shade.GradientStops = new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(0, 11, 11, 11), 0),
            new GradientStop(Color.FromArgb(43, 11, 11, 11), 0.5),
            new GradientStop(Color.FromArgb(168, 11, 11, 11), 1)
        };
        shade.Freeze();
        tileGrid.Children.Add(new System.Windows.Shapes.Rectangle { IsHitTestVisible = false, Fill = shade });

        // The sheen starts at SheenStart with Opacity 0, so it is invisible until moved. Skew
        // comes before the slide, so the 170-wide band is slanted by -18 degrees and then shifted
        // through sheenSlide, which the hover scope receives.
        var sheenSlide = new TranslateTransform(SheenStart, 0);
        var sheenTransform = new TransformGroup();
        sheenTransform.Children.Add(new SkewTransform(-18, 0));
        sheenTransform.Children.Add(sheenSlide);
        // The highlight peaks at white alpha 36 in the middle of the band and is transparent at
        // both edges.
        var sheenBrush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        sheenBrush.GradientStops = new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(0, 255, 255, 255), 0),
            new GradientStop(Color.FromArgb(36, 255, 255, 255), 0.5),
            new GradientStop(Color.FromArgb(0, 255, 255, 255), 1)
        };
        sheenBrush.Freeze();
        var sheen = new System.Windows.Shapes.Rectangle
        {
            Width = 170,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsHitTestVisible = false,
            Opacity = 0,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = sheenTransform,
            Fill = sheenBrush,
            CacheMode = new BitmapCache { EnableClearType = false }
        };
        tileGrid.Children.Add(sheen);

        // Row 0 (Auto) holds the 3-unit accent bar; row 1 (Star) gives the content all remaining
        // height.
        var layout = new Grid();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        var accent = new SolidColorBrush(s.Accent);
        accent.Freeze();
        var accentBar = new Border
        {
            Height = 3,
            Background = accent,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetRow(accentBar, 0);
        layout.Children.Add(accentBar);

        // The logo sits in a Star row that absorbs leftover or missing height. Name, bio and badge
        // rows size to their content, so the text keeps its size and stays at the bottom.
        var content = new Grid { Margin = new Thickness(12, 10, 12, 10) };
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Stores with a pair get a stacked logo built from two packs and PairBottomRatio; the
        // others get a single logo. Both are 190 by 60, and a null result leaves row 0 empty.
        System.Windows.Controls.Image logo = s.HasPair
            ? HomeHeroLogo.CreateStackedPairLogo(s.PairTopPack, s.PairBottomPack, s.PairBottomRatio, 190, 60)
            : HomeHeroLogo.CreateLogo(s.LogoPack, 190, 60);
        if (logo != null)
        {
            Grid.SetRow(logo, 0);
            content.Children.Add(logo);
        }

        TextBlock name = Txt(s.Name, 15, Brushes.White, true);
        name.HorizontalAlignment = HorizontalAlignment.Center;
        name.Margin = new Thickness(0, 8, 0, 0);
        Grid.SetRow(name, 1);
        content.Children.Add(name);

        TextBlock bio = Body(TrAg(s.BioKey), 11, 300);
        bio.TextAlignment = TextAlignment.Center;
        bio.Margin = new Thickness(0, 5, 0, 0);
        Grid.SetRow(bio, 2);
        content.Children.Add(bio);

        var badgeRow = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // s.Border() may return null. The badge row is still added then, so its 10-unit top margin
        // keeps the spacing below the bio.
        Border badge = s.Border();
        if (badge != null)
        {
            badge.Margin = new Thickness(0);
            badge.HorizontalAlignment = HorizontalAlignment.Center;
            badge.VerticalAlignment = VerticalAlignment.Center;
            badgeRow.Children.Add(badge);
        }
        Grid.SetRow(badgeRow, 3);
        content.Children.Add(badgeRow);

        Grid.SetRow(content, 1);
        layout.Children.Add(content);
        tileGrid.Children.Add(layout);

        // Connected-account check mark in the top-left corner.
        if (!string.IsNullOrEmpty(s.PlatformKey) && PlatformSignInState.IsSignedIn(AuthViewModel, s.PlatformKey))
        {
            // The application resource brush is used when found. If Application.Current is null,
            // or the key is missing or not a Brush, a fixed green is used instead.
            Brush checkBrush = Application.Current?.TryFindResource("CrMetalGreenTextBrush") as Brush
                ?? new SolidColorBrush(Color.FromRgb(0, 200, 83));
            var checkShadow = new SolidColorBrush(Color.FromArgb(184, 0, 18, 7));
            checkShadow.Freeze();
            var iconFont = new FontFamily("Segoe MDL2 Assets");
            var checkScale = new ScaleTransform(0.6, 0.6);
            var check = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(9, 6, 0, 0),
                IsHitTestVisible = false,
                Opacity = 0,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = checkScale,
                ToolTip = TrAg("Account connected")
            };
            // The shadow glyph is added first, offset 1.5 units down and right, so the coloured
            // copy added next sits on top of it.
            check.Children.Add(new TextBlock
            {
                Text = "\uE73E",
                FontFamily = iconFont,
                FontSize = 30,
                Foreground = checkShadow,
                Margin = new Thickness(1.5, 1.5, 0, 0)
            });
            check.Children.Add(new TextBlock
            {
                Text = "\uE73E",
                FontFamily = iconFont,
                FontSize = 30,
                Foreground = checkBrush
            });
            tileGrid.Children.Add(check);

            // The check fades in over 260 ms while scaling from 0.6 to 1 over 300 ms with a
            // BackEase overshoot. HoldEnd keeps opacity 1 and scale 1 afterwards, since the base
            // values stay at 0 and 0.6.
            var pop = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 };
            var fadeIn = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(260)))
            {
                FillBehavior = FillBehavior.HoldEnd
            };
            var scaleIn = new DoubleAnimation(0.6, 1, new Duration(TimeSpan.FromMilliseconds(300)))
            {
                EasingFunction = pop,
                FillBehavior = FillBehavior.HoldEnd
            };
            check.BeginAnimation(OpacityProperty, fadeIn);
            // The same animation drives both axes, so X and Y grow in step.
            checkScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleIn);
            checkScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleIn);
        }

        // The outer Border gives the rounded card a 1-unit edge and a 3-unit gap to neighbouring
        // tiles; CardFill and CardEdge supply its brushes.
        var tile = new Border
        {
            Background = CardFill(),
            BorderBrush = CardEdge(),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(3),
            Child = tileGrid
        };
        // brandEdge is the accent at alpha 204 (80%), passed to the hover scope together with the
        // tile.
        var brandEdge = new SolidColorBrush(Color.FromArgb(204, s.Accent.R, s.Accent.G, s.Accent.B));
        brandEdge.Freeze();
        // BuildTile keeps no reference to the scope; it stays reachable through the two handlers
        // subscribed to the tile.
        var hover = new AddGamesTileHoverScope { owner = this, tile = tile, wash = wash, sheen = sheen, sheenSlide = sheenSlide, artScale = artScale, artDrift = artDrift, hoverArt = art, brandEdge = brandEdge };
        tile.MouseEnter += hover.OnMouseEnter;
        tile.MouseLeave += hover.OnMouseLeave;
        return tile;
    }

    #endregion

    #region After-Action Report chip (home hero)

    /// <summary>
    /// Wires the chip to the latest-report signal and shows it on launch if
    /// a report is already available.
    /// Best-effort: a failure here is breadcrumbed and swallowed.
    /// </summary>
    internal void InitAfterActionChip()
    {
        try
        {
            // App.Services or the service may be null. Either case returns before any
            // subscription, leaving the chip hidden and clicks on it doing nothing.
            _aarChipService = App.Services?.GetService<Services.Career.AfterActionReportService>();
            if (_aarChipService == null) return;
            _aarChipService.LastReportChanged += OnAfterActionLastReportChanged;
            // ChipPreferenceChanged is static, so this window stays referenced by the service type
            // until DisposeAfterActionChip removes the handler.
            Services.Career.AfterActionReportService.ChipPreferenceChanged += OnAfterActionChipPreferenceChanged;
            // A report that already exists at launch is shown without the pulse.
            if (_aarChipService.HasLastReport) ShowAfterActionChip(pulse: false);
        }
        catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport chip init (suppressed): " + ex.Message); }
    }

    /// <summary>
    /// Each unsubscription has its own try, so a failure removing the instance handler still lets
    /// the static one be removed. Clearing the field afterwards turns later chip clicks into no-ops
    /// through the null-conditional call.
    /// </summary>
    internal void DisposeAfterActionChip()
    {
        try
        {
            if (_aarChipService != null)
                _aarChipService.LastReportChanged -= OnAfterActionLastReportChanged;
        }
        catch { }
        try
        {
            Services.Career.AfterActionReportService.ChipPreferenceChanged -= OnAfterActionChipPreferenceChanged;
        }
        catch { }
        _aarChipService = null;
    }

    private void OnAfterActionChipPreferenceChanged(bool on)
    {
        try
        {
            // The event may be raised off the UI thread. BeginInvoke requeues the same call on the
            // dispatcher, where CheckAccess passes and the body runs.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnAfterActionChipPreferenceChanged(on)));
                return;
            }
            if (!on)
            {
                HideAfterActionChip();
                return;
            }
            // Re-enabled: show it now if there's a last report.
            if (_aarChipService?.HasLastReport == true) ShowAfterActionChip(pulse: false);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("AfterActionReport chip preference (suppressed): " + ex.Message);
        }
    }

    /// <summary>Snaps the chip zone to Collapsed with its animations stopped.</summary>
    private void HideAfterActionChip()
    {
        // Clear both animations first so a running one can't override the
        // zeroed opacity.
        if (AfterActionChipHalo != null)
        {
            AfterActionChipHalo.BeginAnimation(OpacityProperty, null);
            AfterActionChipHalo.Opacity = 0;
        }
        if (AfterActionChipPulse != null)
        {
            AfterActionChipPulse.BeginAnimation(OpacityProperty, null);
            AfterActionChipPulse.Opacity = 0;
        }
        // Collapsed, unlike Hidden, removes the zone from layout as well as from view.
        if (AfterActionChipZone != null) AfterActionChipZone.Visibility = Visibility.Collapsed;
    }

    /// <summary>Raised when the latest report changes; marshals itself to the UI thread.</summary>
    private void OnAfterActionLastReportChanged(bool justDismissed)
    {
        try
        {
            // The same dispatcher requeue as the preference handler is used here.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnAfterActionLastReportChanged(justDismissed)));
                return;
            }
            // A report change caused by a dismissal plays the pulse; any other change only makes
            // the chip visible.
            ShowAfterActionChip(pulse: justDismissed);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("AfterActionReport chip update (suppressed): " + ex.Message);
        }
    }

    private void ShowAfterActionChip(bool pulse)
    {
        // A null zone means nothing is done. When the static ShowChip preference is off, the chip
        // is hidden instead, so a report change cannot reveal a disabled chip.
        if (AfterActionChipZone == null) return;
        if (!Services.Career.AfterActionReportService.ShowChip)
        {
            HideAfterActionChip();
            return;
        }
        AfterActionChipZone.Visibility = Visibility.Visible;
        if (!pulse || AfterActionChipPulse == null) return;

        // Single beat of about 2 s, so an ignored card fades instead of
        // flashing forever.
        var beat = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        var ease = new CubicEase { EasingMode = EasingMode.EaseInOut };
        // Hold adds an eased keyframe at the given millisecond. The seven frames rise to 0.95, dip
        // to 0.10, peak at 0.80, dip to 0.08, peak at 0.55 and end at 0 at 2050 ms.
        void Hold(double value, double ms) => beat.KeyFrames.Add(new EasingDoubleKeyFrame(value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), ease));
        Hold(0.00, 0);
        Hold(0.95, 220);
        Hold(0.10, 620);
        Hold(0.80, 1000);
        Hold(0.08, 1400);
        Hold(0.55, 1700);
        Hold(0.00, 2050);
        // The running animation is cleared and the base value set to 0, so a new beat starts from
        // rest. Because of FillBehavior.Stop, the pulse also falls back to 0 when the beat ends.
        AfterActionChipPulse.BeginAnimation(OpacityProperty, null);
        AfterActionChipPulse.Opacity = 0;
        AfterActionChipPulse.BeginAnimation(OpacityProperty, beat);
        PulseAfterActionHalo();
    }

    /// <summary>
    /// Expanding ring behind the chip: three 700 ms expand+fade passes,
    /// then stops.
    /// </summary>
    private void PulseAfterActionHalo()
    {
        // Without the halo or its scale transform there is nothing to animate, so the pulse plays
        // alone.
        if (AfterActionChipHalo == null || AfterActionChipHaloScale == null) return;

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        var fade = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        var grow = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        // Each call adds one pass: a discrete jump to the peak opacity and to scale 1 at its
        // start, then an eased fade to 0 and growth to 1.35 by its end. The three passes abut at
        // 700 and 1400 ms, with peaks stepping down 0.95, 0.75, 0.55, and the last ends at 2100
        // ms.
        void Halo(double startMs, double lengthMs, double peak)
        {
            var start = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(startMs));
            var end = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(startMs + lengthMs));
            fade.KeyFrames.Add(new DiscreteDoubleKeyFrame(peak, start));
            fade.KeyFrames.Add(new EasingDoubleKeyFrame(0, end, ease));
            grow.KeyFrames.Add(new DiscreteDoubleKeyFrame(1, start));
            grow.KeyFrames.Add(new EasingDoubleKeyFrame(1.35, end, ease));
        }
        Halo(0, 700, 0.95);
        Halo(700, 700, 0.75);
        Halo(1400, 700, 0.55);

        // Re-triggered runs resume the earlier beat's partially-progressed
        // animation; stop both clocks so every run starts clean from rest.
        AfterActionChipHalo.BeginAnimation(OpacityProperty, null);
        AfterActionChipHaloScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        AfterActionChipHaloScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);

        // With FillBehavior.Stop the properties return to these base values after 2100 ms, leaving
        // the halo invisible at normal size.
        AfterActionChipHalo.Opacity = 0;
        AfterActionChipHaloScale.ScaleX = 1;
        AfterActionChipHaloScale.ScaleY = 1;
        AfterActionChipHalo.BeginAnimation(OpacityProperty, fade);
        AfterActionChipHaloScale.BeginAnimation(ScaleTransform.ScaleXProperty, grow);
        AfterActionChipHaloScale.BeginAnimation(ScaleTransform.ScaleYProperty, grow.Clone());
    }

    /// <summary>
    /// Closing only hides the chip. It leaves the preference and the report alone, so the next
    /// LastReportChanged shows the chip again unless ShowChip is off.
    /// </summary>
    private void AfterActionChipClose_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            e.Handled = true; // keep the click off the chip body below
            HideAfterActionChip();
        }
        catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport chip close (suppressed): " + ex.Message); }
    }

    private void AfterActionChip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            // Marking the event handled stops it routing further up. Opening the report goes
            // through the service and does nothing once DisposeAfterActionChip has cleared the
            // field.
            e.Handled = true;
            _aarChipService?.ShowLastReport();
        }
        catch (Exception ex) { CrashLogger.Breadcrumb("AfterActionReport chip click (suppressed): " + ex.Message); }
    }

    #endregion

    #region Play Something Now

    private void BacklogPlaySomethingNow_Click(object sender, RoutedEventArgs e)
    {
        // Candidates are games whose Status equals INSTALLED, ignoring case. This pick calls no
        // fee service, unlike the random-backlog button.
        List<GameData> installed = _backlogViewModel.AllBacklogGames()
            .Where(g => string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase))
            .ToList();

        if (installed.Count == 0)
        {
            new ConfirmationDialog("PLAY SOMETHING NOW",
                () => LocalizationManager.Tr("No installed games are currently in your backlog."), false).ShowDialog();
            return;
        }

        // Random.Shared.Next(n) returns 0 to n-1, so with 3 installed games the index is 0, 1 or
        // 2. The empty case returned earlier because Next(0) yields 0 and installed[0] would
        // throw.
        SelectBacklogGame(installed[Random.Shared.Next(installed.Count)]);
    }

    /// <summary>
    /// Exceptions from the charge or the selection, including those after the await, are
    /// breadcrumbed here because an async void handler has no caller to observe them.
    /// </summary>
    private async void BacklogPickRandomGame_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The list is copied before the await, so the pick comes from the backlog as it was
            // when the button was clicked.
            List<GameData> all = _backlogViewModel.AllBacklogGames().ToList();
            if (all.Count == 0)
            {
                new ConfirmationDialog("PICK RANDOM GAME",
                    () => LocalizationManager.Tr("Your backlog is empty."), false).ShowDialog();
                return;
            }
            // The fee is charged only after the empty check, so an empty backlog costs nothing. A
            // false result from TryChargeAsync selects no game.
            if (!await ActionFeeService.TryChargeAsync(ActionFeeService.PickRandomBacklog, "backlog_pick_random", "Picked random backlog game")) return;
            SelectBacklogGame(all[Random.Shared.Next(all.Count)]);
        }
        catch (Exception ex)
        {
            CrashLogger.Breadcrumb("BacklogPickRandomGame_Click (suppressed): " + ex.Message);
        }
    }

    #endregion
}
