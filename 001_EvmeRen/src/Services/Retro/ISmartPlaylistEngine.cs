/*
 * Contract for evaluating a playlist to its matching games or just their count.
 */
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro;

public interface ISmartPlaylistEngine
{
    IEnumerable<RetroGame> Evaluate(RetroPlaylist playlist);
    int EvaluateCount(RetroPlaylist playlist);
}
