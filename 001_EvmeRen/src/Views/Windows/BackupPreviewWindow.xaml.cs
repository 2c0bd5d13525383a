/*
 * Reads a backup's summary asynchronously once the window loads, fills the preview fields from it,
 * and then lets the user confirm or cancel the restore. If the preview comes back null, the
 * loading text becomes a red localized error. The restore button is made visible only by
 * PopulatePreview, so it stays hidden in that case. Exceptions during loading are logged as a
 * crash-log breadcrumb and otherwise swallowed, which leaves the loading state on screen. The
 * caller reads UserConfirmedRestore after the window closes.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Core;
using EvmeRen.Services.Data;
using EvmeRen.Helpers;
using EvmeRen.Resources.Converters;

namespace EvmeRen.Views.Windows;

/// <summary>
/// Preview dialog shown before restoring a backup.
/// </summary>
public partial class BackupPreviewWindow : Window
{
    /// <summary>True when the user confirmed the restore.</summary>
    public bool UserConfirmedRestore { get; private set; }

    private readonly string _backupFilePath;

    public BackupPreviewWindow(string backupFilePath, Window owner)
    {
        InitializeComponent();
        _backupFilePath = backupFilePath;
        Owner = owner;

        // The header shows only the file name, so the directory part of the path is never
        // displayed.
        HeaderFileText.Text = System.IO.Path.GetFileName(backupFilePath);
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var preview = await BackupService.PreviewBackupAsync(_backupFilePath);
            // A null preview is the only signal that the file could not be read; no exception is
            // raised for it.
            if (preview == null)
            {
                LoadingText.Text = LocalizationManager.Tr("FAILED TO READ BACKUP FILE.\nTHE FILE MAY BE CORRUPTED OR TAMPERED WITH.");
                LoadingText.Foreground = new SolidColorBrush(Color.FromRgb(200, 58, 58));
                return;
            }
            PopulatePreview(preview);
        }
        catch (System.Exception ex)
        {
            CrashLogger.Breadcrumb($"BackupPreviewWindow.Window_Loaded (suppressed): {ex.Message}");
        }
    }

    private void PopulatePreview(BackupPreviewData preview)
    {
        LoadingText.Visibility = Visibility.Collapsed;
        PreviewContent.Visibility = Visibility.Visible;
        RestoreButton.Visibility = Visibility.Visible;

        FileNameText.Text = preview.FileName;
        FileSizeText.Text = preview.FileSizeFormatted;
        TotalGamesText.Text = preview.TotalGames.ToString("N0");

        // Platform breakdown — sorted largest first
        PlatformList.Children.Clear();
        // Rows are ordered by game count, so counts of Steam 12 and Epic 30 list Epic first. Ties
        // keep no particular order.
        foreach (var kvp in preview.GamesByPlatform.OrderByDescending(x => x.Value))
        {
            // Each row is a single-cell grid in which both text blocks overlap, one aligned left
            // and one aligned right. This puts the platform name at the left edge and its count at
            // the right.
            var row = new Grid { Margin = new Thickness(0, 0, 0, 3) };
            row.Children.Add(new TextBlock
            {
                Text = kvp.Key.ToUpper(),
                FontSize = FontScaleService.Scaled(10),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(119, 119, 119)),
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Left,
            });
            row.Children.Add(new TextBlock
            {
                Text = kvp.Value.ToString("N0"),
                FontSize = FontScaleService.Scaled(11),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255)),
                FontFamily = new FontFamily("Segoe UI"),
                HorizontalAlignment = HorizontalAlignment.Right,
            });
            PlatformList.Children.Add(row);
        }

        // Game Score & Level
        GameScoreText.Text = $"{preview.GameScore:N0} GS";
        // A level of zero or below shows "N/A". Otherwise the count is formatted in the current
        // culture, so level 1234 becomes "LEVEL 1,234" under en-US if the translation keeps the
        // {0} placeholder.
        LevelText.Text = preview.CurrentLevel > 0
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                LocalizationManager.Tr("LEVEL {0}"),
                preview.CurrentLevel.ToString("N0", System.Globalization.CultureInfo.CurrentCulture))
            : "N/A";
        // The brush is chosen from the raw level, so a level shown as "N/A" still gets the brush
        // for its value.
        LevelText.Foreground = LevelMetalBrushConverter.BrushForLevel(preview.CurrentLevel);

        // Totals
        WalletText.Text = $"{preview.WalletBalance:N0} CR";
        XPText.Text = $"{preview.CurrentXP:N0}";
        AchievementsText.Text = preview.AchievementsUnlocked.ToString("N0");
        ChallengesText.Text = preview.ChallengesCompleted.ToString("N0");
        // The purchase-history count is used when it is positive; otherwise the store purchase
        // total is shown. For example, a history of 0 and 5 store purchases displays "5".
        PurchasesText.Text = preview.PurchaseHistoryCount > 0
            ? preview.PurchaseHistoryCount.ToString("N0")
            : preview.StorePurchases.ToString("N0");

        // File counts
        DataFilesText.Text = preview.DataFileCount.ToString("N0");
        ImageFilesText.Text = preview.ImageFileCount.ToString("N0");
        BackgroundsText.Text = preview.BackgroundCount.ToString("N0");
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        // The flag is set before Close so the caller sees the choice once the dialog returns.
        UserConfirmedRestore = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Set explicitly so a cancel after any earlier state still reads as not confirmed.
        UserConfirmedRestore = false;
        Close();
    }
}
