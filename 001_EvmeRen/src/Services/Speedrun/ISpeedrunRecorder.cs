/*
 * Contract for a recorder: an availability check, a start to an output path that returns success,
 * and a stop that returns a string.
 */
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

public interface ISpeedrunRecorder
{
    RecordingEngine Engine { get; }
    bool IsRecording { get; }
    Task<bool> IsAvailableAsync();
    Task<bool> StartAsync(string outputPath, RecordingConfig config);
    Task<string> StopAsync();
}
