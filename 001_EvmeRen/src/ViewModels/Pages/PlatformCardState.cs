namespace EvmeRen.ViewModels.Pages;

/// <summary>
/// Where a platform card stands: available to link, linked, linked but needing the user's
/// attention (an expired sign-in), or not offered yet. The XAML shows a card's parts by the member
/// name (<see cref="PlatformStateToVisibilityConverter"/>).
/// </summary>
public enum PlatformCardState
{
    UnlinkedAvailable,
    Linked,
    NeedsAttention,
    ComingSoon,
}
