using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Edits how long a game takes: main story and completionist hours. A blank box clears the
    /// value; text that is not a number of zero or more keeps SAVE from closing.
    /// </summary>
    public class EditHoursDialog : Window
    {
        private readonly TextBox _mainStory;
        private readonly TextBox _completionist;
        private readonly TextBlock _error;

        public double? MainStoryHours { get; private set; }
        public double? CompletionistHours { get; private set; }

        public EditHoursDialog(string gameName, double? mainStoryHours, double? completionistHours)
        {
            MainStoryHours = mainStoryHours;
            CompletionistHours = completionistHours;
            Title = LocalizationManager.Tr("EDIT HOURS");
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14));
            Foreground = Brushes.White;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock { Text = gameName, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
            root.Children.Add(new TextBlock { Text = LocalizationManager.Tr("Main story (hours)") });
            _mainStory = new TextBox { Text = Format(mainStoryHours), Margin = new Thickness(0, 2, 0, 10) };
            root.Children.Add(_mainStory);
            root.Children.Add(new TextBlock { Text = LocalizationManager.Tr("Completionist (hours)") });
            _completionist = new TextBox { Text = Format(completionistHours), Margin = new Thickness(0, 2, 0, 10) };
            root.Children.Add(_completionist);
            _error = new TextBlock { Foreground = Brushes.IndianRed, Visibility = Visibility.Collapsed, Text = LocalizationManager.Tr("Enter a number of hours, or leave it blank.") };
            root.Children.Add(_error);

            var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
            var cancel = new Button { Content = LocalizationManager.Tr("CANCEL"), MinWidth = 90, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            var save = new Button { Content = LocalizationManager.Tr("SAVE"), MinWidth = 90, IsDefault = true };
            save.Click += (_, _) => Save();
            footer.Children.Add(cancel);
            footer.Children.Add(save);
            root.Children.Add(footer);
            Content = root;
        }

        private static string Format(double? hours) =>
            hours.HasValue ? hours.Value.ToString("0.#", CultureInfo.CurrentCulture) : string.Empty;

        private void Save()
        {
            if (!TryParseHours(_mainStory.Text, out var main) || !TryParseHours(_completionist.Text, out var full))
            {
                _error.Visibility = Visibility.Visible;
                return;
            }
            MainStoryHours = main;
            CompletionistHours = full;
            DialogResult = true;
        }

        // Blank is "no value"; otherwise a number of zero or more in the user's or the invariant
        // format.
        internal static bool TryParseHours(string? text, out double? hours)
        {
            hours = null;
            string t = text?.Trim() ?? string.Empty;
            if (t.Length == 0) return true;
            if ((double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out double v)
                 || double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out v)) && v >= 0)
            {
                hours = v;
                return true;
            }
            return false;
        }
    }
}
