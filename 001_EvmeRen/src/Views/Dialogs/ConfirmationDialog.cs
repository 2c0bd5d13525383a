using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// The program's small modal message: a title, a message and OK, with Cancel when the caller
    /// asks the user to confirm (callers name that isConfirmation, showCancel, or isWarning for a
    /// destructive step, whose title shows in amber). Result is true only when OK was pressed;
    /// closing the window any other way counts as Cancel. The message is read through its function
    /// when the dialog opens, in the current language. Simplified mode leaves the title out.
    /// </summary>
    public sealed class ConfirmationDialog : Window
    {
        public bool Result { get; private set; }

        public ConfirmationDialog(string title, Func<string> message, bool isConfirmation = false, bool showCancel = false, bool isWarning = false, bool simplifiedMode = false)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = new SolidColorBrush(Color.FromRgb(0x14, 0x14, 0x14));
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x33, 0x33, 0x33));
            BorderThickness = new Thickness(1);

            var panel = new StackPanel { Margin = new Thickness(24), MaxWidth = 460 };
            if (!simplifiedMode && !string.IsNullOrWhiteSpace(title))
            {
                panel.Children.Add(new TextBlock
                {
                    Text = LocalizationManager.Tr(title),
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Foreground = isWarning ? new SolidColorBrush(Color.FromRgb(0xFF, 0xB3, 0x00)) : Brushes.White,
                    Margin = new Thickness(0, 0, 0, 10)
                });
            }
            string text;
            try { text = message?.Invoke() ?? string.Empty; } catch { text = string.Empty; }
            panel.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC))
            });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            var ok = new Button { Content = LocalizationManager.Tr("OK"), MinWidth = 80, Padding = new Thickness(12, 4, 12, 4), IsDefault = true };
            ok.Click += (_, _) => { Result = true; DialogResult = true; };
            buttons.Children.Add(ok);
            if (isConfirmation || showCancel || isWarning)
            {
                var cancel = new Button { Content = LocalizationManager.Tr("Cancel"), MinWidth = 80, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
                cancel.Click += (_, _) => { Result = false; DialogResult = false; };
                buttons.Children.Add(cancel);
            }
            panel.Children.Add(buttons);
            Content = panel;

            MouseLeftButtonDown += (_, e) => { if (e.ButtonState == MouseButtonState.Pressed) { try { DragMove(); } catch { } } };
            KeyDown += (_, e) => { if (e.Key == Key.Escape) { Result = false; Close(); } };
        }
    }
}
