using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;

namespace EvmeRen.Views.Dialogs;

/// <summary>
/// Asks for the emulator executable that should run a game's console when none is set up.
/// ResultEmulator is the entry built for the chosen executable, or null when cancelled.
/// </summary>
public class EmulatorBrowseDialog : Window
{
    private readonly RetroGame _game;
    private readonly RetroPlatform _platform;

    public EmulatorConfig? ResultEmulator { get; private set; }

    public EmulatorBrowseDialog(RetroGame game, RetroPlatform? platform)
    {
        _game = game;
        _platform = platform ?? new RetroPlatform { Id = game.PlatformId, Name = game.PlatformId };
        Title = LocalizationManager.Tr("Choose Emulator");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Owner = Application.Current?.MainWindow;

        var browse = new Button { Content = LocalizationManager.Tr("Browse..."), Padding = new Thickness(16, 4, 16, 4), Margin = new Thickness(0, 0, 8, 0) };
        browse.Click += Browse_Click;
        var cancel = new Button { Content = LocalizationManager.Tr("Cancel"), Padding = new Thickness(16, 4, 16, 4), IsCancel = true };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        buttons.Children.Add(browse);
        buttons.Children.Add(cancel);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Text = string.Format(LocalizationManager.Tr("No emulator is set up for {0}. Choose the emulator program that should run \"{1}\" (RetroArch or a standalone emulator)."), _platform.Name, game.Title),
        });
        panel.Children.Add(buttons);
        Content = panel;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = string.Format(LocalizationManager.Tr("Select the emulator for {0}"), _platform.Name),
            Filter = "Executables (*.exe)|*.exe|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true) return;
        var existing = App.Services.GetService<IRomLibraryService>()?.Emulators ?? Array.Empty<EmulatorConfig>();
        ResultEmulator = ChangeEmulatorViewModel.BuildForExecutable(dialog.FileName, _platform, existing);
        DialogResult = true;
    }
}
