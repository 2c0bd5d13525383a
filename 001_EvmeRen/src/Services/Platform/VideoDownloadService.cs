using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Video;
using EvmeRen.Services.Speedrun;
using YoutubeExplode;
using YoutubeExplode.Videos.Streams;

namespace EvmeRen.Services.Platform
{
    /// <summary>
    /// Downloads hero videos to the user's Videos folder, one at a time in the order queued. A
    /// quality is a height and frame rate; a video-only stream is fetched with the best matching
    /// audio and the two are joined by ffmpeg. The running download can be paused and resumed.
    /// </summary>
    public sealed class VideoDownloadService
    {
        public sealed record QueuedDownload(string YouTubeId, VideoQualityOption Quality, string Title,
            string ThumbnailUrl, IProgress<VideoDownloadProgress>? Progress);

        public static VideoDownloadService Current { get; } = new VideoDownloadService();

        private readonly YoutubeClient _youtube = new();
        private readonly Queue<QueuedDownload> _queue = new();
        private readonly object _lock = new();
        private QueuedDownload? _current;
        private CancellationTokenSource? _currentCts;
        private TaskCompletionSource? _resumeGate;
        private bool _pumpRunning;

        private VideoDownloadService() { }

        /// <summary>Raised with the download that starts, and with null when the queue runs dry or is cancelled.</summary>
        public event Action<QueuedDownload?>? CurrentItemChanged;
        public event Action? QueueChanged;

        public int QueuedCount { get { lock (_lock) return _queue.Count; } }
        public bool IsBusy { get { lock (_lock) return _current != null; } }

        private static string Tr(string key) => LocalizationManager.Tr(key);

        /// <summary>The downloadable qualities, best first: one per height and frame rate; empty when none can be had.</summary>
        public async Task<List<VideoQualityOption>> GetQualitiesAsync(string youTubeId, CancellationToken ct)
        {
            var result = new List<VideoQualityOption>();
            if (string.IsNullOrWhiteSpace(youTubeId)) return result;
            StreamManifest manifest;
            try { manifest = await _youtube.Videos.Streams.GetManifestAsync(youTubeId, ct).ConfigureAwait(false); }
            catch (Exception ex)
            {
                // No manifest means nothing can be downloaded; callers show "no downloads".
                Debug.WriteLine($"[VideoDownload] qualities for {youTubeId} failed: {ex.Message}");
                return result;
            }
            long audioBytes = manifest.GetAudioOnlyStreams().TryGetWithHighestBitrate()?.Size.Bytes ?? 0;
            foreach (var group in manifest.GetVideoStreams()
                         .GroupBy(s => (s.VideoQuality.MaxHeight, s.VideoQuality.Framerate))
                         .OrderByDescending(g => g.Key.MaxHeight).ThenByDescending(g => g.Key.Framerate))
            {
                var stream = PickStream(group);
                result.Add(new VideoQualityOption
                {
                    FormatSelector = $"{group.Key.MaxHeight}/{group.Key.Framerate}",
                    Height = group.Key.MaxHeight,
                    Fps = group.Key.Framerate,
                    SizeBytes = stream.Size.Bytes + (stream is MuxedStreamInfo ? 0 : audioBytes)
                });
            }
            return result;
        }

        // An mp4 stream is preferred, then the one with the highest bitrate.
        private static IVideoStreamInfo PickStream(IEnumerable<IVideoStreamInfo> streams) =>
            streams.OrderByDescending(s => s.Container == Container.Mp4).ThenByDescending(s => s.Bitrate.BitsPerSecond).First();

        public void QueueDownload(string youTubeId, VideoQualityOption quality, string title, string thumbnailUrl,
            IProgress<VideoDownloadProgress>? progress)
        {
            if (string.IsNullOrWhiteSpace(youTubeId) || quality == null) return;
            lock (_lock)
            {
                _queue.Enqueue(new QueuedDownload(youTubeId, quality, title ?? string.Empty, thumbnailUrl ?? string.Empty, progress));
                if (!_pumpRunning)
                {
                    _pumpRunning = true;
                    _ = Task.Run(PumpAsync);
                }
            }
            QueueChanged?.Invoke();
        }

