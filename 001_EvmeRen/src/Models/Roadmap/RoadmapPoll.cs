/*
 * A roadmap poll with its options, total votes, the user's own vote when there is one, and a
 * closed flag.
 */
namespace EvmeRen.Models.Roadmap;

public sealed class RoadmapPoll
{
    public long Id { get; set; }
    public string Question { get; set; } = "";
    public List<RoadmapOption> Options { get; set; } = new();
    public long TotalVotes { get; set; }
    public int? MyVote { get; set; }
    public bool Closed { get; set; }
}
