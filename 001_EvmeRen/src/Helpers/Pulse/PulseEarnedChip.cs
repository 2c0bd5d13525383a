using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace EvmeRen.Helpers.Pulse
{
    /// <summary>
    /// Earned-state treatment for a Pulse price chip's amount, either as a <c>TextBlock</c>
    /// or as a <c>Run</c> inside one.
    /// <para>
    /// <list type="bullet">
    /// <item><description>label → earned green <c>#FF00C853</c> (<see cref="EarnedLabelBrush"/>)</description></item>
    /// <item><description>amount → grey <c>#FF8A8A8A</c> + strikethrough</description></item>
    /// </list>
    /// </para>
    /// </summary>
    public static class PulseEarnedChip
    {
        /// <summary>The earned-state chip label green (<c>#FF00C853</c>).</summary>
        public static readonly Brush EarnedLabelBrush = Frozen(0x00, 0xC8, 0x53);

        /// <summary>The earned-state amount grey (<c>#FF8A8A8A</c>).</summary>
        public static readonly Brush SpentAmountBrush = Frozen(0x8A, 0x8A, 0x8A);

        /// <summary>Earned-state on a <c>TextBlock</c> amount; clears it again when not earned.</summary>
        public static void PaintAmount(TextBlock? amount, bool earned)
        {
            // A null target is a no-op, so callers can pass an element that has not loaded yet.
            if (amount == null) return;
            if (earned)
            {
                amount.Foreground = SpentAmountBrush;
                amount.TextDecorations = TextDecorations.Strikethrough;
            }
            else
            {
                // ClearValue rather than setting a brush, so the style or inherited foreground
                // comes back when earned is turned off.
                amount.ClearValue(TextBlock.ForegroundProperty);
                amount.TextDecorations = null;
            }
        }

        /// <summary>Earned-state on an amount <c>Run</c> (a <c>TextBlock</c> <i>holding</i> Runs).</summary>
        public static void PaintAmountRun(Run? amount, bool earned, Brush unearnedBrush)
        {
            if (amount == null) return;
            // A Run has no style of its own to fall back to, so the caller supplies the unearned
            // brush explicitly.
            amount.Foreground = earned ? SpentAmountBrush : unearnedBrush;
            amount.TextDecorations = earned ? TextDecorations.Strikethrough : null;
        }

        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Frozen brushes are read-only and can be shared across threads and many chips as
            // static fields.
            brush.Freeze();
            return brush;
        }
    }
}
