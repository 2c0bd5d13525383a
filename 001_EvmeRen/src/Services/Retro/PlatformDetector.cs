/*
 * Ranks the platforms a ROM file could belong to and returns candidates with a confidence score
 * and a reason trail, highest score first. Detect seeds candidates from the file extension, or
 * from the extensions inside an archive. It then adjusts them with evidence from a sibling .cue
 * sheet, the size of a .bin file, aliases matched against the containing and parent folder names,
 * and a disc-specific path heuristic. Each adjustment replaces a candidate with a new entry whose
 * reason text grows, and boosts are capped at 0.95. Later steps can undo earlier ones, so the
 * order of steps in Detect matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Retro;
using EvmeRen.Models.Retro;

namespace EvmeRen.Services.Retro
{
    public class PlatformDetector : IPlatformDetector
    {
        private readonly RetroPlatformCatalog _catalog;

        public PlatformDetector(RetroPlatformCatalog catalog)
        {
            _catalog = catalog;
        }

        public IReadOnlyList<DetectionCandidate> Detect(string filePath, string? chosenFolder = null)
        {
            var candidates = new List<DetectionCandidate>();
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            // A file without an extension yields an empty list, and no other step runs.
            if (string.IsNullOrEmpty(ext)) return candidates;

            if (ArchivePeek.IsArchive(filePath))
            {
                // Archives are scored from their contents. The outer extension is consulted only
                // when nothing inside produced a candidate.
                DetectFromArchive(filePath, ext, candidates);
            }
            else
            {
                // Every platform that claims the extension starts at the same score of 0.5, and
                // later steps separate them.
                var extMatches = _catalog.GetByExtension(ext);
                foreach (var p in extMatches)
                {
                    candidates.Add(new DetectionCandidate
                    {
                        PlatformId = p.Id,
                        Confidence = 0.5,
                        Reason = $"File extension '{ext}' matches {p.Name}"
                    });
                }
            }

            if (DiscExtensions.Contains(ext))
            {
                // Applies to any disc extension. The check looks for a .cue sheet with the same
                // base name next to the file.
                DisambiguateDiscImage(filePath, candidates);
            }

            // A .bin image: resolve by file size
            if (ext == ".bin")
            {
                // Runs after the .cue step, so a .bin that the sheet boosted for a disc system is
                // still dropped to 0.05 if the file is 128 KB or smaller.
                DisambiguateBinBySize(filePath, candidates);
            }

            // A chosen folder replaces the file's own directory when given. Both that folder and
            // its parent are checked, so two matching levels give two boosts.
            var localPath = chosenFolder ?? Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(localPath))
            {
                var folderName = Path.GetFileName(localPath);
                var parentName = Path.GetFileName(Path.GetDirectoryName(localPath) ?? "");
                // For example, a candidate at 0.5 that matches both folder names goes to 0.85 and
                // then to the 0.95 cap. A platform not yet listed enters at 0.4 and reaches 0.75
                // with a second match.
                BoostByFolderName(candidates, folderName);
                BoostByFolderName(candidates, parentName);
            }

            // Runs after the folder boosts and raises the disc system named by the path to at
            // least 0.92, adding it if it is absent. A higher score is left as it is.
            if (DiscExtensions.Contains(ext))
            {
                var folderPlatform = RetroDiscHeuristics.DiscPlatformFromPath(filePath);
                if (!string.IsNullOrEmpty(folderPlatform))
                    SetAtLeast(candidates, folderPlatform, 0.92, "folder name identifies the disc system");
            }

            // Sorts by confidence, highest first. List.Sort is unstable, so candidates with equal
            // scores have no guaranteed order.
            candidates.Sort((a, b) => b.Confidence.CompareTo(a.Confidence));
            return candidates;
        }

        public string? PeekArchiveInnerExtension(string archivePath)
        {
            var innerExts = ArchivePeek.GetInnerExtensions(archivePath);
            // Returns the first inner extension that is not .txt, .nfo or .xml, in the order
            // ArchivePeek lists them, or null when none remains.
            return innerExts.FirstOrDefault(e => e != ".txt" && e != ".nfo" && e != ".xml");
        }

        /// <summary>Extensions a disc image may use.</summary>
        private static readonly HashSet<string> DiscExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".cue", ".iso", ".chd", ".bin", ".gdi", ".mdf", ".ccd"
        };

        /// <summary>
        /// The disc consoles that a MODE1 or MODE2 .cue sheet can boost. Platforms not in this list
        /// are untouched by that check.
        /// </summary>
        private static readonly string[] DiscConsolePlatformIds =
            { "psx", "ps2", "saturn", "dreamcast", "segacd", "3do", "tgcd", "pcfx", "neogeocd" };

        /// <summary>
        /// A .cue sheet with MODE1/MODE2 data tracks confirms a disc-based system.
        /// </summary>
        private void DisambiguateDiscImage(string filePath, List<DetectionCandidate> candidates)
        {
            // For a .cue file this is the file itself. For .bin, .iso and the other disc
            // extensions it is a sibling sheet with the same base name.
            var cuePath = Path.ChangeExtension(filePath, ".cue");
            if (!File.Exists(cuePath)) return;
            try
            {
                var cueText = File.ReadAllText(cuePath);
                // A case-insensitive text search anywhere in the sheet. Any read error leaves the
                // candidates unchanged.
                if (cueText.Contains("MODE2", StringComparison.OrdinalIgnoreCase) || cueText.Contains("MODE1", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var discPlatform in DiscConsolePlatformIds)
                    {
                        // Only platforms already among the candidates are raised, by 0.05 with a
                        // cap of 0.95. No candidates are added here.
                        var idx = candidates.FindIndex(c => c.PlatformId == discPlatform);
                        if (idx >= 0)
                        {
                            candidates[idx] = new DetectionCandidate
                            {
                                PlatformId = discPlatform,
                                Confidence = Math.Min(candidates[idx].Confidence + 0.05, 0.95),
                                Reason = candidates[idx].Reason + "; .cue track layout confirms disc-based"
                            };
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A lone .bin is the image for many consoles. A small one points to an Atari cartridge;
        /// a larger one rules out the Atari 2600.
        /// </summary>
        private static void DisambiguateBinBySize(string filePath, List<DetectionCandidate> candidates)
        {
            long size;
            try { size = new FileInfo(filePath).Length; } catch { return; }
            // An unreadable or empty file leaves the candidates as they are.
            if (size <= 0) return;

            if (size <= 128L * 1024)
            {
                // 2600 (2 KB–64 KB), 5200 (8 KB–32 KB) and 7800 (16 KB–64 KB) carts all share this band
                // — boost all three and let additional extension/folder evidence break the tie.
                SetAtLeast(candidates, "atari2600", size <= 64L * 1024 ? 0.95 : 0.80, $"{size / 1024} KB .bin is Atari-2600-sized");
                SetAtLeast(candidates, "atari5200", 0.55, "small .bin fits Atari 5200");
                SetAtLeast(candidates, "atari7800", 0.55, "small .bin fits Atari 7800");
                // Each of these drops to 0.05 only if it is already a candidate, because Demote
                // never adds one.
                foreach (var notACart in new[] { "genesis", "32x", "sms", "segacd", "saturn", "dreamcast", "psx", "ps2", "tgcd", "pcfx", "neogeocd" })
                    Demote(candidates, notACart, "too small for that system");
            }
            else
            {
                // Above 128 KB only the 2600 is lowered; the 5200 and 7800 keep their extension
                // scores.
                Demote(candidates, "atari2600", "too large for an Atari 2600 ROM");
            }
        }

        /// <summary>
        /// Raises a candidate to at least the given confidence and adds it with that score if it is
        /// missing. A higher existing score and its reason are left untouched.
        /// </summary>
        private static void SetAtLeast(List<DetectionCandidate> candidates, string platformId, double minConfidence, string reason)
        {
            var idx = candidates.FindIndex(c => c.PlatformId == platformId);
            if (idx >= 0)
            {
                if (candidates[idx].Confidence < minConfidence)
                    candidates[idx] = new DetectionCandidate
                    {
                        PlatformId = platformId,
                        Confidence = minConfidence,
                        Reason = candidates[idx].Reason + "; " + reason
                    };
            }
            else
            {
                candidates.Add(new DetectionCandidate { PlatformId = platformId, Confidence = minConfidence, Reason = reason });
            }
        }

        /// <summary>
        /// Forces the score to 0.05 whatever it was but keeps the platform listed. Later steps can
        /// lift it again; for example, a folder alias match brings it to 0.40.
        /// </summary>
        private static void Demote(List<DetectionCandidate> candidates, string platformId, string reason)
        {
            var idx = candidates.FindIndex(c => c.PlatformId == platformId);
            if (idx >= 0)
                candidates[idx] = new DetectionCandidate { PlatformId = platformId, Confidence = 0.05, Reason = candidates[idx].Reason + "; " + reason };
        }

        /// <summary>
        /// Peeks inside a zip to find the "real" ROM extension (not a manual, metadata file, or cover art).
        /// Adds candidates for every platform the inner extension maps to and boosts existing candidates.
        /// Also boosts arcade for an arcade-shaped zip, and falls back to the outer extension when nothing matched.
        /// </summary>
        private void DetectFromArchive(string archivePath, string outerExtension, List<DetectionCandidate> candidates)
        {
            var innerExts = ArchivePeek.GetInnerExtensions(archivePath);
            if (innerExts.Count > 0)
            {
                // Each inner extension is scored separately. An archive whose members have two
                // extensions of the same platform raises that platform from 0.65 to 0.80.
                foreach (var innerExt in innerExts)
                {
                    // Text, info, XML and image members are skipped because they are not ROMs.
                    if (innerExt is ".txt" or ".nfo" or ".xml" or ".jpg" or ".png")
                        continue;

                    var platforms = _catalog.GetByExtension(innerExt);
                    foreach (var platform in platforms)
                    {
                        var existingIdx = candidates.FindIndex(c => c.PlatformId == platform.Id);
                        if (existingIdx < 0)
                        {
                            candidates.Add(new DetectionCandidate
                            {
                                PlatformId = platform.Id,
                                Confidence = 0.65,
                                Reason = $"Archive inner extension '{innerExt}' matches {platform.Name}"
                            });
                        }
                        else
                        {
                            candidates[existingIdx] = new DetectionCandidate
                            {
                                PlatformId = platform.Id,
                                Confidence = Math.Min(candidates[existingIdx].Confidence + 0.15, 0.95),
                                Reason = candidates[existingIdx].Reason + $"; inner extension '{innerExt}'"
                            };
                        }
                    }
                }
            }

            // Runs whether or not inner extensions matched. An existing arcade candidate gains
            // 0.25 up to 0.95; otherwise arcade enters at 0.6.
            if (ArchivePeek.IsArcadeShapedZip(archivePath))
            {
                var arcadeIdx = candidates.FindIndex(c => c.PlatformId == "arcade");
                if (arcadeIdx >= 0)
                {
                    candidates[arcadeIdx] = new DetectionCandidate
                    {
                        PlatformId = "arcade",
                        Confidence = Math.Min(candidates[arcadeIdx].Confidence + 0.25, 0.95),
                        Reason = candidates[arcadeIdx].Reason + "; arcade-shaped zip (many small members)"
                    };
                }
                else
                {
                    candidates.Add(new DetectionCandidate
                    {
                        PlatformId = "arcade",
                        Confidence = 0.6,
                        Reason = "Arcade-shaped zip (many small members)"
                    });
                }

                // An arcade-shaped zip may also be a Neo Geo set, so surface it as secondary.
                var neoIdx = candidates.FindIndex(c => c.PlatformId == "neogeo");
                // Neo Geo is added at 0.4 only when it is absent; an existing Neo Geo score is
                // left unchanged.
                if (neoIdx < 0)
                {
                    candidates.Add(new DetectionCandidate
                    {
                        PlatformId = "neogeo",
                        Confidence = 0.4,
                        Reason = "Arcade-shaped zip may be Neo Geo"
                    });
                }
            }

            // The outer extension is a last resort scored at 0.3, below every other seeded score.
            if (candidates.Count == 0)
            {
                var platforms = _catalog.GetByExtension(outerExtension);
                foreach (var p in platforms)
                {
                    candidates.Add(new DetectionCandidate
                    {
                        PlatformId = p.Id,
                        Confidence = 0.3,
                        Reason = $"Archive extension '{outerExtension}' (could not peek inner files)"
                    });
                }
            }
        }

        private void BoostByFolderName(List<DetectionCandidate> candidates, string folderName)
        {
            // Blank names, such as the parent name of a folder at the root, are skipped.
            if (string.IsNullOrWhiteSpace(folderName)) return;

            // A name that the catalog's alias lookup does not resolve changes nothing.
            var matchedPlatform = _catalog.FindByAlias(folderName);
            if (matchedPlatform == null) return;

            var idx = candidates.FindIndex(c => c.PlatformId == matchedPlatform.Id);
            if (idx >= 0)
            {
                candidates[idx] = new DetectionCandidate
                {
                    PlatformId = matchedPlatform.Id,
                    Confidence = Math.Min(candidates[idx].Confidence + 0.35, 0.95),
                    Reason = candidates[idx].Reason + $"; folder name '{folderName}' matches alias"
                };
            }
            else
            {
                candidates.Add(new DetectionCandidate
                {
                    PlatformId = matchedPlatform.Id,
                    Confidence = 0.4,
                    Reason = $"Folder name '{folderName}' matches alias for {matchedPlatform.Name}"
                });
            }
        }
    }
}
