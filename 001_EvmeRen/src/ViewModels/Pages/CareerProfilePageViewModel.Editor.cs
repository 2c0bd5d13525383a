/*
 * Holds the Profile page's list and chart state: achievement groups, per-day chart series,
 * entitlements, legacy awards, rankings, activity paging, year-in-review values, tab filters and
 * the emblem picker. Every collection is created at its declaration, so it exists before the
 * constructor body starts applying snapshots and loading data. The scalar properties have private
 * setters, so only this class changes them, and each has a default that the page can bind to
 * before data arrives.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Models.Career;
using EvmeRen.Services.Career;
using EvmeRen.Services.Server;
using Microsoft.Win32;
using AppServices = EvmeRen.Services;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel
    {
        public ObservableCollection<AchievementGroup> AchievementGroups { get; } = new ObservableCollection<AchievementGroup>();

        // Per-day series for the stats charts.
        public ObservableCollection<int> LevelHistory { get; } = new ObservableCollection<int>();

        /// <summary>
        /// Economy values for each day, kept as their own points next to the XP, GS, cumulative CR
        /// and level series below.
        /// </summary>
        public ObservableCollection<EconomyDayPoint> EconomyByDay { get; } = new ObservableCollection<EconomyDayPoint>();

        public ObservableCollection<TimeSeriesPoint> XpByDay { get; } = new ObservableCollection<TimeSeriesPoint>();

        public ObservableCollection<TimeSeriesPoint> GsByDay { get; } = new ObservableCollection<TimeSeriesPoint>();

        public ObservableCollection<TimeSeriesPoint> CrCumulativeByDay { get; } = new ObservableCollection<TimeSeriesPoint>();

        public ObservableCollection<TimeSeriesPoint> LevelByDay { get; } = new ObservableCollection<TimeSeriesPoint>();

        public ObservableCollection<TimeSeriesPoint> AchievementVelocity { get; } = new ObservableCollection<TimeSeriesPoint>();

        public ObservableCollection<HeatCell> ActivityHeat { get; } = new ObservableCollection<HeatCell>();

        public ObservableCollection<DowHourCell> DowHour { get; } = new ObservableCollection<DowHourCell>();

        public ObservableCollection<TopGameBar> TopGames { get; } = new ObservableCollection<TopGameBar>();

        // Days back the history charts cover.
        private int _analyticsRangeDays = 30;

        public ObservableCollection<string> EntitlementsList { get; } = new ObservableCollection<string>();

        public ObservableCollection<LeaderboardLegacyAward> LegacyAwards { get; } = new ObservableCollection<LeaderboardLegacyAward>();

        public ObservableCollection<LeaderboardRow> RankingsList { get; } = new ObservableCollection<LeaderboardRow>();

        /// <summary>
        /// Starts true before any activity page has been fetched.
        /// </summary>
        public bool HasMoreActivity { get; private set; } = true;

        /// <summary>
        /// Starts at the current UTC year, which is also the upper bound YirNextYearCommand clamps
        /// to; YirPrevYearCommand never goes below 2020.
        /// </summary>
        public int YirYear { get; private set; } = DateTime.UtcNow.Year;

        /// <summary>
        /// Shows a dash until a busiest month is known.
        /// </summary>
        public string YirBusiestMonth { get; private set; } = "—";

        // ---------------------------------------------------------------- Profile: tabs + filters

        private string _achievementFilter = "All";

        private string _activityFilter = "All";

        /// <summary>
        /// Starts as an empty list, so reading it never meets null.
        /// </summary>
        private List<AchievementTile> _allAchievements = new();

        public string EquippedEmblemKey { get; private set; } = "";

        public string EquippedEmblemDisplay { get; private set; } = "";

        public ObservableCollection<EmblemPickerItem> OwnedEmblems { get; } = new();

        private string _emblemPickerStatus = "";

        /// <summary>
        /// The emblem picker commands are declared null! so the non-null type compiles before the
        /// private setter assigns them.
        /// </summary>
        public ICommand OpenEmblemPickerCommand { get; private set; } = null!;

        public ICommand CloseEmblemPickerCommand { get; private set; } = null!;

        public ICommand EquipEmblemCommand { get; private set; } = null!;
    }
}
