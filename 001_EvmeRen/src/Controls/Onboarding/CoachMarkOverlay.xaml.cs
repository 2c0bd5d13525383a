using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using EvmeRen.Helpers.Animation;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls.Onboarding;

public sealed class CoachMarkStep
{
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public FrameworkElement? Target { get; init; }
    /// <summary>
    /// When set, only the right-most N pixels of the target's rect count as the
    /// highlight footprint — for targets that reserve space on their left which
    /// isn't the subject of the step. Default <c>0</c> = use the element's full rect.
    /// </summary>
    public double VisibleRightWidth { get; init; }
    /// <summary>Template part name on <see cref="Target"/>'s template.
    /// When set AND the target is a Control with a non-null Template, we FindName
    /// this name against the target's OWN template (bypasses Window-level scope)
    /// and substitute the resolved part's bounds for the target, so the ring can
    /// snap onto an inner part instead of the outer wrapper.</summary>
    public string? TargetPartName { get; init; }
    /// <summary>Optional extra elements whose visible bounds should be unioned
    /// with the primary target's bounds. Use when a single coach-mark step needs
    /// to cover two sibling elements without a shared parent — e.g. an input box
    /// and a filter ComboBox that sit beside each other and the user knows as one thing.</summary>
    public IReadOnlyList<FrameworkElement>? AlsoInclude { get; init; }
    /// <summary>Fires when this step first becomes current. Used sparingly — most coach-marks are
    /// passive labels over UI the user is already looking at.</summary>
    public Action? OnShow { get; init; }
    /// <summary>Fires before we advance away from this step.</summary>
    public Action? OnLeave { get; init; }
}

public partial class CoachMarkOverlay : UserControl
{
    private IReadOnlyList<CoachMarkStep>? _steps;
    private Action? _onFinished;
    private int _index;
    private bool _running;
    private bool _suspended;
    /// <summary>
    /// Periodically re-measure the current target's <c>TranslatePoint</c> so a card scrolled /
    /// resized away from its anchor follows it instead of staying pinned at the original spot.
    /// WPF has no "this element's position changed" event, so a short poll is the robust option.
    /// Only the spotlight ring / arrow / card are repositioned.
    /// </summary>
    private readonly DispatcherTimer _followTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    /// <summary>Last target rect we actually laid out against. The follow tick skips the layout
    /// work when the rect hasn't changed, so idle steps cost only the target measurement per tick.</summary>
    private Rect _lastTargetRect;

    public CoachMarkOverlay()
    {
        InitializeComponent();
        SizeChanged += (_, _) => { if (_running && !_suspended) RepositionCurrent(); };
        _followTimer.Tick += (_, _) => FollowTarget();
        // The callout card is measured & positioned per-target, so a copy-language swap while a tour
        // is on screen reflows fine — just redo the current step's layout (RepositionCurrent re-syncs
        // the counter, primary button label and arrow).
        LocalizationRefresh.OnLanguageChanged(this, () => { if (_running && !_suspended) RepositionCurrent(); });
    }

    public bool IsRunning => _running;

