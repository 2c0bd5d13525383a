using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Data
{
    /// <summary>v0.6.243: Per-key debounced-save coalescer.
    ///
    ///   * Absorbs requests for the debounce window (default 750ms)
    ///     and fires a single write per key.
    ///   * Maintains a separate `Pending` flag per key so FlushAsync /
    ///     FlushAllAsync can drain pending writes on shutdown.
    ///   * Last-write-wins per key — only the latest writer handed
    ///     to RequestSave is run when the window closes.
    /// </summary>
    public sealed class SaveCoalescerService
    {
        public const int DefaultDebounceMs = 750;

        private readonly ConcurrentDictionary<string, PathState> _states = new(StringComparer.OrdinalIgnoreCase);
        private readonly int _debounceMs;
        private int _requestCount;
        private int _writeCount;

        private sealed class PathState
        {
            public Func<Task>? Writer;
            public Timer? Timer;
            public bool    Pending;
            public long    RequestSeq;
            public readonly SemaphoreSlim WriteGate = new(1, 1);
            public readonly object        Sync      = new();
        }

        public SaveCoalescerService(int debounceMs = DefaultDebounceMs)
        {
            // Zero or negative windows fall back to 750 ms rather than firing immediately.
            _debounceMs = debounceMs <= 0 ? DefaultDebounceMs : debounceMs;
            // Best-effort drain on shutdown so we don't lose the last
            // write if the user exits within the debounce window.
            try { AppDomain.CurrentDomain.ProcessExit += (_, _) => FlushAllBlocking(3000); } catch { }
        }

        /// <summary>Schedule <paramref name="writeAsync"/> to run after
        /// the debounce window for the given key. Subsequent calls
        /// before the timer fires reset the window AND replace the
        /// pending writer (last-write-wins), so only ONE actual write
        /// runs per window.
        /// </summary>
        public void RequestSave(string key, Func<Task> writeAsync)
        {
            if (string.IsNullOrEmpty(key) || writeAsync == null) return;
            // One state per key for the life of the service; keys compare case-insensitively, so
            // path casing variants share a window.
            var state = _states.GetOrAdd(key, _ => new PathState());
            long rs;
            lock (state.Sync)
            {
                state.Writer = writeAsync;
                state.Pending = true;
                // The sequence number lets a finishing write tell whether a newer request arrived
                // while it ran.
                rs = ++state.RequestSeq;
                // A single timer is reused; each request pushes it a full window later, so steady
                // requests delay the write until they pause.
                if (state.Timer == null)
                    state.Timer = new Timer(_ => { try { OnTimer(key); } catch { } }, null, _debounceMs, Timeout.Infinite);
                else
                    state.Timer.Change(_debounceMs, Timeout.Infinite);
            }
            Interlocked.Increment(ref _requestCount);
            Diag($"request key={Short(key)} seq={rs} totalReq={_requestCount}");
        }

        private void OnTimer(string key)
        {
            // Fire-and-forget; writes are serialised via the per-key
            // SemaphoreSlim.
            _ = WriteIfPendingAsync(key);
        }

        private async Task WriteIfPendingAsync(string key)
        {
            if (!_states.TryGetValue(key, out var state)) return;
            // The gate ensures a timer write and a flush for the same key never run the writer
            // concurrently.
            await state.WriteGate.WaitAsync().ConfigureAwait(false);
            try
            {
                Func<Task>? writer;
                long seq;
                lock (state.Sync)
                {
                    // A second drain that finds nothing pending does nothing, so flushing after
                    // the timer already wrote is cheap.
                    if (!state.Pending) return;
                    writer = state.Writer;
                    seq    = state.RequestSeq;
                }
                if (writer == null) return;
                try { await writer().ConfigureAwait(false); }
                catch (Exception ex) { Diag($"write FAILED key={Short(key)}: {ex.Message}"); return; }
                Interlocked.Increment(ref _writeCount);
                // Pending is cleared only if no request came in during the write; otherwise that
                // newer writer still runs.
                lock (state.Sync) { if (state.RequestSeq == seq) state.Pending = false; }
                Diag($"write OK key={Short(key)} seq={seq} totalWrite={_writeCount}");
            }
            finally
            {
                state.WriteGate.Release();
            }
        }

        /// <summary>Drain the pending write for the given key. Use on
        /// app shutdown or before read paths that must see the most
        /// recent in-memory state.</summary>
        public async Task FlushAsync(string key)
        {
            if (!_states.TryGetValue(key, out var state)) return;
            lock (state.Sync)
            {
                // Cancel live timer so we drain immediately instead of
                // waiting up to debounce window for an already-pending write.
                state.Timer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
            await WriteIfPendingAsync(key).ConfigureAwait(false);
        }

        /// <summary>Drain every key. Used on shutdown paths.</summary>
        public async Task FlushAllAsync()
        {
            var tasks = new System.Collections.Generic.List<Task>();
            foreach (var kvp in _states)
            {
                lock (kvp.Value.Sync) { kvp.Value.Timer?.Change(Timeout.Infinite, Timeout.Infinite); }
                tasks.Add(WriteIfPendingAsync(kvp.Key));
            }
            // Writer failures are already logged per key, so aggregate errors are discarded here.
            try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
        }

        /// <summary>Synchronous variant for shutdown contexts where
        /// awaiting isn't possible (AppDomain.ProcessExit). Uses
        /// Task.Wait with a hard timeout.</summary>
        public void FlushAllBlocking(int timeoutMs = 3000)
        {
            // On timeout the remaining writes keep running in the background and may be lost when
            // the process ends.
            try { FlushAllAsync().Wait(timeoutMs); } catch { }
        }

        private static string Short(string key)
        {
            // Logs show only the file-name part of a path key; invalid path characters fall back
            // to the whole key.
            try { return Path.GetFileName(key); } catch { return key; }
        }

        private static void Diag(string msg)
        {
            try
            {
                DebugLog.WriteToDebugFiles("SaveCoalescer.txt",
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {msg}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
