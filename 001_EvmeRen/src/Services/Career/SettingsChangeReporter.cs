using System;
using System.Threading.Tasks;

using EvmeRen.Services.Server;
using EvmeRen.Services.Telemetry;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Single place that reports a settings change to telemetry, the activity events and
    /// the local activity counters. Every user-visible settings change should call
    /// <see cref="Report(string)"/> AFTER the value has been persisted. Failures below never
    /// propagate back to the caller.
    /// </summary>
    public static class SettingsChangeReporter
    {
        /// <summary>User just changed a setting. Key is a stable identifier.</summary>
        public static void Report(string settingKey) => Report(settingKey, null);

        /// <summary>v1.60 — preference snapshot: also records the new value.</summary>
        public static void Report(string settingKey, string? newValue)
        {
            // Blank keys are ignored; keys are trimmed so padding can't create distinct settings.
            if (string.IsNullOrWhiteSpace(settingKey)) return;
            var key = settingKey.Trim();
            // Each sink is wrapped separately so one failure doesn't stop the others.
            try { _ = UsageTelemetry.Setting(key, newValue); } catch { }
            try { ActivityEvents.RecordSettingsChanged(key); } catch { }

            try
            {
                var counters = App.Services?.GetService<LocalActivityCounterService>();
                if (counters != null)
                    _ = Task.Run(async () => await counters.AddDistinctSettingAsync(key));
            }
            catch
            {
                // Counter updates are best-effort.
            }
        }
    }
}
