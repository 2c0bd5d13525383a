/*
 * Shows a modal prompt for an earlier ROM import that stopped partway, with its progress read from
 * the saved resume state, and lets the user resume, stop adding or discard what this session
 * added. The caller reads Choice and, for a discard, DiscardGameIds once the dialog closes. Resume
 * sets DialogResult to true, while Stop Adding and Discard both set it to false, so only Choice
 * tells those two apart. Stop Adding and Discard each ask for confirmation first.
 */
using System.Windows;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Retro;

namespace EvmeRen.Views.Retro;

public partial class RomResumePopupWindow : System.Windows.Window
{
    private const string EvmeRenLogo = "pack://application:,,,/img/ssbuttonlogo_blended.png";
    /// <summary>
    /// The default means closing the window without picking a button reports StopAdding.
    /// </summary>
    public RomResumeChoice Choice { get; private set; } = RomResumeChoice.StopAdding;

    private readonly RomImportResumeState _state;
    private readonly int _sessionGameCount;
    private readonly string _sessionPlatformList;

    /// <summary>
    /// The state may be null, and its counts then show as zero. A null platform list becomes empty
    /// and a null id list becomes a new empty list, so callers can read DiscardGameIds without a
    /// null check.
    /// </summary>
    public RomResumePopupWindow(RomImportResumeState state, int sessionGameCount, string sessionPlatformList, System.Collections.Generic.List<string> sessionGameIds)
    {
        InitializeComponent();
        _state = state;
        _sessionGameCount = sessionGameCount;
        _sessionPlatformList = sessionPlatformList ?? string.Empty;
        DiscardGameIds = sessionGameIds ?? new System.Collections.Generic.List<string>();

        HeaderText.Text = LocalizationManager.Tr("RESUME ROM IMPORT");
        IntroText.Text = LocalizationManager.Tr("A previous ROM import was interrupted.");
        DiscardButton.Content = LocalizationManager.Tr("DISCARD");
        StopAddingButton.Content = LocalizationManager.Tr("STOP ADDING");

        var imported = state?.GamesImported ?? 0;
        var total = state?.TotalGames ?? 0;
        // The remaining count is the number of items left in the saved state, not total minus
        // imported.
        var remaining = state?.RemainingItems?.Count ?? 0;

        // Show Discard only when this session has added games.
        DiscardButton.Visibility = _sessionGameCount > 0 ? Visibility.Visible : Visibility.Collapsed;

        PopulateStatus(imported, total, remaining);
    }

    /// <summary>
    /// Builds one horizontal row (logo, "X of Y" text, percentage) and then a grey remaining line.
    /// That line's 30px left margin equals the 20px logo plus its 10px right margin, so it lines up
    /// under the text.
    /// </summary>
    private void PopulateStatus(int imported, int total, int remaining)
    {
        var sp = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        // If the logo fails to load, the empty catch drops only the image and the status text is
        // still built.
        try
        {
            var logo = new System.Windows.Controls.Image
            {
                Width = 20,
                Height = 20,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            logo.Source = new System.Windows.Media.Imaging.BitmapImage(new System.Uri(EvmeRenLogo));
            sp.Children.Add(logo);
        }
        catch { }
        sp.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = string.Format(LocalizationManager.Tr("{0} of {1} games were added."), imported, total),
            FontSize = Services.Core.FontScaleService.Scaled(13),
            FontWeight = FontWeights.SemiBold,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });
        // Returns 0 when total is 0 to avoid dividing by zero. For example, 7 of 9 gives 77.8,
        // which rounds to 78. Math.Round's default to-even rounding turns 1 of 8 (12.5) into 12.
        int percent = total > 0 ? (int)System.Math.Round((double)imported / total * 100) : 0;
        sp.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = $"  ({percent}%)",
            FontSize = Services.Core.FontScaleService.Scaled(11),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4C, 0xAF, 0x50)),
            VerticalAlignment = VerticalAlignment.Center
        });
        StatusPanel.Children.Add(sp);
        StatusPanel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = string.Format(LocalizationManager.Tr("{0} games remaining."), remaining),
            FontSize = Services.Core.FontScaleService.Scaled(12),
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88)),
            Margin = new Thickness(30, 2, 0, 0)
        });
    }

    /// <summary>
    /// Holds the id list passed to the constructor for the caller to remove on Discard; this class
    /// never changes it.
    /// </summary>
    public System.Collections.Generic.List<string> DiscardGameIds { get; private set; }

    /// <summary>
    /// Resume needs no confirmation; setting DialogResult closes the modal window.
    /// </summary>
    private void Resume_Click(object sender, RoutedEventArgs e)
    {
        Choice = RomResumeChoice.Resume;
        DialogResult = true;
    }

    private void StopAdding_Click(object sender, RoutedEventArgs e)
    {
        // The message uses the saved state's imported count, not the session game count passed to
        // the constructor.
        var imported = _state?.GamesImported ?? 0;
        var remaining = _state?.RemainingItems?.Count ?? 0;
        var message = string.Format(LocalizationManager.Tr("The {0} games already added this session will stay in your library. The remaining {1} games will not be added now. You can add them again later from the Retro page."), imported, remaining);
        var result = Views.Dialogs.DarkMessageBox.Show(
            message,
            LocalizationManager.Tr("Stop adding?"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            this);
        // Any answer other than Yes leaves the window open with Choice unchanged.
        if (result != MessageBoxResult.Yes) return;
        Choice = RomResumeChoice.StopAdding;
        DialogResult = false;
    }

    private void Discard_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace platform list is shown as the localized "Unknown".
        var platformList = string.IsNullOrWhiteSpace(_sessionPlatformList)
            ? LocalizationManager.Tr("Unknown")
            : _sessionPlatformList;
        // The count shown is the session game count given to the constructor, which is also what
        // made this button visible.
        var message = string.Format(LocalizationManager.Tr("This removes the {0} games added during this import ({1}) from your library. Your ROM files on disk are not deleted, so you can add them again later. Remove them?"), _sessionGameCount, platformList);
        var result = Views.Dialogs.DarkMessageBox.Show(
            message,
            LocalizationManager.Tr("Discard added games?"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            this);
        if (result != MessageBoxResult.Yes) return;
        Choice = RomResumeChoice.Discard;
        // Discard also sets DialogResult to false, like Stop Adding, so the caller must check
        // Choice to act on it.
        DialogResult = false;
    }
}
