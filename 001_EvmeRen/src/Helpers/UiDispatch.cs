using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace EvmeRen.Helpers;

/// <summary>
/// UI-thread read access for daemon-side callers.
/// </summary>
/// <remarks>
/// <para>
/// WPF objects such as <see cref="Application.MainWindow"/> may only be read
/// on the UI thread. Reads from other threads are marshalled through
/// <see cref="Dispatcher.Invoke{TResult}(Func{TResult}, DispatcherPriority, CancellationToken, TimeSpan)"/>
/// with an explicit timeout, so a busy UI thread never blocks the caller
/// indefinitely.
/// </para>
/// <para>
/// Every read returns null when it cannot complete safely; every call site
/// MUST handle the null case, typically by skipping the current cycle.
/// </para>
/// </remarks>
public static class UiDispatch
{
    // Default bound for Dispatcher.Invoke in the read overloads.
    private const int DefaultTimeoutSeconds = 5;

    // Occasional breadcrumb when a dispatch fails chronically, without
    // flooding the log on every cycle.
    private const int MaxFailureBreadcrumbs = 8;

    /// <summary>
    /// Shared by every site and never reset, so after 8 failures in total, later failures log
    /// nothing.
    /// </summary>
    private static int _failureCount;

    // ── Reads ─────────────────────────────────────────────────────────
    // Read a single reference through the UI thread. Returns null when
    // there is no Application yet, the dispatch times out, or anything
    // else prevents a safe UI-thread evaluation. CALLER MUST HANDLE
    // THE NULL ANSWER GRACEFULLY — a null read is the normal
    // "skip this cycle, try again next tick" signal, not an error.
    public static T? Read<T>(Func<T?> read, string site) where T : class
    {
        if (read is null) return null;

        try
        {
            // Application.Current is null when no Application exists, which yields null rather
            // than an exception.
            var app = Application.Current;
            var dispatcher = app?.Dispatcher;
            if (dispatcher is null)
            {
                Note(site, "no dispatcher yet");
                return null;
            }

            // On the UI thread the delegate runs directly, with no timeout applied.
            if (dispatcher.CheckAccess())
            {
                return read();
            }

            // Invoke with a bounded timeout: the caller waits
            // DefaultTimeoutSeconds at most.
            return dispatcher.Invoke(read, DispatcherPriority.Send,
                CancellationToken.None, TimeSpan.FromSeconds(DefaultTimeoutSeconds));
        }
        catch (Exception ex)
        {
            // An exception thrown by the read delegate itself also ends up here and becomes null.
            Note(site, $"{ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    // Read the main window. See Read<T> for null/caller-handling contracts. The
    // typed wrapper makes the common lookup case less verbose at call sites.
    public static MainWindow? GetMainWindow(string site)
        => Read<MainWindow>(() => Application.Current?.MainWindow as MainWindow, site);

    private static void Note(string site, string reason)
    {
        try
        {
            // Interlocked, because reads arrive from several threads at once.
            var n = Interlocked.Increment(ref _failureCount);
            if (n <= MaxFailureBreadcrumbs)
                CrashLogger.Breadcrumb($"UI-thread read failed [{site}]: {reason}");
        }
        catch { /* best-effort breadcrumb — never turn a read failure into a crash */ }
    }
}
