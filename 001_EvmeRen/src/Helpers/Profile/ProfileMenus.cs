/*
 * Small factories for the context menus used by profile views. They build plain items, check items
 * and radio-style choices whose headers pair a glyph with localized text. Sep gives a separator
 * styled from the application's CtxSep resource when that resource exists, and Show opens a menu
 * at the mouse. AccentChoices returns a fixed list of named accent colors.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Helpers.Profile;

public static class ProfileMenus
{
    public static ContextMenu New() => new ContextMenu();

    public static MenuItem Item(string glyph, string english, Action onClick)
    {
        var item = new MenuItem { Header = glyph + "  " + LocalizationManager.Tr(english) };
        item.Click += (_, _) => onClick();
        return item;
    }

    public static MenuItem Check(string english, bool isOn, Action<bool> onToggle)
    {
        // The on/off state is fixed in the header when the item is built, and a click passes the
        // opposite of that captured value. A menu must therefore be rebuilt to show the new state.
        var item = new MenuItem { Header = (isOn ? "☑" : "☐") + "  " + LocalizationManager.Tr(english) };
        item.Click += (_, _) => onToggle(!isOn);
        return item;
    }

    public static MenuItem Choice(string english, bool isCurrent, Action onPick)
    {
        var item = new MenuItem { Header = (isCurrent ? "◉" : "○") + "  " + LocalizationManager.Tr(english) };
        item.Click += (_, _) => onPick();
        return item;
    }

    public static MenuItem Sub(string glyph, string english) =>
        new MenuItem { Header = glyph + "  " + LocalizationManager.Tr(english) };

    public static Separator Sep()
    {
        var s = new Separator();

        // Without a CtxSep style the separator keeps its default look.
        if (System.Windows.Application.Current?.TryFindResource("CtxSep") is Style style)
            s.Style = style;
        return s;
    }

    public static void Show(ContextMenu menu, UIElement target)
    {
        menu.PlacementTarget = target;
        // MousePoint places the menu at the cursor rather than relative to the target's bounds.
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint; 
        menu.IsOpen = true;
    }

    /// <summary>
    /// A new array is built on every call, so a caller can change its copy without affecting
    /// others.
    /// </summary>
    public static (string name, Color color)[] AccentChoices() => new[]
    {
        ("TEAL",    Color.FromRgb(0x2E, 0xC4, 0xB6)),
        ("GREEN",   Color.FromRgb(0x00, 0xC8, 0x53)),
        ("GOLD",    Color.FromRgb(0xE6, 0xA8, 0x1E)),
        ("ORANGE",  Color.FromRgb(0xF2, 0x71, 0x1C)),
        ("RED",     Color.FromRgb(0xE5, 0x48, 0x4D)),
        ("PINK",    Color.FromRgb(0xFF, 0x5D, 0xA2)),
        ("PURPLE",  Color.FromRgb(0x9B, 0x5D, 0xE5)),
        ("BLUE",    Color.FromRgb(0x3D, 0x8B, 0xFD)),
        ("SILVER",  Color.FromRgb(0xD6, 0xDD, 0xE4)),
    };
}
