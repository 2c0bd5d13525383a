/*
 * Event data for a retro game session. Launch arguments carry the game, title, platform,
 * executable, start time and process id. Exit arguments carry the game, title and session length
 * in minutes.
 */
using System;
using EvmeRen.Models.Retro;
using EvmeRen.Helpers;
using System.Text.Encodings.Web;
using System.Text.Json;
using EvmeRen.Helpers.Retro;

namespace EvmeRen.Services.Retro
{
    public class RetroLaunchEventArgs : EventArgs
    {
        public string GameId { get; set; } = string.Empty;
        public string GameTitle { get; set; } = string.Empty;
        public string PlatformId { get; set; } = string.Empty;
        public string ExecutablePath { get; set; } = string.Empty;
        public DateTime StartTime { get; set; }
        public int Pid { get; set; }
    }

    public class RetroExitEventArgs : EventArgs
    {
        public string GameId { get; set; } = string.Empty;
        public string GameTitle { get; set; } = string.Empty;
        public double DurationMinutes { get; set; }
    }
}
