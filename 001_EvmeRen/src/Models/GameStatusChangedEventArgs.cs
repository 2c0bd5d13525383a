/*
 * Carries the game whose status changed and its new status string to the handlers of a
 * game-status-changed event.
 */
using System;
using System.Text.Json;
using System.Windows;

namespace EvmeRen.Models
{
    // Event args for GameStatusChanged event
    public class GameStatusChangedEventArgs : EventArgs
    {
        public GameData Game { get; }
        public string NewStatus { get; }

        public GameStatusChangedEventArgs(GameData game, string newStatus)
        {
            Game = game;
            NewStatus = newStatus;
        }
    }
}
