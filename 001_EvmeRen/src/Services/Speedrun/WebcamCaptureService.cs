/*
 * Opens a camera through MediaCapture, reads its frames in real time, and hands each frame to
 * subscribers as a BGRA8 premultiplied byte array with its width and height. StartAsync stops any
 * running session, builds a new capture and frame reader, and swaps them into the shared fields
 * under _sync. Stop and Dispose take those fields under the same lock and release them. Delivery
 * is throttled by _consumerBusy: after a frame is raised, later frames are dropped until the
 * consumer calls MarkConsumed.
 */
using EvmeRen.Models.Speedrun;
using Windows.Devices.Enumeration;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace EvmeRen.Services.Speedrun;

public sealed class WebcamCaptureService : IDisposable
{
    /// <summary>
    /// Guards the swap of _capture, _reader and ActiveDeviceId between StartAsync and Stop, so one
    /// session is never released twice or leaked.
    /// </summary>
    private readonly object _sync = new();
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    /// <summary>
    /// Read in the frame handler and written by MarkConsumed, Stop and StartAsync from other
    /// callers; while true, arriving frames are discarded rather than queued.
    /// </summary>
    private volatile bool _consumerBusy;
    private bool _disposed;

    public string ActiveDeviceId { get; private set; } = string.Empty;

    public WebcamStartResult LastResult { get; private set; } = WebcamStartResult.None;

    /// <summary>
    /// Arguments are the pixel array, width and height; the array holds at least width*4*height
    /// bytes. A subscriber must call MarkConsumed to receive the next frame.
    /// </summary>
    public event Action<byte[], int, int>? FrameArrived;

    /// <summary>
    /// Skips entries without an Id; any enumeration error returns the devices gathered so far,
    /// possibly none, instead of throwing.
    /// </summary>
    public static async Task<List<WebcamDevice>> ListDevicesAsync()
    {
        var devices = new List<WebcamDevice>();
        try
        {
            var all = await DeviceInformation.FindAllAsync(DeviceClass.VideoCapture);
            foreach (var dev in all)
            {
                if (dev == null || string.IsNullOrEmpty(dev.Id)) continue;
                devices.Add(new WebcamDevice(dev.Id, dev.Name));
            }
        }
        catch { }
        return devices;
    }

    /// <summary>
    /// Any running session is stopped first, so a failed start leaves no camera open. A null or
    /// empty deviceId leaves VideoDeviceId unset, which lets MediaCapture pick its default camera.
    /// The outcome is also kept in LastResult.
    /// </summary>
    public async Task<WebcamStartResult> StartAsync(string deviceId)
    {
        Stop();
        if (_disposed) return WebcamStartResult.Failed;
        MediaCapture? newCap = null;
        try
        {
            MediaCaptureInitializationSettings settings = new()
            {
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
            };
            if (!string.IsNullOrEmpty(deviceId)) settings.VideoDeviceId = deviceId;

            newCap = new MediaCapture();
            await newCap.InitializeAsync(settings);

            MediaFrameSource? chosen = null;
            foreach (var kv in newCap.FrameSources)
            {
                if (kv.Value?.Info?.SourceKind == MediaFrameSourceKind.Color)
                {
                    chosen = kv.Value;
                    break;
                }
            }
            // With no color source, falls back to the first source of any kind.
            if (chosen == null)
            {
                foreach (var kv in newCap.FrameSources)
                {
                    chosen = kv.Value;
                    break;
                }
            }
            if (chosen == null)
            {
                newCap.Dispose();
                LastResult = WebcamStartResult.Failed;
                return LastResult;
            }

            MediaFrameReader newReader = await newCap.CreateFrameReaderAsync(chosen);
            // Realtime mode drops stale frames, so TryAcquireLatestFrame returns the newest one.
            newReader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            newReader.FrameArrived += OnFrameArrived;
            MediaFrameReaderStartStatus startStatus = await newReader.StartAsync();
            if (startStatus != MediaFrameReaderStartStatus.Success)
            {
                try { newReader.FrameArrived -= OnFrameArrived; } catch { }
                try { newReader.Dispose(); } catch { }
                newCap.Dispose();
                LastResult = WebcamStartResult.Failed;
                return LastResult;
            }

            MediaFrameReader? oldReader;
            MediaCapture? oldCap;
            bool disposedNow;
            // Checking _disposed inside the lock catches a Dispose that ran during the awaits
            // above.
            lock (_sync)
            {
                disposedNow = _disposed;
                oldReader = _reader;
                oldCap = _capture;
                if (!disposedNow)
                {
                    _capture = newCap;
                    _reader = newReader;
                    _consumerBusy = false;
                    ActiveDeviceId = deviceId ?? string.Empty;
                }
            }
            // A session replaced by this one, or this one if disposal came first, is released here.
            if (disposedNow)
            {
                oldReader = newReader;
                oldCap = newCap;
            }
            if (oldReader != null)
            {
                try { oldReader.FrameArrived -= OnFrameArrived; } catch { }
                try { oldReader.StopAsync(); } catch { }
                try { oldReader.Dispose(); } catch { }
            }
            if (oldCap != null)
            {
                try { oldCap.Dispose(); } catch { }
            }
            if (disposedNow)
            {
                LastResult = WebcamStartResult.Failed;
                return LastResult;
            }
            LastResult = WebcamStartResult.Started;
            return LastResult;
        }
        catch (UnauthorizedAccessException)
        {
            try { newCap?.Dispose(); } catch { }
            LastResult = WebcamStartResult.AccessDenied;
            return LastResult;
        }
        catch
        {
            try { newCap?.Dispose(); } catch { }
            LastResult = WebcamStartResult.Failed;
            return LastResult;
        }
    }

