using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using EvmeRen.Helpers.Animations;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Animation transition service for container switching.
    /// Implements crossfade + subtle scale animations for smooth transitions.
    /// </summary>
    public static class ContainerTransitionService
    {
        /// <summary>
        /// Animates the transition between two container elements with crossfade + scale.
        /// </summary>
        /// <param name="outgoingContainer">Container to fade out and scale down.</param>
        /// <param name="incomingContainer">Container to fade in and scale up.</param>
        /// <param name="outgoingScaleTransform">ScaleTransform for outgoing container.</param>
        /// <param name="incomingScaleTransform">ScaleTransform for incoming container.</param>
        /// <param name="durationMs">Animation duration in milliseconds (default 240ms).</param>
        /// <param name="frameRate">Target frame rate (default 120fps).</param>
        /// <param name="fromScale">Starting scale for scale animation (default 1.0).</param>
        /// <param name="toScale">Ending scale for scale animation (default 0.96).</param>
        public static void TransitionTo(
            FrameworkElement outgoingContainer,
            FrameworkElement incomingContainer,
            ScaleTransform outgoingScaleTransform,
            ScaleTransform incomingScaleTransform,
            int durationMs = 240,
            int frameRate = 120,
            double fromScale = 1.0,
            double toScale = 0.96)
        {
            // Everything is inside the try so a failure in layout or animation setup leaves the
            // containers as they are without throwing.
            try
            {
                if (outgoingContainer == null || incomingContainer == null)
                    return;

                // Only the incoming container receives input
                outgoingContainer.IsHitTestVisible = false;
                // Hit testing is switched before the animation starts, so clicks during the
                // crossfade go only to the incoming container.
                incomingContainer.IsHitTestVisible = true;

                // Set containers to layer over each other (outgoing below, incoming above)
                Panel.SetZIndex(outgoingContainer, 0);
                // The incoming container sits above the outgoing one, so its fade-in covers the
                // old content instead of showing behind it.
                Panel.SetZIndex(incomingContainer, 1);

                // Outgoing: soft fade + downscale (Accelerate easing)
                Motion.ScaleOut(outgoingScaleTransform, outgoingContainer,
                    duration: TimeSpan.FromMilliseconds(durationMs),
                    ease: MotionTokens.Accelerate(),
                    toScale: toScale);

                // Incoming: fade + upscale from slight downscale (Spring easing)
                Motion.ScaleIn(incomingScaleTransform, incomingContainer,
                    duration: TimeSpan.FromMilliseconds(durationMs),
                    ease: MotionTokens.Spring(),
                    fromScale: toScale);
            }
            catch (Exception)
            {
                // Silent-suppress: UI animations are cosmetic; never crash the app.
            }
        }

        /// <summary>
        /// Animates a window popup with a fade + scale pop.
        /// </summary>
        /// <param name="window">Window to animate.</param>
        /// <param name="scaleTransform">ScaleTransform for the window.</param>
        /// <param name="durationMs">Animation duration in milliseconds (default 240ms, same as container transitions).</param>
        /// <param name="frameRate">Target frame rate (default 120fps).</param>
        public static void AnimateWindowPopup(
            Window window,
            ScaleTransform scaleTransform,
            int durationMs = 240,
            int frameRate = 120)
        {
            try
            {
                if (window == null || scaleTransform == null)
                    return;

                // Set initial state
                window.Opacity = 0;
                scaleTransform.ScaleX = 0.96;
                scaleTransform.ScaleY = 0.96;

                // Entrance: Spring easing from the 0.96 rest scale
                Motion.ScaleIn(scaleTransform, window,
                    duration: TimeSpan.FromMilliseconds(durationMs),
                    ease: MotionTokens.Spring(),
                    fromScale: 0.96);
            }
            catch (Exception)
            {
                // Silent-suppress: UI animations are cosmetic; never crash the app.
            }
        }
    }
}
