using System.Windows;
using System.Windows.Media;
using EvmeRen.Models;

namespace EvmeRen.Helpers;

/// <summary>
/// The picture a store item shows: its artwork resource (an artifact's drawing, looked up by
/// ArtworkResourceKey in the application resources) or its catalogue preview image path.
/// </summary>
public static class StoreImageResolver
{
    /// <summary>The item's preview image path (e.g. "img/Demo_Retro_Page.jpg"), or "".</summary>
    public static string Resolve(StoreItem? item) => item?.PreviewImagePath ?? string.Empty;

    /// <summary>The item's artwork resource, or null when it has none.</summary>
    public static ImageSource? ResolveArtwork(StoreItem? item)
    {
        if (string.IsNullOrWhiteSpace(item?.ArtworkResourceKey)) return null;
        return Application.Current?.TryFindResource(item.ArtworkResourceKey) as ImageSource;
    }
}
