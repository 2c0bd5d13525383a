using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRen.Helpers.Animations;

namespace EvmeRen.Controls;

/// <summary>
/// Full-window tutorial scrim that dims everything except the tutorial Credits target (the hero
/// Credits/GameScore/Level tile on your own profile) and a bobbing accent arrow pointing at it
/// from below.
///
/// The dim covers the full client area; a soft circular hole is clear over the resolved target
/// rect expanded ~14px, feathered at the rim, with a thin accent ring. A small green arrowhead with a
/// soft glow sits just below the block's bottom edge and bobs ~7px. Both are drawn with
/// DrawingContext ops only. Target resolution follows <see cref="Stats"/> (default Cr) and falls
/// back to the legacy <c>AccountCrPanel</c> when the hero tile is not on screen.
/// When no target can be placed the whole area is dimmed flat.
/// </summary>
public sealed class CreditsSpotlightScrim : FrameworkElement
{
    /// <summary>
    /// The clear circle radius is half the target's larger side plus CorePad; Feather is the width
    /// of the fade ring beyond it.
    /// </summary>
    private const double CorePad = 14;
    private const double Feather = 24;
    private const double ArrowWidth = 26;
    private const double ArrowHeight = 16;
    private const double ArrowGap = 14;
    private const double BounceTravel = 7;

    /// <summary>
    /// Alpha 179 of 255 gives about 70% black; the radial gradient ends on this same color so the
    /// hole blends into the flat dim.
    /// </summary>
    private static readonly Color DimColor = Color.FromArgb(179, 0, 0, 0); // ~70% black
    private static readonly Brush FlatDimBrush = Freeze(new SolidColorBrush(DimColor));
    private static readonly Color AccentColor = Color.FromRgb(0, 200, 83); // guide accent green
    /// <summary>
    /// Ring and glow reuse the accent green at alpha 85, about one third opacity.
    /// </summary>
    private static readonly Pen RingPen = FreezePen(new Pen(
        Freeze(new SolidColorBrush(Color.FromArgb(85, 0, 200, 83))), 1.5));
    private static readonly Brush ArrowBrush = Freeze(new SolidColorBrush(AccentColor));
    private static readonly Brush ArrowGlowBrush = Freeze(new SolidColorBrush(Color.FromArgb(85, 0, 200, 83)));
    private static readonly Pen ArrowEdgePen = FreezePen(new Pen(
        Freeze(new SolidColorBrush(Color.FromArgb(153, 0, 224, 99))), 1.0));

