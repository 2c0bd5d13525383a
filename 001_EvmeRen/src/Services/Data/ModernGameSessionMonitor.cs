/*
 * Follows a launched game process from start to exit and reports on it. BeginTracking stores a
 * session keyed by process id, raises SessionStarted, hooks the process's Exited event and starts
 * a background timer. If the process is still running after five minutes, the timer marks the
 * session confirmed and records a started activity. On exit, OnProcessExited drops the session,
 * raises SessionEnded and clamps the elapsed minutes to 0–480. It records an ended activity only
 * for confirmed sessions, and credits playtime when enabled and at least a minute passed.
 * StartAndTrack launches an executable through the shell and hands the process to BeginTracking.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Career;
using EvmeRen.Services.Economy;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Tracks play sessions of launched game processes from start to exit.
    /// </summary>
    public class ModernGameSessionMonitor
    {
        /// <summary>
        /// Per-process state shared by the confirm timer, which sets StartedConfirmed, and the exit
        /// handler, which reads it.
        /// </summary>
        private class TrackedSession
        {
            public string GameId { get; set; } = string.Empty;
            public string GameName { get; set; } = string.Empty;
            public string Platform { get; set; } = string.Empty;
            public int Pid { get; set; }
            public DateTime StartedUtc { get; set; }
            public bool StartedConfirmed { get; set; }
        }

        /// <summary>
        /// Keyed by process id: tracking the same id again replaces its entry, and the exit handler
        /// removes it.
        /// </summary>
        private readonly ConcurrentDictionary<int, TrackedSession> _activeSessions = new();

        public event Action<string, int, string>? SessionStarted;
        public event Action<string, int>? SessionEnded;

        /// <summary>
        /// When true, each finished session of at least one minute is credited to EconomyHooks as
        /// whole minutes.
        /// </summary>
        public bool FeedEconomyDirectly { get; set; } = true;

        /// <summary>
        /// Upper bound on credited minutes: a session left open for 600 minutes is reported as 480.
        /// </summary>
        private const double MaxSessionMinutes = 480;
        /// <summary>
        /// Sessions that end before this delay are never confirmed, so no started or ended activity
        /// is recorded for them; their playtime is still credited.
        /// </summary>
        private const double MinSessionMinutesForConfirm = 5.0;

        public void BeginTracking(Process? process, string gameId, string gameName, string? platform = null)
        {
            if (process == null) return;
            if (string.IsNullOrWhiteSpace(gameId)) return;

            try
            {
                if (process.HasExited) return;
                // Without this the Exited event never fires; HasExited and this setter can throw
                // when the Process object has no live process behind it, which ends tracking
                // silently.
                process.EnableRaisingEvents = true;
            }
            catch (InvalidOperationException)
            {
                return;
            }
            catch (Exception)
            {
                return;
            }

            var session = new TrackedSession
            {
                GameId = gameId,
                GameName = gameName ?? string.Empty,
                Platform = platform ?? string.Empty,
                Pid = process.Id,
                StartedUtc = DateTime.UtcNow,
                StartedConfirmed = false
            };

            _activeSessions[process.Id] = session;
            try { SessionStarted?.Invoke(session.GameId, session.Pid, session.GameName); } catch { /* surface must never break tracking */ }

            process.Exited += (_, _) => OnProcessExited(session);

            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(TimeSpan.FromMinutes(MinSessionMinutesForConfirm));
                    // A process that cannot be queried counts as exited, so it is not confirmed.
                    if (!session.StartedConfirmed && !ProcessHasExited(process))
                    {
                        session.StartedConfirmed = true;
                        var tracker = App.Services.GetService<ActivityTracker>();
                        if (tracker != null)
                            await tracker.Track(ActivityType.GamePlaySessionStarted, gameName, 0, session.Platform);
                    }
                }
                catch { /* don't care */ }
            });
        }

        public Process? StartAndTrack(string exePath, string gameId, string gameName, string? workingDirectory = null)
        {
            if (string.IsNullOrWhiteSpace(exePath)) return null;

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true
                };
                if (!string.IsNullOrEmpty(workingDirectory) && Directory.Exists(workingDirectory))
                    psi.WorkingDirectory = workingDirectory;

                var p = Process.Start(psi);
                // No platform is passed, so sessions started here have an empty Platform and their
                // ended details carry no plat field.
                if (p != null) BeginTracking(p, gameId, gameName);
                return p;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool ProcessHasExited(Process p)
        {
            try { return p.HasExited; } catch { return true; }
        }

        private void OnProcessExited(TrackedSession session)
        {
            try
            {
                _activeSessions.TryRemove(session.Pid, out _);
                try { SessionEnded?.Invoke(session.GameId, session.Pid); } catch { /* surface must never break tracking */ }

                // Holds elapsed minutes, not seconds; a negative span, as after the system clock
                // moves back, becomes 0.
                var seconds = (DateTime.UtcNow - session.StartedUtc).TotalMinutes;
                if (seconds < 0) seconds = 0;
                if (seconds > MaxSessionMinutes) seconds = MaxSessionMinutes;

                var tracker = App.Services.GetService<ActivityTracker>();
                if (tracker != null && session.StartedConfirmed)
                {
                    // Example: 42.7 minutes on platform PC gives "Name|mins=42|plat=PC"; the cast
                    // truncates.
                    var details = $"{session.GameName}|mins={(int)seconds}"
                                  + (string.IsNullOrWhiteSpace(session.Platform) ? "" : "|plat=" + session.Platform);
                    _ = tracker.Track(ActivityType.GamePlaySessionEnded,
                        details,
                        playtimeMinutes: 0,
                        platform: session.Platform);
                }

                // A 42.7-minute session credits 42 minutes; anything under one minute credits
                // nothing.
                if (seconds >= 1.0 && FeedEconomyDirectly)
                {
                    EconomyHooks.AccumulatePlaytimeMinutes(session.GameId, (int)seconds, session.GameName);
                }
            }
            catch
            {
                /* don't care */
            }
        }
    }
}
