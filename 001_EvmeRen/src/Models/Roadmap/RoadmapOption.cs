/*
 * One answer in a roadmap poll, with its votes and percentage.
 */
namespace EvmeRen.Models.Roadmap;

public sealed class RoadmapOption
{
    public int Index { get; set; }
    public string Text { get; set; } = "";
    public long Votes { get; set; }
    public int Percent { get; set; }
}
