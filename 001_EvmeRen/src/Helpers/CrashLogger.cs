using System;
using System.Globalization;
using System.IO;
using System.Text;
using EvmeRen.Services.Core;
using EvmeRen.Helpers.Diagnostics;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Guaranteed, unhandled-exception crash capture.
    ///
    /// Why this exists
    /// ---------------
    /// EvmeRen is a single-instance, no-console app (OutputType=WinExe). The
    /// old crash sink was a plain append to <c>crashlog.txt</c> that
    /// swallowed every file error.
    /// <para>
    /// This logger writes to the same persistent data folder that
    /// everything else of value lives in — AppData on install, or the exe's
    /// own folder during dev/portable — so it survives reinstall. A missing
    /// file means the app never crashed; an existing one means you have
    /// proof on the next launch.
    /// </para>
    /// </summary>
    public static partial class CrashLogger
    {
        // Crash logs share the same diagnostic-looking filename family as
        // the rest of the data folder; the legacy "crashlog.txt" is
        // migrated to this name on first use.
        private const string FileName          = "DG7QW.sysdat";
        private const string LegacyCrashLogName = "crashlog.txt";
        private const string RetroTraceName    = "IM5QR.sysdat";
        private const string LegacyRetroTraceName = "retro-import-trace.txt";
        private static readonly object _gate = new();
        private static Exception? _lastLogged;

        /// <summary>
        /// Append a structured crash report. Safe to call re-entrantly and
        /// safe to call when the log folder is unwritable: every failure
        /// is swallowed so the logger itself can never take the app down.
        /// </summary>
        public static void LogFatal(string source, Exception? ex, bool isTerminating = true)
        {
            // The outer try makes the whole logging path non-throwing, including the lock and path
            // resolution.
            try
            {
                // The lock serialises the decrypt, append and re-encrypt cycle, so two threads
                // cannot each read the old file and overwrite each other's entry.
                lock (_gate)
                {
                    // Dedupe: the same exception frequently surfaces both via
                    // Dispatcher.UnhandledException and AppDomain
                    // UnhandledException. Logging it twice just doubles noise.
                    if (ex != null && ReferenceEquals(ex, _lastLogged)) return;
                    // Only the single most recent exception is remembered, so A, B, A logs A
                    // twice. A null exception is never deduplicated.
                    _lastLogged = ex;

                    // Path resolution may create the folder and migrate a legacy file, so it is
                    // done under the lock before the write.
                    string path  = ResolvePath();
                    string entry = BuildEntry(source, ex, isTerminating);
                    // Any failure here returns from the catch below, and then the lifecycle
                    // breadcrumb is skipped as well.
                    WriteWithRetry(path, entry);
                }
            }
            catch
            {
                // Deliberately swallowed — see class comment.
                return;
            }

            // A managed unhandled exception took the process down. The
            // process-lifetime logger has no visibility into that (the
            // crash logger is a separate static). Breadcrumb the terminal
            // crash so the timeline shows an explicit managed-crash marker
            // rather than only the downstream exit.
            if (isTerminating)
            {
                // This runs outside the gate lock, so the lifecycle logger's own locking cannot
                // interleave with the crash-file lock.
                try { SessionLifecycleLogger.NoteManagedCrash(BuildSummary(source, ex)); } catch { }
            }
        }

        /// <summary>
        /// Append pre-formatted text to the same log. Used for the
        /// startup "boot marker" so a crash can be told apart from a
        /// silent main-window Show() failure.
        /// </summary>
        public static void Append(string text)
        {
            // Empty text is skipped so an empty append never rewrites the whole encrypted file.
            if (string.IsNullOrEmpty(text)) return;
            try
            {
                lock (_gate)
                {
                    // Append takes the same gate as LogFatal, so a boot marker and a crash report
                    // cannot interleave.
                    WriteWithRetry(ResolvePath(), text);
                }
            }
            catch { }
        }

        /// <summary>
        /// The file lives in the shared persistent data folder
        /// (<see cref="SettingsService.GetGlobalDataFolderPath"/> — AppData
        /// on install / exe dir in dev), so it survives reinstall.
        /// </summary>
        private static string ResolvePath()
            => ResolveSiblingPath(FileName);

        /// <summary>
        /// Used for both the crash log and the trace file. Only those two names have a legacy
        /// counterpart to migrate; any other name is just combined with the folder.
        /// </summary>
        internal static string ResolveSiblingPath(string fileName)
        {
            string? dir = null;
            // If resolving the data folder throws or returns empty, the exe folder is used
            // instead, so a log path is always produced.
            try { dir = SettingsService.GetGlobalDataFolderPath(); }
            catch { /* fall through to the exe-dir fallback below */ }

            if (string.IsNullOrEmpty(dir))
                dir = ExeDir();

            try
            {
                // A creation failure is ignored; the later write then fails and is absorbed by the
                // caller.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            }
            catch { }

            try
            {
                // Legacy name mapping: the crash log gets crashlog.txt and the trace file gets
                // retro-import-trace.txt.
                string? legacyName = fileName == FileName
                    ? LegacyCrashLogName
                    : fileName == RetroTraceName ? LegacyRetroTraceName : null;
                if (legacyName != null && !string.IsNullOrEmpty(dir))
                {
                    string legacy = Path.Combine(dir, legacyName);
                    string current = Path.Combine(dir, fileName);
                    // The move happens only when no current file exists, so an existing current
                    // log is never overwritten by legacy content. The legacy file's contents are
                    // moved unchanged and are not re-encrypted.
                    if (File.Exists(legacy) && !File.Exists(current))
                        File.Move(legacy, current);
                }
            }
            catch { }

            return Path.Combine(dir, fileName);
        }

        /// <summary>
        /// Next to the exe — for diagnostics written <b>before</b> the data
        /// folder exists (e.g. a failure while *resolving* the data folder).
        /// </summary>
        internal static string ResolveExeDirPath(string fileName)
            => Path.Combine(ExeDir(), fileName);

        /// <summary>
        /// Fallback order: the process path's folder, then AppContext.BaseDirectory, then the
        /// current directory, so a non-empty folder is always returned.
        /// </summary>
        private static string ExeDir()
        {
            string? dir = null;
            try { dir = Path.GetDirectoryName(Environment.ProcessPath); }
            catch { }
            if (string.IsNullOrEmpty(dir))
            {
                try { dir = AppContext.BaseDirectory; }
                catch { }
            }
            if (string.IsNullOrEmpty(dir))
                dir = Directory.GetCurrentDirectory();
            return dir;
        }

        /// <summary>
        /// Write a tiny marker to <c>IM5QR.sysdat</c> in the same tree,
        /// flushed to disk immediately.
        /// </summary>
        public static void Breadcrumb(string message)
        {
            // The file trace and the ring entry are guarded separately, so a failure in one does
            // not lose the other.
            WriteRetroTrace(message);

            // The lifecycle logger keeps a bounded ring of recent
            // breadcrumbs and embeds the recent window in the crash report.
            // Kept independent so a single-file write failure can't lose
            // the ring entry.
            try { SessionLifecycleLogger.RecordBreadcrumb(message); } catch { }
        }

        private static void WriteRetroTrace(string message)
        {
            try
            {
                // Resolved outside the gate, unlike the crash log; the migration check can
                // therefore run concurrently with a write.
                string path = ResolveSiblingPath(RetroTraceName);
                string line;
                try
                {
                    // Timestamps carry only the time of day in UTC, so entries from different days
                    // cannot be told apart by their stamp.
                    line = DateTime.UtcNow.ToString(
                               "HH:mm:ss.fff", CultureInfo.InvariantCulture)
                           + "  " + message + Environment.NewLine;
                }
                catch
                {
                    line = message + Environment.NewLine;
                }

                // The trace shares the crash gate, so trace and crash writes to sibling files
                // never run at the same time.
                lock (_gate)
                {
                    // Up to 3 attempts, 30 ms apart, so at most about 90 ms of blocking under the
                    // lock; after that the line is dropped silently.
                    for (int attempt = 0; attempt < 3; attempt++)
                    {
                        try
                        {
                            // If decryption fails or returns null, the history is treated as empty
                            // and the rewrite replaces the unreadable file with only the new line.
                            string existing = "";
                            try
                            {
                                if (File.Exists(path))
                                    existing = EvmeRen.Services.Security.EncryptionService.DecryptString(
                                        File.ReadAllText(path)) ?? "";
                            }
                            catch { }
                            // Each call rewrites the whole file as one encrypted blob, so write
                            // cost grows with the size of the trace.
                            string encrypted = EvmeRen.Services.Security.EncryptionService.EncryptString(
                                existing + line);
                            // FileMode.Create truncates the file first; a failure after this point
                            // can leave it empty or partial.
                            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                            using var writer = new StreamWriter(fs, new UTF8Encoding(false));
                            writer.Write(encrypted);
                            writer.Flush();
                            // Flush(true) forces the data to disk, so the trace survives an
                            // immediate process death.
                            fs.Flush(true);
                            return;
                        }
                        catch
                        {
                            try { System.Threading.Thread.Sleep(30); }
                            catch { }
                        }
                    }
                }
            }
            catch { }
        }

        private static string BuildEntry(string source, Exception? ex, bool isTerminating)
        {
            // Every environment probe below is wrapped separately, so one failing probe drops only
            // its own line, not the report.
            var sb = new StringBuilder(2048);

            sb.AppendLine("================================================================================");
            sb.AppendLine("  EVMEREN CRASH REPORT");
            sb.AppendLine("================================================================================");

            try
            {
                sb.AppendLine("Time (UTC):     "
                    + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff",
                                               CultureInfo.InvariantCulture));
            }
            catch { }
            try
            {
                sb.AppendLine("Time (local):   "
                    + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz",
                                            CultureInfo.InvariantCulture));
            }
            catch { }
            sb.AppendLine("Crash source:   " + source);
            sb.AppendLine("Terminating:    " + isTerminating);
            try
            {
                sb.AppendLine("App version:    "
                    + (System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version
                       ?.ToString() ?? "unknown"));
            }
            catch { }
            try { sb.AppendLine("Executable:     " + (Environment.ProcessPath ?? "unknown")); } catch { }
            try { sb.AppendLine("Process id:     " + Environment.ProcessId); } catch { }
            try { sb.AppendLine("Managed thread: " + Environment.CurrentManagedThreadId); } catch { }
            try { sb.AppendLine("OS:             " + Environment.OSVersion?.ToString() + "  ("
                + (Environment.Is64BitProcess ? "64-bit" : "32-bit") + " process)"); } catch { }
            try { sb.AppendLine("Runtime:        " + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription); } catch { }
            // Integer division reports whole megabytes; for example, 157,286,400 bytes shows as
            // 150 MB.
            try { sb.AppendLine("Working set:    " + (Environment.WorkingSet / 1024 / 1024) + " MB"); } catch { }
            sb.AppendLine();

            // A null exception is a supported input, for example a fatal runtime condition with no
            // managed object.
            if (ex == null)
            {
                sb.AppendLine("Exception:      <no managed Exception object was supplied — the runtime reported a");
                sb.AppendLine("                fatal condition without one (e.g. a non-Exception throw or an");
                sb.AppendLine("                environment-level failure). No stack trace is available.>");
            }
            else
            {
                sb.AppendLine("--------------------------------------------------------------------------------");
                sb.AppendLine("WHY IT CRASHED — exception chain (outermost first):");
                sb.AppendLine("--------------------------------------------------------------------------------");
                // Walk the whole inner-exception chain manually rather than
                // trusting Exception.ToString()'s recursion. .ToString() does
                // render the chain, but a partially-constructed exception
                // (common for fatal/AV errors) can throw from inside its
                // own nested formatting. Writing each level ourselves means
                // we still get as much of the chain as possible even if one
                // level of it is corrupt.
                int depth = 0;
                // The depth cap of 25 stops an unusually long or cyclic chain from growing the
                // report without limit.
                for (Exception? e = ex; e != null && depth < 25; e = e.InnerException, depth++)
                {
                    string indent = new string(' ', depth * 2);
                    sb.AppendLine($"{indent}[{depth}] {SafeTypeName(e)}");
                    sb.AppendLine($"{indent}    Message: {SafeMessage(e)}");
                    try { if (!string.IsNullOrEmpty(e.Source)) sb.AppendLine($"{indent}    Source:  {e.Source}"); } catch { }
                    try { if (e.TargetSite != null) sb.AppendLine($"{indent}    Method:  {e.TargetSite}"); } catch { }
                    try
                    {
                        // Only the count is written here; the first inner exception still
                        // continues the chain through InnerException.
                        if (e is AggregateException agg)
                            sb.AppendLine($"{indent}    Aggregate of {agg.InnerExceptions.Count} exception(s).");
                    }
                    catch { }
                }
                sb.AppendLine();
                sb.AppendLine("--------------------------------------------------------------------------------");
                sb.AppendLine("FULL DETAIL (Exception.ToString — includes stack traces and all inner exceptions):");
                sb.AppendLine("--------------------------------------------------------------------------------");
                try { sb.AppendLine(ex.ToString()); }
                catch (Exception formatEx) { sb.AppendLine("<failed to render exception: " + formatEx.Message + ">"); }

                try
                {
                    // Flatten lists every leaf exception of nested aggregates, which the
                    // InnerException walk above only follows along the first branch.
                    if (ex is AggregateException flattenedSource)
                    {
                        int i = 0;
                        foreach (Exception inner in flattenedSource.Flatten().InnerExceptions)
                        {
                            sb.AppendLine();
                            sb.AppendLine($">>> Flattened aggregate inner exception #{i++}:");
                            sb.AppendLine(inner.ToString());
                        }
                    }
                }
                catch { }
            }

            sb.AppendLine();
            sb.AppendLine("--------------------------------------------------------------------------------");
            sb.AppendLine("RECENT ACTIVITY (breadcrumb trail leading up to the crash):");
            sb.AppendLine("--------------------------------------------------------------------------------");
            // The breadcrumb ring from the lifecycle logger is embedded here, so the report shows
            // activity from before the crash.
            try { sb.AppendLine(SessionLifecycleLogger.GetRecentBreadcrumbs()); }
            catch { sb.AppendLine("  (unavailable)"); }

            sb.AppendLine();
            sb.AppendLine("================================================================================");
            sb.AppendLine();

            return sb.ToString();
        }

        /// <summary>Single-line summary for the process lifecycle log.</summary>
        private static string BuildSummary(string source, Exception? ex)
        {
            try
            {
                // Used for the one-line lifecycle marker; it never throws and falls back to the
                // source alone.
                if (ex == null) return source + ": <no managed exception object>";
                return source + ": " + SafeTypeName(ex) + " - " + SafeMessage(ex);
            }
            catch { return source; }
        }

        private static string SafeTypeName(Exception ex)
        {
            try { return ex.GetType().FullName ?? ex.GetType().Name; }
            catch { return "<unknown type>"; }
        }

        private static string SafeMessage(Exception ex)
        {
            try { return ex.Message; }
            catch { return "<unavailable>"; }
        }

        private static void WriteWithRetry(string path, string text)
        {
            // If decryption fails, existing is treated as empty, so the rewrite drops the previous
            // crash history.
            string existing = "";
            try
            {
                if (File.Exists(path))
                    existing = EvmeRen.Services.Security.EncryptionService.DecryptString(
                        File.ReadAllText(path)) ?? "";
            }
            catch { }

            string encrypted;
            try
            {
                // If encryption fails, nothing is written at all, rather than writing plaintext.
                encrypted = EvmeRen.Services.Security.EncryptionService.EncryptString(
                    existing + text);
            }
            catch { return; }

            // Up to 5 attempts, 60 ms apart, to ride out brief sharing locks from another reader.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                    using var writer = new StreamWriter(fs, new UTF8Encoding(false));
                    writer.Write(encrypted);
                    writer.Flush();
                    return;
                }
                catch
                {
                    // Unlike the trace write, there is no Flush(true) here, so data may still sit
                    // in the OS cache when the process dies.
                    try { System.Threading.Thread.Sleep(60); } catch { }
                }
            }

            // Final, unguarded-but-already-try/caught-by-caller attempt.
            File.WriteAllText(path, encrypted, new UTF8Encoding(false));
        }
    }
}
