using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Read-only card of one game (opened from History): its store facts, playtime and install
    /// state. Blank fields are left out.
    /// </summary>
    public class GameDetailsDialog : Window
    {
        public GameDetailsDialog(GameData game)
        {
            Title = game?.Name ?? string.Empty;
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14));
            Foreground = Brushes.White;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock { Text = game?.Name ?? string.Empty, FontSize = 18, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            if (game != null)
            {
                AddRow(root, "Platform", game.Platform);
                AddRow(root, "Status", game.Status);
                AddRow(root, "Developer", game.Developer);
                AddRow(root, "Publisher", game.Publisher);
                AddRow(root, "Genre", game.Genre);
                AddRow(root, "Release date", game.ReleaseDate);
                AddRow(root, "Size", game.SizeInGB);
                if (game.PlaytimeMinutes > 0)
                    AddRow(root, "Playtime", (game.PlaytimeMinutes / 60.0).ToString("0.#", CultureInfo.CurrentCulture) + " h");
                AddRow(root, "Removed on", game.DeletedOn);
                if (!string.IsNullOrWhiteSpace(game.Description))
                    root.Children.Add(new TextBlock { Text = game.Description, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.LightGray, Margin = new Thickness(0, 12, 0, 0) });
            }
            var close = new Button { Content = LocalizationManager.Tr("CLOSE"), MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0), IsCancel = true, IsDefault = true };
            close.Click += (_, _) => Close();
            root.Children.Add(close);
            Content = root;
        }

        private static void AddRow(Panel root, string label, string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var key = new TextBlock { Text = LocalizationManager.Tr(label), Width = 120, Foreground = Brushes.Gray };
            DockPanel.SetDock(key, Dock.Left);
            row.Children.Add(key);
            row.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });
            root.Children.Add(row);
        }
    }
}
