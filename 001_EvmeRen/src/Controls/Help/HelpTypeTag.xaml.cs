/*
 * Shows the localized label for a help article type. The label is refreshed on construction, on
 * load, when Type changes, and when the localization manager reports a change to its indexer or
 * current language. The subscription is made on Loaded and removed on Unloaded, so a tag off the
 * visual tree stops receiving updates from the singleton.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Helpers.Help;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Help;
namespace EvmeRen.Controls.Help;
public partial class HelpTypeTag : UserControl {
    public static readonly DependencyProperty TypeProperty = DependencyProperty.Register(nameof(Type), typeof(HelpArticleType), typeof(HelpTypeTag), new FrameworkPropertyMetadata(HelpArticleType.Guide, OnTypeChanged));
    public HelpArticleType Type {
        get => (HelpArticleType)GetValue(TypeProperty);
        set => SetValue(TypeProperty, value);
    }
    public HelpTypeTag() {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        UpdateLabel();
    }
    private static void OnTypeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
        if (d is HelpTypeTag t)
            t.UpdateLabel();
    }
    private void OnLoaded(object sender, RoutedEventArgs e) {
        try {
            LocalizationManager.Instance.PropertyChanged += OnLanguageChanged;
        } catch {
        }
        UpdateLabel();
    }
    private void OnUnloaded(object sender, RoutedEventArgs e) {
        try {
            LocalizationManager.Instance.PropertyChanged -= OnLanguageChanged;
        } catch {
        }
    }
    private void OnLanguageChanged(object sender, PropertyChangedEventArgs e) {
        // "Item[]" is the property name raised for indexer changes, which WPF bindings to indexed
        // strings listen for.
        if (e.PropertyName == "Item[]" || e.PropertyName == "CurrentLanguage")
            UpdateLabel();
    }
    private void UpdateLabel() {
        // Guards against the callback firing before the named element exists.
        if (LabelText != null)
            LabelText.Text = HelpArticleTypeToLabelConverter.Label(Type);
    }
}
