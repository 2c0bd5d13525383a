using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvmeRen.Models;
using EvmeRen.Models.Crosshair;

namespace EvmeRen.Services.Crosshair
{
    public sealed partial class CrosshairGuardService
    {
        /// <summary>
        /// Process names the user's library gives a guarded title (its games' executables), by
        /// title name. Swapped whole on each Recompute, so readers never see a half-built map.
        /// </summary>
        private static volatile Dictionary<string, HashSet<string>> _libraryExes = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Learn the executables of the library's copies of guarded titles (a game whose name is
        /// a guarded title's name, ignoring case), so a title installed under an exe the list does
        /// not name is still recognised, then evaluate at once. Called at every session start;
        /// the provider is read then, not captured.
        /// </summary>
        public void Recompute(Func<IEnumerable<GameData>?> libraryGames)
        {
            var map = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var titles = CrosshairGuardRemoteList.EffectiveTitles;
                foreach (var game in libraryGames?.Invoke() ?? Enumerable.Empty<GameData>())
                {
                    if (game == null || string.IsNullOrWhiteSpace(game.Name)) continue;
                    var title = titles.FirstOrDefault(t => string.Equals(t.Name, game.Name.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (title == null) continue;
                    if (!map.TryGetValue(title.Name, out var exes))
                        map[title.Name] = exes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var path in new[] { game.PrimaryExecutablePath, game.ExecutablePath }.Concat(game.ExecutablePaths ?? new List<string>()))
                    {
                        if (string.IsNullOrWhiteSpace(path)) continue;
                        var name = Path.GetFileNameWithoutExtension(path);
                        if (!string.IsNullOrWhiteSpace(name)) exes.Add(name);
                    }
                }
            }
            catch { }
            _libraryExes = map;
            ReevaluateNow();
        }

        private static bool IsRunningFromLibrary(GuardedTitle title, HashSet<string> running)
            => _libraryExes.TryGetValue(title.Name ?? string.Empty, out var exes) && exes.Any(running.Contains);
    }
}
