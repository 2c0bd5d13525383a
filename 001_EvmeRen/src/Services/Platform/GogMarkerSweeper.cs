using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvmeRen.Models;
using EvmeRen.Models.Platform;
using EvmeRen.Services.GameAdding;
using EvmeRen.Services.Platform.Executables;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Finds owned GOG games that are in fact installed: every goggame-&lt;id&gt;.info file under the
    /// GOG library folders of the settings names its game, and an owned, not-installed GOG row with
    /// that id gets the file's folder (and its best executable) as its install.
    /// </summary>
    public static class GogMarkerSweeper
    {
        public static List<(GameData game, GamesFolderCandidate candidate)> BuildGogFlipList(
            IReadOnlyList<GameData> snapshot, InstalledGamesCandidateImporter importer, GOGGameAdder gogParser)
        {
            var flips = new List<(GameData, GamesFolderCandidate)>();
            if (snapshot == null || importer == null || gogParser == null) return flips;
            var owned = snapshot.Where(g => g != null
                && string.Equals((g.Platform ?? "").Trim(), "GOG", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(g.Status, "INSTALLED", StringComparison.OrdinalIgnoreCase)).ToList();
            if (owned.Count == 0) return flips;

            var done = new HashSet<GameData>();
            foreach (string root in gogParser.LoadDirectoriesFromSettings())
            {
                string[] infoFiles;
                try
                {
                    if (!Directory.Exists(root)) continue;
                    infoFiles = Directory.GetFiles(root, "goggame-*.info", SearchOption.AllDirectories);
                }
                catch { continue; }

                foreach (string info in infoFiles)
                {
                    var (name, gameId) = gogParser.ParseGogGameInfoFile(info);
                    var game = importer.FindOwnedByGogId(gameId, owned);
                    if (game == null || !done.Add(game)) continue;
                    string folder = Path.GetDirectoryName(info) ?? string.Empty;
                    var exes = ExecutableScanHeuristics.EnumerateCandidates(folder);
                    flips.Add((game, new GamesFolderCandidate
                    {
                        Name = Path.GetFileName(folder),
                        FolderPath = folder,
                        Marker = GamesFolderMarker.Gog,
                        GogGameId = gameId,
                        BestExePath = exes.Count > 0 ? ExecutableScanHeuristics.PickBest(exes, name ?? game.Name) ?? "" : "",
                        DisplayName = name ?? game.Name,
                        IsConfirmedGame = true,
                    }));
                }
            }
            return flips;
        }
    }
}
