/*
 * Builds the dashboard's XAML content, then passes each named chart to one of two helpers, chosen
 * by chart type, that copy tooltip, legend and animation settings from CareerChartTheme onto it.
 */
using System.Windows.Controls;
using EvmeRen.Helpers.Charts;
using LiveChartsCore.SkiaSharpView.WPF;

namespace EvmeRen.Views.Pages.CareerTabs
{
    public partial class CareerStatsDashboard : UserControl
    {
        public CareerStatsDashboard()
        {
            // Runs first because it assigns the named chart fields, so theming before it would
            // dereference null fields.
            InitializeComponent();

            // Apply theme overrides to all charts — tooltips, legends, animation speed.
            ThemeCartesian(EconomyChart);
            // Donut and gauge charts are PieChart instances, so they go through ThemePie rather
            // than ThemeCartesian.
            ThemePie(EarnedDonut);
            ThemePie(SpentDonut);
            ThemePie(PlatformDonut);
            ThemeCartesian(GenreBars);
            ThemeCartesian(TopGamesBars);
            ThemeCartesian(GrowthChart);
            ThemeCartesian(AchVelocityChart);
            ThemePie(AchGauge);
            ThemePie(BacklogGauge);
            ThemeCartesian(ActivityCalendar);
            ThemeCartesian(DowHourChart);
            ThemeCartesian(SessionDistChart);
            ThemeCartesian(HourRhythmChart);
            ThemeCartesian(DowRhythmChart);
        }

        private static void ThemeCartesian(CartesianChart chart)
        {
            chart.TooltipBackgroundPaint = CareerChartTheme.TooltipBgPaint();
            chart.TooltipTextPaint = CareerChartTheme.TooltipTextPaint();
            chart.LegendTextPaint = CareerChartTheme.LegendTextPaint();
            // The legend backdrop reuses the tooltip background colour, so legends and tooltips
            // match.
            chart.LegendBackgroundPaint = CareerChartTheme.Paint(CareerChartTheme.TooltipBg);
            chart.AnimationsSpeed = CareerChartTheme.AnimationsSpeed;
            chart.EasingFunction = CareerChartTheme.Easing;
        }

        /// <summary>
        /// Mirrors ThemeCartesian for PieChart, so a change to either helper must be copied to the
        /// other to keep the charts alike.
        /// </summary>
        private static void ThemePie(PieChart chart)
        {
            chart.TooltipBackgroundPaint = CareerChartTheme.TooltipBgPaint();
            chart.TooltipTextPaint = CareerChartTheme.TooltipTextPaint();
            chart.LegendTextPaint = CareerChartTheme.LegendTextPaint();
            chart.LegendBackgroundPaint = CareerChartTheme.Paint(CareerChartTheme.TooltipBg);
            chart.AnimationsSpeed = CareerChartTheme.AnimationsSpeed;
            chart.EasingFunction = CareerChartTheme.Easing;
        }
    }
}
