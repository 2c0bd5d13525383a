/*
 * Holds the command properties and search text for the achievement detail view. Each command
 * starts as null! and is given a value only through its private setter.
 */
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Models.Career;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;
using EvmeRen.Services.Server;
using AppServices = EvmeRen.Services;

namespace EvmeRen.ViewModels.Pages
{
    public partial class CareerProfilePageViewModel
    {
        public ICommand OpenAchievementDetailCommand { get; private set; } = null!;

        public ICommand CloseAchievementDetailCommand { get; private set; } = null!;

        public ICommand ShareAchievementTileCommand { get; private set; } = null!;

        public ICommand ShareAchievementCommand { get; private set; } = null!;

        /// <summary>
        /// Starts empty rather than null, so the search text can be read before anything has been
        /// typed.
        /// </summary>
        private string _achievementSearch = string.Empty;
    }
}
