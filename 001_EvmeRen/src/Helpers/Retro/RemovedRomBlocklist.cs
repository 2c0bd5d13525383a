/*
 * Puts a game on the removed-ROM blocklists or takes it off them, by its path and its three
 * hashes. A null service or game makes either call a no-op.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Retro;

namespace EvmeRen.Helpers.Retro;

public static class RemovedRomBlocklist
{
    // Adds the game's ROM PATH and every known hash identity to their blocklists.
    public static async Task BlockAsync(IRemovedRomService service, RetroGame? game)
    {
        if (service == null || game == null) return;
        if (!string.IsNullOrEmpty(game.RomPath)) await service.AddAsync(game.RomPath);
        await service.AddHashesAsync(HashesOf(game));
    }

    public static async Task UnblockAsync(IRemovedRomService service, RetroGame? game)
    {
        if (service == null || game == null) return;
        // As in BlockAsync, the path step is skipped when RomPath is empty, but the hashes are
        // still sent.
        if (!string.IsNullOrEmpty(game.RomPath)) await service.RemoveAsync(game.RomPath);
        await service.RemoveHashesAsync(HashesOf(game));
    }

    private static IEnumerable<string> HashesOf(RetroGame game)
    {
        // Yields Crc32, Md5 and Sha1 in that order with no filtering, so empty values reach the
        // service too.
        yield return game.Crc32;
        yield return game.Md5;
        yield return game.Sha1;
    }
}
