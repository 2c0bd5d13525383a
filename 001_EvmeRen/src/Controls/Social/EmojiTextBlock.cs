using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using EvmeRen.Helpers.Social;

namespace EvmeRen.Controls.Social
{
    // Drop-in replacement for a plain TextBlock whose Text can contain emoji.
    // This element splits its SourceText into plain runs and emoji runs
    // (EmojiGlyphs.Split); emoji runs are drawn as bitmaps (EmojiImageRenderer)
    // sized to match the inline text, everything else stays a normal Run.
    public class EmojiTextBlock : TextBlock
    {
        // The emoji bitmap is requested ~30% larger than the font size so it
        // keeps the visual weight of the surrounding text.
        private const double GlyphScale = 1.30;

        /// <summary>
        /// Set this rather than Text; Rebuild replaces Inlines, so Text set directly is overwritten
        /// on the next change.
        /// </summary>
        public static readonly DependencyProperty SourceTextProperty =
            DependencyProperty.Register(nameof(SourceText), typeof(string), typeof(EmojiTextBlock),
                new FrameworkPropertyMetadata(string.Empty, OnSourceTextChanged));

        public string SourceText
        {
            get => (string)GetValue(SourceTextProperty);
            set => SetValue(SourceTextProperty, value);
        }

        /// <summary>
        /// Static constructor runs once per type, so the override applies to every instance.
        /// </summary>
        static EmojiTextBlock()
        {
            // Font-size changes need to re-bake the inline set too — the emoji
            // bitmap size is a function of FontSize.
            FontSizeProperty.OverrideMetadata(typeof(EmojiTextBlock),
                new FrameworkPropertyMetadata(OnFontSizeChanged));
        }

        private static void OnSourceTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => (d as EmojiTextBlock)?.Rebuild();

        private static void OnFontSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
            => (d as EmojiTextBlock)?.Rebuild();

        /// <summary>
        /// Rebuilds every inline on each change; an empty or null SourceText leaves the block
        /// blank.
        /// </summary>
        private void Rebuild()
        {
            Inlines.Clear();
            var text = SourceText;
            if (string.IsNullOrEmpty(text)) return;

            // Example: FontSize 12 gives round(15.6) = 16 px bitmaps.
            var size = (int)Math.Round(FontSize * GlyphScale);
            // Guards a zero or negative FontSize, which would otherwise request an unusable bitmap
            // size.
            if (size <= 0) size = 16;

            foreach (var seg in EmojiGlyphs.Split(text))
            {
                if (!seg.IsEmoji)
                {
                    Inlines.Add(new Run(seg.Text));
                    continue;
                }

                var src = EmojiImageRenderer.Get(seg.Text, size);
                if (src == null)
                {
                    // No bitmap available — don't drop the emoji silently, fall back
                    // to a plain Run in the emoji font.
                    Inlines.Add(new Run(seg.Text) { FontFamily = new FontFamily("Segoe UI Emoji") });
                    continue;
                }

                var image = new Image
                {
                    Source = src,
                    Width  = size,
                    Height = size,
                    Stretch = Stretch.Uniform
                };
                image.SnapsToDevicePixels = true;
                // Keeps downscaled emoji bitmaps smooth at small font sizes.
                RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);

                var visual = new InlineUIContainer(image)
                {
                    // Centre the bitmap on the line so it flows with the surrounding text.
                    BaselineAlignment = BaselineAlignment.Center
                };
                Inlines.Add(visual);
            }
        }
    }
}
