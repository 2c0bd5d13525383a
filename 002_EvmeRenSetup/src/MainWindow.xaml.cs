/*
 * Hosts the install wizard: a WizardViewModel moves between steps and this window swaps the
 * matching page into PageHost whenever the model raises StepChanged. Pages are built on first use
 * and cached, so each keeps its state when the user goes back. Closing depends on the step:
 * blocked while installing, immediate when finished or failed, and confirmed by a dialog
 * otherwise.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvmeRenSetup.Localization;
using EvmeRenSetup.Services;
using EvmeRenSetup.ViewModels;
using EvmeRenSetup.Views;
using EvmeRenSetup.Views.Pages;

namespace EvmeRenSetup;

public partial class MainWindow : Window
{
    private readonly WizardViewModel _vm = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        VersionText.Text = "v" + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0");

        // Only step changes raised by the model animate; the first page is shown directly.
        _vm.StepChanged += (_, step) => ShowPage(step, animate: true);
        ShowPage(WizardStep.Welcome, animate: false);
        _vm.BeginUpdateCheck();
    }

    /// <summary>
    /// Progress and Finish share one cached ProgressPage, so moving from Progress to Finish leaves
    /// the same control in PageHost and ShowPage returns before animating.
    /// </summary>
    private UserControl PageFor(WizardStep step) => step switch
    {
        WizardStep.Welcome => _welcome ??= new WelcomePage(),
        WizardStep.License => _license ??= new LicensePage(),
        WizardStep.Options => _options ??= new OptionsPage(),
        WizardStep.Progress => _progress ??= new ProgressPage(),
        WizardStep.Finish => _progress ??= new ProgressPage(),
        _ => _welcome ??= new WelcomePage()
    };

    private WelcomePage? _welcome;
    private LicensePage? _license;
    private OptionsPage? _options;
    private ProgressPage? _progress;

    private void ShowPage(WizardStep step, bool animate)
    {
        var page = PageFor(step);
        // DataContext is assigned before the same-page check so it is set even when no swap
        // happens.
        page.DataContext = _vm;
        if (PageHost.Content == page) return;
        PageHost.Content = page;

        if (!animate) return;
        // The new page fades in over 280 ms while sliding up 18 pixels over 320 ms with an
        // ease-out curve.
        page.Opacity = 0;
        var slide = new TranslateTransform(0, 18);
        page.RenderTransform = slide;
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        page.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(280)));
        slide.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(18, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });
    }

    private void Chrome_DragMove(object sender, MouseButtonEventArgs e)
    {
        // Dragging starts only on a press, and any exception DragMove throws is swallowed.
        if (e.ButtonState == MouseButtonState.Pressed)
            try { DragMove(); } catch { }
    }

    private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://www.savetool.example", UseShellExecute = true }); }
        catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => ConfirmClose();

    private void Cancel_Click(object sender, RoutedEventArgs e) => ConfirmClose();

    private void ConfirmClose()
    {
        // While the install runs and has not failed, both the close and cancel buttons do nothing.
        if (_vm.Step == WizardStep.Progress && !_vm.InstallFailed)
            return; // cannot cancel mid-copy

        if (_vm.Step == WizardStep.Finish || _vm.InstallFailed)
        {
            Close();
            return;
        }

        var dlg = new ConfirmDialog(
            InstallerLoc.T("Cancel_Title"),
            InstallerLoc.T("Cancel_Body"),
            InstallerLoc.T("Cancel_Yes"),
            InstallerLoc.T("Cancel_No")) { Owner = this };

        // Only a true result from the confirm button closes the wizard; any other result keeps it
        // open.
        if (dlg.ShowDialog() == true)
            Close();
    }

    private void Back_Click(object sender, RoutedEventArgs e) => _vm.Back();

    private void Next_Click(object sender, RoutedEventArgs e) => _vm.Next();

    private async void Install_Click(object sender, RoutedEventArgs e) => await _vm.RunInstallAsync();

    private void Finish_Click(object sender, RoutedEventArgs e)
    {
        if (_vm.LaunchOnFinish)
            _vm.LaunchInstalledApp();
        Close();
    }
}
