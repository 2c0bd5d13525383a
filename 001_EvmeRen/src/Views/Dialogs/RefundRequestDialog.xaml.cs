/*
 * Shows one purchase and collects a refund reason of 1 to 1000 characters. It sends the reason,
 * with the purchase's server id, through ServerStoreClient.RequestRefundAsync and reports the
 * outcome in a message box. The client is resolved once at construction and may be null; in that
 * case a submission counts as a failure and no request is made. Once validation passes, the dialog
 * closes after every outcome.
 */
using System;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Dialog for submitting a refund request with multi-line input
    /// </summary>
    public partial class RefundRequestDialog : Window
    {
        /// <summary>
        /// Only the server id is kept from the purchase; it is all that the refund call needs.
        /// </summary>
        private readonly long _serverId;
        private readonly Services.Server.ServerStoreClient _storeClient;
        private bool _submitted = false;

        public RefundRequestDialog(PurchaseRecord purchase)
        {
            InitializeComponent();

            _serverId = purchase.ServerId;
            // If App.Services is null, the client is null and Submit later reports failure.
            _storeClient = App.Services?.GetService<Services.Server.ServerStoreClient>();

            // Show purchase details
            ItemNameText.Text = purchase.ItemName;
            // N0 formats with the current culture, so 1500 credits shows as "1,500 CR" under
            // en-US; a null ServerStatus is shown as "completed".
            PurchaseDetailsText.Text = $"{purchase.CostCredits:N0} CR  ·  {DateDisplayHelper.Date(purchase.PurchasedAt.ToLocalTime())}  ·  " +
                                       string.Format(LocalizationManager.Tr("Status: {0}"), purchase.ServerStatus ?? "completed");
        }

        private void ReasonTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The count uses the untrimmed text, so spaces alone enable the button, but Submit
            // trims them to empty and returns without acting.
            var length = ReasonTextBox.Text.Length;
            CharCountText.Text = $"{length} / 1000";

            // Enable submit button only if text is not empty and within the limit
            SubmitButton.IsEnabled = length > 0 && length <= 1000;
        }

        private async void Submit_Click(object sender, RoutedEventArgs e)
        {
            // Stops a second submission if the handler runs again after a request.
            if (_submitted) return;

            var reason = ReasonTextBox.Text.Trim();
            if (string.IsNullOrEmpty(reason) || reason.Length > 1000)
                return;

            // Both buttons are disabled for the whole await, so the dialog cannot be cancelled
            // halfway through a request.
            SubmitButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            SubmitButtonText.Text = LocalizationManager.Tr("SUBMITTING...");

            try
            {
                // Short-circuits: with no client, ok is false and no network call is made.
                var ok = _storeClient != null && await _storeClient.RequestRefundAsync(_serverId, reason);

                // This is set whether the server accepted the request or not.
                _submitted = true;
                if (ok)
                    DarkMessageBox.Show(
                        LocalizationManager.Tr("Your refund request has been submitted. Our team will review it within 3-5 business days."),
                        LocalizationManager.Tr("Request Submitted"),
                        MessageBoxButton.OK, MessageBoxImage.None);
                else
                    DarkMessageBox.Show(
                        LocalizationManager.Tr("Unable to submit your request right now. Please try again later."),
                        LocalizationManager.Tr("Submission Failed"),
                        MessageBoxButton.OK, MessageBoxImage.None);
            }
            catch (Exception ex)
            {
                // On an exception, _submitted stays false, but the finally block still closes the
                // dialog.
                DarkMessageBox.Show(string.Format(LocalizationManager.Tr("Failed to submit request: {0}"), FriendlyError.For(ex)),
                              LocalizationManager.Tr("Error"), MessageBoxButton.OK, MessageBoxImage.None);
            }
            finally
            {
                // The dialog closes after success, after refusal and after an error alike.
                Close();
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
        }
    }
}
