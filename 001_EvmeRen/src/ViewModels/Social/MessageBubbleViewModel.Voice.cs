using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EvmeRen.Commands;
using EvmeRen.Helpers.Localization;
using EvmeRen.Models.Social;
using EvmeRen.Services.Social;

namespace EvmeRen.ViewModels.Social;

/// <summary>
/// Voice messages - the bubble half: play/pause of the local audio file and a static waveform
/// derived from the file's own 16-bit PCM peak-amplitude samples.
/// </summary>
public sealed partial class MessageBubbleViewModel
{
    /// <summary>One audio message may play at a time across the whole app. Playing a new
    /// one stops whatever was already playing first, with a hard stop + progress reset.</summary>
    private static MessageBubbleViewModel? _nowPlaying;

    /// <summary>
    /// Null means "not built yet"; WaveformBars rebuilds it lazily.
    /// </summary>
    private List<VoiceWaveformBar>? _waveformBars;
    private string? _voiceLocalPath;
    private bool _voiceFailed;
    private bool _isPlaying;
    /// <summary>Hides the "unplayed" dot the moment play starts, without waiting on
    /// <see cref="VoicePlayedStore"/>.</summary>
    private bool _unplayedDotHidden;
    private MediaPlayer? _player;
    private DispatcherTimer? _playbackTimer;

    // ---- Voice data -------------------------------------------------------

    public bool IsVoice { get; private set; }
    public string? VoiceToken { get; private set; }
    public int VoiceDurationMs { get; private set; }

    /// <summary>Local path of the voice file; empty while it is still being received.</summary>
    public string? VoiceLocalPath
    {
        get => _voiceLocalPath;
        set
        {
            if (!SetField(ref _voiceLocalPath, value)) return;
            // Clearing the cache also drops the played colouring, since the new bars start
            // unplayed.
            _waveformBars = null;   // waveform depends on the actual local file
            OnPropertyChanged(nameof(ShowVoice));
            OnPropertyChanged(nameof(ShowVoicePending));
            OnPropertyChanged(nameof(WaveformBars));
            RaisePlayCanExecuteChanged();
        }
    }

    public bool VoiceFailed
    {
        get => _voiceFailed;
        set
        {
            if (!SetField(ref _voiceFailed, value)) return;
            OnPropertyChanged(nameof(ShowVoice));
            OnPropertyChanged(nameof(ShowVoicePending));
            OnPropertyChanged(nameof(ShowVoiceFailed));
            RaisePlayCanExecuteChanged();
        }
    }

    public bool ShowVoice => IsVoice && !_voiceFailed && !string.IsNullOrEmpty(_voiceLocalPath);
    public bool ShowVoicePending => IsVoice && !_voiceFailed && string.IsNullOrEmpty(_voiceLocalPath);
    public bool ShowVoiceFailed => IsVoice && _voiceFailed;

    public string VoicePendingText => Tr("Receiving voice message…");
    public string VoiceFailedText => Tr("This voice message is no longer available. Ask them to send it again.");
    public string VoicePlayTooltip => Tr("Play voice message");
    public string VoicePauseTooltip => Tr("Pause");
    /// <summary>"0:53"-style figure from the recorded duration.</summary>
    public string VoiceDurationText
    {
        get
        {
            var ts = TimeSpan.FromMilliseconds(Math.Max(0, VoiceDurationMs));
            // Minutes aren't capped at 59. Example: 125000 ms shows "2:05", and a negative
            // duration shows "0:00".
            return $"{(int)ts.TotalMinutes}:{ts.Seconds:00}";
        }
    }

    // ---- Play state -------------------------------------------------------

    public bool IsPlaying
    {
        get => _isPlaying;
        private set
        {
            if (!SetField(ref _isPlaying, value)) return;
            OnPropertyChanged(nameof(ShowPlayIcon));
            OnPropertyChanged(nameof(ShowPauseIcon));
            OnPropertyChanged(nameof(VoiceButtonTooltip));
        }
    }

    public bool ShowPlayIcon => !_isPlaying;
    public bool ShowPauseIcon => _isPlaying;
    /// <summary>Tooltip follows the play/pause state of the button.</summary>
    public string VoiceButtonTooltip => _isPlaying ? VoicePauseTooltip : VoicePlayTooltip;

    /// <summary>Unplayed received voice messages show a dot until first played (played-state
    /// stays local in <see cref="VoicePlayedStore"/>). Own-sent ones never show it.</summary>
    public bool ShowUnplayedDot =>
        IsVoice && !IsMine && !_voiceFailed && !_unplayedDotHidden && !VoicePlayedStore.WasPlayed(VoiceToken);

