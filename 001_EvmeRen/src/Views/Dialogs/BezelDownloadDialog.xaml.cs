/*
 * Downloads bezel artwork for one retro platform, optionally for a single game, through an
 * IBezelService, and reports progress and the outcome in the dialog. Given a non-empty platform
 * list and no game, it swaps the fixed system label for a combo box whose selection rewrites
 * _platform. Download_Click takes the mode from the selected item's Tag and runs the service call
 * under a fresh CancellationTokenSource. Afterwards it always restores the button and disposes
 * that token source. Close_Click cancels through the shared _cts before the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs;

public partial class BezelDownloadDialog : Window
{
    private readonly IBezelService _bezelService;
    /// <summary>
    /// Not readonly because the combo selection replaces it. Download_Click uses whichever platform
    /// is current at click time.
    /// </summary>
    private RetroPlatform _platform;
    private readonly RetroGame? _game;
    private readonly IReadOnlyList<RetroPlatform>? _allPlatforms;
    /// <summary>
    /// Set only while a download is running. Close_Click cancels through it, and Download_Click's
    /// finally block disposes it and clears it.
    /// </summary>
    private CancellationTokenSource? _cts;

    public BezelDownloadDialog(IBezelService bezelService, RetroPlatform platform, RetroGame? game = null, IReadOnlyList<RetroPlatform>? allPlatforms = null)
    {
        InitializeComponent();
        _bezelService = bezelService;
        _platform = platform;
        _game = game;
        _allPlatforms = allPlatforms;
        Owner = Application.Current.MainWindow;

        // With a game, or with a null or empty list, the passed platform is shown as plain text
        // and cannot be changed.
        if (allPlatforms != null && allPlatforms.Count > 0 && game == null)
        {
            SystemText.Visibility = Visibility.Collapsed;
            SystemCombo.Visibility = Visibility.Visible;
            SystemCombo.ItemsSource = allPlatforms.Select(p => $"{p.Name} ({p.ShortCode})").ToList();
            int idx = 0;
            // Finds the passed platform with == and falls back to index 0 if it is not in the
            // list. Changing SelectedIndex from -1 raises SelectionChanged, which is where this
            // branch gets its installed-status text.
            for (int i = 0; i < allPlatforms.Count; i++) { if (allPlatforms[i] == platform) { idx = i; break; } }
            SystemCombo.SelectedIndex = idx;
        }
        else
        {
            SystemText.Text = $"{_platform.Name} ({_platform.ShortCode})";
            if (_bezelService.IsBezelInstalled(_platform))
                StatusText.Text = LocalizationManager.Tr("Bezels already installed for this system.");
        }
    }

    private void SystemCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Guards against a selection event that arrives with no list, or with SelectedIndex at -1.
        if (_allPlatforms == null) return;
        var idx = SystemCombo.SelectedIndex;
        if (idx < 0 || idx >= _allPlatforms.Count) return;
        _platform = _allPlatforms[idx];
        SystemText.Text = $"{_platform.Name} ({_platform.ShortCode})";
        // Clears the previous platform's error and replaces its status. Switching from an
        // installed system to one without bezels therefore leaves StatusText empty.
        ErrorText.Visibility = Visibility.Collapsed;
        StatusText.Text = _bezelService.IsBezelInstalled(_platform)
            ? LocalizationManager.Tr("Bezels already installed for this system.")
            : string.Empty;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        DownloadBtn.IsEnabled = false;
        DownloadBtn.Content = LocalizationManager.Tr("Downloading...");
        StatusText.Text = LocalizationManager.Tr("Downloading bezels...");
        ProgressBar.Visibility = Visibility.Visible;
        ProgressBar.IsIndeterminate = true;
        ErrorText.Visibility = Visibility.Collapsed;

        // Stays ThemeFirst when nothing is selected, the item is not a ComboBoxItem, or the Tag is
        // null or unrecognised. For example, a Tag of "SystemOnly" maps to BezelMode.SystemOnly.
        var mode = BezelMode.ThemeFirst;
        if (ModeCombo.SelectedItem is ComboBoxItem selected)
        {
            var tag = selected.Tag?.ToString();
            mode = tag switch
            {
                "SystemFirst" => BezelMode.SystemFirst,
                "ThemeOnly" => BezelMode.ThemeOnly,
                "SystemOnly" => BezelMode.SystemOnly,
                _ => BezelMode.ThemeFirst
            };
        }

        // A new source is made per click. The button was disabled above, so the UI cannot start a
        // second download over this field.
        _cts = new CancellationTokenSource();
        try
        {
            // The await resumes on the UI thread, so the controls below are set directly.
            var success = await _bezelService.DownloadAsync(_platform, _game, mode, _cts.Token);
            // False means the service found nothing or failed without throwing: the error is shown
            // and the bar hidden. True fills the bar to 100.
            if (success)
            {
                StatusText.Text = LocalizationManager.Tr("Bezels downloaded successfully.");
                ProgressBar.IsIndeterminate = false;
                ProgressBar.Value = 100;
            }
            else
            {
                StatusText.Text = string.Empty;
                ErrorText.Text = LocalizationManager.Tr("No bezels found or download failed. The Bezel Project may not have bezels for this system.");
                ErrorText.Visibility = Visibility.Visible;
                ProgressBar.Visibility = Visibility.Collapsed;
            }
        }
        catch (OperationCanceledException)
        {
            // Reached when the token cancelled by Close_Click makes the service throw.
            StatusText.Text = LocalizationManager.Tr("Download cancelled.");
            ProgressBar.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            ErrorText.Text = string.Format(LocalizationManager.Tr("Download error: {0}"), EvmeRen.Helpers.FriendlyError.For(ex));
            ErrorText.Visibility = Visibility.Visible;
            ProgressBar.Visibility = Visibility.Collapsed;
        }
        finally
        {
            DownloadBtn.IsEnabled = true;
            DownloadBtn.Content = LocalizationManager.Tr("Download");
            // Once this is disposed and nulled, a later Close_Click finds _cts null and skips
            // Cancel.
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Cancels any running download before closing. With no download in progress, _cts is null
        // and only Close runs.
        _cts?.Cancel();
        Close();
    }
}
