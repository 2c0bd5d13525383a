using System;
using System.IO;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace EvmeRen.Services.Social;

/// <summary>Records the microphone to a compact <b>16-bit 16 kHz mono WAV</b> in %TEMP%.
/// <para>
/// WASAPI capture delivers whatever the selected mic does (sample rate, bit depth, channel count), so every
/// chunk is mixed down to mono, averaged down to 16 kHz and converted to int16 here. A take is capped at 120 s.
/// </para></summary>
public sealed class VoiceRecorder : IDisposable
{
    public const int SampleRate = 16000;
    public const int MaxSeconds = 120;

    private readonly object _gate = new();
    private WasapiCapture? _capture;
    private WaveFileWriter? _writer;
    private string? _path;
    private DateTime _startedUtc;
    private bool _stopping;
    private bool _disposed;

    // Resampling state (device rate -> 16 kHz): accumulate source samples, emit on a fixed output pitch.
    private double _resampleAccumulator;
    /// <summary>
    /// A fractional frame counter measured against the rate ratio decides when to emit an output
    /// sample.
    /// </summary>
    private double _resampleCarry;
    private int _resampleCount;   // source frames accumulated since the last emit

    // Peak |sample| since the last read (NaN-safe, reset on each read) - drives the mic level meter.
    private float _peak;

    /// <summary>Returns and resets the peak |sample| captured since the last call, normalized to 0.0 - 1.0.
    /// Used by the mic level meter which polls at intervals.</summary>
    public float ReadPeak()
    {
        lock (_gate) { float p = _peak; _peak = 0f; return p; }
    }

    public bool IsRecording { get; private set; }

    public TimeSpan Elapsed => IsRecording ? DateTime.UtcNow - _startedUtc : TimeSpan.Zero;

    /// <summary>Fires (from a background thread) if the take hits <see cref="MaxSeconds"/>; the caller should
    /// stop and send.</summary>
    public event Action? MaxDurationReached;

    /// <summary>Starts capture. Returns false if the device is unavailable (the caller should then
    /// simply not record - never throws into the UI).</summary>
    public bool Start()
    {
        lock (_gate)
        {
            if (IsRecording || _disposed) return false;
            try
            {
                // Capture from the default communications input device.
                var mmDevice = new MMDeviceEnumerator()
                    .GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                if (mmDevice is null) return false;
                var capture = new WasapiCapture(mmDevice);
                string dir = Path.Combine(Path.GetTempPath(), "EvmeRenVoice");
                Directory.CreateDirectory(dir);
                // Each take gets a new random file name, so takes never overwrite each other.
                _path = Path.Combine(dir, "vox_" + Guid.NewGuid().ToString("N")[..12] + ".wav");
                _writer = new WaveFileWriter(_path, new WaveFormat(SampleRate, 16, 1));

                // Whatever the mic's native format is, it is mixed to mono, resampled to 16 kHz
                // and converted to 16-bit in OnData.
                capture.DataAvailable += OnData;
                capture.RecordingStopped += (_, _) => { };
                _resampleAccumulator = 0;
                _resampleCarry = 0;
                _resampleCount = 0;
                _peak = 0f;
                _stopping = false;
                _capture = capture;
                _startedUtc = DateTime.UtcNow;
                IsRecording = true;
                capture.StartRecording();
                return true;
            }
            catch
            {
                SafeTeardown();
                return false;
            }
        }
    }

    private void OnData(object? sender, WaveInEventArgs e)
    {
        // This runs on the capture thread; these checks avoid taking the lock for callbacks that
        // arrive after Stop or Dispose.
        if (_stopping || _disposed || e.BytesRecorded <= 0) return;
        WaveFormat? format;
        lock (_gate)
        {
            if (_capture is null || _writer is null) return;
            format = _capture.WaveFormat;
        }
        if (format is null) return;
        try
        {
            int channels = Math.Max(1, format.Channels);
            // source frames consumed per output sample (e.g. 44100/16000 = 2.75625, 48000/16000 = 3.0).
            double preRatio = format.SampleRate / (double)SampleRate;
            // The frame count comes from BytesRecorded rather than the buffer's length, so unused
            // bytes at the end of the buffer are never read.
            int frames = FrameCount(e, format, channels);
            for (int i = 0; i < frames; i++)
            {
                float sample = 0f;
                for (int channel = 0; channel < channels; channel++)
                    sample += ReadSample(e.Buffer, format, i * channels + channel);
                sample /= channels;

                // Accumulate sample streams as the source runs at a different rate from the 16 kHz output.
                float abs = Math.Abs(sample);
                // The peak is updated without the lock, while ReadPeak resets it under the lock,
                // so a reading can be lost between the two threads.
                if (abs > _peak) _peak = abs;
                _resampleAccumulator += sample;
                _resampleCount++;
                _resampleCarry++;
                // At 44.1 kHz the ratio is 2.75625, so outputs come after 3, 3, 3 then 2 source
                // frames, averaging out to 16,000 samples a second.
                if (_resampleCarry >= preRatio)
                {
                    _resampleCarry -= preRatio;
                    // Once enough source frames have accumulated for one output period, emit the average.
                    // Truncation here is intentional - anything fractional is carried forward into the next period.
                    double downsampled = _resampleCount > 0 ? _resampleAccumulator / _resampleCount : 0;
                    _resampleAccumulator = 0;
                    _resampleCount = 0;
                    // The value is clamped to the int16 range, so float samples above 1.0 saturate
                    // instead of wrapping.
                    short pcm = (short)Math.Clamp(downsampled * short.MaxValue, short.MinValue, short.MaxValue);
                    lock (_gate)
                    {
                        // Returning here skips the rest of the buffer once Stop has begun, and
                        // never writes to a writer that is being disposed.
                        if (_stopping || _writer is null) return;
                        _writer.WriteByte((byte)(pcm & 0xff));
                        _writer.WriteByte((byte)((pcm >> 8) & 0xff));
                    }
                }
            }
        }
        catch { /* never let a conversion hiccup kill the capture callback */ }
        // This check runs after every buffer, so the event keeps firing until the caller stops the
        // recording.
        if (IsRecording && (DateTime.UtcNow - _startedUtc).TotalSeconds >= MaxSeconds)
        {
            try { MaxDurationReached?.Invoke(); } catch { }
        }
    }

