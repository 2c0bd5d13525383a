using EvmeRen.Models;

namespace EvmeRen.Views.Windows
{
    /// <summary>One side of a duplicate pair shown in the duplicate-resolution dialog.</summary>
    public class DuplicateGameOption
    {
        public string Name { get; set; } = string.Empty;
        public string AppId { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        /// <summary>Free text under the name (install state, size, path).</summary>
        public string Info { get; set; } = string.Empty;
        public GameData? GameData { get; set; }
    }

    /// <summary>How the caller should settle the remaining duplicates after this pair.</summary>
    public enum DuplicateBulkAction
    {
        None,
        KeepAllPlatform1,
        KeepAllPlatform2,
        KeepAllVersions,
    }
}