    // ---- Waveform ---------------------------------------------------------

    /// <summary>48 bars, one per PCM window of the local file's samples. Built once per
    /// local file and recoloured played/unplayed via <see cref="ApplyProgress"/> during playback.</summary>
    public IReadOnlyList<VoiceWaveformBar> WaveformBars => _waveformBars ??= BuildWaveform();

    private const int WaveformBarCount = 48;
    private const double WaveformMinHeight = 3;
    private const double WaveformMaxHeight = 22;
    private const int WavHeaderBytes = 44;

    /// <summary>
    /// Bars are the file's own per-window PEAK amplitude - split the PCM body into
    /// <see cref="WaveformBarCount"/> equal windows, take the max sample magnitude inside each,
    /// normalize the whole set against its own overall max so the loudest moment in the clip
    /// always reaches full height.
    /// </summary>
    private List<VoiceWaveformBar> BuildWaveform()
    {
        var result = new List<VoiceWaveformBar>(WaveformBarCount);
        var peaks = ReadPeaks(_voiceLocalPath);
        if (peaks is null)
        {
            for (var i = 0; i < WaveformBarCount; i++)
                result.Add(new VoiceWaveformBar(WaveformMinHeight + 3));   // flat neutral baseline while pending/unreadable
            return result;
        }

        float overallMax = 0;
        foreach (var p in peaks) if (p > overallMax) overallMax = p;
        // A silent clip would divide by near zero; with 1 as the divisor every bar sits at minimum
        // height.
        if (overallMax <= 0.0001f) overallMax = 1f;

        foreach (var p in peaks)
        {
            var normalized = Math.Clamp(p / overallMax, 0f, 1f);
            // Example: a peak half of the clip's loudest gives 3 + 0.5 × 19 = 12.5px.
            var height = WaveformMinHeight + normalized * (WaveformMaxHeight - WaveformMinHeight);
            result.Add(new VoiceWaveformBar(height));
        }
        return result;
    }