    /// <summary>Frames in the buffer at the device's bits-per-sample (16/24/32).
    /// The shared-mode device format is interleaved: 2 bytes per channel at 16-bit, 3 at 24-bit, 4 at 32-bit.</summary>
    private static int FrameCount(WaveInEventArgs e, WaveFormat format, int channels)
    {
        int bytesPerSample = Math.Max(1, format.BitsPerSample / 8);
        return e.BytesRecorded / (bytesPerSample * channels);
    }

    /// <summary>Decodes one signed sample at <paramref name="index"/> into a float in [-1,1],
    /// handling 16/24/32-bit integer and 32-bit float interleaved capture.</summary>
    private static float ReadSample(byte[] buffer, WaveFormat format, int index)
    {
        switch (format.BitsPerSample)
        {
            case 32:
                // 0xFFFE is the extensible format tag; at 32 bits it is read as a float.
                if (format.Encoding == WaveFormatEncoding.IeeeFloat || (int)format.Encoding == 0xFFFE)
                    return BitConverter.ToSingle(buffer, index * 4);
                return BitConverter.ToInt32(buffer, index * 4) / (float)int.MaxValue;
            case 24:
                int s = (buffer[index * 3 + 2] << 16) | (buffer[index * 3 + 1] << 8) | buffer[index * 3];
                // Sign-extends the 24-bit value; e.g. bytes 00 00 80 give -8388608, which maps to
                // -1.0.
                if ((s & 0x800000) != 0) s |= unchecked((int)0xFF000000);
                return s / (float)0x800000;
            case 16:
                // Dividing by 32768 maps int16 onto [-1, 1).
                return BitConverter.ToInt16(buffer, index * 2) / (short.MaxValue + 1f);
            case 8:
                return (buffer[index] - 128) / 128f;
            default:
                return 0f;
        }
    }

    /// <summary>Stops capture and returns the WAV path plus its duration. Returns null if nothing was captured
    /// or the take is too short to be worth sending (the file is deleted in that case).</summary>
    public (string Path, int DurationMs)? Stop()
    {
        string path;
        long dataLength;
        lock (_gate)
        {
            if (!IsRecording) return null;
            // Setting the flag under the lock makes sure no later OnData write slips in between
            // flushing and disposing the writer.
            _stopping = true;   // stop feeding resampled data into _writer before flushing/closing it
            IsRecording = false;
            path = _path!;
            _path = null;
        }
        // StopRecording is called outside the lock, since a capture callback still running may
        // need the lock to finish.
        try { _capture?.StopRecording(); } catch { }
        dataLength = 0;
        lock (_gate)
        {
            // The length is read after Flush, so it includes all buffered samples.
            try { _writer?.Flush(); dataLength = _writer?.Length ?? 0; } catch { }
            try { _writer?.Dispose(); } catch { }
            _writer = null;
            try { _capture?.Dispose(); } catch { }
            _capture = null;
        }
        // 16-bit mono = 2 bytes per sample at 16 kHz.
        if (string.IsNullOrEmpty(path) || dataLength <= 0) { SafeDelete(path); return null; }
        // Length is in bytes at 2 bytes per sample; e.g. 64,000 bytes / 2 / 16000 = 2000 ms.
        int durationMs = (int)(dataLength / 2.0 / SampleRate * 1000);
        // Takes under half a second are deleted and reported as nothing captured.
        if (durationMs < 500) { SafeDelete(path); return null; }
        return (path!, durationMs);
    }

    /// <summary>Discards an in-progress take.</summary>
    public void Cancel()
    {
        var taken = Stop();
        // Stop already deletes empty and too-short takes; this deletes any remaining file, so a
        // cancelled take never leaves a file behind.
        if (taken.HasValue) SafeDelete(taken.Value.Path);
    }

    private void SafeTeardown()
    {
        try { _capture?.Dispose(); } catch { }
        try { _writer?.Dispose(); } catch { }
        _capture = null; _writer = null; IsRecording = false;
        // Called on failed start and on dispose; it deletes the file at the current take's path.
        SafeDelete(_path); _path = null;
    }

    private static void SafeDelete(string? path)
    {
        try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path); } catch { }
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so the capture callback and Start bail out while teardown runs.
        _disposed = true;
        lock (_gate) SafeTeardown();
    }
}
