namespace EvmeRen.Services.Announcements;

/// <summary>
/// Shows the assistant's announcements as popups; registered at start-up.
/// </summary>
public sealed class GsAiAnnouncementPopupService
{
    private readonly EvmeRen.Services.Personalization.KeyActionService _keyActions;
    private readonly GsAiAnnouncementCache _cache;

    public GsAiAnnouncementPopupService(EvmeRen.Services.Personalization.KeyActionService keyActions, GsAiAnnouncementCache cache)
    {
        _keyActions = keyActions;
        _cache = cache;
    }
}
