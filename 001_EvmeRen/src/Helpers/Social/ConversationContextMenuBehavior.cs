using System.Windows;
using System.Windows.Controls;
using EvmeRen.ViewModels.Social;
using FriendListItemKind = EvmeRen.ViewModels.Social.FriendListItemViewModel.RowKind;

namespace EvmeRen.Helpers.Social;

/// <summary>
/// Attached behaviour that builds a per-row <see cref="ContextMenu"/> for a
/// Conversations list item.
///
/// The menu is rebuilt when the behaviour is attached, whenever the row's
/// data context changes (recycling) and on every open, so it always shows the
/// *current* row and the current Pin/Mute state, never a stale snapshot.
/// Rows that are not conversations with a public id get no menu.
/// </summary>
public static class ConversationContextMenuBehavior
{
    public static readonly DependencyProperty AttachProperty =
        DependencyProperty.RegisterAttached(
            "Attach", typeof(bool), typeof(ConversationContextMenuBehavior),
            new PropertyMetadata(false, OnAttachChanged));

    public static void SetAttach(DependencyObject element, bool value) => element.SetValue(AttachProperty, value);
    public static bool GetAttach(DependencyObject element) => (bool)element.GetValue(AttachProperty);

    private static void OnAttachChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement fe) return;
        if (e.NewValue is bool b && b)
        {
            // The subscriptions are not guarded, so setting the property true twice would attach
            // the handlers twice.
            fe.DataContextChanged += OnDataContextChanged;
            fe.ContextMenuOpening += OnContextMenuOpening;
            // Apply immediately so a row that's already bound when the
            // attached property flips on still gets a working menu.
            Apply(fe);
        }
        else
        {
            fe.DataContextChanged -= OnDataContextChanged;
            fe.ContextMenuOpening -= OnContextMenuOpening;
            // Clearing the menu on detach also removes any menu set elsewhere on the element.
            fe.ContextMenu = null;
        }
    }

    private static void OnDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is FrameworkElement fe) Apply(fe);
    }

    private static void OnContextMenuOpening(object? sender, ContextMenuEventArgs e)
    {
        // Rebuilding in ContextMenuOpening means the menu shown is built from the row at the
        // moment of the right-click.
        if (sender is FrameworkElement fe) Apply(fe);
    }

    private static void Apply(FrameworkElement fe)
    {
        // Only conversation rows with a non-empty public id get a menu; a null PublicId fails the
        // pattern.
        if (fe.DataContext is FriendListItemViewModel { Kind: FriendListItemKind.Conversation, PublicId.Length: > 0 } row)
            fe.ContextMenu = ConversationContextMenuBuilder.Build(row);
        else
            fe.ContextMenu = null;
    }
}
