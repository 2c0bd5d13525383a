/*
 * Holds play-session summary texts with zero defaults, so the page shows zeros before any session
 * data.
 */
using System.Windows;
using EvmeRen.Services.Career;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel
    {
        public string LongestSessionText { get; private set; } = "0h";

        public string BingeCountText { get; private set; } = "0";

        public string WeekTrendText { get; private set; } = "0%";

        /// <summary>
        /// Starts true, so the default "0%" trend counts as positive.
        /// </summary>
        public bool WeekTrendIsPositive { get; private set; } = true;
    }
}
