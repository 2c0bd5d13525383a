using System;
using System.Collections.Generic;
using EvmeRen.Models;

namespace EvmeRen.Services.Economy
{
    /// <summary>
    /// A library game's internal id, "&lt;provider&gt;:&lt;key&gt;", the key under which its
    /// playtime, earnings, sessions, goals and backups are kept (e.g. "steam:65980",
    /// "xbox:Foo.Bar_abc", "retro:abc").
    ///
    /// Retro rows use the ROM id. Xbox rows use the package family name (the AppId when none is
    /// known). Epic and GOG rows, whose identity comes from their ID field, and custom games use
    /// the row's ID; every other store uses its AppId. Each falls back to the other field when
    /// its own is blank. Empty when the game has no platform or no usable key; callers then fall
    /// back to an id of their own.
    /// </summary>
    public static class InternalIdHelper
    {
        /// <summary>Platforms whose identity is the row's ID, not its AppId.</summary>
        private static readonly HashSet<string> IdKeyedPlatforms = new(StringComparer.OrdinalIgnoreCase)
        {
            "Epic", "GOG", "EvmeRen", "Custom",
        };

        public static string ComputeInternalId(GameData? game)
        {
            if (game == null) return string.Empty;

            if (game.IsRetro || !string.IsNullOrWhiteSpace(game.RetroId))
            {
                string romKey = !string.IsNullOrWhiteSpace(game.RetroId)
                    ? game.RetroId.Trim()
                    : StripPrefix(game.ID, "retro:");
                return string.IsNullOrEmpty(romKey) ? string.Empty : "retro:" + romKey;
            }

            string platform = (game.Platform ?? string.Empty).Trim();
            if (platform.Length == 0) return string.Empty;
            string provider = platform.Replace(" ", string.Empty).Replace(".", string.Empty).ToLowerInvariant();

            string id = (game.ID ?? string.Empty).Trim();
            string appId = (game.AppId ?? string.Empty).Trim();
            string key;
            if (string.Equals(platform, "Xbox", StringComparison.OrdinalIgnoreCase))
                key = FirstNonBlank(game.PackageFamilyName, appId, id);
            else if (IdKeyedPlatforms.Contains(platform))
                key = FirstNonBlank(id, appId);
            else
                key = FirstNonBlank(appId, id);

            return key.Length == 0 ? string.Empty : provider + ":" + key;
        }

        private static string FirstNonBlank(params string?[] values)
        {
            foreach (var v in values)
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            return string.Empty;
        }

        private static string StripPrefix(string? value, string prefix)
        {
            string v = (value ?? string.Empty).Trim();
            return v.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? v.Substring(prefix.Length) : v;
        }
    }
}
