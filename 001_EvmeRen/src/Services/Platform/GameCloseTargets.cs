/*
 * Filters a game session's PIDs down to the processes that may be closed or killed, mapping each
 * kept PID to its name from one snapshot. It also decides whether a platform allows automatic
 * forcing.
 */
using EvmeRen.Helpers.Win32;
using EvmeRen.Models.Platform;
using System;
using System.Collections.Generic;
using Environment = System.Environment;

namespace EvmeRen.Services.Platform
{
    public static class GameCloseTargets
    {
        public static Dictionary<int, string> Resolve(
            ProcessLiveSet.Snapshot snapshot,
            IReadOnlyCollection<int> sessionPids)
        {
            var result = new Dictionary<int, string>();   

            if (snapshot == null || !snapshot.Ok || sessionPids == null || sessionPids.Count == 0)
                return result;   

            int self;
            try { self = Environment.ProcessId; } catch { self = 0; }

            foreach (var pid in sessionPids)
            {
                if (!snapshot.LivePids.Contains(pid)) continue;   
                // PIDs 0 through 4 are the Windows idle and System processes.
                if (pid <= 4) continue;   
                if (self != 0 && pid == self) continue;   

                if (!snapshot.NameByPid.TryGetValue(pid, out var name) || string.IsNullOrEmpty(name))
                    continue;   

                string path = string.Empty;
                try { path = ProcessImagePath.Get(pid) ?? string.Empty; }
                catch { path = string.Empty; }

                // Without an image path, the bare name is checked against the ignore list. A check
                // that throws keeps the process.
                var fullPath = string.IsNullOrEmpty(path) ? name : path;
                try { if (ProcessIgnoreList.ShouldIgnore(fullPath)) continue; }
                catch { }

                result[pid] = name;
            }

            return result;
        }

        /// <summary>
        /// Blank platforms allow auto-force. Only the single listed name opts out, after trimming
        /// and comparing without case.
        /// </summary>
        public static bool AllowsAutoForce(string? platform)
        {
            if (string.IsNullOrWhiteSpace(platform)) return true;
            return !platform.Trim().Equals("Riot", StringComparison.OrdinalIgnoreCase);
        }
    }
}
