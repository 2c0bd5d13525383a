using System;
using System.Collections.Generic;
using EvmeRen.Models;

namespace EvmeRen.Services.Economy
{
    /// <summary>
    /// The stable internal id of a library game, "{provider}:{key}": the provider from the
    /// platform ("steam", "epic", "xbox", "evmeren" for custom games, ...) and the key from the
    /// row's own id, else its store app id, else its executable or install folder, else its name.
    /// Playtime, earnings, save backups and sessions are all keyed by it. Empty when the row has
    /// nothing to key on.
    /// </summary>
    public static class InternalIdHelper
    {
        private static readonly Dictionary<string, string> ProviderByPlatform = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Steam"] = "steam",
            ["Epic"] = "epic",
            ["GOG"] = "gog",
            ["Xbox"] = "xbox",
            ["EA"] = "ea",
            ["Valdemex"] = "valdemex",
            ["itch"] = "itch",
            ["Battlenet"] = "battlenet",
            ["Riot"] = "riot",
            ["PSN"] = "psn",
            ["EvmeRen"] = "evmeren",
        };

        public static string ComputeInternalId(GameData? game)
        {
            if (game == null) return string.Empty;
            string key = FirstNonBlank(game.ID, game.AppId);
            if (key.Length == 0)
            {
                // Rows with no store identity are keyed by where they live on disk.
                key = FirstNonBlank(game.PrimaryExecutablePath, game.Path, game.Name).ToLowerInvariant();
                if (string.Equals(key, "n/a", StringComparison.Ordinal)) key = (game.Name ?? string.Empty).Trim().ToLowerInvariant();
            }
            if (key.Length == 0) return string.Empty;
            return ProviderFor(game.Platform) + ":" + key;
        }

        /// <summary>The provider prefix for a platform name; "generic" for a blank one.</summary>
        public static string ProviderFor(string? platform)
        {
            if (string.IsNullOrWhiteSpace(platform)) return "generic";
            string p = platform.Trim();
            return ProviderByPlatform.TryGetValue(p, out var provider) ? provider : p.Replace(" ", string.Empty).ToLowerInvariant();
        }

        private static string FirstNonBlank(params string?[] values)
        {
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v) && !string.Equals(v.Trim(), "N/A", StringComparison.OrdinalIgnoreCase))
                    return v.Trim();
            return string.Empty;
        }
    }
}
