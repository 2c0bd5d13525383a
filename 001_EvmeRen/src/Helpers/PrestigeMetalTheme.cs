/*
 * Switches the app's metallic text brushes between a teal look and a gold look based on the
 * player's level. It rewrites the gradient stops of two shared LinearGradientBrush resources in
 * place, so every element using them updates. ApplyForLevel picks the look and moves onto the UI
 * thread. Repaint keeps each brush's first-seen stops so teal can be restored, then copies in
 * either those stops or the matching gold brush's stops.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace EvmeRen.Helpers
{
    public static class PrestigeMetalTheme
    {
        private static GradientStopCollection _tealOriginal;
        private static GradientStopCollection _tealDarkOriginal;

        private static bool _gold;
        private static bool _applied;

        public static bool IsGold => _gold;

        public static void ApplyForLevel(int level)
        {
            Application app = Application.Current;
            if (app == null) return;

            // Brush resources belong to the UI thread, so calls from other threads are queued
            // there and return at once.
            if (!app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.BeginInvoke(new Action(() => ApplyForLevel(level)));
                return;
            }

            try
            {
                // Levels 56 and above select gold; for example, level 55 stays teal and 56 turns
                // gold.
                bool gold = level >= 56;
                // Work is skipped when the look matches the last call. The flags are set before
                // repainting, so a repeat call with the same look does not retry a repaint that
                // found no brush.
                if (_applied && gold == _gold) return;
                _applied   = true;
                _gold      = gold;

                Repaint("XpMetalBlueTextBrush", "GsMetalGoldTextBrush", gold, ref _tealOriginal);
                Repaint("XpMetalTealDarkBrush", "GsMetalGoldDarkBrush", gold, ref _tealDarkOriginal);
            }
            catch (Exception ex)
            {
                CrashLogger.Breadcrumb("PrestigeMetalTheme (suppressed): " + ex.Message);
            }
        }

        private static void Repaint(
            string tealKey, string goldKey, bool gold,
            ref GradientStopCollection original)
        {
            var app = Application.Current;

            if (!(app?.TryFindResource(tealKey) is LinearGradientBrush teal)) return;

            // A frozen brush throws when it is modified, so it is skipped.
            if (teal.IsFrozen)
            {
                CrashLogger.Breadcrumb("PrestigeMetalTheme: '" + tealKey + "' is frozen and cannot be repainted — left teal.");
                return;
            }

            // The teal stops are captured once, on this brush's first repaint and before any gold
            // copy replaces them. Every later restore comes from that copy.
            if (original == null) original = Clone(teal.GradientStops);

            if (!gold)
            {
                teal.GradientStops = Clone(original);
            }
            else
            {
                if (!(app?.TryFindResource(goldKey) is LinearGradientBrush goldB)) return;
                teal.GradientStops = Clone(goldB.GradientStops);
            }
        }

        /// <summary>
        /// Builds fresh, unfrozen stops, so the result can go on another brush without sharing the
        /// source collection.
        /// </summary>
        private static GradientStopCollection Clone(GradientStopCollection stops)
        {
            var c = new GradientStopCollection();
            foreach (GradientStop s in stops) c.Add(new GradientStop(s.Color, s.Offset));
            return c;
        }
    }
}
