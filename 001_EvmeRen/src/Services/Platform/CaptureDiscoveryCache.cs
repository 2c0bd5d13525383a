/*
 * Plain data holders: a list of discovered capture paths, each with Source, Method, discovery time
 * and a shallow-scan flag, plus the last full-scan time.
 */
using System;
using System.Collections.Generic;

namespace EvmeRen.Services.Platform
{
    public class DiscoveredCapturePath
    {
        public string Path { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Method { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to local time at construction, not UTC.
        /// </summary>
        public DateTime DiscoveredAt { get; set; } = DateTime.Now;
        public bool ShallowScan { get; set; }
    }

    public class CaptureDiscoveryCache
    {
        public List<DiscoveredCapturePath> Paths { get; set; } = new();
        public DateTime LastFullScan { get; set; }
    }
}
