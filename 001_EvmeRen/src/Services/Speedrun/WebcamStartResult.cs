/*
 * Webcam start outcome; None is the default value, distinct from Started and Failed.
 */
namespace EvmeRen.Services.Speedrun;

public enum WebcamStartResult
{
    None,
    Started,
    Failed,
    AccessDenied,
}
