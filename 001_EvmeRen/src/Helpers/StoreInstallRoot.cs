using System;
using System.IO;
using System.Linq;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The store a folder was installed by, read from the store's standard install roots on its
    /// path ("steamapps\common", "Epic Games", "GOG Galaxy\Games", "EA Games", "XboxGames",
    /// "Riot Games", ...). Empty when the path names no store.
    /// </summary>
    public static class StoreInstallRoot
    {
        private static readonly (string Marker, string Platform)[] Markers =
        {
            (@"\steamapps\common\", "Steam"),
            (@"\epic games\", "Epic"),
            (@"\gog galaxy\games\", "GOG"),
            (@"\gog games\", "GOG"),
            (@"\ea games\", "EA"),
            (@"\origin games\", "EA"),
            (@"\xboxgames\", "Xbox"),
            (@"\windowsapps\", "Xbox"),
            (@"\riot games\", "Riot"),
            (@"\battle.net\", "Battlenet"),
            (@"\valdemex game launcher\games\", "Valdemex"),
            (@"\itch\apps\", "itch"),
        };

        public static string PlatformFor(string? folderPath)
        {
            if (string.IsNullOrWhiteSpace(folderPath)) return string.Empty;
            string p = "\\" + folderPath.Replace('/', '\\').Trim().TrimEnd('\\').ToLowerInvariant() + "\\";
            foreach (var (marker, platform) in Markers)
                if (p.Contains(marker, StringComparison.Ordinal)) return platform;
            return string.Empty;
        }
    }
}
