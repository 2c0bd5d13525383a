using System;
using EvmeRen.Models;

namespace EvmeRen.Helpers
{
    /// <summary>
    /// The public web page of a game on its store, for links shared outside the program, with the
    /// store's name. Stores whose pages can't be addressed from what the library keeps give their
    /// search page or home page; an unknown platform gives no link.
    /// </summary>
    public static class StorePageUrl
    {
        public static (string? Url, string Store) For(GameData? game)
        {
            if (game == null) return (null, string.Empty);
            var platform = (game.Platform ?? string.Empty).Trim();
            var appId = game.AppId;
            var name = Uri.EscapeDataString(game.Name ?? string.Empty);
            bool Is(string p) => platform.Equals(p, StringComparison.OrdinalIgnoreCase);

            if (!string.IsNullOrEmpty(appId) && (platform.Length == 0 || Is("Steam")))
                return ($"https://store.steampowered.com/app/{appId}", "Steam");
            if (Is("GOG")) return (string.IsNullOrEmpty(appId) ? "https://www.gog.com/" : $"https://www.gog.com/game/{appId}", "GOG");
            if (Is("Epic")) return ("https://store.epicgames.com/", "Epic Games Store");
            if (Is("Xbox")) return ("https://www.xbox.com/games", "Xbox");
            if (Is("EA")) return ("https://www.ea.com", "EA");
            if (Is("PSN")) return ($"https://store.playstation.com/en-us/search/{name}", "PlayStation Store");
            if (Is("itch")) return ($"https://itch.io/search?q={name}", "itch.io");
            if (Is("Steam")) return ("https://store.steampowered.com/", "Steam");
            return (null, platform);
        }
    }
}
