/*
 * Ends a game by killing its main process tree by id. It then sweeps all running processes and
 * kills any whose executable file name, without extension, matches one of the expected names
 * case-insensitively. Each step swallows its own errors, so one failed lookup or kill does not
 * stop the rest of the sweep.
 */
using System.Diagnostics;
using System.IO;
using EvmeRen.Helpers.Win32;

namespace EvmeRen.Services.Speedrun;

public static class GameProcessKiller
{
    public static void KillGame(uint mainPid, IReadOnlyCollection<string>? expectedExeNames)
    {
        // Zero means there is no known main process, so only the name sweep runs.
        if (mainPid != 0)
        {
            try
            {
                using var mainProc = Process.GetProcessById((int)mainPid);
                mainProc.Kill(entireProcessTree: true);
            }
            catch
            {
                // process already gone, or access denied — nothing more to do
            }
        }

        var names = NormalizeNames(expectedExeNames);

        // With no usable names the sweep is skipped, so a null or all-blank list kills at most the
        // main process.
        if (names.Count <= 0)
            return;

        Process[] procs;

        try
        {
            procs = Process.GetProcesses();
        }
        catch
        {
            return;
        }

        foreach (var proc in procs)
        {
            try
            {
                // The main process was already handled above; skipping its id avoids a second kill
                // attempt.
                if (proc.Id == (int)mainPid)
                    continue;

                var path = ProcessImagePath.Get(proc.Id);

                // A null or empty image path leaves the process untouched.
                if (string.IsNullOrEmpty(path))
                    continue;

                string fileName;
                try
                {
                    fileName = Path.GetFileNameWithoutExtension(path);
                }
                catch
                {
                    continue;
                }

                if (!names.Contains(fileName))
                    continue;

                try
                {
                    proc.Kill(entireProcessTree: true);
                }
                catch
                {
                    // couldn't kill it — skip it, keep going with the rest
                }
            }
            catch
            {
                // any single process's inspection failing must never stop the
                // sweep over the remaining processes
            }
            finally
            {
                try
                {
                    proc.Dispose();
                }
                catch
                {
                    // never let a disposal failure escape
                }
            }
        }
    }

    /// <summary>
    /// Reduces each entry to its bare file name; for example, "C:\Games\Foo.EXE" and "foo" both
    /// reduce to names that match "foo" under the ignore-case comparer.
    /// </summary>
    static HashSet<string> NormalizeNames(IReadOnlyCollection<string>? names)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (names == null)
            return set;

        foreach (var raw in names)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            try
            {
                var normalized = Path.GetFileNameWithoutExtension(raw);
                set.Add(normalized);
            }
            catch
            {
                // a malformed entry is simply skipped, never fatal
            }
        }

        return set;
    }
}
