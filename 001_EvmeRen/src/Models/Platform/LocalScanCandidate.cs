namespace EvmeRen.Models.Platform
{
    /// <summary>
    /// A game found by a local folder scan and offered in the Add Local Games list: the folder, its
    /// executable, the store it looks like it came from, and (once prepared) the built library
    /// row with its cover.
    /// </summary>
    public class LocalScanCandidate
    {
        public string Name { get; set; } = string.Empty;
        public string FolderPath { get; set; } = string.Empty;
        public string BestExePath { get; set; } = string.Empty;
        public string SuspectedPlatform { get; set; } = string.Empty;
        public string SuspectedAppId { get; set; } = string.Empty;
        public string CoverImagePath { get; set; } = string.Empty;
        /// <summary>The row built and enriched during the scan; null until prepared.</summary>
        public GameData? PreparedGame { get; set; }
    }

    /// <summary>Progress of a local scan: the walk over the chosen folders, then the preparation of each find.</summary>
    public class LocalScanProgress
    {
        public string CurrentDirectory { get; set; } = string.Empty;
        public int GamesFound { get; set; }
        public int DirectoryIndex { get; set; }
        public int DirectoryCount { get; set; }
        public bool IsPreparingDetails { get; set; }
        public int PreparedCount { get; set; }
        public int PrepareTotal { get; set; }
        public string LatestCoverImagePath { get; set; } = string.Empty;
    }

    /// <summary>What the installed-games importer did with one candidate, and why.</summary>
    public class CandidateImportOutcome
    {
        public GamesFolderCandidate? Candidate { get; set; }
        public CandidateImportAction Action { get; set; }
        public string Reason { get; set; } = string.Empty;
        public GameData? Game { get; set; }
        public bool Changed { get; set; }
    }
}
