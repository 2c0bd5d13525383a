/*
 * A modal window that stands in for the standard message box. The constructor fills in the title,
 * message, icon and button set. The click handlers turn the pressed button into a
 * MessageBoxResult, and the static Show overloads build the dialog, attach an owner, block on
 * ShowDialog and return Result. SetButtons stores the button set in _buttons, which the OK and No
 * handlers read later to pick their result. Every button path ends in Close, and the Closed
 * handler then clears texts, effect and content once.
 */
using System;
using System.Windows.Media.Effects;
using EvmeRen.Helpers.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EvmeRen.Views
{
    public partial class MessageDialog : Window
    {
        private bool _isDisposed;
        /// <summary>
        /// Remembered so the OK and No handlers can tell when their button has been relabelled as
        /// Cancel.
        /// </summary>
        private MessageBoxButton _buttons;

        /// <summary>
        /// Stays None if the window is closed without going through any of the four click handlers.
        /// </summary>
        public MessageBoxResult Result { get; private set; } = MessageBoxResult.None;

        public MessageDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A null title falls back to the localized MESSAGE text, while any other title is shown
        /// upper-cased. A null message shows as empty text.
        /// </summary>
        public MessageDialog(string title, string message, MessageBoxButton buttons, MessageBoxImage icon)
        {
            InitializeComponent();
            
            // Set content
            TitleText.Text = title?.ToUpper() ?? LocalizationManager.Tr("MESSAGE");
            MessageText.Text = message ?? "";
            
            // Set icon based on MessageBoxImage
            SetIcon(icon);
            
            // Set buttons based on MessageBoxButton
            SetButtons(buttons);
        }

        private void SetIcon(MessageBoxImage icon)
        {
            // None and any other value not listed here collapse the icon, so the icon takes no
            // space.
            switch (icon)
            {
                case MessageBoxImage.Information:
                    IconText.Text = "ℹ\uFE0F";  // Information
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(76, 175, 80));  // Green
                    IconText.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Warning:
                    IconText.Text = "⚠\uFE0F";  // Warning
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(255, 160, 0));  // Orange
                    IconText.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Error:
                    IconText.Text = "❌";  // Error
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(204, 51, 51));  // Red
                    IconText.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Question:
                    IconText.Text = "❓";  // Question
                    IconText.Foreground = new SolidColorBrush(Color.FromRgb(58, 90, 138));  // Blue
                    IconText.Visibility = Visibility.Visible;
                    break;
                default:
                    IconText.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        private void SetButtons(MessageBoxButton buttons)
        {
            _buttons = buttons;
            // Only three buttons exist, so Cancel reuses one of them. With OKCancel the No button
            // reads Cancel, and with YesNoCancel the OK button does. There is no default case, so
            // an unknown value leaves whatever visibility the markup sets.
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    OKButton.Visibility = Visibility.Visible;
                    YesButton.Visibility = Visibility.Collapsed;
                    NoButton.Visibility = Visibility.Collapsed;
                    break;
                case MessageBoxButton.OKCancel:
                    OKButton.Visibility = Visibility.Visible;
                    YesButton.Visibility = Visibility.Collapsed;
                    NoButton.Visibility = Visibility.Visible;
                    NoButton.Content = LocalizationManager.Tr("Cancel");
                    break;
                case MessageBoxButton.YesNo:
                    OKButton.Visibility = Visibility.Collapsed;
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNoCancel:
                    OKButton.Visibility = Visibility.Visible;
                    // The OK button serves as Cancel here. For example, YesNoCancel shows Cancel,
                    // Yes and No, and OKButton_Click then reports Cancel.
                    OKButton.Content = LocalizationManager.Tr("Cancel");
                    YesButton.Visibility = Visibility.Visible;
                    NoButton.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the borderless window be dragged by its header. DragMove must be called while
            // the left button is down, which this event guarantees.
            DragMove();
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Under YesNoCancel this button carries the Cancel label set in SetButtons, so it
            // reports Cancel rather than OK.
            Result = _buttons == MessageBoxButton.YesNoCancel ? MessageBoxResult.Cancel : MessageBoxResult.OK;
            CleanupAndClose();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            Result = MessageBoxResult.Yes;
            CleanupAndClose();
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            // Under OKCancel this button was relabelled Cancel, so it reports Cancel; otherwise it
            // means No.
            Result = _buttons == MessageBoxButton.OKCancel ? MessageBoxResult.Cancel : MessageBoxResult.No;
            CleanupAndClose();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // The header close button always reports Cancel, even in an OK-only dialog.
            Result = MessageBoxResult.Cancel;
            CleanupAndClose();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Cleanup runs here so that every way of closing, not only the buttons, releases the
            // dialog's resources.
            Dispose();
        }
        
        private void CleanupAndClose()
        {
            // Close dialog - this will trigger Window_Closed event
            // Don't call Dispose here to avoid double disposal
            Close();
        }

        private void Dispose()
        {
            // The flag makes repeated calls harmless, since the cleanup clears content that a
            // second pass would find already gone.
            if (_isDisposed) return;
            _isDisposed = true;
            
            // Release text
            TitleText.Text = null;
            MessageText.Text = null;
            IconText.Text = null;
            
            // Release GradientBorder references
            if (GradientBorder != null)
            {
                // The shadow is cleared only when the gradient border sits directly inside a
                // Border whose effect is a DropShadowEffect; any other parent is left alone.
                if (GradientBorder.Parent is FrameworkElement parentBorder &&
                    parentBorder is Border { Effect: DropShadowEffect } pb)
                {
                    pb.Effect = null;
                }
                GradientBorder.BorderBrush = null;
            }
            
            // Release content
            Content = null;
        }

        /// <summary>
        /// Helper method to show a message dialog with a custom title.
        /// Sets the owner to the main window when it is loaded and visible.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption,
            MessageBoxButton button, MessageBoxImage icon)
        {
            var dialog = new MessageDialog(caption, messageBoxText, button, icon);
            
            // Any exception while looking up the main window is swallowed, and the dialog is then
            // shown without an owner.
            try
            {
                var mainWindow = System.Windows.Application.Current.MainWindow;
                // WPF rejects as Owner a window that has not yet been shown, so the owner is set
                // only once the main window is loaded and visible.
                if (mainWindow != null && mainWindow.IsLoaded && mainWindow.IsVisible)
                {
                    dialog.Owner = mainWindow;
                }
            }
            catch { /* Fall back to no owner */ }
            
            dialog.ShowDialog();
            // Result is read after Close and the Closed cleanup have run, but Dispose never
            // touches Result, so the value is still intact.
            return dialog.Result;
        }

        /// <summary>
        /// Helper method to show a simple message dialog with default title and OK button.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText)
        {
            // An OK-only dialog with no icon and the localized default caption, passed through the
            // same Show path.
            return Show(messageBoxText, EvmeRen.Helpers.Localization.LocalizationManager.Tr("MESSAGE"), MessageBoxButton.OK, MessageBoxImage.None);
        }

        /// <summary>
        /// Helper method to show a message dialog with a custom title and OK button.
        /// </summary>
        public static MessageBoxResult Show(string messageBoxText, string caption)
        {
            return Show(messageBoxText, caption, MessageBoxButton.OK, MessageBoxImage.None);
        }
    }
}
