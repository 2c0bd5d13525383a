/*
 * Pairs a split-preset ID with a stream-layout ID, either of which may be null.
 */
namespace EvmeRen.Models.Speedrun
{
    public sealed class PerGameLayoutChoice
    {
        public string? SplitsPresetId { get; set; }
        public string? StreamLayoutId { get; set; }
    }
}
