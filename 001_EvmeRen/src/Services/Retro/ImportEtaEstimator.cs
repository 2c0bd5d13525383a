using System;
using System.Collections.Generic;

namespace EvmeRen.Services.Retro
{
    /// <summary>
    /// Rolling ETA estimator for the import pipeline. Keeps a ring buffer of
    /// (timestamp, doneUnits) samples over a rolling window (60s by default);
    /// ETA = remaining / (delta units / delta time) across that window, so the
    /// estimate follows the current throughput instead of the average since the
    /// start of the import. Successive estimates are blended to smooth the output.
    /// </summary>
    public sealed class ImportEtaEstimator
    {
        /// <summary>
        /// Width of the rolling window; samples older than this are dropped unless that would leave
        /// fewer than two.
        /// </summary>
        private readonly TimeSpan _window;
        /// <summary>
        /// Update and Reset can be called from different threads; every state change happens under
        /// this lock.
        /// </summary>
        private readonly object _gate = new();
        private readonly Queue<(DateTime timeUtc, long done)> _samples = new();
        private double _smoothedEtaSec = -1;
        /// <summary>
        /// -1 means nothing recorded yet, so the first Update always adds a sample, even when done
        /// is 0.
        /// </summary>
        private long _lastRecordedDone = -1;

        // Minimum time span between the oldest retained sample and now before an
        // estimate is produced. Shorter spans give an unreliable rate.
        private static readonly TimeSpan MinSpan = TimeSpan.FromSeconds(2);

        public ImportEtaEstimator()
            : this(TimeSpan.FromSeconds(60)) { }

        public ImportEtaEstimator(TimeSpan window)
        {
            // Zero or negative windows fall back to 60s, since they would evict all but two
            // samples.
            _window = window > TimeSpan.Zero ? window : TimeSpan.FromSeconds(60);
        }

        /// <summary>
        /// Drops accumulated samples and the last-emitted ETA. Used between multiple
        /// imports in a batch; the next one starts with a fresh ring buffer.
        /// </summary>
        public void Reset()
        {
            lock (_gate)
            {
                _samples.Clear();
                _smoothedEtaSec = -1;
                _lastRecordedDone = -1;
            }
        }

        /// <summary>
        /// Updates the estimator with the current progress sample. Returns
        /// <c>null</c> when there is not yet enough data to estimate (fewer than 2 samples,
        /// or the window currently spans less than <c>MinSpan</c> seconds — typically the
        /// first second or two of any import).
        /// </summary>
        public double? Update(long done, long total, DateTime nowUtc)
        {
            lock (_gate)
            {
                // Unknown or empty totals give no estimate rather than a divide by zero later.
                if (total <= 0)
                {
                    return null;
                }

                long remaining = total - done;
                // Finished or overshot progress yields null, not 0, so the caller decides what to
                // show.
                if (remaining <= 0)
                {
                    return null;
                }

                // Only add a new sample when the buffer is empty or the done counter
                // actually advanced. This keeps the ring buffer sparse when the same
                // progress value is reported repeatedly.
                if (_samples.Count == 0 || done != _lastRecordedDone)
                {
                    _samples.Enqueue((nowUtc, done));
                    _lastRecordedDone = done;
                }

                // Drop samples older than the rolling window, but always keep at least
                // two so we can still compute a delta.
                while (_samples.Count > 2 && (nowUtc - _samples.Peek().timeUtc) > _window)
                    _samples.Dequeue();

                if (_samples.Count < 2)
                    return null;

                var first = _samples.Peek();
                double elapsedSec = (nowUtc - first.timeUtc).TotalSeconds;
                // Measured from the oldest kept sample to the current done, e.g. 100 units over
                // 20s gives 5 units/s.
                long deltaDone = done - first.done;

                // Not enough time has elapsed for a meaningful rate. Common case: the
                // import just started and we have only a couple of samples, or the caller
                // is polling sub-second and all samples are clustered in the first moment.
                if (elapsedSec < MinSpan.TotalSeconds || deltaDone < 1)
                    return null;

                // Named in bytes per second but counts whatever units done and total use.
                double rateBps = deltaDone / elapsedSec;
                if (rateBps <= 0)
                    return null;

                // Example: 300 remaining at 5 units/s gives 60s.
                double rawEtaSec = remaining / rateBps;

                // Cheap "smoothed" ETA: blend the previous emit with the new raw value, so
                // any single windowing wobble doesn't whipsaw the UI.
                _smoothedEtaSec = _smoothedEtaSec < 0 ? rawEtaSec : _smoothedEtaSec * 0.5 + rawEtaSec * 0.5;
                return _smoothedEtaSec;
            }
        }
    }
}
