using System;
using System.Collections.Generic;
using EvmeRen.Helpers;
using EvmeRen.Models;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Convergence service for "games beaten" — projects per-ROM "I beat this"
    /// retro marks onto the library's beaten-game shape at read time, so the
    /// readers see library and retro completions together.
    ///
    /// <para>Source data is left untouched: a marked ROM appears in the merged
    /// list as a cached projection while it is marked, and its projection is
    /// evicted once the mark is cleared.</para>
    /// </summary>
    public sealed class BacklogBeatenService
    {
        /// <summary>
        /// Collects the library rows and retro ROMs flagged "I beat this" into one
        /// list. Callers must NOT insert these into the library collections.
        /// </summary>
        /// <param name="libraryGames">
        /// Raw library rows; a row is included when BacklogCompleted is set and it
        /// has a BacklogType. Null-safe (treated as empty).
        /// </param>
        /// <param name="roms">
        /// Raw retro rows; a ROM is projected when BacklogCompleted is set and it
        /// has a BacklogType. Null-safe (treated as empty).
        /// </param>
        /// <param name="wireProjection">
        /// Optional hook invoked once per freshly created ROM projection (cached
        /// projections are not passed again). Null accepted.
        /// </param>
        public List<GameData> Collect(
            System.Collections.Generic.IEnumerable<GameData>? libraryGames,
            System.Collections.Generic.IEnumerable<RetroGame>? roms,
            Action<GameData>? wireProjection = null)
        {
            var resultList = new List<GameData>();
            if (libraryGames != null)
            {
                // Library rows count when marked completed with a backlog type.
                foreach (var g in libraryGames)
                {
                    if (g == null) continue;
                    if (!g.BacklogCompleted) continue;
                    if (string.IsNullOrEmpty(g.BacklogType)) continue;
                    resultList.Add(g);
                }
            }
            // Collect the ROM ids that project, so stale cached projections can be
            // evicted in the same pass.
            var liveRomIds = new HashSet<string>(StringComparer.Ordinal);
            if (roms != null)
            {
                foreach (var rom in roms)
                {
                    if (rom == null || string.IsNullOrEmpty(rom.Id)) continue;
                    if (!rom.BacklogCompleted || string.IsNullOrEmpty(rom.BacklogType)) continue;
                    liveRomIds.Add(rom.Id);
                    // A projection is created once per ROM id and reused, so changes made to it
                    // between calls survive while the ROM stays marked.
                    if (!_retroProjections.TryGetValue(rom.Id, out var mirrorProjection))
                    {
                        // Wiring runs before the status is forced to BEATEN, so the hook sees the
                        // mapper's output before the adjustments below.
                        mirrorProjection = EvmeRen.Helpers.RetroBacklogMapper.ToBacklogGameData(rom);
                        _retroProjections[rom.Id] = mirrorProjection;
                        // Wire only freshly created projections; cached ones were wired
                        // when they were created.
                        wireProjection?.Invoke(mirrorProjection);
                        // Make sure the projection reads as beaten.
                        if (!string.Equals(mirrorProjection.BacklogStatus, "BEATEN", StringComparison.OrdinalIgnoreCase))
                            mirrorProjection.BacklogStatus = "BEATEN";
                        if (!mirrorProjection.BacklogCompleted) mirrorProjection.BacklogCompleted = true;
                    }
                    // Cached projections are returned as-is, without re-applying the BEATEN status
                    // or the completed flag.
                    resultList.Add(mirrorProjection);
                }
            }
            // Evict cached projections whose ROM is no longer marked; the keys are
            // gathered first so the dictionary isn't changed while enumerating it.
            if (_retroProjections.Count > 0)
            {
                // A ROM whose mark is cleared, or that is missing from this call, loses its cached
                // projection, so re-marking it builds and wires a new one.
                List<string>? evicted = null;
                foreach (var key in _retroProjections.Keys)
                {
                    if (liveRomIds.Contains(key)) continue;
                    (evicted ??= new List<string>()).Add(key);
                }
                if (evicted != null)
                {
                    foreach (var key in evicted) _retroProjections.Remove(key);
                }
            }
            return resultList;
        }

        // Cache of ROM projections keyed by ROM id, reused across calls.
        private readonly Dictionary<string, GameData> _retroProjections = new(StringComparer.Ordinal);
    }
}
