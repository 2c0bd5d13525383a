using System.Windows;
using System.Windows.Input;
using EvmeRen.Models;
using EvmeRen.Services.Career;

namespace EvmeRen.Views.Dialogs;

/// <summary>
/// Edits a library game's personal review. Saving a new or changed, non-empty review counts as
/// a review written (GameReviewWritten activity).
/// </summary>
public partial class GameReviewDialog : Window
{
    private readonly GameData _game;

    public GameReviewDialog(GameData game)
    {
        InitializeComponent();
        _game = game;
        GameNameText.Text = game?.Name ?? string.Empty;
        ReviewBox.Text = game?.PersonalReview ?? string.Empty;
        MouseLeftButtonDown += (s, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };
        Loaded += (_, _) => ReviewBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_game == null) { DialogResult = false; return; }
        string review = (ReviewBox.Text ?? string.Empty).Trim();
        bool written = review.Length > 0 && !string.Equals(review, _game.PersonalReview ?? string.Empty, StringComparison.Ordinal);
        _game.PersonalReview = review;
        if (written)
            _ = App.Services?.GetService<ActivityTracker>()?.Track(ActivityType.GameReviewWritten, _game.Name);
        DialogResult = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
