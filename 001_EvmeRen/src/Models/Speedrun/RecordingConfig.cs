/*
 * Recording settings: engine, region, frame rate, retention, storage location, microphone and
 * window target. Without other values it records fullscreen at 60 fps, records automatically and
 * keeps files for 30 days.
 */
namespace EvmeRen.Models.Speedrun
{
    public sealed class RecordingConfig
    {
        public RecordingEngine Engine { get; set; } = RecordingEngine.Wgc;
        public RecordingRegionMode RegionMode { get; set; } = RecordingRegionMode.Fullscreen;
        public int Fps { get; set; } = 60;
        /// <summary>
        /// Defaults to zero, and this class sets no bitrate of its own.
        /// </summary>
        public int BitrateBitsPerSecond { get; set; }
        public int RetentionDays { get; set; } = 30;
        public bool AutoRecord { get; set; } = true;
        public string? StorageRoot { get; set; }

        // Audio. The mic is OFF by default.
        public bool CaptureMicrophone { get; set; }
        public string? MicDeviceId { get; set; }
        public double MicVolume { get; set; } = 1.0;

        public bool PreferDisplayCapture { get; set; }
        public string? WindowTitle { get; set; }

        /// <summary>
        /// The region values default to zero, and nothing here checks them against RegionMode.
        /// </summary>
        public int RegionX { get; set; }
        public int RegionY { get; set; }
        public int RegionWidth { get; set; }
        public int RegionHeight { get; set; }
    }
}
