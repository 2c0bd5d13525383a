using System;
using System.Collections.Generic;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Rules for upgrading a locally added game row ("EvmeRen" platform) to the store copy of the
    /// same game when that store's library is imported.
    /// </summary>
    public partial class LocalGameUpgradeService
    {
        private static readonly HashSet<string> RealStores = new(StringComparer.OrdinalIgnoreCase)
        {
            "Steam", "Epic", "GOG", "Xbox", "EA", "Battlenet", "Riot", "itch", "Valdemex", "PSN",
        };

        /// <summary>True for a store platform whose rows carry store ids; false for local, manual or blank platforms.</summary>
        public static bool IsRealStore(string? platform)
            => !string.IsNullOrWhiteSpace(platform) && RealStores.Contains(platform.Trim());
    }
}
