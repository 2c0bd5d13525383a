namespace EvmeRen.Services;

/// <summary>
/// Syncs the covers of the patch notes; registered at start-up.
/// </summary>
public sealed class PatchNotesCoverSyncService
{
}
