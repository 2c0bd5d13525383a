using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers.Help
{
    /// <summary>
    /// Maps article DiagramId strings to WPF vector figures.
    ///
    /// Figures are added through <see cref="Register"/>; registered factories
    /// are invoked when a figure is resolved, and an unknown id resolves to a
    /// themed placeholder instead.
    /// </summary>
    public static class HelpDiagramRegistry
    {
        /// <summary>
        /// There is no locking, so Register is expected to run on the same thread that resolves
        /// figures. Ids are compared case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, Func<FrameworkElement>> _factories =
            new Dictionary<string, Func<FrameworkElement>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Registers a vector figure for a DiagramId.</summary>
        public static void Register(string diagramId, Func<FrameworkElement> factory)
        {
            // A blank id or a null factory is ignored rather than stored.
            if (string.IsNullOrWhiteSpace(diagramId) || factory == null) return;
            // Registering the same id again replaces the earlier factory.
            _factories[diagramId.Trim()] = factory;
        }

        /// <summary>True iff a figure is registered for this image_id.
        /// Lets the inline tier take precedence over the bundled tier.</summary>
        public static bool HasDiagram(string diagramId)
        {
            // Trimmed the same way as Register and Resolve, so the answer matches what Resolve
            // would find.
            return !string.IsNullOrWhiteSpace(diagramId) && _factories.ContainsKey(diagramId.Trim());
        }

        /// <summary>
        /// Returns the registered figure for an image_id, or a themed
        /// "Illustration" placeholder when no figure is registered or the
        /// factory fails. The caller never has to null-check.
        /// </summary>
        public static FrameworkElement Resolve(string diagramId, string caption)
        {
            // The factory runs on every call, and each figure goes into the visual tree that
            // Resolve is called for.
            if (!string.IsNullOrWhiteSpace(diagramId) && _factories.TryGetValue(diagramId.Trim(), out var factory))
            {
                try
                {
                    var built = factory();
                    // A factory that returns null also gets the placeholder.
                    if (built != null) return built;
                }
                catch
                {
                    // A broken factory must not blank the whole article —
                    // fall through to the placeholder figure below.
                }
            }
            return BuildPlaceholder(caption);
        }

        /// <summary>
        /// A themed placeholder for an unregistered/unknown image_id. The
        /// caption is shown as given; without one, the localized
        /// "Illustration" label is used.
        /// </summary>
        private static FrameworkElement BuildPlaceholder(string caption)
        {
            // One accent colour, at different alphas, tints both the motif and the border.
            var icon = Color.FromRgb(0x00, 0xC8, 0x53);

            var stack = new System.Windows.Controls.StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var motif = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M3,5 H21 A1,1 0 0 1 22,6 V18 A1,1 0 0 1 21,19 H3 A1,1 0 0 1 2,18 V6 A1,1 0 0 1 3,5 Z M4,17 L9,11 L12,14 L16,9 L20,15 V17 Z M7.5,8.5 A1.5,1.5 0 1 0 7.51,8.5 Z"),
                Fill = new SolidColorBrush(Color.FromArgb(0x99, icon.R, icon.G, icon.B)),
                Stretch = Stretch.Uniform,
                Width = 44,
                Height = 44,
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            stack.Children.Add(motif);

            // The text goes through FontScaleService, so the placeholder follows the app's font
            // scale.
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = string.IsNullOrWhiteSpace(caption) ? LocalizationManager.Tr("Illustration") : caption,
                Foreground = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9A)),
                FontSize = FontScaleService.Scaled(12),
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0),
                MaxWidth = 360,
                HorizontalAlignment = HorizontalAlignment.Center,
            });

            // Frozen so the brush can't be changed once it is in the tree.
            var frozenBorder = new SolidColorBrush(Color.FromArgb(0x55, icon.R, icon.G, icon.B));
            frozenBorder.Freeze();
            var border = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x0E, 0x12, 0x0E)),
                BorderBrush = frozenBorder,
                BorderThickness = new Thickness(1.4),
                CornerRadius = new CornerRadius(8),
                MinHeight = 150,
                Padding = new Thickness(24),
                Child = stack
            };

            return border;
        }
    }
}
