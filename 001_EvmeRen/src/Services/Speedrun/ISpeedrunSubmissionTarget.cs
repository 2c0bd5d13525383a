/*
 * Contract for one submission destination identified by Key, with a display name.
 */
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

public interface ISpeedrunSubmissionTarget
{
    string Key { get; }
    string DisplayName { get; }
    Task<SubmissionTargetResult> SubmitAsync(SubmissionPackage package);
}
