using System;
using System.Windows;
using System.Windows.Input;

namespace EvmeRen.Helpers;

/// <summary>
/// Click handling for elements that have no Click event (cards built in code): the action runs
/// when the left button is pressed and released on the same element, so a press that ends
/// elsewhere, such as a drag or scroll, does not open anything.
/// </summary>
public static class ClickGuard
{
    public static void OnClick(UIElement element, Action action)
    {
        if (element == null || action == null) return;
        bool pressed = false;
        element.MouseLeftButtonDown += (_, e) => { pressed = true; };
        element.MouseLeave += (_, _) => pressed = false;
        element.MouseLeftButtonUp += (_, e) =>
        {
            if (!pressed) return;
            pressed = false;
            e.Handled = true;
            action();
        };
    }
}
