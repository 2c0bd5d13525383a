using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using EvmeRen.Helpers.Valdemex;
using EvmeRen.Models;

using EvmeRen.Models.Platform;
namespace EvmeRen.Helpers;

/// <summary>
/// Reads the Valdemex Game Launcher render cache at
/// <c>%LOCALAPPDATA%\Valdemex Game Launcher\cache\configuration\configurations</c>
/// to enumerate every game the player owns in their Valdemex Connect library.
/// The file is a protobuf container of <c>(renvito_id, yaml_blob)</c> records,
/// where each yaml_blob is one game's metadata manifest parsed by
/// ValdemexGameInfoYaml.
/// </summary>
/// <remarks>
/// Read-only: no registry writes, no process spawned, no launcher
/// interaction. A missing cache file yields an empty list.
/// </remarks>
public static class ValdemexLibraryCacheReader
{
    /// <summary>
    /// Parses the render cache and returns one ValdemexOwnedGame per launchable
    /// game manifest. Every entry carries IsInstalled:false — the render cache
    /// doesn't differentiate installed from library-only at the manifest level.
    /// </summary>
    public static IReadOnlyList<ValdemexOwnedGame> GetOwnedGames()
    {
        var results = new List<ValdemexOwnedGame>();
        var seenRenvitoIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        try
        {
            string cachePath = ResolveCachePath();
            // A missing path or file returns an empty list without touching the reader.
            if (string.IsNullOrEmpty(cachePath) || !File.Exists(cachePath)) return results;

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(cachePath);
            }
            catch
            {
                return results;
            }
            // An empty file yields no records.
            if (bytes == null || bytes.Length == 0) return results;

            var topLevel = ProtobufFieldReader.ReadFields(bytes, 0, bytes.Length);

            foreach (var record in topLevel)
            {
                // Only length-delimited field 1 records are treated as game entries; all other
                // top-level fields are skipped.
                if (record.Tag != 1 || record.Wire != ProtobufFieldReader.WireType.LengthDelimited) continue;

                try
                {
                    var entry = TryBuildOwnedGame(bytes, record);
                    if (entry == null) continue;

                    // Dedupe by renvito_id — one entry per id.
                    if (string.IsNullOrEmpty(entry.RenvitoId)) continue;
                    // The first record for an id wins, and later records with the same id are
                    // dropped even if their contents differ.
                    if (!seenRenvitoIds.Add(entry.RenvitoId)) continue;

                    results.Add(entry);
                }
                catch
                {
                    // A single malformed record never tanks the whole reader.
                }
            }
        }
        catch
        {
            // A top-level I/O or protobuf failure shouldn't crash the caller.
        }

        return results;
    }

    /// <summary>
    /// Builds one ValdemexOwnedGame from a single (renvito_id, yaml) protobuf
    /// record, or returns null if the record is malformed, is not a
    /// launchable game, or its name is on ProcessIgnoreList's non-game list.
    /// </summary>
    private static ValdemexOwnedGame? TryBuildOwnedGame(byte[] bytes, ProtobufFieldReader.Field record)
    {
        int recordStart = record.DataOffset;
        // The record's nested fields are parsed within its own slice of the shared buffer, using
        // absolute offsets.
        int recordEnd = record.DataOffset + record.DataLength;
        var fields = ProtobufFieldReader.ReadFields(bytes, recordStart, recordEnd);

        string renvitoDec = "";
        string yamlStr = "";

        foreach (var f in fields)
        {
            if (f.Tag == 1 && f.Wire == ProtobufFieldReader.WireType.Varint)
            {
                // The id is kept as the varint's decimal text, for example 635 becomes "635". If
                // the field repeats, the last value wins.
                renvitoDec = f.VarintValue.ToString();
            }
            else if (f.Tag == 3 && f.Wire == ProtobufFieldReader.WireType.LengthDelimited)
            {
                // The yaml blob is UTF-8 text.
                try
                {
                    yamlStr = Encoding.UTF8.GetString(bytes, f.DataOffset, f.DataLength);
                }
                catch
                {
                    yamlStr = "";
                }
            }
        }

        // Both the id and the yaml are required.
        if (string.IsNullOrEmpty(renvitoDec) || string.IsNullOrEmpty(yamlStr)) return null;

        var parsed = ValdemexGameInfoYaml.Parse(yamlStr);

        if (!parsed.IsLaunchableGame) return null;

        // Non-game shell filter.
        if (string.IsNullOrWhiteSpace(parsed.Name)) return null;
        // A blank name is rejected before the ignore-list check, so that check never sees an empty
        // name.
        if (ProcessIgnoreList.IsNonGameByName(parsed.Name)) return null;

        return new ValdemexOwnedGame
        {
            RenvitoId = renvitoDec,
            Name = parsed.Name.Trim(),
            SpaceId = parsed.SpaceId ?? "",
            IsInstalled = false,
            // The cache parse carries no install dir or main exe.
            InstallDir = "",
            PrimaryExePath = "",
        };
    }

    /// <summary>
    /// Resolves the on-disk render-cache file path from
    /// <c>%LOCALAPPDATA%\Valdemex Game Launcher\cache\configuration\configurations</c>.
    /// </summary>
    private static string ResolveCachePath()
    {
        try
        {
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Without a local app data folder, there is no cache path to check.
            if (string.IsNullOrEmpty(localAppData)) return "";

            return Path.Combine(localAppData, "Valdemex Game Launcher", "cache", "configuration", "configurations");
        }
        catch
        {
            return "";
        }
    }
}