    /// <summary>Animated arrow bob offset (pixels, 0 → BounceTravel). Animated via BeginAnimation.</summary>
    private static readonly DependencyProperty BounceProperty = DependencyProperty.Register(
        nameof(Bounce), typeof(double), typeof(CreditsSpotlightScrim),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Targets are held with SizeChanged hooks; every clear of this list must unhook first, or
    /// stale handlers keep old targets repainting this scrim.
    /// </summary>
    private readonly List<FrameworkElement> _targets = new();

    /// <summary>Which stat target blocks to spotlight. Hosted card stat variants find the live
    /// Career Profile tiles; normal tutorial bubbles resolve to the Credits block.</summary>
    private ClaimSpotlightStats _stats = ClaimSpotlightStats.Cr;
    public ClaimSpotlightStats Stats
    {
        get => _stats;
        set
        {
            // Setting the same flags again skips the tree lookup and repaint.
            if (_stats == value) return;
            _stats = value;
            ResolveTarget();
            InvalidateVisual();
        }
    }

    private double Bounce
    {
        get => (double)GetValue(BounceProperty);
        set => SetValue(BounceProperty, value);
    }

    public CreditsSpotlightScrim()
    {
        // Hit testing stays on over the hole too, so the highlighted tile is not clickable through
        // the scrim.
        IsHitTestVisible = true; // the scrim swallows clicks on the dimmed area
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        SizeChanged += (_, _) => InvalidateVisual();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ResolveTarget();
        StartBounce();
        InvalidateVisual();
        // Layout may place the block a pass later; repaint once rendered so the hole tracks it. Done
        // here, not inside OnRender (which must not set layout-affecting state).
        Dispatcher.BeginInvoke(new Action(InvalidateVisual), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Passing null stops the endless bob; without it the animation would keep the element
        // alive and redrawing.
        BeginAnimation(BounceProperty, null);
        foreach (var target in _targets) target.SizeChanged -= OnTargetSizeChanged;
        _targets.Clear();
    }

    private void StartBounce()
    {
        // With motion off Bounce stays 0 and the arrow sits still at ArrowGap below the block.
        if (!Motion.Enabled || Helpers.PerformanceSettings.DisableAnimations) return;
        // 620 ms up then 620 ms back with AutoReverse, so one full bob takes 1.24 s.
        var bob = new DoubleAnimation(0, BounceTravel, new Duration(TimeSpan.FromMilliseconds(620)))
        {
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            AutoReverse = true,
            RepeatBehavior = RepeatBehavior.Forever
        };
        BeginAnimation(BounceProperty, bob);
    }

    /// <summary>Resolve the block that owns the selected stat. Host cards look up the live
    /// Career Profile tiles so the scrim lights the original color/layout instead of a replica.</summary>
    private void ResolveTarget()
    {
        try
        {
            foreach (var target in _targets) target.SizeChanged -= OnTargetSizeChanged;
            _targets.Clear();
            var main = Application.Current?.MainWindow;

            // Hero-tile lookup: HeroCreditsTile on your own profile page.
            var profileScope = main?.FindName("CareerProfilePageGrid") as DependencyObject;
            // The hero tile counts only when visible; its visibility decides whether all stats use
            // hero tiles or the legacy panels.
            var heroCredits = Helpers.VisualTreeFinder.FindVisibleDescendantByName(profileScope, "HeroCreditsTile");
            bool heroVisible = heroCredits != null;

            // Deduplicated because the fallback below may add the same element already added for
            // Cr.
            void Add(FrameworkElement el) { if (el != null && !_targets.Contains(el)) _targets.Add(el); }

            if ((_stats & ClaimSpotlightStats.Cr) != 0)
                Add(heroVisible ? heroCredits : main?.FindName("AccountCrPanel") as FrameworkElement);
            if ((_stats & ClaimSpotlightStats.Gs) != 0)
                Add(heroVisible ? Helpers.VisualTreeFinder.FindDescendantByName(profileScope, "HeroGamescoreTile") : main?.FindName("AccountGsPanel") as FrameworkElement);
            if ((_stats & ClaimSpotlightStats.Xp) != 0)
                Add(heroVisible ? Helpers.VisualTreeFinder.FindDescendantByName(profileScope, "HeroLevelTile") : main?.FindName("AccountLevelPanel") as FrameworkElement);

            // With flags that match none of Cr, Gs or Xp the Credits target is still used, so a
            // hole is drawn whenever one resolves.
            if (_targets.Count == 0) Add(heroVisible ? heroCredits : main?.FindName("AccountCrPanel") as FrameworkElement);

            foreach (var target in _targets) target.SizeChanged += OnTargetSizeChanged;
        }
        catch { _targets.Clear(); }
    }

    private void OnTargetSizeChanged(object sender, SizeChangedEventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var size = RenderSize;
        if (size.Width <= 0 || size.Height <= 0) return;

        var full = new Rect(0, 0, size.Width, size.Height);
        // Re-resolve lazily when no target was found yet.
        if (_targets.Count == 0) ResolveTarget();
        Rect? hole = ComputeHoleRect();

        if (hole == null)
        {
            dc.DrawRectangle(FlatDimBrush, null, full);
            return;
        }

        var block = hole.Value;
        // Circular fade around the block center: clear out to half the block's larger side plus
        // padding; the softness lives in a ring beyond that, where it blends into the dim scrim.
        var center = new Point(block.X + block.Width / 2, block.Y + block.Height / 2);
        double radius = Math.Max(block.Width, block.Height) / 2 + CorePad;
        double outerRadius = radius + Feather;
        // Stop position as a fraction of the outer radius, e.g. a 100x40 block gives radius 64,
        // outer 88, stop about 0.727.
        double innerStop = outerRadius > 0 ? radius / outerRadius : 0;
        var glow = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            GradientOrigin = center,
            Center = center,
            RadiusX = outerRadius,
            RadiusY = outerRadius,
            SpreadMethod = GradientSpreadMethod.Pad
        };
        var clear = Color.FromArgb(0, 0, 0, 0);
        glow.GradientStops.Add(new GradientStop(clear, 0.0));
        glow.GradientStops.Add(new GradientStop(clear, innerStop)); // through the padded block radius
        glow.GradientStops.Add(new GradientStop(DimColor, 1.0));    // fully dimmed at the outer edge
        glow.Freeze();
        dc.DrawRectangle(glow, null, full);

        // Thin accent ring at the padded radius.
        dc.DrawEllipse(null, RingPen, center, radius, radius);

        DrawArrow(dc, block);
    }

    private void DrawArrow(DrawingContext dc, Rect block)
    {
        double cx = block.X + block.Width / 2;
        // Arrow points UP toward the block's bottom edge (small gap).
        double tipY = block.Y + block.Height + ArrowGap - Bounce;
        double baseY = tipY + ArrowHeight;
        double halfW = ArrowWidth / 2;

        var fig = new PathFigure { StartPoint = new Point(cx, tipY), IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(new Point(cx + halfW, baseY), true));
        fig.Segments.Add(new LineSegment(new Point(cx - halfW, baseY), true));
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        geo.Freeze();

        // Soft glow pass behind the arrowhead.
        dc.DrawEllipse(ArrowGlowBrush, null, new Point(cx, (tipY + baseY) / 2), halfW * 1.24, ArrowHeight * 0.85);
        dc.DrawGeometry(ArrowBrush, ArrowEdgePen, geo);
    }

    /// <summary>Bounding hole rectangle in this overlay's coordinate space, or null when unresolved/hidden.</summary>
    private Rect? ComputeHoleRect()
    {
        if (_targets.Count == 0) return null;
        try
        {
            Rect? union = null;
            foreach (var target in _targets)
            {
                // Invisible or zero-sized targets are skipped so a collapsed tile does not pull
                // the union toward its origin.
                if (!target.IsVisible) continue;
                if (target.ActualWidth <= 0 || target.ActualHeight <= 0) continue;
                // Map the target's bounds into this overlay's coordinate space.
                var pos = target.TransformToVisual(this).Transform(new Point(0, 0));
                var rect = new Rect(pos, new Size(target.ActualWidth, target.ActualHeight));
                if (double.IsNaN(rect.X) || double.IsNaN(rect.Y) || double.IsInfinity(rect.X) || double.IsInfinity(rect.Y))
                    continue;
                // Several targets produce one hole covering their bounding union, not one hole
                // each.
                union = union == null ? rect : Rect.Union(union.Value, rect);
            }
            return union;
        }
        catch { return null; }
    }

    private static Brush Freeze(SolidColorBrush b) { b.Freeze(); return b; }
    private static Pen FreezePen(Pen p) { p.Freeze(); return p; }
}
