/*
 * One selectable row when adding a completed game. It holds a library game, a retro game or a web
 * search hit, together with display title, sub-label, thumbnail path and initial letter.
 */
using EvmeRen.Models.Retro;
using EvmeRen.Services.Completion;

namespace EvmeRen.Models
{
    /// <summary>Candidate row for the add-game picker.</summary>
    public class CompletedAddCandidate
    {
        /// <summary>
        /// IsRetro and IsFromWeb are independent flags. Nothing here ties them to which of
        /// LibraryGame, RetroGame or WebHit is filled, and those three are null until assigned.
        /// </summary>
        public bool IsRetro { get; set; }
        public GameData LibraryGame { get; set; }
        public RetroGame RetroGame { get; set; }

        public string Title { get; set; } = string.Empty;
        public string SubLabel { get; set; } = string.Empty;
        public string ThumbnailPath { get; set; } = string.Empty;

        public string InitialLetter { get; set; } = string.Empty;

        public string SourceId { get; set; } = string.Empty;
        public bool IsFromWeb { get; set; }
        public CompletedWebGameSearchService.WebGameHit WebHit { get; set; }
        public string WebSourceName { get; set; } = string.Empty;
        public CompletedAddCandidate()
        {
        }
    }
}
