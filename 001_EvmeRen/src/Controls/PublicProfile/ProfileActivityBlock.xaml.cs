using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using EvmeRen.Helpers.Localization;
using EvmeRen.Helpers.Profile;
using EvmeRen.Models.Profile;

namespace EvmeRen.Controls.PublicProfile
{
    /// <summary>
    /// The public profile's Activity block: the obsession card, the activity heatmap and the feed,
    /// each shown or hidden by the profile's field settings.
    /// </summary>
    public partial class ProfileActivityBlock : UserControl
    {
        private const int DaysPerWeek = 7;
        private const double CellSize = 9;
        private const double CellGap = 2;

        /// <summary>The range in months the current grid was drawn for.</summary>
        private int _drawnMonths = -1;

        /// <summary>Heat cells come from a preset static palette, frozen once and shared.</summary>
        private static readonly Brush[] Steps = CreateSteps();

        /// <summary>How many week-long columns the heatmap draws: the editor's range in weeks plus
        /// one, never fewer than 8.</summary>
        private static int Weeks
        {
            get
            {
                int months = PublicProfileCustomization.Current.ActivityRangeMonths;
                // About 4.34 weeks per month; for example, 3 months gives round(13.02)+1 = 14
                // columns, 12 months gives round(52.08)+1 = 53, and 0 months falls back to 8.
                return Math.Max((int)Math.Round(months * 4.34) + 1, 8);
            }
        }

        public ProfileActivityBlock()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            ProfileFields.Watch(this, ApplyFields);
            // Widening or shrinking the range redraws the heatmap live.
            Loaded += (_, _) => PublicProfileCustomization.Current.PropertyChanged += OnDesignChanged;
            Unloaded += (_, _) => PublicProfileCustomization.Current.PropertyChanged -= OnDesignChanged;
            LocalizationRefresh.OnLanguageChanged(this, BuildHeatmap);
        }

        private void OnDesignChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Other design properties do not affect the heatmap, so only a range change triggers a
            // redraw.
            if (e.PropertyName == nameof(PublicProfileCustomization.ActivityRangeMonths)) BuildHeatmap();
        }

        private void ApplyFields()
        {
            ProfileFields.Apply("Activity.Obsession", ObsessionCard);
            ProfileFields.Apply("Activity.Hours", ObsessionHours, ObsessionMeter);
            ProfileFields.Apply("Activity.Grid", HeatmapSection);
            ProfileFields.Apply("Activity.Feed", FeedSection, FeedDivider);
            ProfileFields.Apply("Activity.Feed.Unlocks", FeedUnlockRow);
            ProfileFields.Apply("Activity.Feed.Levels", FeedLevelRow);
            ProfileFields.Apply("Activity.Feed.Added", FeedAddedRow);
        }

        private static Brush[] CreateSteps()
        {
            var steps = new Brush[]
            {
                new SolidColorBrush(Color.FromRgb(0x16, 0x16, 0x1C)), // empty day
                new SolidColorBrush(Color.FromRgb(0x0E, 0x44, 0x29)), // faint
                new SolidColorBrush(Color.FromRgb(0x00, 0x80, 0x3A)), // low
                new SolidColorBrush(Color.FromRgb(0x00, 0xC8, 0x53)), // high
            };
            // Frozen brushes can be shared across every cell and every instance without per-use
            // change tracking.
            foreach (var step in steps) step.Freeze();
            return steps;
        }

        // ── Heatmap ───────────────────────────────────────────────────────────────────────────────

        /// <summary>Builds the heatmap on load unless it is already drawn for the current range.</summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again after the control is re-attached; an existing grid for the
            // same range means the heatmap is already drawn.
            if (HeatmapHost.Items.Count > 0 && _drawnMonths == PublicProfileCustomization.Current.ActivityRangeMonths) return;
            BuildHeatmap();
        }

        /// <summary>
        /// Draws the heatmap over the editor's chosen range (three, six or twelve months), one
        /// column of seven day cells per week. Static palette only.
        /// </summary>
        private void BuildHeatmap()
        {
            // Cleared first so redraws after a range or language change replace the grid instead
            // of appending a second one.
            HeatmapHost.Items.Clear();

            _drawnMonths = PublicProfileCustomization.Current.ActivityRangeMonths;
            int weeks = Weeks;
            // Any range other than 3 or 6 is labeled as 12 months, even though Weeks still uses
            // the real value.
            HeatmapRangeText.Text = PublicProfileCustomization.Current.ActivityRangeMonths switch
            {
                3 => LocalizationManager.Tr("Last 3 months"),
                6 => LocalizationManager.Tr("Last 6 months"),
                _ => LocalizationManager.Tr("Last 12 months"),
            };

            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            for (int w = 0; w < weeks; w++)
            {
                var week = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, CellGap, 0) };
                for (int d = 0; d < DaysPerWeek; d++)
                {
                    week.Children.Add(new Rectangle
                    {
                        Width = CellSize,
                        Height = CellSize,
                        RadiusX = 2,
                        RadiusY = 2,
                        Margin = new Thickness(0, 0, 0, CellGap),
                        Fill = Steps[IntensityFor(w, d)],
                    });
                }
                panel.Children.Add(week);
            }
            HeatmapHost.Items.Add(panel);
        }

        /// <summary>
        /// The palette index for a cell: a three-week dip two fifths of the way into the range,
        /// the last six weeks lit up, a repeating pattern elsewhere; the first and last day of a
        /// week run brighter.
        /// </summary>
        private static int IntensityFor(int week, int day)
        {
            bool offDay = day == 0 || day == 6;
            int weeks = Weeks;
            // For example, with 14 weeks, jump = 28/5 = 5, so weeks 5 to 7 dip; with 53 weeks,
            // jump = 21.
            int jump = weeks * 2 / 5;

            // The dip is checked before the recent-weeks rule, so on a short range where the two
            // overlap, the dip wins.
            if (week >= jump && week <= jump + 2) return offDay ? 1 : 0; // the dip before the jump
            if (week >= weeks - 6) return offDay ? 3 : 2;                // most recent weeks: light up

            // A fixed hash of the cell position, so the pattern repeats identically on every
            // redraw with no randomness.
            int h = (week * 7 + day * 3) % 11;
            if (h <= 2) return 0;
            if (h <= 6) return 1;
            if (h <= 9) return 2;
            return offDay ? 3 : 2;
        }
    }
}
