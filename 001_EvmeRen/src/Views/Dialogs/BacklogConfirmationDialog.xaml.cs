/*
 * Shows a notice that a game is already in a named backlog, with the game's logo when it can be
 * found and decoded. The parameterised constructor chains to the parameterless one, so the XAML
 * controls exist before any of them are set. A relative logo path is resolved against the app base
 * directory. Every failure path collapses the logo's Border parent, if it has one. Both buttons
 * just close the window.
 */
using System;
using System.IO;
using System.Windows;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs
{
    public partial class BacklogConfirmationDialog : Window
    {
        public BacklogConfirmationDialog()
        {
            InitializeComponent();
        }

        public BacklogConfirmationDialog(string gameName, string backlogType, string logoPath = null) : this()
        {
            // The format string and the backlog name are translated separately. A null backlogType
            // is turned into an empty string first, so Tr is never handed null.
            ConfirmationMessageText.Text = string.Format(
                LocalizationManager.Tr("{0} is already in your {1} backlog."),
                gameName,
                LocalizationManager.Tr(backlogType ?? string.Empty));

            // Resolve the game's downloaded logo (GameData.LogoImagePath may be relative
            // to the app base directory, mirroring BacklogSelectionDialog.LoadGameLogo).
            string resolvedLogoPath = null;
            if (!string.IsNullOrEmpty(logoPath))
            {
                // A rooted path is used as given. A relative one is joined to the executable's
                // base directory, not the current working directory.
                resolvedLogoPath = Path.IsPathRooted(logoPath)
                    ? logoPath
                    : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logoPath);
            }

            if (!string.IsNullOrEmpty(resolvedLogoPath) && File.Exists(resolvedLogoPath))
            {
                try
                {
                    // `null` == missing/failed decode -> the logo container is hidden below.
                    var bitmap = EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(resolvedLogoPath);
                    if (bitmap != null)
                    {
                        GameLogoImage.Source = bitmap;
                    }
                    else
                    {
                        // Hide the logo when the decode fails instead of leaving an empty slot.
                        if (GameLogoImage.Parent is System.Windows.Controls.Border container) container.Visibility = Visibility.Collapsed;
                    }
                }
                catch
                {
                    // Same fail-safe as BacklogSelectionDialog: never let a logo decode
                    // failure break the dialog itself.
                    if (GameLogoImage.Parent is System.Windows.Controls.Border container) container.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // An empty path, or a path to a file that does not exist, ends up here. Nothing is
                // hidden if the image's direct parent is not a Border.
                if (GameLogoImage.Parent is System.Windows.Controls.Border container) container.Visibility = Visibility.Collapsed;
            }
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            // OnSourceInitialized fires once the native window handle exists, so the helper always
            // receives a window that already has one.
            base.OnSourceInitialized(e);
            EvmeRen.Helpers.VerifyInstanceWindowCloak.ApplyIfVerifyInstance(this);
        }

        /// <summary>
        /// Neither button sets DialogResult, so a ShowDialog caller gets false from either one.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
