/*
 * Contract for the retro library, which exposes games, platforms, emulators, playlists and
 * settings as read-only lists, with async methods for changes. LibraryChanged signals updates.
 * LoadAsync, SaveAsync and FlushAsync handle persistence, and SuspendSaves pairs with
 * ResumeSavesAndFlushAsync for batch work.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public interface IRomLibraryService
{
    IReadOnlyList<RetroGame> Games { get; }
    IReadOnlyList<RetroPlatform> Platforms { get; }
    RetroSettings Settings { get; }
    IReadOnlyList<EmulatorConfig> Emulators { get; }
    IReadOnlyList<RetroPlaylist> Playlists { get; }
    Task AddOrUpdatePlaylistAsync(RetroPlaylist playlist);
    Task DeletePlaylistAsync(string playlistId);
    event EventHandler LibraryChanged;
    Task LoadAsync();
    Task SaveAsync();
    Task FlushAsync();
    /// <summary>
    /// A caller that suspends saves needs to end the suspension with ResumeSavesAndFlushAsync, the
    /// method meant to resume saving and write out.
    /// </summary>
    void SuspendSaves();
    Task ResumeSavesAndFlushAsync();
    Task AddOrUpdateGameAsync(RetroGame game);
    Task AddOrUpdateRangeAsync(IEnumerable<RetroGame> games);
    Task ClearLibraryAsync();
    Task RemoveGameAsync(string id);
    Task RemoveGamesAsync(IEnumerable<string> ids);
    Task SetFavoriteAsync(string id, bool isFavorite);
    Task SetRatingAsync(string id, int rating);
    Task SetNotesAsync(string id, string notes);
    Task SetTagsAsync(string id, List<string> tags);
    Task SetCompletionAsync(string id, bool completed, int percent);
    /// <summary>
    /// sessionMinutes defaults to 0, so callers that record only total minutes can leave it out.
    /// </summary>
    Task RecordPlayAsync(string id, double minutes, DateTime when, double sessionMinutes = 0d);
    Task RecordLaunchAsync(string id);
    Task AccrueLiveMinutesAsync(string id, double minutes);
    Task MarkMissingAsync(string id);
    Task MarkFoundAsync(string id);
    Task UpdateRomPathAsync(string id, string newPath);
    IEnumerable<RetroGame> Query(LibraryQuery query);
    Task AddOrUpdateEmulatorAsync(EmulatorConfig emulator);
    Task RemoveEmulatorAsync(string id);
    /// <summary>
    /// The result is nullable, so callers must check for a platform that has no emulator.
    /// </summary>
    EmulatorConfig? GetEmulatorForPlatform(string platformId);
    Task UpdateSettingsAsync(RetroSettings settings);
}
