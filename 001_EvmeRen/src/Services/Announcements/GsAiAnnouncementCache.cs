namespace EvmeRen.Services.Announcements;

/// <summary>
/// The cache of the assistant's announcements; registered at start-up.
/// </summary>
public sealed class GsAiAnnouncementCache
{
}
