/*
 * Holds the fixed list of commands that can appear in the palette or be bound to shortcuts. Each
 * entry is an `AppCommandDescriptor` with a string id, a resource key for its display name, a
 * category and a default key chord. The list is built once in a static initializer and exposed
 * read-only through `All`. `ById` finds an entry by its id.
 */
using System.Collections.Generic;
using System.Windows.Input;
using EvmeRen.Models.Input;

namespace EvmeRen.Services.Core
{
    /// <summary>Static catalogue of palette / shortcut-eligible commands.</summary>
    public static class CommandRegistry
    {
        /// <summary>
        /// This is expression-bodied, so `_all` is read on each access, after the static
        /// initializer has run, even though the field is declared below. Callers get the list in
        /// declaration order.
        /// </summary>
        public static IReadOnlyList<AppCommandDescriptor> All => _all;

        /// <summary>
        /// Ids must be unique, because `ById` returns the first match. The navigation entries bind
        /// Ctrl+1 through Ctrl+9 and then Ctrl+0 to ten pages, and use Ctrl+Shift with a letter for
        /// four more. Ctrl+F (`search.focus`) and Ctrl+Shift+F (`nav.friends`) use the same key and
        /// differ only by Shift, so changing either default can make them collide. Only some
        /// entries set `RequiresPowerUser` explicitly; the rest keep whatever default the
        /// descriptor type gives.
        /// </summary>
        private static readonly IReadOnlyList<AppCommandDescriptor> _all = new List<AppCommandDescriptor>
        {
            // Navigation
            new AppCommandDescriptor { Id = "nav.home",         NameKey = "Cmd_Nav_Home",        Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.D1 },
            new AppCommandDescriptor { Id = "nav.pcgames",      NameKey = "Cmd_Nav_PCGames",     Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.D2 },
            new AppCommandDescriptor { Id = "nav.retro",        NameKey = "Cmd_Nav_Retro",       Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.D3 },
            new AppCommandDescriptor { Id = "nav.career",       NameKey = "Cmd_Nav_Career",      Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.D4 },
            new AppCommandDescriptor { Id = "nav.rankings",     NameKey = "Cmd_Nav_Rankings",    Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.D5 },
            new AppCommandDescriptor { Id = "nav.store",        NameKey = "Cmd_Nav_Store",       Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.D6 },
            new AppCommandDescriptor { Id = "nav.backlog",      NameKey = "Cmd_Nav_Backlog",     Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.D7 },
            new AppCommandDescriptor { Id = "nav.completed",    NameKey = "Cmd_Nav_Completed",   Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.D8 },
            new AppCommandDescriptor { Id = "nav.history",      NameKey = "Cmd_Nav_History",     Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.D9 },
            new AppCommandDescriptor { Id = "nav.journal",      NameKey = "Cmd_Nav_Journal",     Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.D0 },
            new AppCommandDescriptor { Id = "nav.friends",      NameKey = "Cmd_Nav_Friends",     Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control | ModifierKeys.Shift, DefaultKey = Key.F },
            new AppCommandDescriptor { Id = "nav.spotlight",    NameKey = "Cmd_Nav_Spotlight",   Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control | ModifierKeys.Shift, DefaultKey = Key.S },
            new AppCommandDescriptor { Id = "nav.pulse",        NameKey = "Cmd_Nav_Pulse",       Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control | ModifierKeys.Shift, DefaultKey = Key.P },
            new AppCommandDescriptor { Id = "nav.speedrun",    NameKey = "Cmd_Nav_Speedrun",    Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control | ModifierKeys.Shift, DefaultKey = Key.R },
            new AppCommandDescriptor { Id = "nav.settings",     NameKey = "Cmd_Nav_Settings",    Category = AppCommandCategory.Navigation, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.OemComma, RequiresPowerUser = false },

            // Window
            new AppCommandDescriptor { Id = "window.fullscreen", NameKey = "Cmd_Window_Fullscreen", Category = AppCommandCategory.Window, DefaultModifiers = ModifierKeys.None, DefaultKey = Key.F11, RequiresPowerUser = false },
            new AppCommandDescriptor { Id = "window.help",       NameKey = "Cmd_Window_Help",       Category = AppCommandCategory.Window, DefaultModifiers = ModifierKeys.None, DefaultKey = Key.F1,  RequiresPowerUser = false },
            new AppCommandDescriptor { Id = "window.palette",    NameKey = "Cmd_Window_Palette",    Category = AppCommandCategory.Window, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.K },
            new AppCommandDescriptor { Id = "window.cheatsheet", NameKey = "Cmd_Window_Cheatsheet", Category = AppCommandCategory.Window, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.Oem2, RequiresPowerUser = false },

            // Search
            new AppCommandDescriptor { Id = "search.focus", NameKey = "Cmd_Search_Focus", Category = AppCommandCategory.Search, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.F, RequiresPowerUser = false },

            // Bulk
            new AppCommandDescriptor { Id = "bulk.toggle", NameKey = "Cmd_Bulk_Toggle", Category = AppCommandCategory.Bulk, DefaultModifiers = ModifierKeys.Control, DefaultKey = Key.B, RequiresPowerUser = false },
        };

        /// <summary>
        /// Does a linear scan, which is fine for a list of about twenty entries. The string
        /// comparison is ordinal and case-sensitive, so "Nav.Home" does not match "nav.home".
        /// </summary>
        public static AppCommandDescriptor ById(string id)
        {
            // A null or empty id returns null without scanning.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var d in _all) if (d.Id == id) return d;
            // An unknown id also returns null, so callers must handle null in both cases.
            return null;
        }
    }
}
