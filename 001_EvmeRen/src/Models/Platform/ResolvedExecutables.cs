using System.Collections.Generic;

namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// Executable lookup result. PrimaryPath is empty when no candidate was chosen.
    /// </summary>
    public class ResolvedExecutables
    {
        // All executable candidates found.
        public List<string> CandidatePaths { get; set; } = new();

        // Best choice among the candidates.
        public string PrimaryPath { get; set; } = string.Empty;

        // True only when the candidates came from strong evidence.
        public bool Confident { get; set; } = false;
    }
}
