/*
 * Dialog for choosing an avatar image, uploading it through AvatarUploadService and showing the
 * server's upload cooldown. On load, RefreshCooldownAsync asks the service when the cooldown ends.
 * It then shows a ready message or disables the buttons and overlays the remaining time.
 * BrowseButton_Click checks the picked file and stores its path and content type in fields that
 * UploadButton_Click reads later, then shows a preview. After an upload, the HTTP status and error
 * code are turned into a message. A success closes the dialog with DialogResult true, and a
 * failure refreshes the cooldown.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Profile;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Modal dialog for changing the user's avatar. Lets them pick a
    /// JPG / PNG / WebP (max 5 MB), uploads it, and shows the
    /// 3-per-5-hours cooldown countdown.
    /// </summary>
    public partial class AvatarUploadDialog : Window
    {
        private readonly AvatarUploadService _service;
        /// <summary>
        /// Set together with _selectedContentType only after a file passes the checks in
        /// BrowseButton_Click. The upload handler does nothing while the path is empty.
        /// </summary>
        private string? _selectedPath;
        private string? _selectedContentType;

        /// <summary>
        /// Resolves the upload service from the application's service provider.
        /// </summary>
        public AvatarUploadDialog()
        {
            InitializeComponent();
            // Throws if the service provider is null or has no AvatarUploadService, so the dialog
            // cannot be built without one.
            _service = App.Services?.GetService<AvatarUploadService>()
                ?? throw new InvalidOperationException("AvatarUploadService not registered");

            MouseLeftButtonDown += (_, e) =>
            {
                // The check avoids calling DragMove when the left button is no longer down,
                // because DragMove throws in that state.
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                    DragMove();
            };

            Loaded += async (_, _) =>
            {
                try { await RefreshCooldownAsync(); }
                catch { /* keep the dialog usable even if the cooldown fetch fails */ }
            };
        }

        private async Task RefreshCooldownAsync()
        {
            var until = await _service.GetCooldownAsync();
            // The end time is compared with UtcNow, so the service is expected to return it in
            // UTC. For example, an end time 2h 35m from now gives a remaining time of 2:35.
            var remaining = until.HasValue ? until.Value - DateTime.UtcNow : TimeSpan.Zero;
            // No end time, or one already past, counts as ready to upload.
            if (!until.HasValue || remaining <= TimeSpan.Zero)
            {
                CooldownText.Text = LocalizationManager.Tr("Ready to upload (3 changes per 5 hours)");
                CooldownOverlay.Visibility = System.Windows.Visibility.Collapsed;
                return;
            }

            // Disable Upload + Browse and overlay the preview area with the
            // remaining time.
            UploadButton.IsEnabled = false;
            BrowseButton.IsEnabled = false;
            // TotalHours is truncated rather than Hours being used, so 26h 10m left shows as "26h
            // 10m", not "2h 10m". Minutes is the 0 to 59 part.
            var label = $"{(int)remaining.TotalHours}h {remaining.Minutes}m";
            CooldownText.Text = string.Format(
                LocalizationManager.Tr("Cooldown: try again in {0} (3 per 5h)"),
                label);
            CooldownOverlayText.Text = label;
            CooldownOverlay.Visibility = System.Windows.Visibility.Visible;
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Title = LocalizationManager.Tr("Select avatar image"),
                Filter = "Images (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp",
                CheckFileExists = true,
                Multiselect = false,
            };
            // A cancelled picker leaves the earlier selection and preview unchanged.
            if (dlg.ShowDialog(this) != true) return;

            var path = dlg.FileName;
            if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
            {
                DarkMessageBox.Show(LocalizationManager.Tr("Selected file was not found."),
                    LocalizationManager.Tr("Avatar upload"), MessageBoxButton.OK, MessageBoxImage.None);
                // Reopens the picker so the user can choose again. Each rejected file leads to
                // another picker until one is accepted or the picker is cancelled.
                BrowseButton_Click(sender, e);
                return;
            }

            var info = new System.IO.FileInfo(path);
            // The limit is 5,242,880 bytes; a file of exactly that size is accepted.
            if (info.Length > 5 * 1024 * 1024)
            {
                DarkMessageBox.Show(
                    string.Format(LocalizationManager.Tr("File too large: {0} MB. Maximum is 5 MB."), info.Length / 1024 / 1024),
                    LocalizationManager.Tr("Avatar upload"), MessageBoxButton.OK, MessageBoxImage.None);
                BrowseButton_Click(sender, e);
                return;
            }

            _selectedPath = path;
            // The extension is lowercased so that names like "PHOTO.JPG" still match the content
            // types below.
            var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            // Any extension not listed, for example a name typed into the picker, is sent as
            // application/octet-stream.
            _selectedContentType = ext switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".png"            => "image/png",
                ".webp"           => "image/webp",
                _                 => "application/octet-stream",
            };

            // Integer division, so a 153,600-byte file shows as "150 KB".
            FilePathText.Text = System.IO.Path.GetFileName(path) + $"  ({info.Length / 1024} KB)";
            FilePathText.Foreground = System.Windows.Media.Brushes.White;
            UploadButton.IsEnabled = true;
            StatusText.Text = string.Empty;

            LoadPreview(path);
        }

        private void LoadPreview(string path)
        {
            try
            {
                // A null bitmap and an exception both lead to the same dark fill with the
                // placeholder shown.
                var bitmap = GatedBitmap.FromUri(path, 0, 0);
                if (bitmap != null)
                {
                    PreviewBorder.Background = new ImageBrush(bitmap) { Stretch = System.Windows.Media.Stretch.UniformToFill };
                    PreviewPlaceholder.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    PreviewBorder.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0A, 0x0A, 0x0A));
                    PreviewPlaceholder.Visibility = System.Windows.Visibility.Visible;
                }
            }
            catch
            {
                PreviewBorder.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x0A, 0x0A, 0x0A));
                PreviewPlaceholder.Visibility = System.Windows.Visibility.Visible;
            }
        }

        private async void UploadButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_selectedPath)) return;

            // When the server says avatar uploads are feature-disabled, the
            // buttons stay disabled so the user can see why their click
            // produced nothing -- normal flow re-enables them in the finally below.
            bool avatarDisabledBlock = false;

            // Both buttons are disabled while the upload runs, so a second upload or a change of
            // file cannot start during it.
            UploadButton.IsEnabled = false;
            BrowseButton.IsEnabled = false;
            StatusText.Foreground = System.Windows.Media.Brushes.LightGray;
            StatusText.Text = LocalizationManager.Tr("Uploading...");

            try
            {
                // Falls back to octet-stream if no content type was stored.
                var result = await _service.UploadAsync(_selectedPath, _selectedContentType ?? "application/octet-stream");
                StatusText.Text = string.Empty;
                if (result.Ok)
                {
                    // Setting DialogResult closes the window; the return still passes through the
                    // finally block below.
                    DialogResult = true;
                    Close();
                    return;
                }

                // Avatar uploads are disabled on the server. Show a dialog and
                // keep the inline status text so a user who dismisses the
                // dialog still sees what's going on.
                if (result.HttpStatus == 403 || result.Error == "avatar_disabled")
                {
                    avatarDisabledBlock = true;
                    StatusText.Foreground = System.Windows.Media.Brushes.IndianRed;
                    // These messages come from the localization indexer by key rather than from
                    // Tr.
                    StatusText.Text = LocalizationManager.Instance["Avatar_Disabled_Upload_Hint"];
                    DarkMessageBox.Show(
                        LocalizationManager.Instance["Avatar_Disabled_Body"],
                        LocalizationManager.Instance["Avatar_Disabled_Title"],
                        MessageBoxButton.OK,
                        MessageBoxImage.None);
                    // Leaving here with avatarDisabledBlock set makes the finally block skip
                    // re-enabling the buttons.
                    return;
                }

                // The arms are checked top to bottom, so 503 gives the unavailable message and 500
                // gives the processing-error message. Statuses with no arm of their own fall to
                // the error-code checks; for example, an error starting with "network" gives the
                // connection message.
                var msg = result.HttpStatus switch
                {
                    429 => FormatRetryMessage(result.RetryAfterUtc),
                    413 => LocalizationManager.Tr("File too large -- max 5 MB."),
                    415 => LocalizationManager.Tr("Unsupported format -- JPG / PNG / WebP only."),
                    >= 502 and <= 504 => LocalizationManager.Tr("The server is temporarily unavailable. Please try again in a moment."),
                    >= 500 => LocalizationManager.Tr("The server hit an error processing the upload. Please try again."),
                    _ when result.Error == "server_unavailable" => LocalizationManager.Tr("The server is temporarily unavailable. Please try again in a moment."),
                    _ when result.Error == "unexpected_response" || (result.Error?.StartsWith("network", StringComparison.Ordinal) ?? false)
                        => LocalizationManager.Tr("Couldn't reach the server. Check your connection and try again."),
                    _ => string.Format(LocalizationManager.Tr("Upload failed ({0}): {1}"), result.HttpStatus, result.Error),
                };

                DarkMessageBox.Show(msg, LocalizationManager.Tr("Avatar upload"), MessageBoxButton.OK, MessageBoxImage.None);
                // The cooldown display is refreshed after each failed upload that reaches here.
                await RefreshCooldownAsync();
            }
            catch
            {
                // An exception clears the "Uploading..." status and shows no message.
                StatusText.Text = string.Empty;
            }
            finally
            {
                if (!avatarDisabledBlock)
                {
                    UploadButton.IsEnabled = true;
                    BrowseButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Builds the retry text for a 429. A null time gives the generic message and a time
        /// already past gives the expired message. Otherwise, 90 minutes left gives "1h 30m".
        /// </summary>
        private static string FormatRetryMessage(DateTime? retryAfterUtc)
        {
            if (retryAfterUtc is null) return LocalizationManager.Tr("Cooldown active. Try again later.");
            var remaining = retryAfterUtc.Value - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero) return LocalizationManager.Tr("Cooldown just expired -- try again.");
            return string.Format(
                LocalizationManager.Tr("Cooldown active. Try again in {0}h {1}m."),
                (int)remaining.TotalHours,
                remaining.Minutes);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult false ends the modal loop and the avatar is left unchanged.
            DialogResult = false;
            Close();
        }
    }
}
