/*
 * Restore progress, as a location index out of a count and files done out of a total.
 */
namespace EvmeRen.Models.SaveBackup;

public class RestoreProgress
{
    public int LocationIndex { get; set; }
    public int LocationCount { get; set; }
    public int Done { get; set; }
    public int Total { get; set; }
    public string LocationLabel { get; set; } = string.Empty;
}