        public void PauseCurrent()
        {
            lock (_lock) _resumeGate ??= new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public void ResumeCurrent()
        {
            TaskCompletionSource? gate;
            lock (_lock) { gate = _resumeGate; _resumeGate = null; }
            gate?.TrySetResult();
        }

        public void ClearQueue()
        {
            lock (_lock) _queue.Clear();
            QueueChanged?.Invoke();
        }

        public void CancelCurrent()
        {
            lock (_lock) _currentCts?.Cancel();
            ResumeCurrent();
        }

        private async Task PumpAsync()
        {
            while (true)
            {
                QueuedDownload item;
                CancellationTokenSource cts;
                lock (_lock)
                {
                    if (_queue.Count == 0)
                    {
                        _current = null;
                        _pumpRunning = false;
                        break;
                    }
                    item = _queue.Dequeue();
                    _current = item;
                    _currentCts = cts = new CancellationTokenSource();
                }
                QueueChanged?.Invoke();
                try { CurrentItemChanged?.Invoke(item); } catch { }
                try
                {
                    string path = await DownloadAsync(item, cts.Token).ConfigureAwait(false);
                    item.Progress?.Report(new VideoDownloadProgress { Percent = 100, IsComplete = true, FilePath = path });
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    Debug.WriteLine($"[VideoDownload] {item.YouTubeId} failed: {ex.Message}");
                    item.Progress?.Report(new VideoDownloadProgress { IsComplete = true, ErrorMessage = Tr("Download failed") });
                }
                finally
                {
                    lock (_lock) { _currentCts = null; _resumeGate = null; }
                    cts.Dispose();
                }
            }
            try { CurrentItemChanged?.Invoke(null); } catch { }
        }

        private async Task<string> DownloadAsync(QueuedDownload item, CancellationToken ct)
        {
            var manifest = await _youtube.Videos.Streams.GetManifestAsync(item.YouTubeId, ct).ConfigureAwait(false);
            var video = PickStream(manifest.GetVideoStreams().Where(s =>
                s.VideoQuality.MaxHeight == item.Quality.Height && s.VideoQuality.Framerate == item.Quality.Fps));
            IStreamInfo? audio = video is MuxedStreamInfo ? null
                : manifest.GetAudioOnlyStreams().Where(a => a.Container == video.Container).TryGetWithHighestBitrate()
                  ?? manifest.GetAudioOnlyStreams().TryGetWithHighestBitrate();

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "EvmeRen");
            Directory.CreateDirectory(folder);
            string name = string.Concat((item.Title.Length > 0 ? item.Title : item.YouTubeId).Split(Path.GetInvalidFileNameChars()));
            string ext = "." + video.Container.Name;
            string target = Path.Combine(folder, $"{name} [{item.Quality.Height}p{item.Quality.Fps}]{ext}");

            long total = video.Size.Bytes + (audio?.Size.Bytes ?? 0);
            long done = 0;
            if (audio == null)
            {
                await CopyAsync(video, target, item, total, () => done, d => done = d, ct).ConfigureAwait(false);
                return target;
            }

            string videoPart = target + ".video" + ext, audioPart = target + ".audio." + audio.Container.Name;
            try
            {
                await CopyAsync(video, videoPart, item, total, () => done, d => done = d, ct).ConfigureAwait(false);
                await CopyAsync(audio, audioPart, item, total, () => done, d => done = d, ct).ConfigureAwait(false);
                item.Progress?.Report(new VideoDownloadProgress { Percent = 100, StatusOverride = Tr("Merging video and audio...") });
                await MergeAsync(videoPart, audioPart, target, ct).ConfigureAwait(false);
                return target;
            }
            finally
            {
                TryDelete(videoPart);
                TryDelete(audioPart);
            }
        }

        private async Task CopyAsync(IStreamInfo info, string path, QueuedDownload item, long total,
            Func<long> getDone, Action<long> setDone, CancellationToken ct)
        {
            try
            {
                await using var source = await _youtube.Videos.Streams.GetAsync(info, ct).ConfigureAwait(false);
                await using var file = File.Create(path);
                var buffer = new byte[81920];
                var clock = Stopwatch.StartNew();
                long windowBytes = 0;
                int read;
                while (true)
                {
                    TaskCompletionSource? gate;
                    lock (_lock) gate = _resumeGate;
                    if (gate != null)
                    {
                        await gate.Task.WaitAsync(ct).ConfigureAwait(false);
                        clock.Restart();
                        windowBytes = 0;
                    }
                    read = await source.ReadAsync(buffer, ct).ConfigureAwait(false);
                    if (read <= 0) break;
                    await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    long done = getDone() + read;
                    setDone(done);
                    windowBytes += read;
                    if (clock.ElapsedMilliseconds < 250) continue;
                    double bps = windowBytes / clock.Elapsed.TotalSeconds;
                    clock.Restart();
                    windowBytes = 0;
                    item.Progress?.Report(new VideoDownloadProgress
                    {
                        Percent = total > 0 ? done * 100.0 / total : 0,
                        BytesPerSecond = bps,
                        Eta = bps > 0 && total > done ? TimeSpan.FromSeconds((total - done) / bps) : null
                    });
                }
            }
            catch
            {
                TryDelete(path);
                throw;
            }
        }

        private static async Task MergeAsync(string videoPath, string audioPath, string target, CancellationToken ct)
        {
            var provisioner = App.Services?.GetService<FfmpegProvisioner>() ?? new FfmpegProvisioner();
            string? ffmpeg = await provisioner.EnsureAvailableAsync().ConfigureAwait(false);
            if (string.IsNullOrEmpty(ffmpeg)) throw new InvalidOperationException("ffmpeg is not available");
            var psi = new ProcessStartInfo { FileName = ffmpeg, UseShellExecute = false, CreateNoWindow = true };
            foreach (var arg in new[] { "-y", "-i", videoPath, "-i", audioPath, "-map", "0:v:0", "-map", "1:a:0", "-c", "copy", target })
                psi.ArgumentList.Add(arg);
            using var process = Process.Start(psi) ?? throw new InvalidOperationException("ffmpeg did not start");
            try { await process.WaitForExitAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException)
            {
                try { process.Kill(); } catch { }
                TryDelete(target);
                throw;
            }
            if (process.ExitCode != 0 || !File.Exists(target))
                throw new InvalidOperationException("ffmpeg exited with code " + process.ExitCode);
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }
}
