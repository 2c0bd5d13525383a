/*
 * Checks which BIOS files the given emulator setup has for each platform the catalog marks as
 * needing them. It also lets the user add a BIOS file or open the system folder. The constructor
 * builds a BiosCheckViewModel from services resolved through App.Services and copies the model's
 * StatusText into a label. Changing the platform, and adding a file, rerun CheckAsync and rebind
 * the list to FileStatuses. The async void handlers log exceptions as breadcrumbs instead of
 * letting them escape.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EvmeRen.ViewModels.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.Models.Retro;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs;

public partial class BiosCheckDialog : Window
{
    private readonly EmulatorConfig _emulator;
    private readonly BiosCheckViewModel _viewModel;
    private readonly RetroPlatformCatalog _catalog;
    private readonly List<RetroPlatform> _biosRequiredPlatforms;

    public BiosCheckDialog(EmulatorConfig emulator)
    {
        InitializeComponent();
        _emulator = emulator;
        // GetService may return null, so the catalog falls back to a new instance. The config
        // service has no fallback and is passed on with the null-forgiving operator.
        _catalog = App.Services.GetService<RetroPlatformCatalog>() ?? new RetroPlatformCatalog();
        var configService = App.Services.GetService<EmulatorConfigService>();
        _viewModel = new BiosCheckViewModel(configService!, _catalog);
        // The label update is marshalled through Dispatcher.Invoke so it runs on the UI thread
        // whatever thread raises the event. Only StatusText changes are copied.
        _viewModel.PropertyChanged += (_, args) =>
        {
            Dispatcher.Invoke(() =>
            {
                if (args.PropertyName == nameof(BiosCheckViewModel.StatusText))
                    StatusLabel.Text = _viewModel.StatusText;
            });
        };

        // Show platforms that require BIOS
        _biosRequiredPlatforms = _catalog.Platforms
            .Where(p => p.RequiresBios && p.BiosFiles is { Count: > 0 }).ToList();
        // The combo lists names in the same order as _biosRequiredPlatforms, so SelectedIndex
        // doubles as an index into that list. A platform appears only with RequiresBios set and at
        // least one BiosFiles entry.
        PlatformCombo.ItemsSource = _biosRequiredPlatforms.Select(p => p.Name).ToList();
        if (_biosRequiredPlatforms.Count > 0)
            PlatformCombo.SelectedIndex = 0;
    }

    private async void Platform_Changed(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // Returns on -1 or an index outside the list, for example when no platform requires
            // BIOS.
            if (PlatformCombo.SelectedIndex < 0 || PlatformCombo.SelectedIndex >= _biosRequiredPlatforms.Count) return;
            var platform = _biosRequiredPlatforms[PlatformCombo.SelectedIndex];
            await _viewModel.CheckAsync(platform, _emulator);
            // ItemsSource is reassigned after each check, so the list shows whatever collection
            // FileStatuses holds at that moment.
            BiosFileList.ItemsSource = _viewModel.FileStatuses;
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb($"BiosCheck.Platform_Changed (suppressed): {ex.Message}");
        }
    }

    private async void AddBios_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = LocalizationManager.Tr("Select BIOS File"),
                Filter = "BIOS files (*.bin;*.rom;*.bios)|*.bin;*.rom;*.bios|All files (*.*)|*.*"
            };
            if (dialog.ShowDialog() == true)
            {
                await _viewModel.AddBiosFileAsync(dialog.FileName, _emulator);
                // After the file is added, the selected platform is checked again so its list
                // reflects the new file. With no valid selection, only the add happens.
                if (PlatformCombo.SelectedIndex >= 0 && PlatformCombo.SelectedIndex < _biosRequiredPlatforms.Count)
                {
                    var platform = _biosRequiredPlatforms[PlatformCombo.SelectedIndex];
                    await _viewModel.CheckAsync(platform, _emulator);
                    BiosFileList.ItemsSource = _viewModel.FileStatuses;
                }
            }
        }
        catch (Exception ex)
        {
            EvmeRen.Helpers.CrashLogger.Breadcrumb($"AddBios_Click (suppressed): {ex.Message}");
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // An existing directory is opened through the shell with UseShellExecute. An empty or
        // missing path shows an information box instead.
        var dir = _viewModel.GetSystemDir(_emulator);
        if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
        {
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = dir, UseShellExecute = true }); }
            catch (Exception ex) { EvmeRen.Helpers.CrashLogger.Breadcrumb($"BiosCheck.OpenFolder_Click (suppressed): {ex.Message}"); }
        }
        else
        {
            DarkMessageBox.Show(LocalizationManager.Tr("System directory not found. Set up an emulator first."), LocalizationManager.Tr("BIOS Check"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Lets the title bar drag the window on a left button press.
    /// </summary>
    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
