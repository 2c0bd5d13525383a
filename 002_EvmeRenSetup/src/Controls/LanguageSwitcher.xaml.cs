using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using EvmeRenSetup.Localization;

namespace EvmeRenSetup.Controls;

/// <summary>
/// The language picker: a pill (flag + name + arrow) in the corner; clicking it opens
/// an upward-growing dropdown of all languages. Because a Popup is a separate layout layer,
/// opening it floats above the page without changing the layout of the tiles behind.
/// </summary>
public partial class LanguageSwitcher : UserControl
{
    public LanguageSwitcher()
    {
        InitializeComponent();
        LangList.ItemsSource = LanguageCatalog.All;
        UpdatePill();
        InstallerLoc.Instance.PropertyChanged += OnLocChanged;
        // The handler is detached on unload, because the singleton would otherwise keep this
        // control alive.
        Unloaded += (_, _) => InstallerLoc.Instance.PropertyChanged -= OnLocChanged;
    }

    private void OnLocChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only language changes matter here; the pill shows nothing else that depends on the
        // source.
        if (e.PropertyName != "CurrentLanguage") return;
        // Marshal onto the UI thread; swallow any late arrival during window teardown.
        try { Dispatcher.Invoke(new Action(UpdatePill)); } catch { /* shutting down */ }
    }

    private void UpdatePill()
    {
        var entry = LanguageCatalog.ForCode(InstallerLoc.Instance.CurrentLanguage);
        CurrentName.Text = entry.NativeName;
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // flags ship as loose files (Content, AlwaysCopy): no resource-name coupling
            bmp.UriSource = new Uri(entry.FlagPath, UriKind.Absolute);
            // OnLoad reads the file immediately and releases it, instead of holding it open.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            CurrentFlag.Source = bmp;
        }
        catch { /* leave the flag blank if the asset is missing */ }
    }

    // close the popup when clicking the pill itself first (so toggle works correctly)
    private void Pill_PreviewDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        => e.Handled = true;   // consumed: prevents the outside-click-close race

    private void Pill_Click(object sender, RoutedEventArgs e) => DropPopup.IsOpen = !DropPopup.IsOpen;

    private void Item_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is LanguageEntry lang)
        {
            // The pill is also updated directly, in case no change notification arrives, for
            // example when the same language is picked again.
            InstallerLoc.Instance.SetLanguage(lang.Code);
            DropPopup.IsOpen = false;
            UpdatePill();
        }
    }
}
