using System.Windows;
using System.Windows.Media;

namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// A single row shown in the pin-source picker. <see cref="ItemId"/> is the
/// key that identifies the item the row stands for.
/// </summary>
public sealed record ShowcasePickerEntry(
    string ItemId,
    string Title,
    string Detail,
    string IconKey,
    Color AccentColor,
    string PinDetail = "")
{
    /// <summary>
    /// The text carried by a pinned notification: <see cref="PinDetail"/> when it is
    /// set, otherwise <see cref="Detail"/>.
    /// </summary>
    public string DetailForPin => string.IsNullOrEmpty(PinDetail) ? Detail : PinDetail;

    /// <summary>
    /// The illustration for this entry, resolved by <see cref="IconKey"/> through the
    /// app-level <see cref="Application.Resources"/>.
    /// Returns <see langword="null"/> when there's no key, no Application, or no
    /// matching <see cref="DrawingImage"/> resource.
    /// </summary>
    public DrawingImage? Art =>
        string.IsNullOrEmpty(IconKey)
            ? null
            : Application.Current?.TryFindResource(IconKey) as DrawingImage;

    /// <summary>True when <see cref="Art"/> resolved to an illustration.</summary>
    public bool HasArt => Art is not null;
}
