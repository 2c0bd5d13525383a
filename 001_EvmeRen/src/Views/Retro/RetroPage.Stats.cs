/*
 * Rebuilds the Retro page's statistics area from data supplied by one SessionReplayService
 * instance. First it fills SessionHeatmapPanel with a bar row per day of the week, each scaled
 * against the busiest day. Then it fills SessionLogList with one card per recorded session, newest
 * first, or with a single placeholder message when there are none. Both panels are cleared before
 * refilling, so calling this repeatedly replaces rather than appends rows. The timeline request
 * receives the view model's displayed games, or an empty sequence when the view model or its list
 * is null.
 */
using EvmeRen.Models.Retro;
using EvmeRen.ViewModels.Retro;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Services.Core;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels;
using EvmeRen.Services.Career;
using System.Globalization;
using WF = System.Windows.Forms;
using EvmeRen.Helpers.Localization;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace EvmeRen.Views.Retro;

public partial class RetroPage : UserControl
{
    private async Task RefreshStats()
    {
        // One service instance serves both the heatmap query and the later timeline query.
        var replayService = new SessionReplayService();
        var heatmapData = await replayService.GetHeatmapDataAsync();

        // Clearing first keeps repeated refreshes from stacking duplicate rows.
        SessionHeatmapPanel.Children.Clear();
        
        // Find max value for normalization
        int maxMinutes = heatmapData.Values.Any() ? Math.Max(heatmapData.Values.Max(), 1) : 1;
        
        // AbbreviatedDayNames is Sunday-first, which matches the DayOfWeek numbering, so (int)day
        // indexes the right name for the current culture.
        var dayNames = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;

        // Iterates all seven DayOfWeek values from Sunday to Saturday, so every day gets a row
        // even when the data has no entry for it.
        foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
        {
            // Days missing from the dictionary count as zero minutes and render as an empty bar
            // with a dash.
            int minutes = heatmapData.ContainsKey(day) ? heatmapData[day] : 0;
            // The floor of 1 on maxMinutes keeps this division defined when every day is zero; for
            // example, 30 minutes against a busiest day of 120 gives 0.25.
            double percentage = (double)minutes / maxMinutes;
            
            // Each row is a three-column grid: a fixed 36-unit day label, a stretching bar area,
            // and a fixed 40-unit value column.
            var dayGrid = new Grid { Height = 18, Margin = new Thickness(0, 1, 0, 1) };
            dayGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
            dayGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dayGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            
            var label = new TextBlock 
            { 
                Text = dayNames[(int)day].ToUpper(CultureInfo.CurrentCulture), 
                FontFamily = new FontFamily("Segoe UI"), 
                FontSize = FontScaleService.Scaled(9), 
                FontWeight = FontWeights.Bold, 
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#777777")),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(label, 0);
            dayGrid.Children.Add(label);

            // The dark full-width border is the empty track behind the green fill.
            var barBg = new Border { Height = 8, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E")), CornerRadius = new CornerRadius(2), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Stretch };
            // The fill width is the share times 200 units, so 0.25 becomes 50 and the busiest day
            // becomes 200. Any nonzero day gets at least 4 units so tiny values stay visible,
            // while zero days get no fill.
            var barFill = new Border { Height = 8, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00C853")), CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left, Width = Math.Max(percentage * 200, (minutes > 0 ? 4 : 0)) }; 
            
            var barGrid = new Grid { VerticalAlignment = VerticalAlignment.Center };
            // Both borders share one grid cell, and the fill is added second so it draws on top of
            // the track.
            barGrid.Children.Add(barBg);
            barGrid.Children.Add(barFill);
            Grid.SetColumn(barGrid, 1);
            dayGrid.Children.Add(barGrid);

            var valText = new TextBlock 
            { 
                Text = minutes > 0 ? $"{minutes}m" : "-", 
                FontFamily = new FontFamily("Segoe UI"), 
                FontSize = FontScaleService.Scaled(9), 
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#555555")),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            Grid.SetColumn(valText, 2);
            dayGrid.Children.Add(valText);

            SessionHeatmapPanel.Children.Add(dayGrid);
        }

         // --- Session Timeline ---
         var timeline = await replayService.GetSessionTimelineAsync(_viewModel?.DisplayedGames?.Cast<object>() ?? Enumerable.Empty<object>());
         // Clearing happens before the empty check, so an empty timeline still wipes earlier cards
         // before showing the placeholder.
         SessionLogList.Children.Clear();
         
         // With no sessions, a centred message replaces the list and the method returns early,
         // skipping the card loop.
         if (timeline.Count == 0)
         {
             var noData = new TextBlock 
             { 
                 Text = LocalizationManager.Tr("NO SESSIONS RECORDED YET"), 
                 FontFamily = new FontFamily("Segoe UI"), 
                 FontSize = FontScaleService.Scaled(11), 
                 FontWeight = FontWeights.Bold, 
                 Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#555555")), 
                 HorizontalAlignment = HorizontalAlignment.Center, 
                 Margin = new Thickness(0, 24, 0, 24) 
             };
             SessionLogList.Children.Add(noData);
             return;
         }

         // Sessions are sorted by StartTime descending so the most recent appears at the top.
         foreach (var session in timeline.OrderByDescending(s => s.StartTime))
         {
             // The bottom-only border thickness draws a divider line between consecutive cards.
             var card = new Border { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0D0D0D")), BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E")), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(16, 10, 16, 10) };
             var g = new Grid();
             // The star column lets the name and platform take the remaining width, while the auto
             // column sizes to the date and duration text.
             g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
             g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

             var left = new StackPanel();
             // The game name is uppercased invariantly, unlike the heatmap day labels, which use
             // the current culture.
             var name = new TextBlock { Text = session.GameName.ToUpperInvariant(), FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(12), FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
             // The platform badge shows the console name that the converter derives from
             // session.Platform.
             var plat = new Border { Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A3A1A")), CornerRadius = new CornerRadius(3), Padding = new Thickness(6, 1, 6, 1), Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Child = new TextBlock { Text = EvmeRen.Helpers.RetroPlatformIdDisplayNameConverter.ToConsoleName(session.Platform), FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(9), FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00C853")) } };
             left.Children.Add(name);
             left.Children.Add(plat);
             Grid.SetColumn(left, 0);
             g.Children.Add(left);

             var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
             var date = new TextBlock { Text = EvmeRen.Helpers.DateDisplayHelper.DateTime(session.StartTime), FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(10), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")), HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
             // Duration is shown as whole minutes with an "m" suffix, in the same format as the
             // heatmap values.
             var duration = new TextBlock { Text = $"{session.DurationMinutes}m", FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(11), FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00C853")), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 0) };
             right.Children.Add(date);
             right.Children.Add(duration);
             Grid.SetColumn(right, 1);
             g.Children.Add(right);

             card.Child = g;
             SessionLogList.Children.Add(card);
         }
    }
}
