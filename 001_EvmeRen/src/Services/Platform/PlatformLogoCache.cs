using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using EvmeRen.Helpers.Imaging;

namespace EvmeRen.Services.Platform;

/// <summary>
/// Process-wide cache for platform logo bitmaps.
/// 
/// Each platform's logo is loaded once per process and size, then reused.
/// 
/// TWO SIZES:
///   StatsColumn: the logo shown in the stats column.
///   SmallButton: the small platform button logo.
/// </summary>
public static class PlatformLogoCache
{
    /// <summary>
    /// One lock guards both dictionaries and the placeholder, so loads for any size or platform are
    /// serialized.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Case-insensitive keys let "Steam" and "steam" share one entry, matching the lowercase switch
    /// in LoadPlatformLogo.
    /// </summary>
    private static readonly Dictionary<string, BitmapImage> _statsColumnLogos =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, BitmapImage> _smallButtonLogos =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stats-column logo for the given platform (Steam when null), loaded once and cached.
    /// </summary>
    public static BitmapImage? GetStatsColumnLogo(string? platform)
    {
        // Null is cached under "Steam", so it shares the entry with an explicit "Steam" request.
        var normalizedPlatform = platform ?? "Steam";
        lock (_lock)
        {
            if (_statsColumnLogos.TryGetValue(normalizedPlatform, out var cached))
            {
                return cached;
            }

            // A null result from loading is cached too, so a failed logo is not retried for the
            // life of the process.
            var logo = LoadPlatformLogo(normalizedPlatform, isStatsColumn: true);
            _statsColumnLogos[normalizedPlatform] = logo;
            return logo;
        }
    }

    /// <summary>
    /// Small-button logo for the given platform (Steam when null), loaded once and cached.
    /// </summary>
    public static BitmapImage? GetSmallButtonLogo(string? platform)
    {
        var normalizedPlatform = platform ?? "Steam";
        lock (_lock)
        {
            if (_smallButtonLogos.TryGetValue(normalizedPlatform, out var cached))
            {
                return cached;
            }

            var logo = LoadPlatformLogo(normalizedPlatform, isStatsColumn: false);
            _smallButtonLogos[normalizedPlatform] = logo;
            return logo;
        }
    }

    /// <summary>
    /// The shared portrait placeholder (pack://application:,,,/img/placeholder_portrait.png),
    /// loaded once and cached.
    /// </summary>
    private static BitmapImage? _placeholder;
    public static BitmapImage? GetPlaceholder()
    {
        lock (_lock)
        {
            // Only a non-null placeholder counts as cached; if both loads fail, the next call
            // tries again.
            if (_placeholder is not null)
            {
                return _placeholder;
            }

            try
            {
                // Reading the resource stream is tried first; any exception or null result falls
                // through to loading by URI.
                var resource = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/img/placeholder_portrait.png"));
                if (resource is not null)
                {
                    // The placeholder is loaded with a second argument of 80, while platform logos
                    // use 0.
                    var gated = GatedBitmap.FromStream(resource.Stream, 80);
                    if (gated != null)
                    {
                        _placeholder = gated;
                        return _placeholder;
                    }
                }
            }
            catch (Exception)
            {
                // Fall back to the direct pack-URI path below.
            }

            var gatedDirect = GatedBitmap.FromUri("pack://application:,,,/img/placeholder_portrait.png", 80);
            _placeholder = gatedDirect;
            return _placeholder;
        }
    }

    // The "/img" in the pack URI is a folder INSIDE the WPF resource pack, not a root path.
    private static BitmapImage? LoadPlatformLogo(string platform, bool isStatsColumn)
    {
        string logoUri;

        if (isStatsColumn)
        {
            // Unknown platform names fall to the default arm, so an unrecognized or empty platform
            // shows the Steam logo under its own cache key.
            logoUri = platform.ToLowerInvariant() switch
            {
                "epic" => "pack://application:,,,/img/epicgameslogo2.png",
                "gog" => "pack://application:,,,/img/goglogoSTATSCOLUMN.png",
                "xbox" => "pack://application:,,,/img/xboxlogoSTATSCOLUMN.png",
                "valdemex" => "pack://application:,,,/img/oldVallaraButton.png",
                "ea" => "pack://application:,,,/img/EAgold.png",
                "itch" => "pack://application:,,,/img/itchbutton.png",
                "battlenet" => "pack://application:,,,/img/BNET.png",
                "riot" => "pack://application:,,,/img/riotbutton.png",
                "retroachievements" or "retro" => "pack://application:,,,/img/retroachievements_logo.png",
                "psn" => "pack://application:,,,/img/psbuttoncolored.png",
                "evmeren" => "pack://application:,,,/img/ssbuttonlogo_blended.png",
                // Steam and any unknown platform use the Steam logo.
                _ => "pack://application:,,,/img/steam_square.png"
            };
        }
        else
        {
            // Several platforms share one image for both sizes; only Epic, GOG, Xbox and Steam
            // have separate small-button files.
            logoUri = platform.ToLowerInvariant() switch
            {
                "epic" => "pack://application:,,,/img/epic-smallbutton.png",
                "gog" => "pack://application:,,,/img/goglogo.png",
                "xbox" => "pack://application:,,,/img/xbox-smallbutton.png",
                "valdemex" => "pack://application:,,,/img/oldVallaraButton.png",
                "ea" => "pack://application:,,,/img/EAgold.png",
                "itch" => "pack://application:,,,/img/itchbutton.png",
                "battlenet" => "pack://application:,,,/img/BNET.png",
                "riot" => "pack://application:,,,/img/riotbutton.png",
                "retroachievements" or "retro" => "pack://application:,,,/img/retroachievements_logo.png",
                "psn" => "pack://application:,,,/img/psbuttoncolored.png",
                "evmeren" => "pack://application:,,,/img/ssbuttonlogo_blended.png",
                // Steam and any unknown platform use the Steam logo.
                _ => "pack://application:,,,/img/steam-smallbutton.png"
            };
        }

        return GatedBitmap.FromUri(logoUri, 0);
    }
}
