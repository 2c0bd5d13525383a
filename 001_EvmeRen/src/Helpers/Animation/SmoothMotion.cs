using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CompositionTarget = System.Windows.Media.CompositionTarget;

namespace EvmeRen.Helpers.Animation;

/// <summary>
/// Static helpers that pair a temporary BitmapCache with a transition. Only one pending entrance
/// per element is tracked, and all state is touched from event handlers that WPF raises on the UI
/// thread.
/// </summary>
public static class SmoothMotion
{
    /// <summary>
    /// Apply a temporary <see cref="BitmapCache"/> over <paramref name="element"/>
    /// for <paramref name="durationMs"/> (plus 90 ms of headroom), then release it.
    /// While cached, the compositor plays back a single bitmap of the element
    /// and its descendants instead of re-rasterising the subtree every frame.
    ///
    /// Cache uses <paramref name="renderAtScale"/>=1 (the default) so the
    /// captured bitmap is the same resolution as the live WPF render.
    /// </summary>
    public static void HoldFor(FrameworkElement element, int durationMs, double renderAtScale = 1.0)
    {
        // Null is a silent no-op; no timer is created, so nothing is ever released for it.
        if (element == null) return;
        // BitmapCache + DispatcherTimer-based release at (durationMs + 90)ms —
        // the 90 ms headroom lets the storyboard finish even under a busy
        // dispatcher before we drop the cache. The timer stops itself on
        // its first tick.
        try
        {
            Hold(element, renderAtScale);
            // Background priority puts the release tick behind input and render work. Example:
            // durationMs 300 gives a 390 ms interval, and zero or negative durationMs clamps to 1,
            // giving 91 ms.
            var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(Math.Max(1, durationMs) + 90),
            };
            // The lambda captures the timer, so the handler needs no sender cast. Stopping before
            // Release keeps a second tick from firing if Release is slow or throws.
            timer.Tick += (_, _) => { try { timer.Stop(); } catch { /* */ } Release(element); };
            timer.Start();
        }
        catch
        {
            // If Hold or the timer setup throws, the cache is dropped at once so the element is
            // never left cached with no timer to release it.
            try { Release(element); } catch { /* */ }
        }
    }

    /// <summary>
    /// Play <paramref name="storyboard"/> on <paramref name="element"/> with
    /// the section cache held from the storyboard's start until its
    /// <see cref="Timeline.Completed"/> fires, when the cache is released.
    ///
    /// <para>Optional <paramref name="onHold"/> runs immediately after the
    /// cache is applied, before <c>storyboard.Begin</c>.</para>
    ///
    /// <para>Optional <paramref name="onRelease"/> runs immediately after the
    /// cache is released, on the UI thread.</para>
    /// </summary>
    public static bool Play(
        FrameworkElement element,
        Storyboard storyboard,
        double renderAtScale = 1.0,
        Action? onHold = null,
        Action? onRelease = null)
    {
        // Returns false without touching the element, so the caller must play the storyboard
        // itself if it still wants the motion.
        if (element == null || storyboard == null) return false;
        try
        {
            // Claim the element for an imminent transition. An entrance
            // queued earlier (PlayEntrance) for this same element must not
            // fire a couple of frames later and start ANOTHER transition
            // on top of this one.
            CancelPendingEntrance(element);
            Hold(element, renderAtScale);
            onHold?.Invoke();
            // Release on the storyboard's natural end. The handler is
            // removed first so subsequent Begin() calls don't stack releases.
            EventHandler? done = null;
            // The handler is declared before it is assigned so that the lambda can refer to itself
            // when it unsubscribes.
            done = (_, _) =>
            {
                try { storyboard.Completed -= done; } catch { /* */ }
                Release(element);
                onRelease?.Invoke();
            };
            storyboard.Completed += done;
            // Begin with the element as the containing object resolves the storyboard's targets
            // against that element, so the same storyboard can be reused on other elements.
            storyboard.Begin(element);
            return true;
        }
        catch
        {
            // onRelease still runs on failure so callers that hid or locked something in onHold
            // get it back.
            try { Release(element); onRelease?.Invoke(); } catch { /* */ }
            return false;
        }
    }

    /// <summary>
    /// Multiply every X translate <see cref="DoubleAnimation.From"/> /
    /// <see cref="DoubleAnimation.To"/> in <paramref name="storyboard"/> by
    /// <paramref name="scale"/>. No-op when <paramref name="scale"/> &lt;= 0
    /// or NaN/Infinity.
    /// </summary>
    /// <remarks>
    /// Only X-axis <c>TranslateTransform</c> animations are scaled; opacity
    /// animations and Y-axis translates are left untouched.
    /// </remarks>
    public static void ScaleTravel(Storyboard? storyboard, double scale)
    {
        if (storyboard == null) return;
        // A zero scale would collapse all X travel and a negative one would flip its direction, so
        // only finite positive factors are applied.
        if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= 0.0) return;
        try
        {
            foreach (var child in storyboard.Children)
            {
                if (child is not DoubleAnimation da) continue;
                var target = Storyboard.GetTargetProperty(da);
                if (target == null) continue;
                // The match is a substring test on the property path text, so any path containing
                // "TranslateTransform.X" counts, including nested paths such as those through a
                // TransformGroup.
                var targetStr = target.ToString() ?? string.Empty;
                // Only scale X translates — Y / opacity / etc. stay in DIPs.
                if (!targetStr.Contains("TranslateTransform.X", StringComparison.Ordinal)) continue;
                // This rewrites the storyboard in place, so the change is cumulative. Example:
                // scale 0.5 applied twice turns From -40 into -10.
                if (da.From.HasValue) da.From = da.From.Value * scale;
                if (da.To.HasValue)   da.To   = da.To.Value   * scale;
            }
        }
        catch { /* target property may be non-property-path (e.g. shared) — fine */ }
    }

    /// <summary>
    /// Play an entrance <paramref name="storyboard"/> on
    /// <paramref name="element"/> across a TWO-PHASE render so the BitmapCache
    /// is captured in its settled start state, never mid-animation.
    ///
    /// Phase 1 parks the element at its start state (Opacity=0,
    /// TranslateTransform.X = the first X From value). Phase 2 runs on the
    /// second <see cref="CompositionTarget.Rendering"/> tick after that:
    /// Hold + <paramref name="onHold"/> + <c>storyboard.Begin</c>, with the
    /// cache released (and <paramref name="onRelease"/> invoked) when the
    /// storyboard completes.
    ///
    /// The pending subscriber is dropped when it fires or when another
    /// transition claims the element. It is paused while the element is
    /// unloaded and resumes when the element is loaded again.
    /// </summary>
    public static void PlayEntrance(
        FrameworkElement element,
        Storyboard storyboard,
        double renderAtScale = 1.0,
        Action? onHold = null,
        Action? onRelease = null)
    {
        if (element == null || storyboard == null) return;
        try
        {
            // Park the element at its From state (Opacity=0 + X=From)
            // so the cache captures the settled start state once the
            // Rendering subscriber below picks it up.
            ParkAtStart(element, storyboard);

            // Phase 2: defer Hold + onHold + Begin until the second
            // Rendering tick. The first tick can fire while the current
            // layout pass is still in flight.
            var pending = new PendingEntrance
            {
                Element = element,
                Storyboard = storyboard,
                RenderAtScale = renderAtScale,
                OnHold = onHold,
                OnRelease = onRelease,
                FramesLeft = 2,  // fire on the SECOND tick (skip first)
            };

            // Detach any prior pending entrance on this element first.
            // Without it, two consecutive PlayEntrance calls would stack
            // two Rendering subscribers and double-fire storyboard.Begin.
            CancelPendingEntrance(element);

            // The indexer replaces any entry, but CancelPendingEntrance above has already unhooked
            // the old handlers, so no orphaned Rendering subscriber stays behind.
            _pendingDict[element] = pending;

            // The tick looks the entry up by element instead of capturing it, so a cancelled or
            // replaced entry is ignored even if a stale tick still arrives.
            pending.Tick = (_, _) => OnEntranceFrame(element);

            // Pause the settle if the element gets unloaded mid-settle, and resume it when loaded again.
            pending.Unloaded = (_, _) => { CompositionTarget.Rendering -= pending.Tick; pending.FramesLeft = 2; };
            element.Unloaded += pending.Unloaded;
            pending.Loaded = (_, _) => { CompositionTarget.Rendering -= pending.Tick; CompositionTarget.Rendering += pending.Tick; };
            element.Loaded += pending.Loaded;

            // Rendering is a static event, so this subscription keeps the element alive until
            // CancelPendingEntrance removes it.
            CompositionTarget.Rendering += pending.Tick;
        }
        catch
        {
            // Defensive fallback — if the Rendering subscription fails the
            // entrance plays immediately. Better a small stutter than a
            // stuck-invisible card.
            try
            {
                // Opacity is restored first because ParkAtStart may already have set it to 0, and
                // Play does not touch opacity itself.
                element.Opacity = 1.0;
                Play(element, storyboard, renderAtScale, onHold, onRelease);
            }
            catch { /* give up — page is showing a blank card, but won't crash */ }
        }
    }

    /// <summary>
    /// Keyed by element reference. There is no lock, so this is only valid when every caller runs
    /// on the UI thread.
    /// </summary>
    private static readonly Dictionary<FrameworkElement, PendingEntrance> _pendingDict = new();

    private sealed class PendingEntrance
    {
        public FrameworkElement? Element;
        public Storyboard? Storyboard;
        public double RenderAtScale;
        public Action? OnHold;
        public Action? OnRelease;
        public int FramesLeft;
        public EventHandler? Tick;
        public RoutedEventHandler? Unloaded;
        public RoutedEventHandler? Loaded;
    }

    public static void CancelPendingEntrance(FrameworkElement element)
    {
        if (element == null) return;
        try
        {
            // Calling this with no pending entry is a no-op, so Play calls it unconditionally.
            if (!_pendingDict.TryGetValue(element, out var pending)) return;
            _pendingDict.Remove(element);
            if (pending.Tick != null)
                { try { CompositionTarget.Rendering -= pending.Tick; } catch { /* */ } }
            if (pending.Unloaded != null)
                { try { element.Unloaded -= pending.Unloaded; } catch { /* */ } }
            if (pending.Loaded != null)
                { try { element.Loaded -= pending.Loaded; } catch { /* */ } }
        }
        catch { /* */ }
    }

    private static void OnEntranceFrame(FrameworkElement element)
    {
        PendingEntrance? pending = null;
        try
        {
            // A missing entry means the entrance was cancelled or replaced between ticks. The tick
            // then does nothing.
            if (!_pendingDict.TryGetValue(element, out pending) || pending == null) return;

            // Decrement first; only fire when we hit zero.
            if (--pending.FramesLeft > 0) return;

            // Unsubscribe BEFORE running the settle work - OnHold may
            // trigger more layout passes, and we don't want this
            // subscriber stacking with new ones.
            CancelPendingEntrance(element);

            // The entry has already been removed, so this local copy is the only reference left to
            // the storyboard and callbacks.
            var sb = pending.Storyboard;
            if (sb == null) return;

            // Phase 2: NOW call Hold + onHold + Begin.
            Hold(element, pending.RenderAtScale);
            pending.OnHold?.Invoke();

            EventHandler? done = null;
            done = (_, _) =>
            {
                try { sb.Completed -= done; } catch { /* */ }
                Release(element);
                pending.OnRelease?.Invoke();
            };
            sb.Completed += done;
            sb.Begin(element);
        }
        catch
        {
            // On failure the element is forced visible and uncached, so a parked card does not
            // stay at Opacity 0.
            try
            {
                CancelPendingEntrance(element);
                element.Opacity = 1.0;
                Release(element);
                pending?.OnRelease?.Invoke();
            }
            catch { /* give up — page is showing a blank card, but won't crash */ }
        }
    }

    /// <summary>
    /// Walk <paramref name="storyboard"/>'s DoubleAnimations and find the
    /// first X-axis translate <see cref="DoubleAnimation.From"/> value.
    /// Pre-position the element at that value + Opacity=0 so phase 1
    /// state is visually identical to the animation's start frame and
    /// the cache captures a settled visual when Hold runs.
    /// </summary>
    private static void ParkAtStart(FrameworkElement element, Storyboard storyboard)
    {
        // When no X translate with a From value is found, X is left as it is and only opacity is
        // parked.
        double fromValue = 0;
        bool haveTarget = false;
        try
        {
            foreach (var child in storyboard.Children)
            {
                if (child is not DoubleAnimation da) continue;
                var target = Storyboard.GetTargetProperty(da);
                if (target == null) continue;
                var targetStr = target.ToString() ?? string.Empty;
                if (!targetStr.Contains("TranslateTransform.X", StringComparison.Ordinal)) continue;
                if (!da.From.HasValue) continue;
                fromValue = da.From.Value;
                haveTarget = true;
                break;
            }
        }
        catch { /* */ }

        try
        {
            // Passing null clears any running animation on the property. Without this, a held
            // animation value would override the local values set below.
            element.BeginAnimation(UIElement.OpacityProperty, null);
            // Only a direct TranslateTransform is positioned. Inside a TransformGroup, X is not
            // parked even though the storyboard may animate it.
            if (element.RenderTransform is TranslateTransform tt)
            {
                tt.BeginAnimation(TranslateTransform.XProperty, null);
                if (haveTarget) tt.X = fromValue;
            }
            element.Opacity = 0.0;
        }
        catch { /* non-fatal — element may already be in its rest state */ }
    }

    /// <summary>
    /// Apply a <see cref="BitmapCache"/> for the duration of a transition.
    /// The compositor then composites a single cached bitmap per frame
    /// instead of re-rasterising the element's vector paths.
    ///
    /// Callers pair this with <see cref="Release"/>; <see cref="Play"/>,
    /// <see cref="PlayEntrance"/> and <see cref="HoldFor"/> release on their own.
    ///
    /// Idempotent: an element already cached isn't re-cached. Safe on
    /// non-visual / disposed elements (caught + ignored).
    /// </summary>
    public static void Hold(FrameworkElement element, double renderAtScale = 1.0)
    {
        if (element == null) return;
        try
        {
            // Any existing BitmapCache, including one set in XAML, is kept as it is. The next
            // Release will still remove it.
            if (element.CacheMode is BitmapCache) return;   // already cached
            // A zero or negative scale is treated as 1.0.
            element.CacheMode = new BitmapCache(renderAtScale <= 0 ? 1.0 : renderAtScale);
        }
        catch { /* element may have been disposed — safe to ignore */ }
    }

    /// <summary>
    /// Drop a previously-applied <see cref="BitmapCache"/> (if set).
    /// Idempotent and safe on null / non-cached / disposed elements.
    /// </summary>
    public static void Release(FrameworkElement element)
    {
        if (element == null) return;
        try
        {
            // Other CacheMode types are left alone. Only a BitmapCache is cleared.
            if (element.CacheMode is BitmapCache) element.CacheMode = null;
        }
        catch { /* element may have been disposed — safe to ignore */ }
    }
}
