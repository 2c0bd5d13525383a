/*
 * Adapts the board client to the submission-target interface. A package flagged for integrity is
 * rejected locally without a network call. Any other package is sent to the board, and the board's
 * status string is mapped onto the app's status enum.
 */
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

public sealed class EvmeRenBoardSubmissionTarget : ISpeedrunSubmissionTarget
{
    private readonly SpeedrunBoardClient _board;

    public EvmeRenBoardSubmissionTarget(SpeedrunBoardClient board) => _board = board;

    public string Key { get; } = "evmeren";
    public string DisplayName { get; } = "EvmeRen";

    public async Task<SubmissionTargetResult> SubmitAsync(SubmissionPackage package)
    {
        if (package.IsIntegrityFlagged)
            return SubmissionTargetResult.Rejected(package.FlagReason);

        var result = await _board.SubmitAsync(package).ConfigureAwait(false);

        if (result is not null && result.Ok)
        {
            try
            {
                // The achievement trigger is not awaited, so the result does not wait for it.
                // Exceptions thrown while resolving or starting it are swallowed, so a successful
                // submission still returns Ok.
                var engine = App.Services?.GetService<Services.Career.AchievementEngine>();
                if (engine != null)
                    _ = engine.TriggerSpeedrunAchievementAsync("SPEEDRUN_RECORD_HOLDER");
            }
            catch { }
            return new SubmissionTargetResult
            {
                Ok = true,
                Status = result.Status switch
                {
                    "verified" => SpeedrunSubmissionStatus.Verified,
                    "placed" => SpeedrunSubmissionStatus.Submitted,
                    _ => SpeedrunSubmissionStatus.Pending
                },
                ExternalRunId = result.BoardRunId,
                ExternalUrl = result.BoardUrl
            };
        }

        return SubmissionTargetResult.Failed();
    }
}
