using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Sets a weekly playtime goal: overall, or for one library game, in hours a week.
    /// SET returns the choice in IsOverall, SelectedGameId, SelectedGameName and WeeklyMinutes.
    /// </summary>
    public class SetGoalDialog : Window
    {
        private readonly ComboBox _target;
        private readonly TextBox _hours;
        private readonly List<(string gameId, string name)> _games;

        public bool IsOverall { get; private set; } = true;
        public string SelectedGameId { get; private set; } = "";
        public string SelectedGameName { get; private set; } = "Overall";
        public int WeeklyMinutes { get; private set; }

        public SetGoalDialog(List<(string gameId, string name)> games)
        {
            _games = games ?? new List<(string gameId, string name)>();
            Title = LocalizationManager.Tr("SET WEEKLY GOAL");
            Width = 400;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14));
            Foreground = Brushes.White;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock { Text = LocalizationManager.Tr("Goal for"), Margin = new Thickness(0, 0, 0, 6) });
            _target = new ComboBox { Margin = new Thickness(0, 0, 0, 12) };
            _target.Items.Add(LocalizationManager.Tr("Overall"));
            foreach (var g in _games) _target.Items.Add(g.name);
            _target.SelectedIndex = 0;
            root.Children.Add(_target);
            root.Children.Add(new TextBlock { Text = LocalizationManager.Tr("Hours per week"), Margin = new Thickness(0, 0, 0, 6) });
            _hours = new TextBox { Text = "5" };
            root.Children.Add(_hours);

            var error = new TextBlock { Foreground = Brushes.OrangeRed, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
            root.Children.Add(error);

            var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var cancel = new Button { Content = LocalizationManager.Tr("CANCEL"), MinWidth = 90, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            var set = new Button { Content = LocalizationManager.Tr("SET"), MinWidth = 90, IsDefault = true };
            set.Click += (_, _) =>
            {
                if (!double.TryParse(_hours.Text.Trim(), out var h) || h <= 0 || h > 168)
                {
                    error.Text = LocalizationManager.Tr("Enter between 0 and 168 hours.");
                    return;
                }
                int i = _target.SelectedIndex;
                IsOverall = i <= 0;
                SelectedGameId = IsOverall ? "" : _games[i - 1].gameId;
                SelectedGameName = IsOverall ? "Overall" : _games[i - 1].name;
                WeeklyMinutes = (int)Math.Round(h * 60);
                DialogResult = true;
            };
            footer.Children.Add(cancel);
            footer.Children.Add(set);
            root.Children.Add(footer);
            Content = root;
        }
    }
}
