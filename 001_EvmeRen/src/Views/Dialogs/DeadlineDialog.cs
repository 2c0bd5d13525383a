using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Picks the date by which a backlog game should be finished. The date starts at the current
    /// deadline, or a week from today; SET returns it in ResultDate, CANCEL returns nothing.
    /// </summary>
    public class DeadlineDialog : Window
    {
        private readonly DatePicker _picker;

        public DateTime? ResultDate { get; private set; }

        public DeadlineDialog(string gameName, DateTime? currentDeadline)
        {
            Title = LocalizationManager.Tr("SET DEADLINE");
            Width = 380;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14));
            Foreground = Brushes.White;

            var root = new StackPanel { Margin = new Thickness(20) };
            root.Children.Add(new TextBlock
            {
                Text = string.Format(LocalizationManager.Tr("Finish {0} by:"), gameName),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
            _picker = new DatePicker
            {
                SelectedDate = (currentDeadline ?? DateTime.Today.AddDays(7)).Date,
                DisplayDateStart = DateTime.Today
            };
            root.Children.Add(_picker);

            var footer = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
            var cancel = new Button { Content = LocalizationManager.Tr("CANCEL"), MinWidth = 90, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
            var set = new Button { Content = LocalizationManager.Tr("SET"), MinWidth = 90, IsDefault = true };
            set.Click += (_, _) =>
            {
                ResultDate = _picker.SelectedDate?.Date;
                DialogResult = true;
            };
            footer.Children.Add(cancel);
            footer.Children.Add(set);
            root.Children.Add(footer);

            Content = root;
        }
    }
}
