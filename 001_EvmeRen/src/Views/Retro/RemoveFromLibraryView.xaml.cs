using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Economy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EvmeRen.Views.Retro;

/// <summary>
/// The custom Remove confirmation modal. Resolves as three distinct outcomes
/// (Remove from Library / Delete from Disk / Cancel), a shape a plain OK-Cancel
/// MessageBox cannot express. Pure UI: the host acts on the chosen outcome.
///
///   RemoveFromLibraryView.Open(game)   → populates + shows.
///   RemoveFromLibraryView.Resolved     → raised with the chosen outcome and the game.
/// </summary>
public partial class RemoveFromLibraryView : UserControl
{
    private RetroGame? _game;

    public event EventHandler<RemoveResolvedEventArgs>? Resolved;

    public RemoveFromLibraryView()
    {
        InitializeComponent();
        // Repaints only while a game is shown; a hidden dialog is repainted by the next Open.
        LocalizationRefresh.OnLanguageChanged(this, () =>
        {
            if (_game != null && RemoveOverlayRoot.Visibility == Visibility.Visible)
                RepaintLocalizedText();
        });
    }

    public void Open(RetroGame game)
    {
        _game = game;
        RepaintLocalizedText();
        RemoveOverlayRoot.Visibility = Visibility.Visible;
        Focus();
    }

    private void RepaintLocalizedText()
    {
        // Before the first Open there is no game, so nothing is painted.
        if (_game == null) return;
        TitleText.Text = string.Format(LocalizationManager.Tr("REMOVE \"{0}\""), _game.Title.ToUpperInvariant());
        // The fee shown is ActionFeeService.DeleteGame, read each time the text is painted.
        RemoveFromLibraryButton.Content =
            string.Format(LocalizationManager.Tr("Remove from Library  ·  {0} CR"), ActionFeeService.DeleteGame);
    }

    public void Close()
    {
        RemoveOverlayRoot.Visibility = Visibility.Collapsed;
    }

    private void Resolve(RemoveChoice choice)
    {
        // Holds onto the game before Close, so a handler that reacts to the collapse still
        // receives the game it chose for.
        var game = _game;
        Close();
        // Before any Open there is no game, so Resolved is not raised, even for Cancel.
        if (game != null)
            Resolved?.Invoke(this, new RemoveResolvedEventArgs(choice, game));
    }

    private void RemoveFromLibrary_Click(object sender, RoutedEventArgs e) => Resolve(RemoveChoice.RemoveFromLibrary);
    private void DeleteFromDisk_Click(object sender, RoutedEventArgs e) => Resolve(RemoveChoice.DeleteFromDisk);
    private void Cancel_Click(object sender, RoutedEventArgs e) => Resolve(RemoveChoice.Cancel);
    /// <summary>
    /// A click on the scrim, or Escape, counts the same as Cancel, and Cancel is still raised
    /// through Resolved.
    /// </summary>
    private void Scrim_Click(object sender, MouseButtonEventArgs e) => Resolve(RemoveChoice.Cancel);
    /// <summary>
    /// Stops clicks on the card from reaching the scrim, where they would count as Cancel.
    /// </summary>
    private void Card_Click(object sender, MouseButtonEventArgs e) => e.Handled = true;
    private void Root_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) { Resolve(RemoveChoice.Cancel); e.Handled = true; }
    }
}

/// <summary>Carries the chosen outcome + the game it applies to back to the host.</summary>
public class RemoveResolvedEventArgs : EventArgs
{
    public RemoveChoice Choice { get; }
    public RetroGame Game { get; }

    public RemoveResolvedEventArgs(RemoveChoice choice, RetroGame game)
    {
        Choice = choice;
        Game = game;
    }
}
