using System;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace EvmeRen.Helpers;

/// <summary>
/// When "Reduce visual effects" or "Faster image scaling" is on
/// (manual or auto), strips heavy <see cref="Effect"/>s and forces low-cost bitmap scaling
/// on every loaded <see cref="Image"/> in the tree.
/// Elements may set <c>h:PerformanceVisualOptimizer.PreserveEffect="True"</c> to opt out.
/// </summary>
public static class PerformanceVisualOptimizer
{
    private static bool _initialized;

    /// <summary>Opt-out for elements where a heavy glow must stay.</summary>
    public static readonly DependencyProperty PreserveEffectProperty =
        DependencyProperty.RegisterAttached(
            "PreserveEffect",
            typeof(bool),
            typeof(PerformanceVisualOptimizer),
            new PropertyMetadata(false));

    public static void SetPreserveEffect(DependencyObject element, bool value) =>
        element.SetValue(PreserveEffectProperty, value);

    public static bool GetPreserveEffect(DependencyObject element) =>
        (bool)element.GetValue(PreserveEffectProperty);

    /// <summary>Idempotent; call once after the dispatcher is alive (e.g. from App.OnStartup).</summary>
    public static void Initialize()
    {
        // Guards against registering the class handler and the Changed subscription twice.
        if (_initialized) return;
        _initialized = true;

        // A class handler on FrameworkElement sees the Loaded event of every element in every
        // window, including ones created later.
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnElementLoaded));

        PerformanceSettings.Changed += OnSettingsChanged;
    }

    private static void OnElementLoaded(object sender, RoutedEventArgs e)
    {
        // Cheap early exit, so most Loaded events cost a single flag read.
        if (!PerformanceSettings.AnyVisualOptimization)
            return;
        if (sender is FrameworkElement fe)
            ApplyToElement(fe);
    }

    private static void OnSettingsChanged()
    {
        try
        {
            var app = Application.Current;
            if (app == null) return;
            if (!app.Dispatcher.CheckAccess())
            {
                // Changed can be raised from any thread; the visual tree may only be touched on
                // the UI thread.
                app.Dispatcher.BeginInvoke(new Action(OnSettingsChanged));
                return;
            }
            // Switching the flags off does not restore stripped effects or scaling modes; the
            // sweep only removes them.
            if (!PerformanceSettings.AnyVisualOptimization)
                return;
            foreach (Window w in app.Windows)
            {
                try { SweepVisualTree(w); }
                catch { /* swallow — never break the host window */ }
            }
        }
        catch { /* never let a settings sweep crash a flag flip */ }
    }

    /// <summary>
    /// Applies shadow/blur strip and faster image mode to one element. Safe to call repeatedly
    /// (idempotent).
    /// </summary>
    private static void ApplyToElement(FrameworkElement fe)
    {
        try
        {
            // Shadows / blurs
            if (PerformanceSettings.ReduceEffects && !GetPreserveEffect(fe))
            {
                // Only shadows and blurs are cleared; other Effect types are kept.
                if (fe.Effect is DropShadowEffect or BlurEffect)
                {
                    fe.Effect = null;
                }
            }

            // Image scaling mode — ONLY touches BitmapScalingMode (cheap, idempotent).
            if (PerformanceSettings.FasterImages && fe is Image)
            {
                RenderOptions.SetBitmapScalingMode(fe, BitmapScalingMode.LowQuality);
            }
        }
        catch { /* swallow per element */ }
    }

    private static void SweepVisualTree(DependencyObject root)
    {
        // Recursive walk, so stack depth grows with visual-tree depth.
        if (root is FrameworkElement fe) ApplyToElement(fe);

        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child != null) SweepVisualTree(child);
        }
    }
}
