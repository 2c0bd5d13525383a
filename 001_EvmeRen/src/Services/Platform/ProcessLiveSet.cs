using System.Diagnostics;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// A one-shot list of the running processes (pid to process name). Used by the close flow
    /// to check that a pid still belongs to the same program before posting to it or killing it.
    /// </summary>
    public static class ProcessLiveSet
    {
        public sealed class Snapshot
        {
            /// <summary>False when the process list could not be read; nothing else is then trusted.</summary>
            public bool Ok { get; init; }
            public HashSet<int> LivePids { get; } = new HashSet<int>();
            public Dictionary<int, string> NameByPid { get; } = new Dictionary<int, string>();

            /// <summary>True when the pid is alive and still carries the recorded process name.</summary>
            public bool IsSameProcess(int pid, string? expectedName)
                => Ok && !string.IsNullOrEmpty(expectedName)
                   && NameByPid.TryGetValue(pid, out var name)
                   && string.Equals(name, expectedName, StringComparison.OrdinalIgnoreCase);
        }

        public static Snapshot Take()
        {
            Process[] all;
            try { all = Process.GetProcesses(); }
            catch { return new Snapshot { Ok = false }; }
            var snap = new Snapshot { Ok = true };
            foreach (var p in all)
            {
                try
                {
                    snap.LivePids.Add(p.Id);
                    snap.NameByPid[p.Id] = p.ProcessName;
                }
                catch { }
                finally { p.Dispose(); }
            }
            return snap;
        }
    }
}
