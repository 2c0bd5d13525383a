/*
 * Asks how a game should be uninstalled and reports the answer in Result as an UninstallChoice,
 * not through DialogResult. Each button sets Result before closing, and closing any other way
 * leaves the default Cancel. When no game name is given, a localized placeholder is shown and
 * re-translated on language change. Window_Closed then clears texts, the shadow effect and the
 * content.
 */
using System;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Views.Dialogs;

public partial class UninstallChoiceDialog : Window
{
    private bool _isDisposed;
    /// <summary>
    /// Records whether the placeholder is shown, so a language change re-translates only the
    /// placeholder and never overwrites a real game name.
    /// </summary>
    private readonly bool _usedFallbackName;
    public EvmeRen.Models.Platform.UninstallChoice Result { get; private set; } = EvmeRen.Models.Platform.UninstallChoice.Cancel;

    public UninstallChoiceDialog(string gameName)
    {
        InitializeComponent();
        _usedFallbackName = string.IsNullOrWhiteSpace(gameName);
        GameNameText.Text = _usedFallbackName ? LocalizationManager.Tr("This game") : gameName;

        // Only own the main window when it is loaded and visible.
        try
        {
            var mainWnd = Application.Current?.MainWindow;
            if (mainWnd != null && !ReferenceEquals(mainWnd, this)
                && mainWnd.IsLoaded && mainWnd.IsVisible)
            {
                Owner = mainWnd;
            }
        }
        catch { }
        // Hands this window and RepaintFallbackName to LocalizationRefresh so the placeholder can
        // follow the current language.
        LocalizationRefresh.OnLanguageChanged(this, RepaintFallbackName);
    }

    private void RepaintFallbackName()
    {
        if (_usedFallbackName) GameNameText.Text = LocalizationManager.Tr("This game");
    }

    private void DeleteFiles_Click(object sender, RoutedEventArgs e)
    {
        Result = EvmeRen.Models.Platform.UninstallChoice.DeleteFiles;
        Close();
    }

    private void JustUninstall_Click(object sender, RoutedEventArgs e)
    {
        Result = EvmeRen.Models.Platform.UninstallChoice.JustUninstall;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Result = EvmeRen.Models.Platform.UninstallChoice.Cancel;
        Close();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        Dispose();
    }

    private void Dispose()
    {
        // The flag makes every call after the first do nothing.
        if (_isDisposed) return;
        _isDisposed = true;
        if (TitleText != null) TitleText.Text = null;
        if (GameNameText != null) GameNameText.Text = null;
        if (MessageText != null) MessageText.Text = null;
        if (GradientBorder != null)
        {
            var parent = GradientBorder.Parent as FrameworkElement;
            // Only a drop shadow on a Border that directly contains GradientBorder is removed;
            // other parents and other effects are left alone.
            if (parent is System.Windows.Controls.Border parentBorder && parentBorder.Effect is System.Windows.Media.Effects.DropShadowEffect)
                parentBorder.Effect = null;
            GradientBorder.BorderBrush = null;
        }
        Content = null;
    }
}
