using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using EvmeRen.Models.Retro;

namespace EvmeRen.Views.Retro
{
    /// <summary>Raised when the confirm overlay resolves — Delete (with the game) or Cancel.</summary>
    public class DeleteResolvedEventArgs : EventArgs
    {
        public bool Confirmed { get; }
        public RetroGame Game { get; }
        public DeleteResolvedEventArgs(bool confirmed, RetroGame game)
        {
            Confirmed = confirmed;
            Game = game;
        }
    }

    /// <summary>
    /// In-window "delete ROM from disk" confirmation overlay. UserControl hosted inside the
    /// host window's content area, layered over the grid. Never spawns its own Window.
    /// </summary>
    public partial class DeleteFromDiskConfirmView : UserControl
    {
        private RetroGame _game;

        /// <summary>Fired when the user resolves the confirmation. Confirmed=true means "Delete".</summary>
        public event EventHandler<DeleteResolvedEventArgs> Resolved;

        public DeleteFromDiskConfirmView()
        {
            InitializeComponent();
            // Repaint the headline + warning if the user swaps language while the overlay
            // is open.
            Helpers.Localization.LocalizationRefresh.OnLanguageChanged(this, () =>
            {
                // Only repaints while open with a game set, so a hidden overlay does not update
                // text nobody can see.
                if (_game != null && DeleteOverlayRoot.Visibility == Visibility.Visible)
                    RepaintLocalizedText();
            });
        }

        /// <summary>Open the overlay for a specific game. The host is responsible for sliding the overlay into view.</summary>
        public void Open(RetroGame game)
        {
            _game = game;
            RepaintLocalizedText();
            // A null or empty RomPath shows nothing rather than throwing.
            FileText.Text = string.IsNullOrEmpty(game.RomPath) ? string.Empty : game.RomPath;
            DeleteOverlayRoot.Visibility = Visibility.Visible;
            // Focus is needed so Root_KeyDown receives Escape; the control is Focusable in XAML.
            Focus();
        }

        private void RepaintLocalizedText()
        {
            if (_game == null) return;
            TitleText.Text = string.Format(
                Helpers.Localization.LocalizationManager.Tr("DELETE \"{0}\" FROM DISK"),
                _game.Title.ToUpperInvariant());
            WarningText.Text = Helpers.Localization.LocalizationManager.Tr(
                "This will permanently delete the ROM file from your hard drive. This cannot be undone.");
        }

        /// <summary>Hide the overlay without firing a Resolved event (host uses this for forced teardown).</summary>
        public void Close()
        {
            DeleteOverlayRoot.Visibility = Visibility.Collapsed;
        }

        private void Resolve(bool confirmed)
        {
            // The game is captured before Close so handlers get it, and a second resolve with no
            // game raises no event.
            var game = _game;
            Close();
            if (game != null)
                Resolved?.Invoke(this, new DeleteResolvedEventArgs(confirmed, game));
        }

        private void Delete_Click(object sender, RoutedEventArgs e) => Resolve(true);
        private void Cancel_Click(object sender, RoutedEventArgs e) => Resolve(false);

        private void Scrim_Click(object sender, MouseButtonEventArgs e) => Resolve(false);

        /// <summary>
        /// Marks the click handled so it does not reach the scrim and cancel the dialog when the
        /// card itself is clicked.
        /// </summary>
        private void Card_Click(object sender, MouseButtonEventArgs e) => e.Handled = true;

        /// <summary>Escape = Cancel.</summary>
        private void Root_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) { Resolve(false); e.Handled = true; }
        }
    }
}
