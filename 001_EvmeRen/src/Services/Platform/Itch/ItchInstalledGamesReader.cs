using System.IO;
using Microsoft.Data.Sqlite;
using EvmeRen.Models.Platform;

namespace EvmeRen.Services.Platform.Itch;

/// <summary>
/// Reads installed games from itch's local butler database
/// (%APPDATA%\itch\db\butler.db). For each installed title the install folder
/// is resolved by joining the cave to its install location:
/// <c>install_locations.path + \ caves.install_folder_name</c>.
///
/// Each cave is matched to its games row via games.id (= game_id), and
/// games.short_text / games.classification are exposed separately so the
/// caller can filter on them.
///
/// The database is opened read-only. Any exception during open/query returns
/// whatever was gathered so far (usually empty).
/// </summary>
public static class ItchInstalledGamesReader
{
    private static string ButlerDbPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "itch", "db", "butler.db");

    /// <summary>
    /// Returns installed itch games in a single pass. Each row carries the disk
    /// path, the itch title, and the metadata columns the caller filters on
    /// (ShortText = games.short_text; Classification = games.classification).
    /// </summary>
    public static IReadOnlyList<ItchInstalledGame> ReadInstalled()
    {
        var results = new List<ItchInstalledGame>();

        var dbPath = ButlerDbPath;
        if (!File.Exists(dbPath))
        {
            return results;
        }

        // Read-only and unpooled, so the file handle is released after the scan and the itch
        // client's database is never written.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadOnly,
            Cache = SqliteCacheMode.Shared,
            Pooling = false,
        };

        // Guards against the same game_id appearing on several rows, for example when one game has
        // more than one cave; only the first row is kept.
        var seenCaveIds = new HashSet<long>();
        try
        {
            using var connection = new SqliteConnection(builder.ConnectionString);
            connection.Open();
            using var cmd = connection.CreateCommand();
            // caves.install_folder_name is the directory butler created.
            // games is LEFT JOINed on id so an unmatched cave still surfaces
            // with a null title.
            cmd.CommandText =
                "SELECT c.game_id, il.path, c.install_folder_name, g.title, g.url, g.published_at, g.short_text, g.classification " +
                "FROM caves c " +
                "JOIN install_locations il ON il.id = c.install_location_id " +
                "LEFT JOIN games g ON g.id = c.game_id;";

            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // The value read here is games' id via caves.game_id, not a cave id; a null or
                // non-positive id drops the row.
                long caveId = reader.IsDBNull(0) ? 0 : reader.GetInt64(0);
                if (caveId <= 0 || !seenCaveIds.Add(caveId))
                {
                    continue;
                }

                string installLocation = reader.IsDBNull(1) ? "" : reader.GetString(1);
                string installFolderName = reader.IsDBNull(2) ? "" : reader.GetString(2);
                string? title = reader.IsDBNull(3) ? null : reader.GetString(3);
                string? url = reader.IsDBNull(4) ? null : reader.GetString(4);
                string? publishedAt = reader.IsDBNull(5) ? null : reader.GetString(5);
                string? shortText = reader.IsDBNull(6) ? null : reader.GetString(6);
                string? classification = reader.IsDBNull(7) ? null : reader.GetString(7);

                string installPath = "";
                // Location "C:\itch\apps" plus folder "my-game" gives "C:\itch\apps\my-game";
                // invalid path characters leave the path empty rather than aborting the scan.
                if (!string.IsNullOrEmpty(installLocation) && !string.IsNullOrEmpty(installFolderName))
                {
                    try
                    {
                        installPath = Path.Combine(installLocation, installFolderName);
                    }
                    catch
                    {
                        installPath = "";
                    }
                }
                else if (!string.IsNullOrEmpty(installLocation))
                {
                    installPath = installLocation;
                }

                results.Add(new ItchInstalledGame
                {
                    GameId = caveId,
                    Title = title,
                    InstallFolder = installPath,
                    Url = url,
                    PublishedAt = publishedAt,
                    ShortText = shortText,
                    Classification = classification,
                });
            }
        }
        catch (Exception ex)
        {
            // Rows read before the failure are still returned, so a mid-read error yields a
            // partial list rather than none.
            Log($"read FAILED ({ex.GetType().Name}: {ex.Message}) — returning {results.Count} gathered so far");
        }

        return results;
    }

    /// <summary>
    /// Diagnostics appended via DebugLog.WriteToDebugFiles.
    /// </summary>
    private static void Log(string message)
    {
        // Logging failures are swallowed so diagnostics can never break the scan.
        try
        {
            EvmeRen.Helpers.DebugLog.WriteToDebugFiles(
                "itch-install-scan.txt",
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {message}{Environment.NewLine}");
        }
        catch { }
    }
}
