/*
 * Adapts the OBS WebSocket client to the recorder interface. Configure stores the connection
 * settings, StartAsync connects on demand and asks OBS to start recording, and StopAsync asks it
 * to stop and returns the file path OBS reports. The outputPath and config given to StartAsync are
 * not passed on, so OBS decides where the file goes. Failures come back as false or null rather
 * than exceptions.
 */
using System;
using System.Threading.Tasks;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun
{
    /// <summary>
    /// Engine ISpeedrunRecorder che delega a OBS: chiede solo Start/Stop a OBS, e poi
    /// legge il path nativo dalla risposta dello StopRecord.
    /// </summary>
    public sealed class ObsRecorder : ISpeedrunRecorder
    {
        private readonly ObsWebSocketClient _obs;
        private string _host = "127.0.0.1";
        private int _port = 4455;
        private string? _password;
        /// <summary>
        /// Volatile so a read of IsRecording on another thread sees the latest value set by Start
        /// or Stop.
        /// </summary>
        private volatile bool _recording;
        private string? _obsReportedPath;

        public ObsRecorder(ObsWebSocketClient obs)
        {
            _obs = obs ?? throw new ArgumentNullException(nameof(obs));
        }

        public RecordingEngine Engine => RecordingEngine.Obs;
        public bool IsRecording => _recording;

        public void Configure(string host, int port, string? password)
        {
            if (!string.IsNullOrWhiteSpace(host)) _host = host;
            if (port > 0) _port = port;
            _password = password;
        }

        public async Task<bool> IsAvailableAsync()
        {
            try
            {
                // An existing connection is reused; otherwise this connects with the stored
                // settings, which includes the whole Identify handshake.
                if (_obs.IsConnected) return true;
                return await _obs.ConnectAsync(_host, _port, _password).ConfigureAwait(false);
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> StartAsync(string outputPath, RecordingConfig config)
        {
            // Calling Start while already recording reports success without sending a second
            // StartRecord.
            if (_recording) return true;
            if (!await IsAvailableAsync().ConfigureAwait(false)) return false;
            try
            {
                bool ok = await _obs.StartRecordAsync().ConfigureAwait(false);
                if (ok)
                {
                    _recording = true;
                    _obsReportedPath = null;
                }
                return ok;
            }
            catch
            {
                return false;
            }
        }

        public async Task<string?> StopAsync()
        {
            if (!_recording) return null;
            // The flag is cleared before the request, so even if StopRecord fails or times out the
            // recorder counts as stopped and a later Start sends StartRecord again.
            _recording = false;
            try
            {
                string? p = await _obs.StopRecordAsync().ConfigureAwait(false);
                _obsReportedPath = p;
                return p;
            }
            catch
            {
                return null;
            }
        }
    }
}
