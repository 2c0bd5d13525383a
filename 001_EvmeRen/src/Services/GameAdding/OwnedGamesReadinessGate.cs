using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Counts the owned-library adds in progress, so the install-state reconciler waits for them
    /// to finish instead of flipping rows that are still arriving. Each add holds a scope from
    /// <see cref="BeginOwnedAdding"/> and releases it when disposed.
    /// </summary>
    public sealed class OwnedGamesReadinessGate
    {
        private readonly object _gate = new();
        private int _active;
        private TaskCompletionSource<bool> _idle = NewIdle(true);

        public bool IsIdle { get { lock (_gate) return _active == 0; } }

        public IDisposable BeginOwnedAdding()
        {
            lock (_gate)
            {
                if (_active++ == 0) _idle = NewIdle(false);
            }
            return new Scope(this);
        }

        /// <summary>Waits until no add is running, or the timeout passes; true when idle.</summary>
        public async Task<bool> WaitUntilIdleAsync(TimeSpan timeout)
        {
            Task idle;
            lock (_gate)
            {
                if (_active == 0) return true;
                idle = _idle.Task;
            }
            return await Task.WhenAny(idle, Task.Delay(timeout)).ConfigureAwait(false) == idle;
        }

        private void End()
        {
            TaskCompletionSource<bool>? release = null;
            lock (_gate)
            {
                if (_active == 0) return;
                if (--_active == 0) release = _idle;
            }
            release?.TrySetResult(true);
        }

        private static TaskCompletionSource<bool> NewIdle(bool done)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (done) tcs.SetResult(true);
            return tcs;
        }

        private sealed class Scope : IDisposable
        {
            private OwnedGamesReadinessGate? _owner;
            public Scope(OwnedGamesReadinessGate owner) => _owner = owner;
            public void Dispose() => Interlocked.Exchange(ref _owner, null)?.End();
        }
    }
}
