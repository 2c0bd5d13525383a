using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;
using EvmeRen.ViewModels.Retro;

namespace EvmeRen.Views.Windows;

/// <summary>
/// The emulator manager: the emulators of the library, the portable RetroArch setup with its
/// progress, and the actions on the selected emulator (make default, remove, check BIOS), plus the
/// controllers found.
/// </summary>
public class EmulatorManagerWindow : Window
{
    private readonly EmulatorManagerViewModel? _vm;

    public EmulatorManagerWindow()
    {
        Title = LocalizationManager.Tr("Emulator Manager");
        Width = 640;
        Height = 480;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var config = App.Services.GetService<IEmulatorConfigService>() as EmulatorConfigService;
        var installer = App.Services.GetService<IRetroArchInstaller>();
        var retroArchConfig = App.Services.GetService<IRetroArchConfigService>();
        var controllers = App.Services.GetService<IControllerStatusService>();
        var catalog = App.Services.GetService<RetroPlatformCatalog>();
        if (config == null || installer == null || retroArchConfig == null || controllers == null || catalog == null)
        {
            Content = new TextBlock { Text = LocalizationManager.Tr("The emulator services are not available."), Margin = new Thickness(16) };
            return;
        }
        _vm = new EmulatorManagerViewModel(config, installer, retroArchConfig, controllers, catalog);
        DataContext = _vm;

        var list = new ListBox { DisplayMemberPath = nameof(EmulatorConfig.Name) };
        list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(EmulatorManagerViewModel.Emulators)));
        list.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding(nameof(EmulatorManagerViewModel.SelectedEmulator)) { Mode = BindingMode.TwoWay });
        var pads = new ItemsControl { Margin = new Thickness(0, 8, 0, 0) };
        pads.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(EmulatorManagerViewModel.DetectedControllers)));
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        status.SetBinding(TextBlock.TextProperty, new Binding(nameof(EmulatorManagerViewModel.InstallStatus)));
        var progress = new ProgressBar { Height = 6, Maximum = 100, Margin = new Thickness(0, 4, 0, 0) };
        progress.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new Binding(nameof(EmulatorManagerViewModel.InstallProgress)));

        // The selected RetroArch's core for each platform; a missing core has a download button.
        var cores = new ItemsControl { ItemTemplate = CoreRowTemplate() };
        cores.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(EmulatorManagerViewModel.PlatformCoreMap)));
        var coreMap = new ScrollViewer { Content = cores, Width = 280, Margin = new Thickness(8, 0, 0, 0), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        coreMap.SetBinding(VisibilityProperty, new Binding(nameof(EmulatorManagerViewModel.IsRetroArchSelected)) { Converter = new BooleanToVisibilityConverter() });

        var buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(Action("Set Up RetroArch", () => _vm.SetupRetroArchAsync()));
        buttons.Children.Add(Action("Make Default", () => _vm.SelectedEmulator is { } e ? _vm.SetDefaultAsync(e) : Task.CompletedTask));
        buttons.Children.Add(Action("Remove", () => _vm.SelectedEmulator is { } e ? _vm.DeleteEmulatorAsync(e.Id) : Task.CompletedTask));
        buttons.Children.Add(Action("Check BIOS", () =>
        {
            if (_vm.SelectedEmulator is { } e) new EvmeRen.Views.Dialogs.BiosCheckDialog(e) { Owner = this }.ShowDialog();
            return Task.CompletedTask;
        }));
        buttons.Children.Add(Action("Update Controller Profiles", () => _vm.UpdateControllerProfilesAsync()));
        buttons.Children.Add(Action("Refresh Controllers", () => { _vm.RefreshControllers(); return Task.CompletedTask; }));

        var panel = new DockPanel { Margin = new Thickness(16) };
        var bottom = new StackPanel();
        bottom.Children.Add(status);
        bottom.Children.Add(progress);
        bottom.Children.Add(buttons);
        bottom.Children.Add(pads);
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(bottom);
        DockPanel.SetDock(coreMap, Dock.Right);
        panel.Children.Add(coreMap);
        panel.Children.Add(list);
        Content = panel;
        Loaded += async (_, _) =>
        {
            try { await _vm.LoadAsync(); }
            catch (Exception ex) { Helpers.CrashLogger.Breadcrumb("EmulatorManagerWindow.Load (suppressed): " + ex.Message); }
        };
    }

    /// <summary>
    /// A row of the core map: platform and core name, then Installed, or a button that downloads
    /// the missing core.
    /// </summary>
    private DataTemplate CoreRowTemplate()
    {
        var row = new FrameworkElementFactory(typeof(DockPanel));
        row.SetValue(MarginProperty, new Thickness(0, 0, 0, 4));
        var installed = new FrameworkElementFactory(typeof(TextBlock));
        installed.SetValue(DockPanel.DockProperty, Dock.Right);
        installed.SetValue(TextBlock.TextProperty, LocalizationManager.Tr("Installed"));
        installed.SetBinding(VisibilityProperty, new Binding(nameof(PlatformCoreMapItem.IsInstalled)) { Converter = new BooleanToVisibilityConverter() });
        var download = new FrameworkElementFactory(typeof(Button));
        download.SetValue(DockPanel.DockProperty, Dock.Right);
        download.SetValue(ContentProperty, LocalizationManager.Tr("Download Core"));
        download.SetValue(PaddingProperty, new Thickness(8, 2, 8, 2));
        download.SetBinding(VisibilityProperty, new Binding(nameof(PlatformCoreMapItem.IsInstalled)) { Converter = EvmeRen.ViewModels.Pages.BoolToVisibilityInverseConverter.Instance });
        download.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(DownloadCore_Click));
        var names = new FrameworkElementFactory(typeof(StackPanel));
        var platform = new FrameworkElementFactory(typeof(TextBlock));
        platform.SetBinding(TextBlock.TextProperty, new Binding(nameof(PlatformCoreMapItem.PlatformName)));
        var core = new FrameworkElementFactory(typeof(TextBlock));
        core.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.Gray);
        core.SetBinding(TextBlock.TextProperty, new Binding(nameof(PlatformCoreMapItem.CoreDisplayName)));
        names.AppendChild(platform);
        names.AppendChild(core);
        row.AppendChild(installed);
        row.AppendChild(download);
        row.AppendChild(names);
        return new DataTemplate { VisualTree = row };
    }

    private async void DownloadCore_Click(object sender, RoutedEventArgs e)
    {
        if (_vm == null || (sender as FrameworkElement)?.DataContext is not PlatformCoreMapItem item) return;
        try { await _vm.EnsureCoreForPlatformAsync(item.PlatformId); }
        catch (Exception ex) { Helpers.CrashLogger.Breadcrumb("EmulatorManagerWindow.DownloadCore (suppressed): " + ex.Message); }
    }

    private static Button Action(string label, Func<Task> run)
    {
        var button = new Button { Content = LocalizationManager.Tr(label), Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 8) };
        button.Click += async (_, _) =>
        {
            try { await run(); }
            catch (Exception ex) { Helpers.CrashLogger.Breadcrumb($"EmulatorManagerWindow.{label} (suppressed): " + ex.Message); }
        };
        return button;
    }
}
