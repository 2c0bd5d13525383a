namespace EvmeRen.Services.Downloads;

/// <summary>
/// The list of every download the program starts, so that it shows even while the launcher window
/// is closed; registered at start-up.
/// </summary>
public sealed class DownloadListService
{
}
