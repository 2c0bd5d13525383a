/*
 * Holds the two achievement tile lists the page binds to. Both are get-only, so the constructor
 * creates them before any snapshot is applied.
 */
using System.Collections.ObjectModel;
using System.Windows;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Platform;
using EvmeRen.Models.Career;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using AppServices = EvmeRen.Services;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel
    {
        /// <summary>
        /// Created in the constructor together with Achievements, before the first Apply, so loads
        /// can fill it straight away.
        /// </summary>
        public ObservableCollection<AchievementTile> TopAchievements { get; }

        public ObservableCollection<AchievementTile> Achievements { get; }
    }
}
