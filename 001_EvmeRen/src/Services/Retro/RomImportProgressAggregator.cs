/*
 * Merges the progress of concurrent ROM import jobs into one total, done count and percent, plus
 * the games added in the current batch. BeginJob adds a job's items to the shared totals and
 * returns an ImportJob handle that turns cumulative reports into deltas and records games;
 * disposing the handle ends the job. When the last active job ends, the counts and game list
 * reset. Changed is raised after each update, outside the lock, with handler exceptions swallowed.
 */
using System;
using System.Collections.Generic;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro
{
    public sealed class RomImportProgressAggregator
    {
        private readonly object _gate = new();
        private readonly List<RetroGame> _batchGames = new();
        private int _total;
        private int _done;
        private int _activeJobs;

        public int Total { get { lock (_gate) return _total; } }
        public int Done { get { lock (_gate) return _done; } }
        public bool IsActive { get { lock (_gate) return _activeJobs > 0; } }
        public int Percent
        {
            get
            {
                lock (_gate)
                {
                    if (_total <= 0) return 0;
                    // Truncates and clamps to 0..100: 2 done of 3 gives 66.
                    var p = (int)(100.0 * _done / _total);
                    return p < 0 ? 0 : (p > 100 ? 100 : p);
                }
            }
        }

        public List<RetroGame> BatchGamesSnapshot()
        {
            // A copy, so callers can enumerate while jobs keep adding.
            lock (_gate) return new List<RetroGame>(_batchGames);
        }

        public event EventHandler? Changed;

        public ImportJob BeginJob(int itemCount, int alreadyDone = 0)
        {
            if (itemCount < 0) itemCount = 0;
            if (alreadyDone < 0) alreadyDone = 0;
            lock (_gate)
            {
                _total += itemCount;
                // alreadyDone counts as done at once and becomes the handle's baseline:
                // BeginJob(100, 10) then ReportProgress(25) raises done by 15.
                _done += alreadyDone;
                _activeJobs++;
            }
            RaiseChanged();
            return new ImportJob(this, alreadyDone);
        }

        private void ApplyJobDelta(int delta)
        {
            if (delta == 0) return;
            lock (_gate)
            {
                _done += delta;
                // Clamped against the combined total of all jobs, so over-reporting cannot push
                // done past it.
                if (_done > _total) _done = _total;
                if (_done < 0) _done = 0;
            }
            RaiseChanged();
        }

        private void AddBatchGame(RetroGame game)
        {
            if (game == null) return;
            lock (_gate) _batchGames.Add(game);
        }

        private void EndJob()
        {
            lock (_gate)
            {
                _activeJobs--;
                // Reset happens only when no job remains, so a batch spans overlapping jobs.
                if (_activeJobs <= 0)
                {
                    _activeJobs = 0;
                    _total = 0;
                    _done = 0;
                    _batchGames.Clear();
                }
            }
            RaiseChanged();
        }

        private void RaiseChanged()
        {
            try { Changed?.Invoke(this, EventArgs.Empty); }
            catch { }
        }

        public sealed class ImportJob : IDisposable
        {
            private RomImportProgressAggregator? _owner;
            private int _lastReported;

            internal ImportJob(RomImportProgressAggregator owner, int alreadyDone)
            {
                _owner = owner;
                _lastReported = alreadyDone;
            }

            public void ReportProgress(int cumulativeDone)
            {
                var owner = System.Threading.Volatile.Read(ref _owner);
                if (owner == null) return;
                if (cumulativeDone < 0) cumulativeDone = 0;
                // A lower cumulative value gives a negative delta and lowers done.
                var delta = cumulativeDone - _lastReported;
                _lastReported = cumulativeDone;
                owner.ApplyJobDelta(delta);
            }

            public void AddGame(RetroGame game)
            {
                System.Threading.Volatile.Read(ref _owner)?.AddBatchGame(game);
            }

            public void Dispose()
            {
                // Exchange makes EndJob run once even if Dispose is called twice; afterwards
                // ReportProgress and AddGame do nothing.
                var owner = System.Threading.Interlocked.Exchange(ref _owner, null);
                owner?.EndJob();
            }
        }
    }
}
