/*
 * Holds the state for the Profile settings theme picker: the equipped theme key, accent and
 * display name, the owned themes, a status message, and open, close and equip commands. The
 * properties have private setters and defaults, so the picker binds to empty values until a theme
 * is loaded.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using EvmeRen.Commands;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using EvmeRen.Services.Server;
using EvmeRen.Helpers.Imaging;
using EvmeRen.Services.Career;
using EvmeRen.Services.Retro;
using EvmeRen.Services.Server;

namespace EvmeRen.ViewModels.Pages
{
    public sealed partial class CareerProfilePageViewModel
    {
        // ------------------------------------------------------------
        // Profile → Settings → Theme picker
        // Mirrors the Emblem picker but lists Themes the user owns.
        // ------------------------------------------------------------

        public string EquippedThemeKey { get; private set; } = "";

        /// <summary>
        /// Defaults to #00C853, the same green as the default hero accent of RGB 0, 200, 83.
        /// </summary>
        public string EquippedThemeAccent { get; private set; } = "#00C853";

        public string EquippedThemeDisplay { get; private set; } = "";

        public ObservableCollection<ThemePickerItem> ProfileThemes { get; } = new();

        /// <summary>
        /// Starts empty, so no picker message shows at first.
        /// </summary>
        private string _themePickerStatus = "";

        /// <summary>
        /// Declared null! so the non-null property type compiles before the private setter assigns
        /// a command.
        /// </summary>
        public ICommand OpenThemePickerCommand { get; private set; } = null!;

        public ICommand CloseThemePickerCommand { get; private set; } = null!;

        public ICommand EquipThemeCommand { get; private set; } = null!;
    }
}
