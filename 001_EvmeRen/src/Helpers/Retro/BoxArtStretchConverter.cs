using EvmeRen.Services.Retro;
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace EvmeRen.Helpers.Retro;

/// <summary>
/// Resolves the box-art fill strategy for the selected <see cref="EvmeRen.Models.Retro.RetroGame"/>.
///
/// <para>
/// Platforms whose box art has a landscape aspect ratio use <c>Uniform</c> (fully fit);
/// everything else keeps <c>UniformToFill</c>.
/// </para>
/// </summary>
public class BoxArtStretchConverter : IValueConverter
{
    /// <summary>
    /// One shared catalog for every binding, so each Convert call does a lookup without building a
    /// new catalog.
    /// </summary>
    private static readonly RetroPlatformCatalog _catalog = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A null value, another type or a game without a platform id falls through to
        // UniformToFill.
        if (value is Models.Retro.RetroGame game && !string.IsNullOrEmpty(game.PlatformId))
        {
            var platform = _catalog.GetById(game.PlatformId);
            // An unknown platform id yields null here, which also keeps UniformToFill.
            if (platform is { BoxArtAspectRatio: Models.Retro.BoxArtAspectRatio.Landscape })
            {
                return Stretch.Uniform;
            }
        }

        return Stretch.UniformToFill;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