    /// <summary>
    /// Clears the busy flag, so the next frame to arrive is delivered.
    /// </summary>
    public void MarkConsumed() => _consumerBusy = false;

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        if (_consumerBusy || _disposed) return;
        MediaFrameReference? frameRef = null;
        try
        {
            frameRef = sender.TryAcquireLatestFrame();
            var sbmp = frameRef?.VideoMediaFrame?.SoftwareBitmap;
            if (sbmp == null) return;
            // Converting gives subscribers one fixed layout whatever format the camera produces.
            using var converted = SoftwareBitmap.Convert(sbmp, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            int w = converted.PixelWidth;
            int h = converted.PixelHeight;
            if (w <= 0 || h <= 0) return;
            // Four bytes per BGRA pixel; a 640x480 frame needs 640*4*480 = 1,228,800 bytes.
            int needed = w * 4 * h;
            IBuffer buffer = new global::Windows.Storage.Streams.Buffer((uint)needed);
            buffer.Length = (uint)needed;
            converted.CopyToBuffer(buffer);
            byte[]? pixels = null;
            CryptographicBuffer.CopyToByteArray(buffer, out pixels);
            // Only a complete frame is handed out.
            if (pixels == null || pixels.Length < needed) return;
            // Set before invoking so frames arriving during the handlers are dropped; it stays set
            // after they return until MarkConsumed.
            _consumerBusy = true;
            FrameArrived?.Invoke(pixels, w, h);
        }
        catch
        {
            // Any failure, including one thrown by a subscriber, clears the flag so delivery
            // resumes with the next frame.
            _consumerBusy = false;
        }
        finally
        {
            try { frameRef?.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Detaches the session under the lock, then tears it down outside it. With no session it only
    /// resets the flag and ActiveDeviceId.
    /// </summary>
    public void Stop()
    {
        MediaFrameReader? rd;
        MediaCapture? cap;
        lock (_sync)
        {
            rd = _reader;
            cap = _capture;
            _reader = null;
            _capture = null;
            _consumerBusy = false;
            ActiveDeviceId = string.Empty;
        }
        if (rd != null)
        {
            try { rd.FrameArrived -= OnFrameArrived; } catch { }
            try { rd.StopAsync(); } catch { }
            try { rd.Dispose(); } catch { }
        }
        if (cap != null)
        {
            try { cap.Dispose(); } catch { }
        }
    }

    /// <summary>
    /// Setting _disposed before Stop makes a StartAsync still in progress release its new session
    /// and report Failed. Clearing FrameArrived drops all subscribers.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        FrameArrived = null;
    }
}
