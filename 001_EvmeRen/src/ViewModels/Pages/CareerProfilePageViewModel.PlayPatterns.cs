/*
 * Loads play-pattern statistics for a day range from PlayPatternService and turns them into labels
 * for the longest session, binge count and week-over-week trend. It then raises their notices and
 * rebuilds the rhythm charts inside a single _ui.Invoke.
 */
namespace EvmeRen.ViewModels.Pages;

// Play patterns: longest single session hero + binge-session take + week-over-week Play
// Minutes trend.
public sealed partial class CareerProfilePageViewModel
{
    public bool IsPlayPatternsEnabled
    {
        // Treated as enabled when there is no feature gate or gate state.
        get => App.FeatureGate?.State?.IsGameplayStatsEnabled ?? true;
    }

    public async System.Threading.Tasks.Task LoadPlayPatternsAsync(int rangeDays)
    {
        // The feature-gate handler is attached only on the first load for this view model.
        if (!_playPatternsFeatureSubscribed)
        {
            _playPatternsFeatureSubscribed = true;
            var gate = App.FeatureGate;
            if (gate != null) gate.FeaturesChanged += () => _ui.Invoke(() => OnChanged(nameof(IsPlayPatternsEnabled)));
        }
        try
        {
            var svc = App.Services?.GetService<EvmeRen.Services.Career.PlayPatternService>();
            // Without the service an empty PlayPatterns is used, so the labels still reset; any
            // exception leaves the old labels.
            var pp = svc != null ? await svc.BuildAsync(rangeDays) : new EvmeRen.Models.Playtime.PlayPatterns();
            _playPatterns = pp;

            _ui.Invoke(() =>
            {
                // For example, 5400 seconds formats as 1.5h, followed by the game name when one is
                // set; zero or less shows 0h.
                LongestSessionText = pp.LongestSessionSeconds > 0
                    ? $"{pp.LongestSessionSeconds / 3600.0:0.#}h" +
                      (string.IsNullOrEmpty(pp.LongestSessionGameName) ? string.Empty : "  ·  " + pp.LongestSessionGameName)
                    : "0h";
                BingeCountText = pp.BingeSessionCount.ToString();
                WeekTrendIsPositive = pp.WeekOverWeekTrendPct >= 0;
                // A trend of 12.4 shows +12% and -3 shows -3%; zero counts as positive and shows
                // +0%.
                WeekTrendText = $"{(pp.WeekOverWeekTrendPct >= 0 ? "+" : string.Empty)}{pp.WeekOverWeekTrendPct:0}%";
                OnChanged(nameof(LongestSessionText));
                OnChanged(nameof(BingeCountText));
                OnChanged(nameof(WeekTrendText));
                OnChanged(nameof(WeekTrendIsPositive));
                OnChanged(nameof(IsPlayPatternsEnabled));
                OnChanged(nameof(HasPlayPatterns));
                BuildPlayRhythmCharts();
            });
        }
        catch { }
    }
}
