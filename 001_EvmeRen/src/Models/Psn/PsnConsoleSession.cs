/*
 * Describes one console play session: title ids and name, UTC start and end, total seconds,
 * platform and icon, all settable after construction.
 */
namespace EvmeRen.Models.Psn;

public class PsnConsoleSession
{
    public string Id { get; set; } = string.Empty;
    public string NpTitleId { get; set; } = string.Empty;
    public string TitleName { get; set; } = string.Empty;
    public DateTime StartedUtc { get; set; }
    public DateTime EndedUtc { get; set; }
    public long TotalSeconds { get; set; }
    public string ConsolePlatform { get; set; } = string.Empty;
    public string IconUrl { get; set; } = string.Empty;
}
