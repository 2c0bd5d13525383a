using System;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Localization;
using Microsoft.Toolkit.Uwp.Notifications;

namespace EvmeRen.Services.Core
{
    /// <summary>
    /// Windows notifications about games being added: the "adding N games" notice (at most one a
    /// minute), free-form notices, and the Play-to-Add prompt. Each notice carries a
    /// <see cref="ToastRoute"/> action, so a click opens the matching screen. The Play-to-Add prompt
    /// also keeps its callback here until the tray or the toast asks for it. Every error is
    /// swallowed: a missing notice never breaks the add itself.
    /// </summary>
    public static class GameAddToastNotifier
    {
        private static readonly TimeSpan AddingThrottle = TimeSpan.FromMinutes(1);
        private static long _lastAddingTicks;
        private static Action? _pendingPlayToAdd;

        public static void ShowAddingGames(int count, string action = ToastRoute.OpenLibrary)
        {
            if (count <= 0 || !ToastPreferences.IsEnabled("Library")) return;
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastAddingTicks);
            if (last != 0 && now - last < AddingThrottle.Ticks) return;
            if (Interlocked.CompareExchange(ref _lastAddingTicks, now, last) != last) return;
            string body = count == 1
                ? LocalizationManager.Tr("Adding 1 game to your library.")
                : string.Format(LocalizationManager.Tr("Adding {0} games to your library."), count);
            Show(LocalizationManager.Tr("Adding games"), body, action, null);
        }

        public static void ShowCustom(string title, string body, string action)
        {
            if (!ToastPreferences.IsEnabled("Library")) return;
            Show(title, body, action, null);
        }

        /// <summary>Asks whether a game launched outside EvmeRen should be added; a click runs onOpen.</summary>
        public static void ShowPlayToAddBalloon(string gameName, string? coverPath, Action onOpen)
        {
            Volatile.Write(ref _pendingPlayToAdd, onOpen);
            if (!ToastPreferences.IsEnabled("Library")) return;
            Show(string.Format(LocalizationManager.Tr("Add {0} to your library?"), gameName),
                 LocalizationManager.Tr("Click to add the game you are playing."),
                 ToastRoute.OpenPlayToAdd, coverPath);
        }

        /// <summary>Runs the waiting Play-to-Add prompt once; nothing when none waits.</summary>
        public static void InvokePendingPlayToAdd()
        {
            var open = Interlocked.Exchange(ref _pendingPlayToAdd, null);
            open?.Invoke();
        }

        private static void Show(string title, string body, string action, string? imagePath)
        {
            Task.Run(() =>
            {
                try
                {
                    var builder = new ToastContentBuilder()
                        .AddArgument(ToastRoute.ActionKey, string.IsNullOrEmpty(action) ? ToastRoute.OpenLibrary : action)
                        .AddText(title ?? "")
                        .AddText(body ?? "");
                    string logo = !string.IsNullOrEmpty(imagePath) && System.IO.File.Exists(imagePath)
                        ? imagePath!
                        : ToastImageProvider.EnsureBlendedLogoOnDisk();
                    if (!string.IsNullOrEmpty(logo))
                    {
                        try { builder.AddAppLogoOverride(new Uri(logo), ToastGenericAppLogoCrop.None); } catch { }
                    }
                    builder.Show();
                }
                catch { }
            });
        }
    }
}
