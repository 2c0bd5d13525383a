using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Server;
using EvmeRen.Services.Telemetry;

namespace EvmeRen.Services.Career
{
    /// <summary>
    /// Bridges the app's search boxes into search-activity reporting:
    /// - DEBOUNCES per surface (each box reports only after its query has been quiet for ~900ms,
    ///   so a fast typer's keystroke-by-keystroke prefixes never become separate rows), and
    /// - THROTTLES across surfaces (reports are at least 3s apart, and a term equal to the last
    ///   reported one is not reported again), and
    /// - every report also fires the shared search-performed achievement signal.
    /// </summary>
    public static class SearchActivityReporter
    {
        private const int MinQueryLength = 2;

        private static readonly TimeSpan Debounce = TimeSpan.FromMilliseconds(900);
        private static readonly TimeSpan MinGap = TimeSpan.FromSeconds(3);

        private static readonly object _gate = new();
        /// <summary>
        /// One pending debounce per surface; a newer keystroke cancels and replaces it.
        /// </summary>
        private static readonly Dictionary<string, CancellationTokenSource> _pending = new(StringComparer.Ordinal);
        private static DateTime _lastReportUtc = DateTime.MinValue;
        private static string _lastReported = string.Empty;

        /// <summary>
        /// Debounced per-surface report. Safe to call on every keystroke / filter-option change.
        /// </summary>
        public static void Report(string surface, string query)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(surface))
                {
                    return;
                }

                var term = (query ?? string.Empty).Trim();
                // A query shorter than 2 characters after trimming cancels the surface's pending
                // report without sending.
                if (term.Length < MinQueryLength)
                {
                    CancelPending(surface);
                    return;
                }

                CancellationTokenSource cts;
                lock (_gate)
                {
                    if (_pending.TryGetValue(surface, out var prior))
                    {
                        try
                        {
                            prior.Cancel();
                            prior.Dispose();
                        }
                        catch
                        {
                        }
                    }

                    cts = new CancellationTokenSource();
                    _pending[surface] = cts;
                }

                _ = SendAfterQuietAsync(surface, term, cts);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Immediate report for explicit intent (pressing Search / Enter) — still globally
        /// throttled, but bypasses the per-keystroke debounce.
        /// </summary>
        public static void ReportImmediate(string surface, string query)
        {
            try
            {
                var term = (query ?? string.Empty).Trim();
                if (term.Length < MinQueryLength)
                {
                    return;
                }

                // Drops the debounced report so the same query is not sent twice.
                CancelPending(surface);
                Send(term);
            }
            catch
            {
            }
        }

        private static async Task SendAfterQuietAsync(string surface, string query, CancellationTokenSource cts)
        {
            try
            {
                await Task.Delay(Debounce, cts.Token).ConfigureAwait(false);
            }
            catch
            {
                // Cancelled means a newer query or a short query replaced this one; nothing is
                // sent.
                return;
            }
            finally
            {
                lock (_gate)
                {
                    // Only remove our own entry (a newer query may have replaced it).
                    if (_pending.TryGetValue(surface, out var current) && ReferenceEquals(current, cts))
                    {
                        _pending.Remove(surface);
                    }
                }

                try
                {
                    cts.Dispose();
                }
                catch
                {
                }
            }

            Send(query);
        }

        private static void Send(string query)
        {
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                // Within 3 seconds of the last report, the term is dropped outright, not queued
                // for later.
                if (now - _lastReportUtc < MinGap)
                {
                    return;
                }

                // The same term, ignoring case, is never reported twice in a row, even after the
                // gap.
                if (string.Equals(query, _lastReported, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Throttle state updates inside the lock, so two surfaces finishing together
                // cannot both pass.
                _lastReportUtc = now;
                _lastReported = query;
            }

            try
            {
                ActivityEvents.RecordSearch(query);
            }
            catch
            {
            }

            try
            {
                UsageTelemetry.SearchQuery(query);
            }
            catch
            {
            }

            try
            {
                AchievementProgressSignals.SearchPerformed();
            }
            catch
            {
            }
        }

        private static void CancelPending(string surface)
        {
            lock (_gate)
            {
                if (!_pending.TryGetValue(surface, out var pending))
                {
                    return;
                }

                _pending.Remove(surface);
                try
                {
                    pending.Cancel();
                    pending.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
