using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The History heatmap: one cell per day of the chosen year (weeks as columns, Sunday on
    /// top), shaded by the minutes played that day, with the day's games in its tooltip.
    /// </summary>
    public static class HistoryHeatmapBuilder
    {
        private static readonly Color Green = (Color)ColorConverter.ConvertFromString("#00C853");
        private static readonly Brush EmptyBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1A1A1A"));

        public static void Build(StackPanel container, IReadOnlyList<GamePlaySession> sessions,
            ObservableCollection<GameData>? games, int year)
        {
            container.Children.Clear();
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var g in games ?? new ObservableCollection<GameData>())
                if (g != null && !string.IsNullOrEmpty(g.ID) && !names.ContainsKey(g.ID)) names[g.ID] = g.Name ?? string.Empty;

            // Minutes per local day, and per game within the day. Active time is used when recorded.
            var minutes = new Dictionary<DateTime, double>();
            var perGame = new Dictionary<DateTime, Dictionary<string, double>>();
            foreach (var s in sessions ?? Array.Empty<GamePlaySession>())
            {
                if (s == null) continue;
                var when = s.StartedUtc != default ? s.StartedUtc : s.EndedUtc;
                if (when == default) continue;
                var day = when.ToLocalTime().Date;
                if (day.Year != year) continue;
                double m = (s.ActiveSeconds > 0 ? s.ActiveSeconds : s.TotalSeconds) / 60.0;
                if (m <= 0) continue;
                minutes[day] = minutes.GetValueOrDefault(day) + m;
                string name = !string.IsNullOrWhiteSpace(s.DisplayName) ? s.DisplayName
                    : names.TryGetValue(s.LibraryId ?? string.Empty, out var n1) ? n1
                    : names.TryGetValue(s.GameId ?? string.Empty, out var n2) ? n2 : s.GameId ?? string.Empty;
                if (!perGame.TryGetValue(day, out var map)) perGame[day] = map = new Dictionary<string, double>();
                map[name] = map.GetValueOrDefault(name) + m;
            }

            var border = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0F0F0F")),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#1E1E1E")),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 12)
            };
            var panel = new StackPanel();
            double total = minutes.Values.Sum();
            panel.Children.Add(new TextBlock
            {
                Text = string.Format(LocalizationManager.Tr("{0} played in {1} across {2} days"),
                    FormatMinutes(total), year.ToString(CultureInfo.InvariantCulture), minutes.Count),
                FontFamily = new FontFamily("Segoe UI"), FontSize = FontScaleService.Scaled(11), FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#AAAAAA")),
                Margin = new Thickness(0, 0, 0, 12)
            });

            var grid = new Grid();
            var first = new DateTime(year, 1, 1);
            int offset = (int)first.DayOfWeek;
            int days = DateTime.IsLeapYear(year) ? 366 : 365;
            int weeks = (offset + days + 6) / 7;
            for (int r = 0; r < 7; r++) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < weeks; c++) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            double max = minutes.Count > 0 ? minutes.Values.Max() : 0;
            for (int i = 0; i < days; i++)
            {
                var day = first.AddDays(i);
                double m = minutes.GetValueOrDefault(day);
                var cell = new Border
                {
                    Width = 11, Height = 11, Margin = new Thickness(1), CornerRadius = new CornerRadius(2),
                    Background = m > 0 ? new SolidColorBrush(Color.FromArgb(ShadeAlpha(m, max), Green.R, Green.G, Green.B)) : EmptyBrush,
                    ToolTip = Tooltip(day, m, perGame.GetValueOrDefault(day))
                };
                Grid.SetRow(cell, (int)day.DayOfWeek);
                Grid.SetColumn(cell, (offset + i) / 7);
                grid.Children.Add(cell);
            }
            panel.Children.Add(grid);
            border.Child = panel;
            container.Children.Add(border);
        }

        // Four shades by share of the busiest day: up to a quarter, half, three quarters, and above.
        private static byte ShadeAlpha(double m, double max)
        {
            double ratio = max > 0 ? m / max : 0;
            return ratio <= 0.25 ? (byte)70 : ratio <= 0.5 ? (byte)120 : ratio <= 0.75 ? (byte)180 : (byte)255;
        }

        private static string Tooltip(DateTime day, double m, Dictionary<string, double>? games)
        {
            string text = DateDisplayHelper.Date(day) + "\n" + (m > 0 ? FormatMinutes(m) : LocalizationManager.Tr("No play"));
            if (games != null)
                foreach (var g in games.OrderByDescending(x => x.Value).Take(3))
                    text += "\n" + g.Key + " — " + FormatMinutes(g.Value);
            return text;
        }

        private static string FormatMinutes(double m)
        {
            int h = (int)(m / 60), min = (int)(m % 60);
            return h > 0 ? $"{h:N0}h {min}m" : $"{min}m";
        }
    }
}
