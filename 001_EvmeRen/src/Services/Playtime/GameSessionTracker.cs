using EvmeRen.Models.Playtime;

namespace EvmeRen.Services.Playtime;

/// <summary>
/// The per-session playtime tracker: SessionEnded is raised with each finished session (App posts
/// it to the server); recording is held back for features the store has locked (IsLaunchBlocked,
/// worked out again by RefreshStoreLockedFeatureSet).
/// </summary>
public sealed class GameSessionTracker
{
    private readonly EvmeRen.Services.Server.EvmeRenTimeClient _timeClient;

    public GameSessionTracker(EvmeRen.Services.Server.EvmeRenTimeClient timeClient)
    {
        _timeClient = timeClient;
    }

    private HashSet<string> _lockedFeatures = new(StringComparer.OrdinalIgnoreCase);

    public Func<string, bool>? IsLaunchBlocked { get; set; }

    public event Action<GamePlaySession>? SessionEnded;

    public void RefreshStoreLockedFeatureSet()
    {
        var check = IsLaunchBlocked;
        var locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (check != null)
            foreach (var platform in new[] { "steam", "epic", "gog", "ea", "xbox", "psn", "battlenet", "itch", "valdemex", "riot", "retro" })
                if (check(platform)) locked.Add(platform);
        _lockedFeatures = locked;
    }

    public bool IsRecordingBlocked(GamePlaySession session) => !string.IsNullOrEmpty(session.Platform) && _lockedFeatures.Contains(session.Platform!);

    public void EndSession(GamePlaySession session)
    {
        if (IsRecordingBlocked(session)) return;
        SessionEnded?.Invoke(session);
    }
}
