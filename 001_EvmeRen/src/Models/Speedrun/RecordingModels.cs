/*
 * Overlay source mode, recording engine and recorded region, each numbered from 0 in declaration
 * order.
 */
namespace EvmeRen.Models.Speedrun
{
    public enum OverlaySourceMode
    {
        BrowserSource,
        WindowCapture
    }

    public enum RecordingEngine
    {
        Ffmpeg,
        Obs,
        Wgc
    }

    public enum RecordingRegionMode
    {
        Fullscreen,
        Window,
        Region
    }
}
