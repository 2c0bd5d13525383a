/*
 * Holds the library statistics texts, the list of untouched games and stats page state. The text
 * properties start at zero or dash placeholders, so the page renders before any statistics exist.
 */
using System.Collections.ObjectModel;
using System.Windows;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Models.Career;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using Microsoft.Win32;
using AppServices = EvmeRen.Services;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel
    {
        public string OwnedVsPlayedRatioText { get; private set; } = "0%";

        public string MostPlayedName { get; private set; } = "—";

        public string MostPlayedHoursText { get; private set; } = "0h";

        public string LeastPlayedName { get; private set; } = "—";

        public string LeastPlayedHoursText { get; private set; } = "0h";

        public string CompletionVelocityText { get; private set; } = "0.0 / wk";

        public ObservableCollection<EvmeRen.Models.Playtime.GameplayInsights.DustGameRow> DustCollectors { get; } = new ObservableCollection<EvmeRen.Models.Playtime.GameplayInsights.DustGameRow>();

        /// <summary>
        /// The stats page opens on the Economy section.
        /// </summary>
        private string _statsSection = "Economy";
        /// <summary>
        /// Starts at a marker that is neither null nor any path; the avatar-change handler sets it
        /// to null before reloading.
        /// </summary>
        private string _lastAvatarLoadPath = "\u0001__unset__";
        /// <summary>
        /// Starts true, so the library statistics count as stale until they are first computed.
        /// </summary>
        private bool _libraryStatsDirty = true;
    }
}
