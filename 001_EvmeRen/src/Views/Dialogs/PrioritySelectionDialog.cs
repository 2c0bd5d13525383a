using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Asks for the backlog priority of one game: high, medium or low (1, 2, 3), skip this game,
    /// or cancel the whole run. Closing the window counts as cancel.
    /// </summary>
    public class PrioritySelectionDialog : Window
    {
        public enum PriorityDialogResult { Cancel, Skip, Selected }

        public PriorityDialogResult ResultChoice { get; private set; } = PriorityDialogResult.Cancel;

        /// <summary>1 high, 2 medium, 3 low; set only when a priority was picked.</summary>
        public int? SelectedPriority { get; private set; }

        public PrioritySelectionDialog(string gameName, string title)
        {
            Title = title;
            Width = 420;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14));
            Foreground = Brushes.White;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
            root.Children.Add(new TextBlock { Text = gameName ?? string.Empty, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16) });

            var priorities = new StackPanel { Orientation = Orientation.Horizontal };
            priorities.Children.Add(ChoiceButton(LocalizationManager.Tr("HIGH"), () => Pick(1)));
            priorities.Children.Add(ChoiceButton(LocalizationManager.Tr("MEDIUM"), () => Pick(2)));
            priorities.Children.Add(ChoiceButton(LocalizationManager.Tr("LOW"), () => Pick(3)));
            root.Children.Add(priorities);

            var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            footer.Children.Add(ChoiceButton(LocalizationManager.Tr("SKIP"), () => Finish(PriorityDialogResult.Skip)));
            footer.Children.Add(ChoiceButton(LocalizationManager.Tr("CANCEL"), () => Finish(PriorityDialogResult.Cancel)));
            root.Children.Add(footer);

            Content = root;
        }

        private void Pick(int priority)
        {
            SelectedPriority = priority;
            Finish(PriorityDialogResult.Selected);
        }

        private void Finish(PriorityDialogResult choice)
        {
            ResultChoice = choice;
            DialogResult = true;
        }

        private static Button ChoiceButton(string label, System.Action onClick)
        {
            var button = new Button { Content = label, MinWidth = 90, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 8, 0) };
            button.Click += (_, _) => onClick();
            return button;
        }
    }
}
