using System.Windows;
using System.Windows.Controls;

namespace EvmeRen.Controls.Pulse
{
    /// <summary>The "PULSE" wordmark at the left of the Pulse header bar.</summary>
    public class PulseWordmark : TextBlock
    {
        public PulseWordmark()
        {
            Text = "PULSE";
            FontSize = 18;
            FontWeight = FontWeights.Black;
        }
    }
}
