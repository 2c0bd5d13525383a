using System.Linq;
using EvmeRen.Models;
using EvmeRen.Models.Retro;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// Projects a ROM onto the library's game row so it can sit in the backlog lists. The backlog
    /// fields are copied from the ROM; MainWindow writes edits of them back to the ROM.
    /// </summary>
    public static class RetroBacklogMapper
    {
        public static GameData ToBacklogGameData(RetroGame rom)
        {
            var cover = rom.Media?.BoxFront ?? rom.Media?.Box3DRender ?? rom.Media?.TitleSnap ?? "";
            return new GameData
            {
                ID = "retro:" + rom.Id,
                RetroId = rom.Id,
                IsRetro = true,
                Name = rom.Title ?? "",
                Platform = "Retro",
                PlatformEdition = rom.PlatformId ?? "",
                Developer = rom.Developer ?? "",
                Publisher = rom.Publisher ?? "",
                Genre = rom.Genres != null && rom.Genres.Count > 0 ? string.Join(", ", rom.Genres) : "",
                ReleaseDate = rom.ReleaseDate ?? "",
                Path = rom.RomPath ?? "",
                CoverImagePath = cover,
                RowThumbnailPath = cover,
                CustomBackgroundImagePath = rom.CustomBackgroundImagePath ?? "",
                CustomTags = rom.CustomTags != null && rom.CustomTags.Count > 0 ? string.Join(",", rom.CustomTags.Where(t => !string.IsNullOrWhiteSpace(t))) : "",
                BacklogType = rom.BacklogType ?? "",
                BacklogDateAdded = rom.BacklogDateAdded,
                BacklogPriority = rom.BacklogPriority,
                BacklogNotes = rom.BacklogNotes ?? "",
                BacklogCompleted = rom.BacklogCompleted,
                BacklogStatus = rom.BacklogStatus ?? "",
                BacklogProgressPercent = rom.BacklogProgressPercent,
                BacklogDeadline = rom.BacklogDeadline,
                MainStoryHours = rom.MainStoryHours,
                CompletionistHours = rom.CompletionistHours,
            };
        }
    }
}
