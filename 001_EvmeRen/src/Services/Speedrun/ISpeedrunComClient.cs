/*
 * Contract for speedrun API calls: key validation, game search and details, run submission with
 * the API key passed on each call, and run status lookup.
 */
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

public interface ISpeedrunComClient
{
    Task<SpeedrunComKeyCheck> ValidateKeyAsync(string apiKey);
    Task<IReadOnlyList<SpeedrunComGame>> SearchGamesAsync(string query);
    Task<SpeedrunComGameDetails> GetGameDetailsAsync(string gameId);
    Task<SpeedrunComSubmitResult> SubmitRunAsync(string apiKey, SubmissionPackage package);
    Task<SpeedrunComRunStatus> GetRunStatusAsync(string runId);
}
