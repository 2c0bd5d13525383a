using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers.Diagnostics;

/// <summary>
/// Process-lifetime log: keeps a bounded ring of recent breadcrumbs for crash reports, and a
/// session marker in the data folder so that a launch can tell whether the previous session
/// ended cleanly, by a managed crash, or silently (killed or hung).
/// </summary>
public static class SessionLifecycleLogger
{
    private const string MarkerFileName = "SL5LC.sysdat";
    private const int RingCapacity = 200;
    private const string Running = "running";
    private const string Clean = "clean";
    private const string Crashed = "crashed";

    private static readonly object _gate = new();
    private static readonly Queue<string> _ring = new();
    private static bool _initialized;
    private static string _state = Running;

    /// <summary>
    /// Opens the session: reports an unclean end of the previous session to the crash log,
    /// marks this one running, and marks it clean on a normal process exit.
    /// </summary>
    public static void Initialize()
    {
        lock (_gate)
        {
            if (_initialized) return;
            _initialized = true;
        }
        try
        {
            string? previous = ReadMarker();
            if (previous != null && previous.StartsWith(Running + "|", StringComparison.Ordinal))
            {
                CrashLogger.Append("Previous session ended without a clean exit (killed, hung or lost power): "
                    + previous.Substring(Running.Length + 1) + Environment.NewLine);
            }
        }
        catch { }
        WriteMarker(Running, "pid " + Environment.ProcessId + " started "
            + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC");
        RecordBreadcrumb("Session start (pid " + Environment.ProcessId + ")");
        try { AppDomain.CurrentDomain.ProcessExit += (_, _) => MarkCleanExit("process exit"); } catch { }
    }

    public static void RecordBreadcrumb(string message)
    {
        string line = DateTime.UtcNow.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + "  " + message;
        lock (_gate)
        {
            _ring.Enqueue(line);
            while (_ring.Count > RingCapacity) _ring.Dequeue();
        }
    }

    /// <summary>The recent breadcrumbs, oldest first, one per line.</summary>
    public static string GetRecentBreadcrumbs()
    {
        lock (_gate)
        {
            if (_ring.Count == 0) return "  (no breadcrumbs recorded)";
            var sb = new StringBuilder();
            foreach (var line in _ring) sb.AppendLine("  " + line);
            return sb.ToString().TrimEnd();
        }
    }

    /// <summary>Records a deliberate exit so the next launch does not report it as a crash.</summary>
    public static void MarkCleanExit(string reason)
    {
        lock (_gate)
        {
            // A managed crash already recorded stays recorded.
            if (_state == Crashed) return;
            _state = Clean;
        }
        RecordBreadcrumb("Clean exit: " + reason);
        WriteMarker(Clean, reason);
    }

    public static void NoteManagedCrash(string summary)
    {
        lock (_gate) _state = Crashed;
        RecordBreadcrumb("Managed crash: " + summary);
        WriteMarker(Crashed, summary);
    }

    private static string MarkerPath => CrashLogger.ResolveSiblingPath(MarkerFileName);

    private static string? ReadMarker()
    {
        string path = MarkerPath;
        if (!File.Exists(path)) return null;
        return EncryptionService.DecryptString(File.ReadAllText(path));
    }

    private static void WriteMarker(string state, string detail)
    {
        try
        {
            if (EncryptionService.AtRestWritesHalted) return;
            File.WriteAllText(MarkerPath, EncryptionService.EncryptString(state + "|" + detail), new UTF8Encoding(false));
        }
        catch { }
    }
}
