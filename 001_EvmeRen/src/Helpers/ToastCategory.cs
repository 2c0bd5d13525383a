namespace EvmeRen.Helpers;

/// <summary>
/// The toast categories the user can switch off one by one (see ToastPreferences): the
/// Category values toasts are raised with.
/// </summary>
public static class ToastCategory
{
    public static readonly IReadOnlyList<string> All = new[]
    {
        "Achievements",
        "Artifacts",
        "Challenges",
        "Social",
        "Library",
        "Desktop",
    };
}
