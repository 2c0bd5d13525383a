/*
 * Lets the user rate a game with ten buttons and saves the choice to either a GameData or a
 * CompletedGame record. Both constructors reduce their record to a display name, a starting rating
 * and two delegates, so Init and the click handlers never touch the record directly. Clicks store
 * the rating as a string and restyle the buttons. Save writes it back through _writeBack and calls
 * _payReward only if it differs from the starting rating, while Clear writes null back and closes
 * without any reward.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models;

namespace EvmeRen.Views.Dialogs;

public partial class HistoryRatingDialog : Window
{
    /// <summary>
    /// Null means nothing is chosen yet, so Save does nothing; Clear also sets it back to null.
    /// </summary>
    private string? _selectedRating;
    private Button[] _ratingButtons = Array.Empty<Button>();
    private string _originalRating = string.Empty;
    /// <summary>
    /// The no-op defaults keep both delegates callable until Init replaces them.
    /// </summary>
    private Action<string?> _writeBack = _ => { };
    private Action _payReward = () => { };

    public HistoryRatingDialog(GameData game)
    {
        InitializeComponent();
        Init(
            displayName: game?.Name ?? string.Empty,
            currentRating: game?.PersonalRating ?? string.Empty,
            writeBack: value => { if (game is not null) game.PersonalRating = value ?? string.Empty; },
            payReward: () => EvmeRen.Services.Economy.EconomyHooks.GameRated(game));
    }

    /// <summary>
    /// Opens the dialog on a completed-game record; its rating is converted to
    /// and from the dialog's rating through GameRatingMirror.
    /// </summary>
    public HistoryRatingDialog(CompletedGame record)
    {
        InitializeComponent();
        // Ratings pass through GameRatingMirror in both directions, and the reward receives a new
        // GameData that carries only the title.
        Init(
            displayName: record?.GameTitle ?? string.Empty,
            currentRating: GameRatingMirror.ToPersonalRating(record?.Rating),
            writeBack: value => { if (record is not null) record.Rating = GameRatingMirror.ToCompletedRating(value); },
            payReward: () => EvmeRen.Services.Economy.EconomyHooks.GameRated(new GameData { Name = record?.GameTitle ?? string.Empty }));
    }

    private void Init(string displayName, string currentRating, Action<string?> writeBack, Action payReward)
    {
        _writeBack = writeBack;
        _payReward = payReward;
        _originalRating = currentRating ?? string.Empty;
        GameNameText.Text = displayName;

        _ratingButtons = new[] { Btn1, Btn2, Btn3, Btn4, Btn5, Btn6, Btn7, Btn8, Btn9, Btn10 };

        // An empty starting rating leaves _selectedRating null and leaves the current-rating text
        // and button styles untouched.
        if (!string.IsNullOrEmpty(_originalRating))
        {
            CurrentRatingText.Text = string.Format(LocalizationManager.Tr("Current rating: {0}/10"), _originalRating);
            _selectedRating = _originalRating;
            HighlightSelected();
        }

        MouseLeftButtonDown += (s, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };
    }

    private void RatingBtn_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is string ratingVal)
        {
            _selectedRating = ratingVal;
            HighlightSelected();
            SelectedRatingLabel.Text = string.Format(LocalizationManager.Tr("Selected: {0}/10"), ratingVal);
        }
    }

    private void HighlightSelected()
    {
        if (_selectedRating == null) return;
        // A rating that is not a number leaves every button style unchanged.
        if (!int.TryParse(_selectedRating, out int selectedVal)) return;

        var defaultStyle = (Style)FindResource("RatingBtnStyle");
        var selectedStyle = (Style)FindResource("RatingBtnSelectedStyle");

        // Fills every button up to the selected value. With "7", Btn1–Btn7 (indices 0–6) get the
        // selected style and Btn8–Btn10 get the default.
        for (int i = 0; i < _ratingButtons.Length; i++)
        {
            _ratingButtons[i].Style = (i + 1 <= selectedVal) ? selectedStyle : defaultStyle;
        }
    }

    private void ClearRating_Click(object sender, RoutedEventArgs e)
    {
        _selectedRating = null;
        var defaultStyle = (Style)FindResource("RatingBtnStyle");
        foreach (var btn in _ratingButtons) btn.Style = defaultStyle;

        SelectedRatingLabel.Text = LocalizationManager.Tr("Rating cleared");
        // The cleared rating is written back at once, and no reward is paid even though the dialog
        // closes with a true result.
        _writeBack(null);
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Writes the selected rating back; the rating reward is paid only when the
    /// rating actually changed from the one the dialog opened with, so re-saving
    /// the same rating never pays it again.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, the Save click is ignored and the dialog stays open.
        if (_selectedRating != null)
        {
            // The comparison is ordinal, so saving "8" when the dialog opened with "8" writes it
            // back without paying the reward.
            bool changed = !string.Equals(_selectedRating, _originalRating, StringComparison.Ordinal);
            _writeBack(_selectedRating);
            if (changed) _payReward();
            DialogResult = true;
            Close();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
