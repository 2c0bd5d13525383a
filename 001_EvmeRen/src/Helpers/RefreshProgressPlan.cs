using System;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Maps the stages of a library refresh onto one 0..1 progress bar. Each stage owns its
    /// weighted share of the bar; Phase(stage, within) reports that the stage is "within" done,
    /// so the bar shows the finished stages' shares plus that part of the current one. The bar
    /// never moves back within one plan.
    /// </summary>
    public sealed class RefreshProgressPlan
    {
        private readonly Action<double> _report;
        private readonly double[] _weights;
        private readonly double _total;
        private double _last;

        public RefreshProgressPlan(Action<double> report, params double[] stageWeights)
        {
            _report = report ?? (_ => { });
            _weights = stageWeights != null && stageWeights.Length > 0 ? stageWeights : new[] { 1.0 };
            double total = 0;
            foreach (var w in _weights) total += Math.Max(0, w);
            _total = total > 0 ? total : 1.0;
        }

        public int StageCount => _weights.Length;

        public void Phase(int stage, double within = 0.0)
        {
            if (stage < 0) stage = 0;
            double done = 0;
            for (int i = 0; i < stage && i < _weights.Length; i++) done += Math.Max(0, _weights[i]);
            if (stage < _weights.Length) done += Math.Max(0, _weights[stage]) * Math.Clamp(within, 0.0, 1.0);
            double value = Math.Clamp(done / _total, 0.0, 1.0);
            lock (this)
            {
                if (value < _last) return;
                _last = value;
            }
            _report(value);
        }

        /// <summary>Fills the bar.</summary>
        public void Complete()
        {
            lock (this) _last = 1.0;
            _report(1.0);
        }
    }
}
