/*
 * Holds the challenge lists, the grouped tabs, the curated and near-completion game lists, and the
 * reset countdown texts. The constructor creates the get-only collections before it calls
 * LoadChallengesAsync and StartChallengeCountdown.
 */
using System.Collections.ObjectModel;
using System.Windows;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Platform;
using EvmeRen.Models.Career;
using EvmeRen.Services.Core;
using AppServices = EvmeRen.Services;

namespace EvmeRen.ViewModels.Pages
{
    /// <summary>
    /// Challenges section of <see cref="CareerProfilePageViewModel"/>. Separate
    /// partial file holding the lists, grouping, filters, toast bookkeeping,
    /// challenge load + claim and the countdown ticker.
    /// </summary>
    public sealed partial class CareerProfilePageViewModel
    {
        /// <summary>
        /// Daily challenges as a flat list; DailyChallengeGroups holds the same section split into
        /// tab groups.
        /// </summary>
        public ObservableCollection<DailyChallenge> Challenges { get; }

        public ObservableCollection<DailyChallenge> WeeklyChallenges { get; }

        public ObservableCollection<ChallengeTabGroup> DailyChallengeGroups { get; }

        public ObservableCollection<ChallengeTabGroup> WeeklyChallengeGroups { get; }

        public ObservableCollection<DailyChallenge> CurateChallenges { get; }

        /// <summary>
        /// Like PlatinumGames, created in the constructor before the analytics and platform loads
        /// start.
        /// </summary>
        public ObservableCollection<CloseToCompletionGame> ClosestTo100 { get; }

        public ObservableCollection<CloseToCompletionGame> PlatinumGames { get; }

        /// <summary>
        /// The three countdown texts start empty, so the bound labels show nothing until the first
        /// countdown text is set.
        /// </summary>
        private string _dailyResetCountdown = string.Empty;

        private string _weeklyResetCountdown = string.Empty;

        private string _dailyCapResetText = string.Empty;
    }
}
