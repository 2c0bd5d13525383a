using System;
using System.Collections.Generic;
using System.Text.Json;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Which page tours (coach marks) the user finished and which page-unlock celebrations were
    /// shown, kept in the settings file. Settings can ask for a tour to be replayed: the page's
    /// completion is forgotten and <see cref="ReplayRequested"/> tells the main window to run it
    /// (a null key means every tour, from the first).
    /// </summary>
    public static class CoachMarkStore
    {
        private const string SettingKey = "CoachMarks";
        private static readonly object _lock = new();

        public static event Action<string?>? ReplayRequested;

        private sealed class State
        {
            public List<string> CompletedTours { get; set; } = new();
            public List<string> ShownCelebrations { get; set; } = new();
        }

        private static State Read()
        {
            try
            {
                var json = SettingsService.GetSetting<string>(SettingKey, "");
                if (!string.IsNullOrWhiteSpace(json))
                    return JsonSerializer.Deserialize<State>(json) ?? new State();
            }
            catch { }
            return new State();
        }

        private static void Write(State state)
        {
            try { SettingsService.SetSetting(SettingKey, JsonSerializer.Serialize(state)); } catch { }
        }

        private static bool Contains(List<string> list, string key)
            => list.Exists(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));

        public static bool IsPageTourCompleted(string pageKey)
        {
            if (string.IsNullOrEmpty(pageKey)) return false;
            lock (_lock) return Contains(Read().CompletedTours, pageKey);
        }

        public static void MarkPageTourCompleted(string pageKey)
        {
            if (string.IsNullOrEmpty(pageKey)) return;
            lock (_lock)
            {
                var s = Read();
                if (Contains(s.CompletedTours, pageKey)) return;
                s.CompletedTours.Add(pageKey);
                Write(s);
            }
        }

        public static bool IsPageCelebrationShown(string pageKey)
        {
            if (string.IsNullOrEmpty(pageKey)) return false;
            lock (_lock) return Contains(Read().ShownCelebrations, pageKey);
        }

        public static void MarkPageCelebrationShown(string pageKey)
        {
            if (string.IsNullOrEmpty(pageKey)) return;
            lock (_lock)
            {
                var s = Read();
                if (Contains(s.ShownCelebrations, pageKey)) return;
                s.ShownCelebrations.Add(pageKey);
                Write(s);
            }
        }

        /// <summary>Forgets every finished tour and asks for the tours to start over.</summary>
        public static void RequestReplayAll()
        {
            lock (_lock)
            {
                var s = Read();
                s.CompletedTours.Clear();
                Write(s);
            }
            ReplayRequested?.Invoke(null);
        }

        /// <summary>Forgets one page's tour and asks for it to run again.</summary>
        public static void RequestReplay(string pageKey)
        {
            if (string.IsNullOrEmpty(pageKey)) { RequestReplayAll(); return; }
            lock (_lock)
            {
                var s = Read();
                s.CompletedTours.RemoveAll(k => string.Equals(k, pageKey, StringComparison.OrdinalIgnoreCase));
                Write(s);
            }
            ReplayRequested?.Invoke(pageKey);
        }
    }
}
