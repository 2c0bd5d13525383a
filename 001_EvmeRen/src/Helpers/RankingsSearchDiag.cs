using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Dev-only diagnostic trace for the rankings search highlight.
    /// Gated on DebugLog.IsDevMachine — ships dark otherwise.
    /// Producers enqueue a timestamped line and schedule one delayed
    /// flush task, so the UI thread never touches the disk.
    /// </summary>
    public static class RankingsSearchDiag
    {
        private const string FileName = "Rankings-Search-Diag.txt";

        // Burst window: one append per burst keeps the log readable.
        private const int FlushDelayMs = 1500;

        private static readonly System.Collections.Concurrent.ConcurrentQueue<string> _pending = new();
        private static int _flushScheduled;

        public static void Log(string message)
        {
            try
            {
                if (!DebugLog.IsDevMachine) return;
                _pending.Enqueue(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + message + Environment.NewLine);
                ScheduleFlush();
            }
            catch { }
        }

        private static void ScheduleFlush()
        {
            try
            {
                // Only the caller that flips the flag from 0 to 1 starts a drain. Others just
                // enqueue and ride that flush.
                if (Interlocked.Exchange(ref _flushScheduled, 1) != 0) return;
                _ = Task.Run(DrainAsync);
            }
            catch { Interlocked.Exchange(ref _flushScheduled, 0); }
        }

        private static async Task DrainAsync()
        {
            try
            {
                await Task.Delay(FlushDelayMs).ConfigureAwait(false);
                var batch = new StringBuilder();
                while (_pending.TryDequeue(out var line)) batch.Append(line);
                if (batch.Length > 0)
                    DebugLog.WriteToDebugFiles(FileName, batch.ToString());
            }
            catch { }
            finally
            {
                // The flag is cleared before re-checking the queue. A line enqueued after the
                // drain then either schedules its own flush or is caught by this check.
                Interlocked.Exchange(ref _flushScheduled, 0);
                // Lines that raced in after the final drain still flush.
                try { if (!_pending.IsEmpty) ScheduleFlush(); } catch { }
            }
        }

        /// <summary>
        /// Compact label for a search row, used in log lines. Never throws; null gives "(none)".
        /// </summary>
        public static string Describe(object row)
        {
            try
            {
                if (row is ViewModels.Pages.RankingsSearchRow suggestion)
                {
                    if (suggestion.IsPlayer && suggestion.Player != null)
                        return "player:" + suggestion.Player.DisplayName;
                    if (suggestion.IsBoard && suggestion.Board != null)
                        return "board:" + suggestion.Board.Title;
                }
                return row?.ToString() ?? "(none)";
            }
            catch { return "(unreadable)"; }
        }
    }
}
