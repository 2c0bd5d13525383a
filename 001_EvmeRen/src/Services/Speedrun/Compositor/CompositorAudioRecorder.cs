using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using NAudio.Wave;
using NAudio.CoreAudioApi;

namespace EvmeRen.Services.Speedrun.Compositor
{
    /// <summary>
    /// Grava o áudio num WAV sincronizado com o vídeo:
    ///   • Game audio → loopback da SUBÁRVORE de processos do jogo
    ///     (<see cref="ProcessLoopbackCapture"/> = AUDCLNT_PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE).
    ///     É o único que funciona: Speedrun.exe toca tudo por dentro, então loopback de
    ///     endpoint captura o Spotify/notificações também.
    ///   • Microfone → WASAPI capture no endpoint escolhido.
    /// Manter tudo em UM wav (em vez de um wav por fonte + amix na mistura) evita deriva de clock:
    /// os streams são do mesmo grafo do WASAPI e sincronizam entre si.
    /// </summary>
    public sealed class CompositorAudioRecorder : IDisposable
    {
        // Locks de escrita SEPARADOS por fonte; Stop() fecha os WAVs sob os próprios locks.
        private readonly object _gameLock = new();
        /// <summary>
        /// The two locks let game and mic callbacks write in parallel; each WAV writer is only
        /// touched under its own lock, so Stop can null it without racing a Write.
        /// </summary>
        private readonly object _micLock = new();

        private ProcessLoopbackCapture? _game;
        private WasapiCapture? _mic;
        private WaveFileWriter? _gameWav;
        private WaveFileWriter? _micWav;
        /// <summary>
        /// Volatile because capture callbacks read these flags from capture threads, not from the
        /// thread that calls Stop or Dispose.
        /// </summary>
        private volatile bool _stopping;
        private volatile bool _disposed;

        private string? _gameWavPath;
        private string? _micWavPath;

        /// <summary>
        /// These report only what Start managed to open; they stay true after Stop and become false
        /// only in CleanupTempFiles.
        /// </summary>
        public bool HasGameAudio => _gameWavPath != null;
        public bool HasMicAudio => _micWavPath != null;

