/*
 * Shows a blocking information window with a header, body, optional reason text, optional contact
 * line and an exit button, all set once from GeneralInformationModalOptions. The window refuses
 * every close request until _allowClose is set, which only Exit_Click and ForceClose do.
 * Exit_Click ends the whole process rather than just closing the window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace EvmeRen.Views.Windows
{
    public partial class GeneralInformationDarkModal : Window
    {
        /// <summary>
        /// Read by Window_Closing, which cancels any close while this is false; it starts false, so
        /// the title bar button and other close requests are ignored.
        /// </summary>
        private bool _allowClose;

        public GeneralInformationDarkModal(GeneralInformationModalOptions options)
        {
            InitializeComponent();
            // A null options object falls back to the defaults, so ApplyOptions never has to check
            // for null.
            ApplyOptions(options ?? new GeneralInformationModalOptions());
        }

        private void ApplyOptions(GeneralInformationModalOptions options)
        {
            HeaderText.Text = options.HeaderText ?? string.Empty;
            BodyText.Text = options.BodyText ?? string.Empty;
            // Whitespace-only reason text counts as absent, and Collapsed removes the line's
            // layout space as well as hiding it.
            if (!string.IsNullOrWhiteSpace(options.ReasonText))
            {
                ReasonText.Text = options.ReasonText;
                ReasonText.Visibility = Visibility.Visible;
            }
            else
            {
                ReasonText.Text = string.Empty;
                ReasonText.Visibility = Visibility.Collapsed;
            }
            ContactLine.Visibility = options.ContactLineEnabled ? Visibility.Visible : Visibility.Collapsed;
            // The options default is already "Exit", so the localized fallback applies only when a
            // caller passes blank or null text.
            ExitButton.Content = string.IsNullOrWhiteSpace(options.ExitButtonText) ? Helpers.Localization.LocalizationManager.Tr("Exit") : options.ExitButtonText;
        }

        private void Header_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down; the state check and the empty catch
            // keep header clicks harmless.
            try { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) DragMove(); } catch { }
        }

        private void ContactHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The event is marked handled even when opening the link fails, so the hyperlink never
            // navigates on its own.
            try { Helpers.AppLinkRouter.Open(e.Uri.AbsoluteUri); } catch { }
            e.Handled = true;
        }

        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            _allowClose = true;
            // The flag is set first so that if the Shutdown fallback runs and closes windows, this
            // window's Closing handler lets it go.
            try { Environment.Exit(0); }
            catch
            {
                try { Application.Current.Shutdown(); } catch { }
            }
        }

        public void ForceClose()
        {
            _allowClose = true;
            // Close raises Closing, which now passes because the flag was set on the line above.
            try { Close(); } catch { }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            if (!_allowClose)
            {
                e.Cancel = true;
            }
        }
    }

    public sealed class GeneralInformationModalOptions
    {
        public string HeaderText { get; set; } = string.Empty;
        public string BodyText { get; set; } = string.Empty;
        public string ReasonText { get; set; }
        public bool ContactLineEnabled { get; set; } = true;
        public string ExitButtonText { get; set; } = "Exit";
    }
}
