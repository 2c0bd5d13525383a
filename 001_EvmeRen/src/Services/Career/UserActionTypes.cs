using EvmeRen.Models;

namespace EvmeRen.Services.Career;

/// <summary>
/// Names of the user actions handed to <see cref="ActivityTracker.TrackActionAsync"/>; each is
/// the activity type it is recorded as.
/// </summary>
public static class UserActionTypes
{
    public const string ColorSettingUpdated = nameof(ActivityType.AccentColorChanged);
}
