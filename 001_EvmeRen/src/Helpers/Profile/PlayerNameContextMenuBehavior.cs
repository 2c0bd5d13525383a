/*
 * Gives an element whose data context has a non-blank string PublicId a one-item context menu that
 * opens that player's profile through ProfileOpener. Attach=true hooks DataContextChanged and
 * builds the menu at once, while Attach=false unhooks it and drops the menu. Every data-context
 * change rebuilds the menu from scratch, or removes it when no id is found. ReturnPage names the
 * page the profile view goes back to, and it defaults to "Rankings".
 */
using System.Windows;
using System.Windows.Controls;
namespace EvmeRen.Helpers.Profile;

public static class PlayerNameContextMenuBehavior
{
    public static readonly DependencyProperty AttachProperty =
        DependencyProperty.RegisterAttached(
            "Attach",
            typeof(bool),
            typeof(PlayerNameContextMenuBehavior),
            new PropertyMetadata(false, OnAttachChanged));

    public static readonly DependencyProperty ReturnPageProperty =
        DependencyProperty.RegisterAttached(
            "ReturnPage",
            typeof(string),
            typeof(PlayerNameContextMenuBehavior),
            new PropertyMetadata("Rankings"));

    public static void SetAttach(DependencyObject element, bool value) => element.SetValue(AttachProperty, value);
    public static bool GetAttach(DependencyObject element) => (bool)element.GetValue(AttachProperty);

    public static void SetReturnPage(DependencyObject element, string value) => element.SetValue(ReturnPageProperty, value);
    public static string GetReturnPage(DependencyObject element) => (string)element.GetValue(ReturnPageProperty);

    private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;

        if (e.NewValue is true)
        {
            fe.DataContextChanged += OnDataContextChanged;
            Apply(fe);
        }
        else
        {
            fe.DataContextChanged -= OnDataContextChanged;
            // Clears whatever context menu the element has, including one not built by this
            // behavior.
            fe.ContextMenu = null;
        }
    }

    private static void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
 
        if (sender is FrameworkElement fe) Apply(fe);
    }

    private static void Apply(FrameworkElement fe)
    {
        var publicId = PublicIdOf(fe.DataContext);
        if (string.IsNullOrWhiteSpace(publicId))
        {
            // With the menu removed, a right-click on a name without a profile shows nothing.
            fe.ContextMenu = null; 
            return;
        }
        // ReturnPage is read only when the menu is built, so changing it later has no effect until
        // the next data-context change.
        var returnPage = GetReturnPage(fe);
        // An explicitly empty or blank ReturnPage falls back to the same default as the property
        // metadata.
        if (string.IsNullOrWhiteSpace(returnPage)) returnPage = "Rankings";
        var menu = new ContextMenu();
        var item = new MenuItem { Header = "👤   " + EvmeRen.Helpers.Localization.LocalizationManager.Tr("View profile") };
        // The lambda captures publicId and returnPage, fixing both values for the life of this
        // menu.
        item.Click += (_, _) => ProfileOpener.Open(publicId, returnPage);
        menu.Items.Add(item);
        fe.ContextMenu = menu;
    }

    private static string? PublicIdOf(object? dataContext)
    {
        if (dataContext is null) return null;
        try
        {
            var prop = dataContext.GetType().GetProperty("PublicId");
            if (prop is null || prop.PropertyType != typeof(string)) return null;
            return prop.GetValue(dataContext) as string;
        }
        catch
        {
            return null;
        }
    }
}