        /// <summary>
        /// Inicia as fontes de áudio. <paramref name="gameProcessId"/> > 0 liga o loopback por
        /// processo do jogo; <paramref name="micDeviceId"/> null/empty = microfone padrão
        /// (o mesmo critério da gravação do app). Pelo menos UMA fonte precisa subir — se
        /// nenhuma subir nada é gravado e retorna false.
        /// </summary>
        public bool Start(int gameProcessId, bool includeMic, string? micDeviceId, string workDir)
        {
            // After Dispose, Start never reopens captures.
            if (_disposed) return false;
            bool any = false;
            // A failure here is ignored; the WaveFileWriter constructor below then throws and that
            // source is skipped.
            try { Directory.CreateDirectory(workDir); } catch { }

            // ── Áudio do jogo: loopback do processo ──
            if (gameProcessId > 0)
            {
                try
                {
                    // The random 10-hex suffix keeps repeated recordings in the same workDir from
                    // colliding.
                    string path = Path.Combine(workDir,
                        "gsgame_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".wav");
                    // Formato fixo (empacota o próprio áudio mixado por ele → funciona
                    // independente do dispositivo de saída default e sem recampragem).
                    var fmt = new WaveFormat(48000, 16, 2);
                    var writer = new WaveFileWriter(path, fmt);
                    var cap = new ProcessLoopbackCapture();
                    cap.DataAvailable += (buf, count) =>
                    {
                        // Cheap early exit before taking the lock; the check is repeated inside
                        // because Stop can set _stopping between the two.
                        if (_stopping || _disposed || count <= 0) return;
                        lock (_gameLock)
                        {
                            // _gameWav is null until the fields are assigned after cap.Start
                            // succeeds, so any data arriving earlier is dropped.
                            if (_stopping || _gameWav == null) return;
                            // A failed write drops that buffer only; capture keeps running.
                            try { _gameWav.Write(buf, 0, count); } catch { }
                        }
                    };
                    // Writer and capture are published to the fields only on success, so Stop and
                    // MuxInto never see a half-started source.
                    if (cap.Start(gameProcessId))
                    {
                        _game = cap;
                        _gameWav = writer;
                        _gameWavPath = path;
                        any = true;
                    }
                    else
                    {
                        // On failure, the empty WAV is removed so no 44-byte header file is left
                        // in workDir.
                        try { writer.Dispose(); } catch { }
                        try { File.Delete(path); } catch { }
                        cap.Dispose();
                    }
                }
                catch { }
            }

            // ── Áudio do microfone ──
            if (includeMic)
            {
                try
                {
                    // A null device means no mic endpoint could be found; the mic is silently
                    // skipped and the result rests on the game source.
                    var dev = ResolveMic(micDeviceId);
                    if (dev != null)
                    {
                        string path = Path.Combine(workDir,
                            "gsmic_" + Guid.NewGuid().ToString("N").Substring(0, 10) + ".wav");
                        var cap = new WasapiCapture(dev);
                        // The mic WAV keeps the device's native format; MuxInto resamples it to 48
                        // kHz stereo.
                        var writer = new WaveFileWriter(path, cap.WaveFormat);
                        cap.DataAvailable += (_, e) =>
                        {
                            if (_stopping || _disposed || e.BytesRecorded <= 0) return;
                            lock (_micLock)
                            {
                                if (_stopping || _micWav == null) return;
                                try { _micWav.Write(e.Buffer, 0, e.BytesRecorded); } catch { }
                            }
                        };
                        // Fields are assigned after StartRecording; callbacks arriving first see
                        // _micWav null and drop their data.
                        cap.StartRecording();
                        _mic = cap;
                        _micWav = writer;
                        _micWavPath = path;
                        any = true;
                    }
                }
                catch { }
            }

            // True if at least one source is writing; false means neither started and nothing will
            // be muxed.
            return any;
        }

        /// <summary>Para as capturas e fecha os WAVs (idempotente). Deve rodar antes do
        /// término do ffmpeg para o mux não truncar nenhum arquivo.</summary>
        public void Stop()
        {
            // Set first so callbacks stop writing before the captures are stopped and the writers
            // closed.
            _stopping = true;
            try { _game?.Stop(); } catch { }
            try { if (_mic != null) _mic.StopRecording(); } catch { }
            // The writer is disposed under the same lock the callback writes under, so a Write in
            // progress finishes first and the WAV header is finalized afterwards.
            lock (_gameLock)
            {
                try { _gameWav?.Dispose(); } catch { }
                _gameWav = null;
            }
            lock (_micLock)
            {
                try { _micWav?.Dispose(); } catch { }
                _micWav = null;
            }
            // Capture objects are disposed only after the WAVs are closed.
            try { _game?.Dispose(); } catch { }
            try { _mic?.Dispose(); } catch { }
            _game = null;
            _mic = null;
        }

        /// <summary>
        /// Embute os WAVs gravados no mp4 (sobrescreve <paramref name="videoPath"/> atomicamente).
        /// Se só houver um stream, vira a faixa única de áudio; com dois, mistura os dois num
        /// stream só via amix.
        /// Retorna false em qualquer falha (o mp4 sem áudio permanece intacto).
        /// </summary>
        public bool MuxInto(string? ffmpegPath, string videoPath)
        {
            // A missing ffmpeg or video returns false without touching the video.
            if (string.IsNullOrEmpty(ffmpegPath) || !File.Exists(ffmpegPath) || !File.Exists(videoPath))
                return false;
            // A WAV of 44 bytes or less holds only a header with no samples, so it is treated as
            // absent.
            bool hasG = _gameWavPath != null && File.Exists(_gameWavPath) && new FileInfo(_gameWavPath).Length > 44;
            bool hasM = _micWavPath != null && File.Exists(_micWavPath) && new FileInfo(_micWavPath).Length > 44;
            if (!hasG && !hasM) return false;

            // ffmpeg writes to a side file; the original video is replaced only after the output
            // checks out.
            string tmpOut = videoPath + ".muxed.mp4";
            try
            {
                var args = new StringBuilder();
                args.Append("-y -i \"").Append(videoPath).Append('"');
                if (hasG) args.Append(" -i \"").Append(_gameWavPath).Append('"');
                if (hasM) args.Append(" -i \"").Append(_micWavPath).Append('"');

                // With both sources, input 1 is the game WAV and input 2 the mic WAV, matching the
                // -i order above.
                if (hasG && hasM)
                {
                    // Os dois WAVs vêm do mesmo grafo do WASAPI: sincronizam entre si.
                    args.Append(" -filter_complex \"");
                    // Both streams are brought to 48 kHz stereo because amix needs matching
                    // formats and the mic keeps its device format.
                    args.Append("[1:a]aresample=48000,aformat=channel_layouts=stereo[g];");
                    args.Append("[2:a]aresample=48000,aformat=channel_layouts=stereo[m];");
                    // normalize=0 keeps each source at full level instead of halving them;
                    // duration=longest keeps the mix going until the longer WAV ends.
                    args.Append("[g][m]amix=inputs=2:duration=longest:normalize=0[a]\" -map 0:v -map \"[a]\"");
                }
                else
                {
                    // With one WAV it is always input 1, whichever source it came from.
                    args.Append(" -map 0:v -map 1:a");
                }
                // The video is stream-copied, not re-encoded; -shortest trims the output to the
                // shorter of video and audio.
                args.Append(" -c:v copy -c:a aac -b:a 160k -ar 48000 -shortest \"")
                    .Append(tmpOut).Append('"');

                var psi = new ProcessStartInfo
                {
                    FileName = ffmpegPath,
                    Arguments = args.ToString(),
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                };
                using (var proc = Process.Start(psi))
                {
                    if (proc == null) return false;
                    // Both pipes are drained before WaitForExit so ffmpeg cannot block on a full
                    // pipe and hang the wait.
                    proc.StandardError.ReadToEnd();
                    proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit();
                    // Output under 1 KB is treated as failed even when the exit code is 0.
                    if (proc.ExitCode != 0 || !File.Exists(tmpOut) || new FileInfo(tmpOut).Length < 1024)
                    {
                        try { if (File.Exists(tmpOut)) File.Delete(tmpOut); } catch { }
                        return false;
                    }
                    // The original is swapped for the muxed file in one step; if that throws, the
                    // original stays and the catch removes the side file.
                    File.Replace(tmpOut, videoPath, null);
                    return true;
                }
            }
            catch
            {
                try { if (File.Exists(tmpOut)) File.Delete(tmpOut); } catch { }
                return false;
            }
        }

        /// <summary>Apaga os WAVs temporários (chame após o mux).</summary>
        public void CleanupTempFiles()
        {
            try { if (_gameWavPath != null && File.Exists(_gameWavPath)) File.Delete(_gameWavPath); } catch { }
            try { if (_micWavPath != null && File.Exists(_micWavPath)) File.Delete(_micWavPath); } catch { }
            // Clearing the paths makes HasGameAudio and HasMicAudio false and makes a later
            // MuxInto return false.
            _gameWavPath = null;
            _micWavPath = null;
        }

        // Resolve o endpoint do microfone: ID explícito → default → null.
        private static MMDevice? ResolveMic(string? id)
        {
            var enumerator = new MMDeviceEnumerator();
            try
            {
                if (!string.IsNullOrEmpty(id))
                {
                    foreach (var d in enumerator.EnumerateAudioEndPoints(
                        DataFlow.Capture, DeviceState.Active))
                        if (string.Equals(d.ID, id, StringComparison.OrdinalIgnoreCase))
                            return d;
                }
                // Without a matching ID the fallback is the Communications-role default capture
                // device, not the Multimedia default.
                if (enumerator.HasDefaultAudioEndpoint(DataFlow.Capture, Role.Communications))
                    return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
            }
            catch { }
            return null;
        }

        public void Dispose()
        {
            // Set before Stop so callbacks still in flight exit on the _disposed check.
            if (_disposed) return;
            _disposed = true;
            Stop();
        }
    }
}
