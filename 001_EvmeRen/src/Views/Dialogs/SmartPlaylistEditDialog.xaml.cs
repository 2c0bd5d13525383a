/*
 * Lets the user edit a smart playlist's rules and match mode, then hands a finished playlist back
 * to the caller. The constructor fills the field and operator combo boxes from the view model's
 * available lists, storing each enum value in the item's Tag. Adding a rule copies the current
 * combo and text selections into the view model before asking it to add. The remove and reorder
 * buttons pass their rule straight to the view model. Save only closes when the view model
 * validates, and leaves the built playlist in ResultPlaylist for the caller to read once the
 * dialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Models.Retro;
using EvmeRen.ViewModels.Retro;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs;

public partial class SmartPlaylistEditDialog : Window
{
    /// <summary>
    /// Shared by every handler and also set as DataContext, so bindings in the XAML and code-behind
    /// calls act on the same state.
    /// </summary>
    private readonly SmartPlaylistEditorViewModel _viewModel;

    /// <summary>
    /// Stays null unless Save passed validation, so a caller should read it only when ShowDialog
    /// returned true.
    /// </summary>
    public RetroPlaylist? ResultPlaylist { get; private set; }

    public SmartPlaylistEditDialog(SmartPlaylistEditorViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        // Making the main window the owner keeps this dialog above it.
        Owner = Application.Current.MainWindow;
        PopulateFieldCombo();
        PopulateOperatorCombo();
        // Both radios start from the view model's MatchAll value, so exactly one of them is
        // checked.
        MatchAllRadio.IsChecked = _viewModel.MatchAll;
        MatchAnyRadio.IsChecked = !_viewModel.MatchAll;
    }

    private void PopulateFieldCombo()
    {
        foreach (var field in _viewModel.AvailableFields)
        {
            // The Tag carries the enum value that AddRule_Click casts back, while Content shows
            // only the translated label.
            FieldCombo.Items.Add(new ComboBoxItem
            {
                Content = FormatFieldName(field),
                Tag = field,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFF")),
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0D0D0D"))
            });
        }
        // Selecting the first entry means a rule can be added without touching the combo; with an
        // empty list nothing is selected and AddRule_Click does nothing.
        if (FieldCombo.Items.Count > 0)
            FieldCombo.SelectedIndex = 0;
    }

    private void PopulateOperatorCombo()
    {
        foreach (var op in _viewModel.AvailableOperators)
        {
            OperatorCombo.Items.Add(new ComboBoxItem
            {
                Content = FormatOperatorName(op),
                Tag = op,
                Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#FFFFFF")),
                Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#0D0D0D"))
            });
        }
        if (OperatorCombo.Items.Count > 0)
            OperatorCombo.SelectedIndex = 0;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void MatchMode_Changed(object sender, RoutedEventArgs e)
    {
        // Both radios route here, and only MatchAllRadio is read; an unset (null) IsChecked counts
        // as "match any".
        _viewModel.MatchAll = MatchAllRadio.IsChecked == true;
    }

    private void AddRule_Click(object sender, RoutedEventArgs e)
    {
        // Both combos need a selection, or the click is ignored.
        if (FieldCombo.SelectedItem is ComboBoxItem fieldItem &&
            OperatorCombo.SelectedItem is ComboBoxItem opItem)
        {
            _viewModel.NewRuleField = (SmartPlaylistField)fieldItem.Tag;
            _viewModel.NewRuleOperator = (SmartPlaylistOperator)opItem.Tag;
            // The text is trimmed, so "  SNES " is stored as "SNES". The three NewRule properties
            // must be set before AddRule, which reads them.
            _viewModel.NewRuleValue = ValueBox.Text.Trim();
            _viewModel.AddRule();
            // The value box is cleared after every add so the next rule starts empty.
            ValueBox.Text = string.Empty;
        }
    }

    private void RemoveRule_Click(object sender, RoutedEventArgs e)
    {
        // Each rule row's button carries its rule in Tag; a sender or Tag of another type is
        // ignored.
        if (sender is Button btn && btn.Tag is SmartPlaylistRule rule)
        {
            _viewModel.RemoveRule(rule);
        }
    }

    private void MoveUp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is SmartPlaylistRule rule)
        {
            _viewModel.MoveRuleUp(rule);
        }
    }

    private void MoveDown_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is SmartPlaylistRule rule)
        {
            _viewModel.MoveRuleDown(rule);
        }
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // When validation fails, the message is shown and the dialog stays open for correction.
        if (!_viewModel.Validate(out var error))
        {
            ErrorText.Text = error;
            return;
        }

        ResultPlaylist = _viewModel.BuildPlaylist();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Shorthand so the label switches below stay short.
    /// </summary>
    private static string Tr(string s) => LocalizationManager.Tr(s);

    private static string FormatFieldName(SmartPlaylistField field) => field switch
    {
        SmartPlaylistField.Platform => Tr("Platform"),
        SmartPlaylistField.Genre => Tr("Genre"),
        SmartPlaylistField.Favorite => Tr("Favorite"),
        SmartPlaylistField.Rating => Tr("Rating"),
        SmartPlaylistField.Region => Tr("Region"),
        SmartPlaylistField.RecentlyPlayed => Tr("Recently Played"),
        SmartPlaylistField.PlayCount => Tr("Play Count"),
        SmartPlaylistField.Tag => Tr("Tag"),
        SmartPlaylistField.Completed => Tr("Completed"),
        SmartPlaylistField.Series => Tr("Series"),
        SmartPlaylistField.YearRange => Tr("Release Year"),
        SmartPlaylistField.Developer => Tr("Developer"),
        SmartPlaylistField.Publisher => Tr("Publisher"),
        _ => Tr(field.ToString())
    };

    private static string FormatOperatorName(SmartPlaylistOperator op) => op switch
    {
        SmartPlaylistOperator.Equals => Tr("Equals"),
        SmartPlaylistOperator.NotEquals => Tr("Not Equals"),
        SmartPlaylistOperator.Contains => Tr("Contains"),
        SmartPlaylistOperator.GreaterThan => Tr("Greater Than"),
        SmartPlaylistOperator.LessThan => Tr("Less Than"),
        SmartPlaylistOperator.InLastDays => Tr("In Last N Days"),
        SmartPlaylistOperator.IsTrue => Tr("Is True"),
        SmartPlaylistOperator.IsFalse => Tr("Is False"),
        _ => Tr(op.ToString())
    };
}
