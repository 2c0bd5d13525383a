using System;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// One-line sound effects for UI code. The single <see cref="SoundService"/> behind them is
    /// created on first use, which also starts generating the sound assets.
    /// </summary>
    public static class Sfx
    {
        private static readonly Lazy<SoundService> _service = new(() => new SoundService());

        private static SoundService Service => _service.Value;

        public static void Navigation() => Service.PlayNavigation();

        public static void Window() => Service.PlayWindow();

        public static void ListSelection() => Service.PlayListSelection();

        public static void Completion() => Service.PlayCompletion();

        public static void MessageNotification() => Service.PlayMessageNotification();

        public static void MessageSent() => Service.PlayMessageSent();

        public static void FriendRequest() => Service.PlayFriendRequest();

        /// <summary>Flips the mute setting; returns true when sounds are now muted.</summary>
        public static bool ToggleMute() => Service.ToggleMute();
    }
}