    /// <summary>
    /// Begin showing the tour. Steps whose <c>Target</c> is null OR has a zero-size layout are
    /// skipped — a coach-mark pointing at nothing is worse than no coach-mark. Callers should
    /// make sure the host window is already loaded (FrameworkElements don't have valid bounds
    /// until the first layout pass).
    /// </summary>
    public void Start(IReadOnlyList<CoachMarkStep> steps, Action onFinished)
    {
        // A second Start while a tour runs is ignored and its onFinished never fires. An empty or
        // null list finishes at once.
        if (_running) return;
        if (steps == null || steps.Count == 0) { onFinished?.Invoke(); return; }
        _steps = steps;
        _onFinished = onFinished;
        _index = 0;
        _running = true;
        _suspended = false;
        Visibility = Visibility.Visible;
        // Opacity starts at 0 so nothing flashes before the deferred fade-in begins.
        Root.Opacity = 0;

        // Defer the first step by one layout cycle: targets that were only just laid out would
        // otherwise report pre-layout bounds (or zero sizes) and be silently skipped.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try { UpdateLayout(); } catch { }
            Root.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(240),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
            ShowStep(0);
            // ShowStep may already have finished the tour when no target is visible, so the timer
            // only starts if it is still running.
            if (_running) _followTimer.Start();
        }), DispatcherPriority.Loaded);
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e) => AdvanceOrFinish();
    private void SkipButton_Click(object sender, RoutedEventArgs e) => Finish();

    // ---------- Suspend / Resume ----------
    //
    // Coach marks are WPF overlays, drawn at the app level. Layering a window on top of them leaves the
    // scrim fighting the dialog for the screen and a spotlight pointing at a spot that may no longer be
    // where the mark was laid out. So while such a window is open the host suspends the tour, and resumes
    // it once the window closes.
    //
    // Suspended is distinct from finished: the overlay is still IsRunning (the host still sees "tour in
    // progress") but its UI is hidden and the follow timer is stopped until Resume().

    public bool IsSuspended => _suspended;

    public void Suspend()
    {
        if (!_running || _suspended) return;
        _suspended = true;
        // Stop the dispatcher follower so it doesn't keep recomputing target rects for a card that
        // isn't on screen. It'll resume in Resume() (see below).
        _followTimer.Stop();
        // Let the current step's OnLeave fire so any target side-effect is reverted cleanly while
        // the tour is hidden.
        LeaveCurrentStep();
        // Clearing the animation lets the later Opacity = 0 in Resume take effect instead of being
        // held by the old fade.
        Root.BeginAnimation(OpacityProperty, null);
        Visibility = Visibility.Collapsed;
    }

    public void Resume()
    {
        if (!_running || !_suspended) return;
        _suspended = false;
        Visibility = Visibility.Visible;
        Root.Opacity = 0;
        // Wait one dispatcher tick so the underlying window is done with its layout churn, then
        // re-fade the overlay back in and re-show the current step against the freshly-settled
        // target rect.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Suspend or Finish may have run before this deferred callback, so the callback
            // re-checks the state.
            if (!_running || _suspended) return;
            try { UpdateLayout(); } catch { }
            Root.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(240),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
            ShowStep(_index);
            if (_running) _followTimer.Start();
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Handling clicks on the card stops them from bubbling to whatever sits under the overlay.
    /// </summary>
    private void CalloutCard_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void AdvanceOrFinish()
    {
        if (_steps == null) { Finish(); return; }
        // On the last index Next finishes. Otherwise ShowStep walks forward past any hidden
        // targets.
        if (_index >= _steps.Count - 1) Finish();
        else ShowStep(_index + 1);
    }

    private void Finish()
    {
        // The running and suspended flags are cleared first, so SizeChanged, language and follow
        // callbacks fired during teardown do nothing.
        _running = false;
        _suspended = false;
        _followTimer.Stop();
        LeaveCurrentStep();

        // The callback is detached before it is invoked, so a re-entrant Finish cannot run it
        // twice.
        var cb = _onFinished;
        _onFinished = null;

        var anim = new DoubleAnimation
        {
            From = Root.Opacity, To = 0, Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
        };
        // Collapsing and resetting opacity wait for the fade to end. Clearing the animation first
        // lets the local Opacity of 1 take effect for the next Start.
        anim.Completed += (_, _) =>
        {
            Root.BeginAnimation(OpacityProperty, null);
            Visibility = Visibility.Collapsed;
            Root.Opacity = 1;
            _steps = null;
        };
        Root.BeginAnimation(OpacityProperty, anim);

        // The callback runs right away, before the fade completes, so the host may react while the
        // overlay is still fading out.
        try { cb?.Invoke(); } catch { /* a failing finish callback can't be allowed to block the tour end */ }
    }

    private void ShowStep(int index)
    {
        if (_steps == null) { Finish(); return; }

        // Overlay may not be laid out yet — re-dispatch at Background priority so ActualWidth is resolved.
        if (ActualWidth < 10 || ActualHeight < 10)
        {
            // This re-entry keeps the same index and loops until the overlay has a size.
            Dispatcher.BeginInvoke(new Action(() => ShowStep(index)), DispatcherPriority.Background);
            return;
        }

        // Walk forward until we find a step whose target is visible + has size. Skipping steps
        // silently is intentional — the fallback is a cleaner tour than leaving an arrow
        // pointing at nothing.
        while (index < _steps.Count)
        {
            var step = _steps[index];
            var rect = GetTargetRect(step);
            if (rect.HasValue)
            {
                // Only treat it as a "leave" when genuinely moving away from the current step.
                if (index != _index) LeaveCurrentStep();
                _index = index;
                UpdateBackButton();
                try { step.OnShow?.Invoke(); } catch { /* a misbehaving show-hook mustn't kill the tour */ }
                LayoutStep(step, rect.Value);
                return;
            }
            index++;
        }
        // Nothing visible from here forward — treat as done.
        Finish();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (_steps == null) return;
        // Find the previous step whose target is visible (mirror of the skip rule ShowStep
        // uses going forward). Skipping silently keeps the two directions symmetric.
        int prev = _index - 1;
        while (prev >= 0)
        {
            var step = _steps[prev];
            var rect = GetTargetRect(step);
            if (rect.HasValue)
            {
                LeaveCurrentStep();
                _index = prev;
                UpdateBackButton();
                try { step.OnShow?.Invoke(); } catch { }
                LayoutStep(step, rect.Value);
                return;
            }
            prev--;
        }
    }

    private void LeaveCurrentStep()
    {
        // This guard makes the method safe after Finish clears the steps and for any index left
        // out of range.
        if (_steps == null || _index < 0 || _index >= _steps.Count) return;
        try { _steps[_index].OnLeave?.Invoke(); }
        catch { /* a misbehaving leave-hook mustn't keep the tour stuck */ }
    }

    private void UpdateBackButton()
    {
        // Back is visible iff at least one earlier step has a visible target. The first
        // visible step always shows Skip only; from the second visible step onward, Back
        // appears alongside Skip + Next. Step 0 never has it.
        bool hasEarlier = false;
        if (_steps != null)
            for (int i = _index - 1; i >= 0 && !hasEarlier; i--)
                if (GetTargetRect(_steps[i]).HasValue) hasEarlier = true;
        BackButton.Visibility = hasEarlier ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RepositionCurrent()
    {
        if (_steps == null || _index < 0 || _index >= _steps.Count) return;
        var step = _steps[_index];
        var rect = GetTargetRect(step);
        // If the target cannot be resolved, the previous layout stays until the follow timer hides
        // it.
        if (rect.HasValue) LayoutStep(step, rect.Value, animate: false);
    }

    /// <summary>
    /// Dispatcher-driven follow-the-target. Runs the same target measurement as <see cref="LayoutStep"/>
    /// and, only when the rect has actually changed, updates the spotlight ring + arrow-to-card
    /// bezier + callout position WITHOUT the entrance animation (that would replay the easing
    /// per 150ms tick and look like a jitter).
    /// </summary>
    private void FollowTarget()
    {
        // Finish stops the timer, but a tick already queued can still arrive, so the flags are
        // checked again.
        if (!_running) return;
        if (_steps == null || _index < 0 || _index >= _steps.Count) return;
        var step = _steps[_index];
        var rect = GetTargetRect(step);
        if (!rect.HasValue)
        {
            // Target no longer resolvable (e.g. it got hidden). Hide rather than
            // dangle the ring at the old spot.
            HighlightRing.Visibility = Visibility.Collapsed;
            ArrowPath.Visibility = Visibility.Collapsed;
            return;
        }
        var r = rect.Value;
        // FollowTarget collapses the ring when the target vanishes. That state is read here so the
        // next resolvable tick lays the step out even if the rect equals the last snapshot.
        bool hidden = HighlightRing.Visibility != Visibility.Visible;
        // Same-rect: nothing to do. The arrow + card layout depend entirely on these rects,
        // so if the rect is unchanged the cached position is still correct.
        if (!hidden &&
            Math.Abs(r.X - _lastTargetRect.X) < 0.5 && Math.Abs(r.Y - _lastTargetRect.Y) < 0.5 &&
            Math.Abs(r.Width - _lastTargetRect.Width) < 0.5 && Math.Abs(r.Height - _lastTargetRect.Height) < 0.5)
            return;
        LayoutStep(step, r, animate: false);
    }

    // ---------- Layout ----------

    private Rect? GetTargetRect(CoachMarkStep? step)
    {
        try
        {
            var target = step?.Target;
            if (target == null || !target.IsVisible) return null;

            // When a template part is named, measure that part instead of the whole control so
            // the ring hugs the rendered content rather than the outer wrapper.
            FrameworkElement? partSource = null;
            // The template is searched only when the target is a Control that has a template.
            // Otherwise, or when the part is missing or hidden, the whole target is measured.
            if (!string.IsNullOrEmpty(step!.TargetPartName) && target is Control ctrl && ctrl.Template != null)
            {
                // Search the name in the target's own ControlTemplate scope.
                if (ctrl.Template.FindName(step.TargetPartName!, ctrl) is FrameworkElement part && part.IsVisible)
                    partSource = part;
            }
            FrameworkElement measured = partSource ?? target;

            // Measure with RenderSize — the actually-rendered size, which is what the ring should wrap.
            var size = measured.RenderSize;
            // Anything under 1px in either dimension counts as not laid out and makes the step
            // skippable.
            if (size.Width < 1 || size.Height < 1) return null;

            // TranslatePoint walks up from `from` to the common ancestor with `to` applying the actual
            // layout offsets + render transforms along each hop. We pass (0,0) on the target (the
            // top-left of its rendered content) and ask for the equivalent point on the overlay,
            // which is then the rect's origin in overlay coordinates.
            var origin = measured.TranslatePoint(new Point(0, 0), this);
            var rect = new Rect(origin, size);

            // VisibleRightWidth: crop the rect to its right-most N pixels for callers
            // whose target reserves space they don't consider "the step's subject".
            if (step.VisibleRightWidth > 0 && rect.Width > step.VisibleRightWidth)
                rect = new Rect(rect.Right - step.VisibleRightWidth, rect.Y, step.VisibleRightWidth, rect.Height);

            // Optional secondary targets to union with — extends the spotlight over e.g. a
            // sibling dropdown when the step's copy refers to both as one UI idea.
            var extra = step.AlsoInclude;
            if (extra != null)
            {
                foreach (var other in extra)
                {
                    if (other == null || !other.IsVisible) continue;
                    var orect = other.RenderSize;
                    if (orect.Width < 1 || orect.Height < 1) continue;
                    // Each extra element is guarded on its own, so one failing element drops only
                    // itself from the union and not the whole step.
                    try
                    {
                        var oorigin = other.TranslatePoint(new Point(0, 0), this);
                        rect.Union(new Rect(oorigin, orect));
                    }
                    catch { /* a stale element between frames shouldn't kill the ring */ }
                }
            }

            // A rect lying wholly outside the overlay counts as not visible, so the step is
            // skipped or hidden exactly like a collapsed target.
            if (rect.Right < 0 || rect.Bottom < 0 || rect.Left > ActualWidth || rect.Top > ActualHeight)
                return null;
            return rect;
        }
        catch { return null; }
    }

    /// <summary>
    /// Positions the spotlight ring, callout card, and arrow relative to <paramref name="target"/>.
    /// The ring pads the target by the same amount for every step so the highlight footprint is
    /// consistent across steps. The card goes on the first side with room for it; full-panel
    /// targets get the card laid over the panel with no arrow (since there's nothing meaningful
    /// to point at).
    /// </summary>
    private void LayoutStep(CoachMarkStep step, Rect target, bool animate = true)
    {
        const double pad = 8;
        // The 8px pad is floored at the overlay's top-left edge. Width and height are capped at
        // the overlay size.
        var ringRect = new Rect(
            Math.Max(0, target.X - pad),
            Math.Max(0, target.Y - pad),
            Math.Min(ActualWidth, target.Width + pad * 2),
            Math.Min(ActualHeight, target.Height + pad * 2));

        Canvas.SetLeft(HighlightRing, ringRect.X);
        Canvas.SetTop(HighlightRing, ringRect.Y);
        HighlightRing.Width = ringRect.Width;
        HighlightRing.Height = ringRect.Height;
        HighlightRing.Visibility = Visibility.Visible;
        ArrowPath.Visibility = Visibility.Visible;
        // This must be the unpadded target rect, since FollowTarget compares it against fresh
        // GetTargetRect results and not against the padded ring.
        _lastTargetRect = target;   // snapshot for FollowTarget's no-op diff

        StepTitle.Text = step.Title;
        StepBody.Text = step.Body;
        int total = _steps?.Count ?? 1;
        // The counter uses the full step count, skipped steps included, so a tour that skips steps
        // can jump numbers.
        try { StepCounter.Text = string.Format(LocalizationManager.Instance["CoachMark_StepCounter"], _index + 1, total); }
        catch { StepCounter.Text = $"{_index + 1} / {total}"; } // malformed catalog string mustn't kill the tour card
        // Last is judged by position in the whole list, not by whether later steps have visible
        // targets. A step followed only by hidden targets still shows Next, and pressing it
        // finishes through ShowStep's walk.
        bool last = _index >= total - 1;
        PrimaryButton.Content = LocalizationManager.Instance[last ? "CoachMark_GotIt" : "CoachMark_Next"];

        // Measure the card with an infinite constraint so the explicit MinWidth/MaxWidth set
        // on the inner content can drive the final size — this keeps the title/body from
        // stretching to the overlay width on big monitors.
        CalloutCard.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var cardW = CalloutCard.DesiredSize.Width;
        var cardH = CalloutCard.DesiredSize.Height;

        // Decide 'over' for full-panel targets where a callout *around* the target would just
        // push us out of bounds. In that case the card sits inside near the top of the panel and
        // there's no arrow — the ring still makes it obvious what's being explained.
        // Otherwise take the first side (below, above, right, left) with room for the card plus
        // the gap and the edge inset.
        const double gap = 30;
        const double inset = 48;
        string side;
        double left;
        double top;
        // Full-panel test: both dimensions must exceed 55% of the overlay. On a 1000x800 overlay a
        // 600x500 target qualifies (600 > 550, 500 > 440), but a 600x400 one does not and falls
        // through to the side search.
        if (target.Height > ActualHeight * 0.55 && target.Width > ActualWidth * 0.55)
        {
            side = "over";
            left = target.X + target.Width / 2 - cardW / 2;
            // The card sits 22% of the target height below its top, bounded to 40..200. A 500-tall
            // target gives 110, a 100-tall one is raised to 40 and a 1200-tall one is capped at
            // 200.
            top = target.Y + Math.Max(40, Math.Min(target.Height * 0.22, 200));
        }
        else if (ActualHeight - target.Bottom >= cardH + gap + inset)
        {
            side = "below";
            top = target.Bottom + gap;
            left = target.X + target.Width / 2 - cardW / 2;
        }
        else if (target.Y - gap - cardH >= inset)
        {
            side = "above";
            top = target.Y - gap - cardH;
            left = target.X + target.Width / 2 - cardW / 2;
        }
        else if (ActualWidth - target.Right >= cardW + gap + inset)
        {
            side = "right";
            left = target.Right + gap;
            top = target.Y + target.Height / 2 - cardH / 2;
        }
        else if (target.X - gap - cardW >= inset)
        {
            side = "left";
            left = target.X - gap - cardW;
            top = target.Y + target.Height / 2 - cardH / 2;
        }
        else
        {
            // No side fits cleanly — take the one with the most headroom and let the clamp
            // below keep the card on screen. Ties go to the earlier side.
            var room = new double[4]
            {
                ActualHeight - target.Bottom,   // below
                target.Y,                        // above
                ActualWidth - target.Right,      // right
                target.X,                        // left
            };
            // Only a strictly larger room replaces the current best, so ties keep the earlier side
            // in below, above, right, left order.
            int best = 0;
            for (int i = 1; i < room.Length; i++)
                if (room[i] > room[best]) best = i;
            side = best switch { 0 => "below", 1 => "above", 2 => "right", _ => "left" };

            if (side == "below")
            {
                top = target.Bottom + gap;
                left = target.X + target.Width / 2 - cardW / 2;
            }
            else if (side == "above")
            {
                top = target.Y - gap - cardH;
                left = target.X + target.Width / 2 - cardW / 2;
            }
            else if (side == "right")
            {
                left = target.Right + gap;
                top = target.Y + target.Height / 2 - cardH / 2;
            }
            else
            {
                left = target.X - gap - cardW;
                top = target.Y + target.Height / 2 - cardH / 2;
            }
        }

        // Clamp to overlay bounds with a small inset so a near-edge target never clips the card.
        left = Clamp(left, inset, Math.Max(inset, ActualWidth - cardW - inset));
        top = Clamp(top, inset, Math.Max(inset, ActualHeight - cardH - inset));

        Canvas.SetLeft(CalloutCard, left);
        Canvas.SetTop(CalloutCard, top);

        // The arrow is built from the clamped card position, so it stays attached to the card even
        // when clamping moved it off its chosen side.
        ArrowPath.Data = side == "over" ? null : BuildArrow(side, new Rect(left, top, cardW, cardH), ringRect);

        if (animate)
        {
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            // Hold the card's position still for the entrance window so it doesn't glide while
            // fading/scaling in; the scale animation is the only motion the user sees.
            SmoothMotion.HoldFor(CalloutCard, 220, 1.0);

            CalloutCard.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(200), EasingFunction = ease,
            });
            CardScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation
            {
                From = 0.97, To = 1, Duration = TimeSpan.FromMilliseconds(220), EasingFunction = ease,
            });
            CardScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation
            {
                From = 0.97, To = 1, Duration = TimeSpan.FromMilliseconds(220), EasingFunction = ease,
            });

            // Slightly slower fade-in for the arrow so it looks like the pointer is drawn toward
            // the target rather than teleporting next to it.
            ArrowPath.BeginAnimation(OpacityProperty, new DoubleAnimation
            {
                From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(320), EasingFunction = ease,
            });
        }
    }

    /// <summary>
    /// Builds a curved arrow connecting the card edge to the target. The control point is the
    /// midpoint offset perpendicular to the straight line, which gives the arrow a gentle bow
    /// instead of a hard right-angle jog. Head length/angle are fixed so the chevron
    /// stays crisp regardless of how far the card is from the target.
    /// </summary>
    private Geometry BuildArrow(string side, Rect card, Rect target)
    {
        Point start;   // arrow tail — on the card's edge
        Point end;     // arrow tip — on the target's edge

        switch (side)
        {
            case "above":
                // The tail is the card's horizontal centre, but never closer than 28px to the
                // card's right edge. Min only differs for cards under 56px wide.
                start = new Point(card.X + Math.Min(card.Width * 0.5, card.Width - 28), card.Bottom);
                end = new Point(target.X + target.Width / 2, target.Y - 2);
                break;
            case "right":
                start = new Point(card.X, card.Y + card.Height / 2);
                end = new Point(target.Right + 2, target.Y + target.Height / 2);
                break;
            case "left":
                start = new Point(card.Right, card.Y + card.Height / 2);
                end = new Point(target.X - 2, target.Y + target.Height / 2);
                break;
            default: // below
                start = new Point(card.X + Math.Min(card.Width * 0.5, card.Width - 28), card.Y);
                end = new Point(target.X + target.Width / 2, target.Bottom + 2);
                break;
        }

        // Control point: middle of tail→tip, then nudged perpendicular so the line bows slightly.
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        // len is floored at 1 so coincident tail and tip do not divide by zero. bow is then 18% of
        // the length, held to 16..64: a 200px arrow bows 36px, a 50px one 16px and a 500px one
        // 64px.
        var len = Math.Max(1, Math.Sqrt(dx * dx + dy * dy));
        // (-dy, dx)/len is the unit vector rotated 90° from tail→tip, so the control point sits
        // off the side of the straight line.
        var perpX = -dy / len;
        var perpY = dx / len;
        var bow = Clamp(len * 0.18, 16, 64);
        var control = new Point(
            (start.X + end.X) / 2 + perpX * bow,
            (start.Y + end.Y) / 2 + perpY * bow);

        var shaft = new PathFigure { StartPoint = start, IsClosed = false, IsFilled = false };
        shaft.Segments.Add(new QuadraticBezierSegment(control, end, true));

        // Arrow head: two short legs that fan out behind the tip, each rotated ~27° (0.48 rad)
        // off the incoming direction of the curve at the tip.
        const double headLength = 15.0;
        const double headAngle = 0.48;
        // The head follows the curve's tangent at the tip, which for a quadratic Bézier points
        // from the control point to the end point. The straight tail→tip direction would skew the
        // chevron.
        var inX = end.X - control.X;
        var inY = end.Y - control.Y;
        var inLen = Math.Max(1, Math.Sqrt(inX * inX + inY * inY));
        var dirX = inX / inLen;
        var dirY = inY / inLen;
        var cos = Math.Cos(headAngle);
        var sin = Math.Sin(headAngle);
        // This is the incoming direction rotated by +headAngle and -headAngle, stepped back
        // headLength from the tip. The two legs therefore fan 0.48 rad either side of the shaft.
        var legA = new Point(end.X - headLength * (dirX * cos - dirY * sin), end.Y - headLength * (dirY * cos + dirX * sin));
        var legB = new Point(end.X - headLength * (dirX * cos + dirY * sin), end.Y - headLength * (dirY * cos - dirX * sin));

        var headFigure = new PathFigure { StartPoint = legA, IsClosed = false, IsFilled = false };
        headFigure.Segments.Add(new LineSegment(end, true));
        headFigure.Segments.Add(new LineSegment(legB, true));

        var geom = new PathGeometry();
        geom.Figures.Add(shaft);
        geom.Figures.Add(headFigure);
        return geom;
    }

    private static double Clamp(double v, double lo, double hi) => v < lo ? lo : v > hi ? hi : v;
}
