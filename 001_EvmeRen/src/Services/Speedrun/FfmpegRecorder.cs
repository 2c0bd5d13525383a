/*
 * Records the screen by running ffmpeg as a child process with gdigrab input and H.264 output to
 * the given path. StartAsync gets the executable from the provisioner, launches it with the
 * arguments from BuildArgs and stores the process under a lock. StopAsync takes that process out
 * of the shared state, asks ffmpeg to quit through stdin and kills it if it lingers. The Exited
 * handler shares _process and _recording and clears the flag when the current process ends on its
 * own.
 */
using System.Diagnostics;
using System.IO;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

public sealed class FfmpegRecorder : ISpeedrunRecorder
{
    private readonly FfmpegProvisioner _provisioner;

    private Process? _process;
    private string? _outputPath;
    /// <summary>
    /// Volatile so that IsRecording reads the latest value without locking; every write happens
    /// under _sync.
    /// </summary>
    private volatile bool _recording;
    private readonly object _sync = new();

    public FfmpegRecorder(FfmpegProvisioner provisioner)
    {
        _provisioner = provisioner
            ?? throw new ArgumentNullException(nameof(provisioner));
    }

    public RecordingEngine Engine => RecordingEngine.Ffmpeg;

    public bool IsRecording => _recording;

    public Task<bool> IsAvailableAsync()
    {
        // cannot inspect physically (it only downloads lazily), so the
        // truthful answer here is the constant one
        return Task.FromResult(true);
    }

    public async Task<bool> StartAsync(string outputPath, RecordingConfig config)
    {
        if (string.IsNullOrWhiteSpace(outputPath) || config == null)
            return false;

        // A second start while already recording reports success and leaves the existing process
        // and output path unchanged.
        if (_recording)
            return true;

        var ffmpegPath = await _provisioner.EnsureAvailableAsync().ConfigureAwait(false);

        // Null from the provisioner means there is no usable ffmpeg; the extra File.Exists covers
        // a cached path whose file has since been removed.
        if (string.IsNullOrEmpty(ffmpegPath) || !File.Exists(ffmpegPath))
            return false;

        try
        {
            // For a bare file name, GetDirectoryName returns an empty string, CreateDirectory
            // throws, and the catch below returns false.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

            var psi = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                RedirectStandardOutput = true
            };

            // ArgumentList passes each element correctly quoted — never
            // build ffmpeg args by string concatenation
            foreach (var arg in BuildArgs(outputPath, config))
                psi.ArgumentList.Add(arg);

            var proc = new Process
            {
                StartInfo = psi,
                EnableRaisingEvents = true
            };

            proc.Exited += OnProcessExited;

            if (!proc.Start())
                return false;

            // drained silently — buffer pressure otherwise blocks ffmpeg
            // and the recording produces zero frames
            proc.BeginErrorReadLine();
            proc.BeginOutputReadLine();

            // State is published only after the process is running, so StopAsync sees either
            // nothing or a fully started process.
            lock (_sync)
            {
                _process = proc;
                _outputPath = outputPath;
                _recording = true;
            }

            return true;
        }
        catch
        {
            CleanupProcess();
            return false;
        }
    }

    public async Task<string?> StopAsync()
    {
        Process? proc;
        string? path;

        // The process and path are taken out under the lock, so a concurrent StopAsync finds
        // _process null and returns null instead of stopping the process twice.
        lock (_sync)
        {
            if (_process == null)
                return null;

            proc = _process;
            path = _outputPath;
            _recording = false;
            _process = null;
        }

        if (proc != null)
        {
            try
            {
                if (!proc.HasExited)
                {
                    // ffmpeg stops gracefully on a 'q' key over stdin
                    try
                    {
                        // Quitting through stdin instead of killing lets ffmpeg finalise the
                        // container, which the +faststart step depends on.
                        await proc.StandardInput.WriteAsync("q").ConfigureAwait(false);
                        await proc.StandardInput.FlushAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        // stdin already closed — fall through to the wait
                    }

                    // Waits up to 6 seconds for a graceful exit, then kills the whole tree and
                    // waits up to 3 more seconds; the file a killed ffmpeg leaves behind is still
                    // returned if it exists.
                    if (!proc.WaitForExit(6000))
                    {
                        try { proc.Kill(true); } catch { }
                        proc.WaitForExit(3000);
                    }
                }
            }
            catch
            {
                // swallowed by design
            }
            finally
            {
                try { proc.Exited -= OnProcessExited; } catch { }
                try { proc.Dispose(); } catch { }
            }
        }

        lock (_sync)
        {
            _process = null;
        }

        // The path is returned only if a file exists there, so a process that failed before
        // writing anything yields null.
        return path != null && File.Exists(path)
            ? path
            : null;
    }

    // ---------------------------------------------------------
    // HELPERS
    // ---------------------------------------------------------

    private static IEnumerable<string> BuildArgs(string outputPath, RecordingConfig config)
    {
        // A non-positive Fps falls back to 60; for example, Fps = 0 gives -framerate 60.
        int fps = config.Fps > 0 ? config.Fps : 60;

        var args = new List<string>
        {
            "-hide_banner",
            "-loglevel", "warning",
            "-y",
            "-f", "gdigrab",
            "-framerate", fps.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };

        // Every branch ends with exactly one -i pair, because gdigrab options such as -offset_x
        // must come before -i to apply to that input.
        switch (config.RegionMode)
        {
            case RecordingRegionMode.Region:
                // Example: X=100, Y=50 and a 1280×720 region give -offset_x 100 -offset_y 50
                // -video_size 1280x720. A zero or negative width or height falls back to the full
                // desktop.
                if (config.RegionWidth > 0 && config.RegionHeight > 0)
                {
                    args.Add("-offset_x");
                    args.Add(config.RegionX.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    args.Add("-offset_y");
                    args.Add(config.RegionY.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    args.Add("-video_size");
                    args.Add($"{config.RegionWidth}x{config.RegionHeight}");
                    args.Add("-i");
                    args.Add("desktop");
                }
                else
                {
                    args.Add("-i");
                    args.Add("desktop");
                }
                break;

            case RecordingRegionMode.Window:
                if (!string.IsNullOrWhiteSpace(config.WindowTitle))
                {
                    args.Add("-i");
                    // gdigrab's title= input captures the window whose title matches this text.
                    args.Add("title=" + config.WindowTitle);
                }
                else
                {
                    args.Add("-i");
                    args.Add("desktop");
                }
                break;

            default:
                args.Add("-i");
                args.Add("desktop");
                break;
        }

        args.Add("-c:v");
        args.Add("libx264");
        args.Add("-preset");
        args.Add("veryfast");
        args.Add("-pix_fmt");
        args.Add("yuv420p");
        args.Add("-movflags");
        args.Add("+faststart");
        args.Add(outputPath);

        return args;
    }

    /// <summary>
    /// Only the process currently stored clears the flag; an Exited event from an earlier, replaced
    /// process is ignored.
    /// </summary>
    private void OnProcessExited(object? sender, EventArgs e)
    {
        lock (_sync)
        {
            if (sender == _process)
                _recording = false;
        }
    }

    /// <summary>
    /// Kills the whole tree of the stored process and resets the shared state, ignoring kill and
    /// dispose errors.
    /// </summary>
    private void CleanupProcess()
    {
        lock (_sync)
        {
            try
            {
                if (_process != null && !_process.HasExited)
                    _process.Kill(true);
            }
            catch { }

            try { _process?.Dispose(); } catch { }

            _process = null;
            _recording = false;
        }
    }
}
