/*
 * Shows or hides UI elements according to the visibility setting of a named profile field in
 * PublicProfileCustomization.Current. Watch runs the caller's apply action on each Loaded, and
 * again whenever the settings raise a FieldRevision change while the owner is loaded. It
 * unsubscribes on Unloaded, so the shared settings object stops calling into an unloaded view.
 */
using System;
using System.ComponentModel;
using System.Windows;
using EvmeRen.Models.Profile;
namespace EvmeRen.Helpers.Profile;

public static class ProfileFields
{
    public static void Apply(string key, params UIElement?[] elements)
    {
        var visibility = PublicProfileCustomization.Current.IsFieldVisible(key)
            ? Visibility.Visible
            : Visibility.Collapsed;

        foreach (var element in elements)
        {
            // Null entries are skipped, so callers can pass optional elements.
            if (element != null) element.Visibility = visibility;
        }
    }

    public static void Watch(FrameworkElement owner, Action apply)
    {
        if (owner == null || apply == null) return;

        PropertyChangedEventHandler handler = (_, e) =>
        {
            if (e.PropertyName == "FieldRevision") apply();
        };

        owner.Loaded += (_, _) =>
        {
            PublicProfileCustomization.Current.PropertyChanged += handler;
            apply();
        };

        owner.Unloaded += (_, _) =>
            PublicProfileCustomization.Current.PropertyChanged -= handler;
    }
}
