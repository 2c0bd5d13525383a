/*
 * Lets the user pick which backlog a game goes into, and returns the choice through
 * SelectedBacklog and DialogResult. The GameData constructor makes the game the XAML DataContext,
 * then tries to show its logo and hides the image when it cannot. Each add button writes a fixed
 * backlog key before closing with a true result. The close button leaves SelectedBacklog empty and
 * returns false.
 */
using EvmeRen.Models;
using System;
using System.IO;
using System.Windows;

namespace EvmeRen.Views.Dialogs
{
    /// <summary>
    /// Interaction logic for BacklogSelectionDialog.xaml
    /// </summary>
    public partial class BacklogSelectionDialog : Window
    {
        /// <summary>
        /// Stays empty unless an add button was pressed, so it is only meaningful when ShowDialog
        /// returned true.
        /// </summary>
        public string SelectedBacklog { get; private set; } = string.Empty;

        public BacklogSelectionDialog()
        {
            InitializeComponent();
        }

        public BacklogSelectionDialog(GameData gameData) : this()
        {
            DataContext = gameData;

            LoadGameLogo(gameData.LogoImagePath);
        }
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            EvmeRen.Helpers.VerifyInstanceWindowCloak.ApplyIfVerifyInstance(this);
        }

        /// <summary>
        /// Returns early only after a successful decode. Every other path (empty path, missing
        /// file, null bitmap or an exception) reaches the final line that collapses the image.
        /// Unlike BacklogConfirmationDialog, this hides the Image itself rather than a parent
        /// Border.
        /// </summary>
        private void LoadGameLogo(string logoPath)
        {
            // Try to load the game logo image
            if (!string.IsNullOrEmpty(logoPath))
            {
                try
                {
                    string fullLogoPath = Path.IsPathRooted(logoPath)
                        ? logoPath
                        : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logoPath);

                    if (File.Exists(fullLogoPath))
                    {
                        // `null` == missing/failed decode -> the image is hidden below.
                        var bitmap = EvmeRen.Helpers.Imaging.GatedBitmap.FromUri(fullLogoPath);
                        if (bitmap != null)
                        {
                            GameLogoImage.Source = bitmap;
                            return;
                        }
                    }
                }
                catch
                {
                    // If loading fails, fall through and hide the image
                }
            }

            // If no logo or failed to load, hide the image
            GameLogoImage.Visibility = Visibility.Collapsed;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void AddToSinglePlayerButton_Click(object sender, RoutedEventArgs e)
        {
            // The key is set before DialogResult, so it is already in place when the caller's
            // ShowDialog returns.
            SelectedBacklog = "SINGLE-PLAYER";
            DialogResult = true;
            Close();
        }

        private void AddToMultiPlayerButton_Click(object sender, RoutedEventArgs e)
        {
            SelectedBacklog = "MULTIPLAYER";
            DialogResult = true;
            Close();
        }
    }
}