    /// <summary>Per-window PEAK |PCM| (after 44-byte WAV header) for the whole file - one entry
    /// per display bar. Returns null when the file can't be read or is too short.</summary>
    private static float[]? ReadPeaks(string? path)
    {
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            var bytes = File.ReadAllBytes(path);
            // Assumes a fixed 44-byte header and 16-bit samples; headers with extra chunks are
            // read as audio.
            if (bytes.Length <= WavHeaderBytes + 2) return null;
            var sampleBytes = bytes.Length - WavHeaderBytes;
            var totalSamples = sampleBytes / 2;
            // Fewer than 48 samples can't fill one per bar. Trailing samples past 48 ×
            // samplesPerBar are ignored.
            if (totalSamples < WaveformBarCount) return null;

            var samplesPerBar = totalSamples / WaveformBarCount;
            var peaks = new float[WaveformBarCount];
            // Loop over individual SIGNED 16-bit PCM samples.
            for (var bar = 0; bar < WaveformBarCount; bar++)
            {
                var from = WavHeaderBytes + bar * samplesPerBar * 2;
                float barPeak = 0;
                for (var i = 0; i < samplesPerBar; i++)
                {
                    var offset = from + i * 2;
                    if (offset + 1 >= bytes.Length) break;
                    var sample = BitConverter.ToInt16(bytes, offset);
                    // Dividing by 32768 maps -32768 to exactly 1.0.
                    var magnitude = Math.Abs(sample / 32768f);
                    if (magnitude > barPeak) barPeak = magnitude;
                }
                peaks[bar] = barPeak;
            }
            return peaks;
        }
        catch { return null; }
    }

    // ---- Play command -----------------------------------------------------

    public ICommand PlayVoiceCommand { get; private set; } = null!;

    private bool CanPlayVoice => IsVoice && !_voiceFailed && !string.IsNullOrEmpty(_voiceLocalPath);

    private void RaisePlayCanExecuteChanged()
    {
        (PlayVoiceCommand as RelayCommand)?.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(ShowUnplayedDot));
    }

    private void TogglePlay()
    {
        if (!CanPlayVoice) return;
        if (_isPlaying)
        {
            PausePlayback();
            return;
        }

        // Stop any OTHER message currently playing - only one audio message at a time, app-wide.
        var current = _nowPlaying;
        // Uses the static _nowPlaying; it assumes all bubbles are touched only on the UI thread.
        if (current is not null && !ReferenceEquals(current, this))
            current.StopPlayback();

        try
        {
            if (_player is null)
            {
                // The player is created once per bubble and reused, so a pause resumes from the
                // same position.
                _player = new MediaPlayer();
                _player.MediaEnded += (_, _) => OnPlaybackFinished();
                _player.MediaFailed += (_, _) => OnPlaybackFailed();
                _player.Open(new Uri(_voiceLocalPath!));
            }
            _player.Play();
        }
        catch
        {
            // Any failure opening or playing marks the message failed, which also disables the
            // play command.
            OnPlaybackFailed();
            return;
        }

        _nowPlaying = this;
        IsPlaying = true;

        // Only received (not own-sent) messages are marked as played.
        if (!IsMine && !string.IsNullOrEmpty(VoiceToken))
        {
            // Receiver-local played marker, keyed by voice token.
            VoicePlayedStore.MarkPlayed(VoiceToken);
            _unplayedDotHidden = true;
            OnPropertyChanged(nameof(ShowUnplayedDot));
        }

        _playbackTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        // Unsubscribing first keeps repeated plays from stacking duplicate tick handlers.
        _playbackTimer.Tick -= OnPlaybackTick;
        _playbackTimer.Tick += OnPlaybackTick;
        _playbackTimer.Start();
    }

    private void OnPlaybackTick(object? sender, EventArgs e)
    {
        try
        {
            var player = _player;
            if (player is null) { StopPlayback(); return; }
            // The recorded duration is preferred; the player's own duration is used only when none
            // was recorded. Until either is known, a tick leaves progress untouched.
            var totalMs = VoiceDurationMs > 0 ? VoiceDurationMs : (player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalMilliseconds : 0d);
            if (totalMs <= 0) return;
            var fraction = Math.Clamp(player.Position.TotalMilliseconds / totalMs, 0, 1);
            ApplyProgress(fraction);
        }
        catch
        {
            StopPlayback();
        }
    }

    private void ApplyProgress(double fraction)
    {
        // Only flip a bar whose played/unplayed state actually changes, so idle bars aren't
        // re-rendered on every tick.
        var bars = WaveformBars;
        // Example: 0.5 through 48 bars colours bars 0 to 23 as played.
        var playedThrough = (int)Math.Round(fraction * bars.Count);
        for (var i = 0; i < bars.Count; i++)
        {
            var shouldBePlayed = i < playedThrough;
            if (bars[i].IsPlayed != shouldBePlayed)
                bars[i].IsPlayed = shouldBePlayed;
        }
    }

    private void PausePlayback()
    {
        try { _player?.Pause(); } catch { }
        try { _playbackTimer?.Stop(); } catch { }
        IsPlaying = false;
    }

    /// <summary>Full stop AND progress reset - called when a DIFFERENT bubble starts to
    /// play while this one was playing.</summary>
    public void StopPlayback()
    {
        try { _player?.Stop(); } catch { }
        try { _playbackTimer?.Stop(); } catch { }
        IsPlaying = false;
        ApplyProgress(0);
        // Clears the app-wide slot only if it still points at this bubble, so it never clobbers a
        // newer player.
        if (ReferenceEquals(_nowPlaying, this)) _nowPlaying = null;
    }

    private void OnPlaybackFinished()
    {
        try { _playbackTimer?.Stop(); } catch { }
        IsPlaying = false;
        // Rewinds so the next play starts from the beginning.
        try { if (_player is not null) _player.Position = TimeSpan.Zero; } catch { }
        if (ReferenceEquals(_nowPlaying, this)) _nowPlaying = null;
        ApplyProgress(0);   // snap back to fully idle once done
    }

    private void OnPlaybackFailed()
    {
        try { _playbackTimer?.Stop(); } catch { }
        IsPlaying = false;
        if (ReferenceEquals(_nowPlaying, this)) _nowPlaying = null;
        // Surface through the same row the unavailable file already uses.
        VoiceFailed = true;
    }

    // ---- Construction (called from the main constructor) -------------------

    private void InitVoice(DirectMessage m)
    {
        IsVoice = m.IsVoice;
        _voiceLocalPath = m.VoiceLocalPath;
        VoiceToken = m.VoiceToken;
        _voiceFailed = m.VoiceFailed;
        VoiceDurationMs = m.VoiceDurationMs;
        PlayVoiceCommand = new RelayCommand(_ => TogglePlay(), _ => CanPlayVoice);
    }
}
