using System;
using EvmeRen.Models;
using EvmeRen.Models.Overlay;

namespace EvmeRen.Services.Overlay
{
    /// <summary>Producer of small live machine metrics for the basic overlay.</summary>
    public interface IBasicMetricsSource
    {
        /// <summary>Fires with a fresh snapshot.</summary>
        event Action<BasicMetricsSnapshot> Updated;

        /// <summary>Last snapshot.</summary>
        BasicMetricsSnapshot Current { get; }

        /// <summary>
        /// Starts producing Updated events.
        /// </summary>
        void Start();

        void Stop();
    }
}
