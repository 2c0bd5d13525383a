using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;
using Microsoft.Win32;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Confirms which executable is the game's watch target, the process whose run counts as
    /// playing. The known executables are listed (the current target selected); BROWSE adds
    /// another. CONFIRM stores the choice as the primary executable and closes with true.
    /// </summary>
    public class ConfirmExecutableDialog : Window
    {
        private readonly GameData _game;
        private readonly ListBox _list;

        public ConfirmExecutableDialog(GameData game)
        {
            _game = game;
            Title = LocalizationManager.Tr("CONFIRM WATCH TARGET");
            Width = 560;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14));
            Foreground = Brushes.White;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock
            {
                Text = string.Format(LocalizationManager.Tr("Which program is {0}?"), game?.Name ?? string.Empty),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

            _list = new ListBox { MinHeight = 120, MaxHeight = 260 };
            foreach (var path in Candidates(game)) _list.Items.Add(path);
            _list.SelectedItem = _list.Items.Cast<string>().FirstOrDefault(p =>
                string.Equals(p, game?.PrimaryExecutablePath, StringComparison.OrdinalIgnoreCase)) ?? (_list.Items.Count > 0 ? _list.Items[0] : null);
            root.Children.Add(_list);

            var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var browse = new Button { Content = LocalizationManager.Tr("BROWSE"), MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
            browse.Click += (_, _) => Browse();
            var cancel = new Button { Content = LocalizationManager.Tr("CANCEL"), MinWidth = 90, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            var confirm = new Button { Content = LocalizationManager.Tr("CONFIRM"), MinWidth = 90, IsDefault = true };
            confirm.Click += (_, _) => Confirm();
            footer.Children.Add(browse);
            footer.Children.Add(cancel);
            footer.Children.Add(confirm);
            root.Children.Add(footer);
            Content = root;
        }

        // The primary, the single and the listed executables, each once, in that order.
        private static IEnumerable<string> Candidates(GameData? game)
        {
            if (game == null) return Enumerable.Empty<string>();
            return new[] { game.PrimaryExecutablePath, game.ExecutablePath }
                .Concat(game.ExecutablePaths ?? new List<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private void Browse()
        {
            var dialog = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe", CheckFileExists = true };
            if (dialog.ShowDialog(this) != true) return;
            string path = dialog.FileName;
            if (!_list.Items.Cast<string>().Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
                _list.Items.Add(path);
            _list.SelectedItem = _list.Items.Cast<string>().First(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        }

        private void Confirm()
        {
            if (_game == null || _list.SelectedItem is not string path) return;
            _game.PrimaryExecutablePath = path;
            _game.ExecutablePaths ??= new List<string>();
            if (!_game.ExecutablePaths.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
                _game.ExecutablePaths.Add(path);
            DialogResult = true;
        }
    }
}
