/*
 * Watches game library folders for directories being created, renamed or deleted, and turns bursts
 * of such events into one call of the supplied async callback. Every event, and every watcher
 * error, restarts a one-shot 6-second timer, so the callback runs 6 seconds after the last event.
 * Dispose stops the timer and detaches all watchers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.Platform
{
    public sealed class GameFolderWatcherService : IDisposable
    {
        private static readonly TimeSpan DebounceDelay = TimeSpan.FromSeconds(6);

        private readonly Func<Task> _onChangedAsync;
        private readonly Timer _debounce;
        /// <summary>
        /// This is 1 while the callback runs. It is set and cleared with Interlocked so that timer
        /// ticks do not overlap.
        /// </summary>
        private int _firing;
        private bool _disposed;

        private readonly List<FileSystemWatcher> _watchers = new();

        public GameFolderWatcherService(Func<Task> onChangedAsync)
        {
            _onChangedAsync = onChangedAsync ?? throw new ArgumentNullException(nameof(onChangedAsync));
            _debounce = new Timer(OnDebounceElapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start(IEnumerable<string> roots)
        {
            if (roots == null || _disposed) return;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var root in roots)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) continue;
                    // Roots repeated within one call, compared without case, get a single watcher.
                    // Missing or unreadable roots are skipped silently.
                    if (!seen.Add(root)) continue;

                    var w = new FileSystemWatcher(root)
                    {
                        NotifyFilter = NotifyFilters.DirectoryName,
                        IncludeSubdirectories = true,
                        InternalBufferSize = 64 * 1024,   
                        EnableRaisingEvents = true
                    };
                    w.Created += OnFsEvent;
                    w.Renamed += OnFsEvent;
                    w.Deleted += OnFsEvent;
                    w.Error   += OnError;

                    _watchers.Add(w);
                }
                catch
                {
                }
            }
        }

        private void OnFsEvent(object sender, FileSystemEventArgs e) => Bump();
        /// <summary>
        /// A watcher error, such as a buffer overflow, means events may have been lost, so it is
        /// treated as a change.
        /// </summary>
        private void OnError(object sender, ErrorEventArgs e) => Bump();   

        private void Bump()
        {
            if (_disposed) return;
            // Each call pushes the single due time 6 seconds ahead, with no repeat. A steady
            // stream of events therefore keeps delaying the callback.
            try { _debounce.Change(DebounceDelay, Timeout.InfiniteTimeSpan); }
            catch { }
        }

        private async void OnDebounceElapsed(object? state)
        {
            if (_disposed) return;
            // A tick that arrives while the previous callback is still running is dropped, not
            // queued. A later event restarts the timer.
            if (Interlocked.CompareExchange(ref _firing, 1, 0) != 0) return;   
            try
            {
                await _onChangedAsync().ConfigureAwait(false);
            }
            catch
            {
            }
            finally
            {
                Interlocked.Exchange(ref _firing, 0);
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            // The timer is disposed before the watchers, and _disposed is already set, so late
            // events and ticks return early.
            try { _debounce.Dispose(); } catch { }

            foreach (var w in _watchers)
            {
                try
                {
                    w.EnableRaisingEvents = false;
                    w.Created -= OnFsEvent;
                    w.Renamed -= OnFsEvent;
                    w.Deleted -= OnFsEvent;
                    w.Error   -= OnError;
                    w.Dispose();
                }
                catch
                {
                }
            }
            _watchers.Clear();
        }
    }
}
