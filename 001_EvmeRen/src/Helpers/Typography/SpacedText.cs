/*
 * Adds attached Text and Spacing properties that rebuild a TextBlock's inlines whenever either one
 * changes. Letter spacing is imitated by inserting a fixed-width invisible gap between characters.
 * Spacing of zero or less, or text containing combining marks or scripts that need shaping, is
 * shown as a single run so glyph joining and ordering stay intact. On elements other than
 * TextBlock the values are stored but nothing is rendered.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace EvmeRen.Helpers.Typography
{
    public static class SpacedText
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached(
                name: "Text",
                propertyType: typeof(string),
                ownerType: typeof(SpacedText),
                defaultMetadata: new PropertyMetadata(null, OnSpacingInputChanged));

        public static readonly DependencyProperty SpacingProperty =
            DependencyProperty.RegisterAttached(
                name: "Spacing",
                propertyType: typeof(double),
                ownerType: typeof(SpacedText),
                defaultMetadata: new PropertyMetadata(0.0, OnSpacingInputChanged));

        public static void SetText(DependencyObject element, string value) =>
            element.SetValue(TextProperty, value);
        public static string GetText(DependencyObject element) =>
            (string)element.GetValue(TextProperty);
        public static void SetSpacing(DependencyObject element, double value) =>
            element.SetValue(SpacingProperty, value);
        public static double GetSpacing(DependencyObject element) =>
            (double)element.GetValue(SpacingProperty);

        private static void OnSpacingInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock tb) Rebuild(tb);
        }

        private static bool IsShapingScript(string? text)
        {
            foreach (char ch in text!)
            {
                int cp = ch;
                if (cp >= 0x0300 && cp <= 0x036F) return true;   // Combining Diacritical Marks
                if (cp >= 0x0590 && cp <= 0x10FF) return true;   // RTL + complex scripts
                if (cp >= 0xFB00 && cp <= 0xFEFF) return true;   // presentation forms / RTL marks
            }
            return false;
        }

        private static void Rebuild(TextBlock block)
        {
            string text = GetText(block) ?? string.Empty;
            double amount = GetSpacing(block);

            // Existing inlines are always cleared first, so an empty or null Text leaves the block
            // blank.
            block.Inlines.Clear();
            if (text.Length == 0) return;

            if (amount <= 0 || IsShapingScript(text))
            {
                block.Inlines.Add(new Run(text));
                return;
            }

            // Each character gets its own Run followed by a gap, except after the last one: "ABC"
            // with spacing 2 becomes A, gap, B, gap, C, which adds 4 units of width.
            for (int i = 0; i < text.Length; i++)
            {
                block.Inlines.Add(new Run(text[i].ToString()));

                if (i == text.Length - 1) continue;

                // The gap is 1 unit tall and ignores hit testing, so it only adds width and does
                // not take mouse input.
                var gap = new Border
                {
                    Width = amount,
                    Height = 1,
                    IsHitTestVisible = false
                };
                block.Inlines.Add(new InlineUIContainer(gap)
                {
                    BaselineAlignment = BaselineAlignment.Baseline
                });
            }
        }
    }
}
