using System;
using System.Windows;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Playtime;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Data;
using EvmeRen.Views.Windows;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Shows the launch toast ("Press … for the overlay") when a game session starts, if the
    /// in-game overlay is on (locally and by the server), the launch toast is on, the game was
    /// not muted for toasts, and the game resolves to a library entry the overlay can open for.
    /// </summary>
    public sealed class OverlayLaunchNotifier
    {
        private GameSessionCoordinator? _coordinator;

        public void Start()
        {
            if (_coordinator != null) return;
            _coordinator = App.Services?.GetService<GameSessionCoordinator>();
            if (_coordinator != null) _coordinator.SessionStarted += OnSessionStarted;
        }

        public void Stop()
        {
            if (_coordinator != null) _coordinator.SessionStarted -= OnSessionStarted;
            _coordinator = null;
        }

        private void OnSessionStarted(GamePlaySession session)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(new Action(() => ShowFor(session)));
        }

        private static void ShowFor(GamePlaySession session)
        {
            try
            {
                if (session == null || string.IsNullOrEmpty(session.GameId)) return;
                if (!OverlayPreferences.LaunchToastEnabled) return;
                if (!OverlayWindowController.IsOverlayGloballyEnabled()) return;
                var controller = App.Services?.GetService<OverlayWindowController>();
                if (controller == null || controller.IsLaunchToastSuppressed(session.GameId)) return;
                if (!controller.TryResolveLibraryGame(session.GameId, out var game)) return;

                string name = game switch
                {
                    GameData g => g.Name,
                    RetroGame r => r.Title,
                    _ => string.Empty,
                };
                new OverlayLaunchToastWindow(name, OverlayShortcutText.Format()).Show();
            }
            catch (Exception ex) { CrashLogger.Breadcrumb($"OverlayLaunchNotifier (suppressed): {ex.Message}"); }
        }
    }
}
