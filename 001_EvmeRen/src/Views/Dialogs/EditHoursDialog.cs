using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Lets the player set how long a backlog game takes: main story and completionist hours. A
    /// blank box clears that figure; OK is refused while a box holds something that is not a
    /// number of zero or more. The values are read after ShowDialog returns true.
    /// </summary>
    public sealed class EditHoursDialog : Window
    {
        private readonly TextBox _main;
        private readonly TextBox _completionist;
        private readonly TextBlock _error;

        public double? MainStoryHours { get; private set; }
        public double? CompletionistHours { get; private set; }

        public EditHoursDialog(string gameName, double? mainStoryHours, double? completionistHours)
        {
            Title = LocalizationManager.Tr("EDIT HOURS");
            WindowStyle = WindowStyle.ToolWindow;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14));

            var panel = new StackPanel { Margin = new Thickness(20), Width = 320 };
            panel.Children.Add(Label(string.Format(LocalizationManager.Tr("How long does {0} take?"), gameName), 14, FontWeights.Bold));
            panel.Children.Add(Label(LocalizationManager.Tr("Main story (hours)"), 12, FontWeights.Normal));
            _main = Box(mainStoryHours);
            panel.Children.Add(_main);
            panel.Children.Add(Label(LocalizationManager.Tr("Completionist (hours)"), 12, FontWeights.Normal));
            _completionist = Box(completionistHours);
            panel.Children.Add(_completionist);
            _error = new TextBlock { Foreground = Brushes.OrangeRed, FontSize = 12, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
            panel.Children.Add(_error);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var ok = new Button { Content = LocalizationManager.Tr("OK"), MinWidth = 80, IsDefault = true };
            ok.Click += (_, _) => Accept();
            var cancel = new Button { Content = LocalizationManager.Tr("Cancel"), MinWidth = 80, IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            panel.Children.Add(buttons);
            Content = panel;
        }

        private static TextBlock Label(string text, double size, FontWeight weight)
            => new TextBlock { Text = text, FontSize = size, FontWeight = weight, Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 4) };

        private static TextBox Box(double? hours)
            => new TextBox { Text = hours?.ToString("0.#", CultureInfo.CurrentCulture) ?? string.Empty, Padding = new Thickness(4) };

        /// <summary>Blank is no value; otherwise a number of zero or more in the current culture.</summary>
        private static bool TryReadHours(string? text, out double? hours)
        {
            hours = null;
            var t = (text ?? string.Empty).Trim();
            if (t.Length == 0) return true;
            if (!double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out var value) || value < 0 || double.IsNaN(value) || double.IsInfinity(value)) return false;
            hours = value;
            return true;
        }

        private void Accept()
        {
            if (!TryReadHours(_main.Text, out var main) || !TryReadHours(_completionist.Text, out var completionist))
            {
                _error.Text = LocalizationManager.Tr("Enter hours as a number, or leave the box empty.");
                _error.Visibility = Visibility.Visible;
                return;
            }
            MainStoryHours = main;
            CompletionistHours = completionist;
            DialogResult = true;
        }
    }
}
