/*
 * Asks the server for fresh account data shortly after a Pro membership ends, and also every five
 * minutes. Each L6DB2Cache snapshot schedules a one-shot timer that replaces any earlier one. Both
 * timers run on the UI dispatcher and call ServerMeFetcher.FetchAsync.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using EvmeRen.Services.Server;

namespace EvmeRen.Helpers
{
    public sealed class ProExpiryWatcher
    {
        private readonly L6DB2Cache _cache;
        private readonly ServerMeFetcher _me;
        private readonly Dispatcher _ui;
        private readonly DispatcherTimer _backstop;

        private DispatcherTimer _atExpiry;

        public ProExpiryWatcher(L6DB2Cache cache, ServerMeFetcher me)
        {
            _cache = cache ?? throw new ArgumentNullException(nameof(cache));
            _me    = me    ?? throw new ArgumentNullException(nameof(me));

            _ui = (Application.Current?.Dispatcher) ?? Dispatcher.CurrentDispatcher;

            // This DispatcherTimer constructor overload starts the timer at once, so the
            // five-minute refresh runs from construction on.
            _backstop = new DispatcherTimer(TimeSpan.FromMinutes(5),
                                            DispatcherPriority.Background,
                                            (s, e) => Refetch(), _ui);

            _cache.SnapshotChanged += OnSnapshot;

            // Subscribing first and then scheduling from the current snapshot also covers a
            // snapshot that already exists.
            if (_cache.Current != null) Schedule(_cache.Current);
        }

        private void OnSnapshot(EvmeRen.Services.Server.L6DB2Cache.Snapshot snap) => Schedule(snap);

        private void Schedule(EvmeRen.Services.Server.L6DB2Cache.Snapshot snap)
        {
            if (!_ui.CheckAccess()) { _ui.BeginInvoke(new Action(() => Schedule(snap))); return; }
            try
            {
                _atExpiry?.Stop();
                _atExpiry = null;

                if (snap is null || !snap.IsProActive || snap.ProUntilUtc is null) return;

                // The timer fires 20 seconds after the end time, but no sooner than 5 seconds from
                // now. Ending in 10 minutes gives 10m20s; already ended gives 5s; more than 24
                // hours away sets no timer and leaves the backstop to cover it.
                TimeSpan wait = snap.ProUntilUtc.Value - DateTime.UtcNow + TimeSpan.FromSeconds(20);
                if (wait < TimeSpan.FromSeconds(5)) wait = TimeSpan.FromSeconds(5);
                if (wait > TimeSpan.FromHours(24)) return;

                // The handler stops its own timer, so it fires only once.
                _atExpiry = new DispatcherTimer(wait, DispatcherPriority.Background,
                                                (s, e) => { _atExpiry?.Stop(); Refetch(); }, _ui);
            }
            catch { }
        }

        private void Refetch()
        {
            // Starts the fetch without awaiting it, so only exceptions thrown synchronously are
            // caught here.
            try { _me.FetchAsync(CancellationToken.None); } catch { }
        }
    }
}
