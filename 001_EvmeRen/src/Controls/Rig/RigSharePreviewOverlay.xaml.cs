using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Controls.Rig;

/// <summary>
/// Shows the rendered PC card before it is copied. Copy raises <see cref="CopyRequested"/> (the
/// owner copies and saves the card, then hides the preview); closing, by the button, Escape or a
/// click outside the card, raises <see cref="Closed"/>.
/// </summary>
public partial class RigSharePreviewOverlay : UserControl
{
    public event EventHandler? CopyRequested;
    public event EventHandler? Closed;

    public RigSharePreviewOverlay()
    {
        InitializeComponent();
        Focusable = true;
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; Hide(); } };
        LocalizationRefresh.OnLanguageChanged(this, ApplyLabels);
        ApplyLabels();
    }

    private void ApplyLabels()
    {
        CloseButton.Content = LocalizationManager.Tr("Close");
        CopyButton.Content = LocalizationManager.Tr("Copy card");
    }

    /// <summary>Shows the card image; focus moves back to <paramref name="anchor"/> when the preview closes.</summary>
    public void ShowForElement(FrameworkElement? anchor, ImageSource? image)
    {
        _anchor = anchor;
        PreviewImage.Source = image;
        Visibility = Visibility.Visible;
        Focus();
    }

    private FrameworkElement? _anchor;

    public void Hide()
    {
        if (Visibility != Visibility.Visible) return;
        Visibility = Visibility.Collapsed;
        PreviewImage.Source = null;
        try { _anchor?.Focus(); } catch { }
        Closed?.Invoke(this, EventArgs.Empty);
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e) => CopyRequested?.Invoke(this, EventArgs.Empty);

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Hide();

    private void Scrim_MouseDown(object sender, MouseButtonEventArgs e) => Hide();

    // Clicks on the card itself must not reach the scrim.
    private void Card_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;
}
