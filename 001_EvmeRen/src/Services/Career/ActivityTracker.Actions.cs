using System;
using System.Threading.Tasks;
using EvmeRen.Models;

namespace EvmeRen.Services.Career;

public partial class ActivityTracker
{
    /// <summary>Records a named user action (see <see cref="UserActionTypes"/>); an unknown name records nothing.</summary>
    public Task TrackActionAsync(string actionType) =>
        Enum.TryParse<ActivityType>(actionType, out var type) ? Track(type) : Task.CompletedTask;

    /// <summary>Records that a theme or theme feature was applied.</summary>
    public Task LogThemeUpdateAsync(string? themeName, string? platform = null, long playtimeMinutes = 0, string? displayName = null) =>
        Track(ActivityType.ThemeApplied, themeName, playtimeMinutes, platform, displayName);
}
