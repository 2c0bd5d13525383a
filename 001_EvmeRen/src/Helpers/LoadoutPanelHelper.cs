using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using EvmeRen.Services.Career;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The detail panel's loadout flyout: shows the kept launch arguments and notes of a game and
    /// saves the edited ones through LoadoutService.
    /// </summary>
    public static class LoadoutPanelHelper
    {
        private static LoadoutService Service =>
            (App.Services?.GetService(typeof(LoadoutService)) as LoadoutService) ?? new LoadoutService();

        /// <summary>
        /// Closes an open flyout; otherwise fills the boxes from the game's loadout (empty when it
        /// has none) and opens it.
        /// </summary>
        public static async Task ToggleFlyoutAsync(FrameworkElement panel, TextBox launchArgs, TextBox modNotes,
            TextBox graphicsNotes, TextBox controllerNotes, string? gameName)
        {
            if (panel == null) return;
            if (panel.Visibility == Visibility.Visible)
            {
                CloseFlyout(panel);
                return;
            }
            GameLoadout? loadout = string.IsNullOrWhiteSpace(gameName) ? null : await Service.GetLoadoutAsync(gameName);
            if (launchArgs != null) launchArgs.Text = loadout?.LaunchArgs ?? string.Empty;
            if (modNotes != null) modNotes.Text = string.Join(Environment.NewLine, loadout?.ModList ?? new System.Collections.Generic.List<string>());
            if (graphicsNotes != null) graphicsNotes.Text = loadout?.GraphicsNotes ?? string.Empty;
            if (controllerNotes != null) controllerNotes.Text = loadout?.ControllerNotes ?? string.Empty;
            panel.Visibility = Visibility.Visible;
        }

        public static void CloseFlyout(FrameworkElement panel)
        {
            if (panel != null) panel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Saves the boxes as the game's loadout, one mod a line; a game with no name saves
        /// nothing.
        /// </summary>
        public static async Task SaveLoadoutAsync(TextBox launchArgs, TextBox modNotes, TextBox graphicsNotes,
            TextBox controllerNotes, string? gameName)
        {
            if (string.IsNullOrWhiteSpace(gameName)) return;
            var service = Service;
            var loadout = await service.GetLoadoutAsync(gameName) ?? new GameLoadout { GameName = gameName };
            loadout.LaunchArgs = launchArgs?.Text?.Trim() ?? string.Empty;
            loadout.ModList = (modNotes?.Text ?? string.Empty)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim())
                .Where(l => l.Length > 0)
                .ToList();
            loadout.GraphicsNotes = graphicsNotes?.Text ?? string.Empty;
            loadout.ControllerNotes = controllerNotes?.Text ?? string.Empty;
            await service.SaveLoadoutAsync(loadout);
        }
    }
}
