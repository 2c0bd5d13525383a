using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using EvmeRen.Helpers;

namespace EvmeRen.Services.Core;

/// <summary>
/// Plays app sounds through WPF MediaPlayer. Effects are original SoundSynth tones
/// (SoundAssetProvider), stored under a hashed file name so file paths never reveal what
/// is played.
///
/// Playback is deferred at app launch so the UI can settle before sounds fire.
/// </summary>
public sealed class SoundService
{
    /// <summary>
    /// Set from the generation task and read on the UI thread, hence volatile; _armed is only
    /// touched on the dispatcher.
    /// </summary>
    private volatile bool _assetsReady;
    /// <summary>True once initial sound readiness completes. Playback is allowed after.</summary>
    private bool _armed;
    private readonly Dictionary<string, MediaPlayer> _players = new();

    public SoundService()
    {
        Task.Run(() =>
        {
            SoundAssetProvider.EnsureGenerated();
            _assetsReady = true;
            // Warmup runs on the dispatcher because MediaPlayer and _players must be used from the
            // UI thread.
            Dispatcher()?.BeginInvoke(Warmup);
        });
        try
        {
            // Navigation and window sounds stay disabled for the first 1.2 s so lists
            // prewarming at startup don't fire them.
            var d = Dispatcher();
            if (d != null)
            {
                var t = new System.Windows.Threading.DispatcherTimer(
                    System.Windows.Threading.DispatcherPriority.Background, d)
                {
                    Interval = TimeSpan.FromMilliseconds(1200)
                };
                // Ticks at Background priority, so a busy startup can delay arming past 1.2 s.
                t.Tick += (s, e) => { _armed = true; t.Stop(); };
                t.Start();
            }
            else
            {
                _armed = true; // no UI dispatcher (e.g. tests) - allow playback
            }
        }
        catch
        {
            _armed = true;
        }
    }

    private static System.Windows.Threading.Dispatcher? Dispatcher()
        => System.Windows.Application.Current?.Dispatcher;

    // ---------------------------------------------------------------- mute
    public bool IsMuted => AudioPreferences.Muted;

    public bool ToggleMute()
    {
        AudioPreferences.Muted = !AudioPreferences.Muted;
        return AudioPreferences.Muted;
    }

    public void SetMuted(bool muted)
    {
        AudioPreferences.Muted = muted;
    }

    /// <summary>Ordinary navigation controls (buttons, nav rail, links, card menus).</summary>
    public void PlayNavigation()
    {
        // Navigation and window sounds need both generated assets and the 1.2 s arm; notification
        // sounds need only the assets.
        if (!Gate(requireArm: true)) return;
        var key = AudioPreferences.NavigationSound;
        if (key == SoundAssetProvider.OffKey) return;
        PlayAt(key, AudioPreferences.Volume / 100.0);
    }

    /// <summary>A newly opened dialog/window.</summary>
    public void PlayWindow()
    {
        if (!Gate(requireArm: true)) return;
        var key = AudioPreferences.WindowSound;
        if (key == SoundAssetProvider.OffKey) return;
        PlayAt(key, AudioPreferences.Volume / 100.0);
    }

    /// <summary>List / notification / tab selection.</summary>
    public void PlayListSelection()
    {
        // List selection reuses the navigation sound and its gates, adding one extra preference
        // check.
        if (!AudioPreferences.ListSelectionSound) return;
        PlayNavigation();
    }

    public void PlayCompletion()
    {
        if (!Gate(requireArm: false)) return;
        if (!AudioPreferences.CompletionSound) return;

        // Completion has no user-assigned sound.
        PlayAt(SoundAssetProvider.CompletionKey, AudioPreferences.Volume / 100.0);
    }

    public void PlayMessageNotification()
    {
        if (!Gate(requireArm: false)) return;
        if (!AudioPreferences.MessageSound) return;
        PlayAt(SoundAssetProvider.MessageKey, AudioPreferences.Volume / 100.0);
    }

    public void PlayMessageSent()
    {
        if (!Gate(requireArm: false)) return;
        if (!AudioPreferences.MessageSentSound) return;
        PlayAt(SoundAssetProvider.MessageSentKey, AudioPreferences.Volume / 100.0);
    }

    public void PlayFriendRequest()
    {
        if (!Gate(requireArm: false)) return;
        if (!AudioPreferences.FriendRequestSound) return;
        PlayAt(SoundAssetProvider.FriendRequestKey, AudioPreferences.Volume / 100.0);
    }

    /// <summary>Previews a sound from the picker.</summary>
    public void PlayPreview(string key)
    {
        // Previews skip Gate, so they play even when muted, disabled, or before arming.
        if (string.IsNullOrEmpty(key) || key == SoundAssetProvider.OffKey) return;

        // Ensure assets exist even when background generation hasn't finished yet
        if (!_assetsReady)
        {
            // Runs generation synchronously on the caller's thread and may overlap the background
            // run writing the same files.
            SoundAssetProvider.EnsureGenerated();
            _assetsReady = true;
        }

        PlayAt(key, AudioPreferences.Volume / 100.0);
    }

    private bool Gate(bool requireArm)
    {
        if (!_assetsReady) return false;
        if (requireArm && !_armed) return false;
        return AudioPreferences.Enabled && !AudioPreferences.Muted;
    }

    private void Warmup()
    {
        EnsurePlayer(AudioPreferences.NavigationSound);
        EnsurePlayer(AudioPreferences.WindowSound);
        EnsurePlayer(SoundAssetProvider.CompletionKey);
    }

    /// <summary>Returns a cached player for the asset, loading it on first use.</summary>
    private MediaPlayer? EnsurePlayer(string key)
    {
        // Not thread-safe; callers must be on the dispatcher, as PlayAt ensures.
        if (_players.TryGetValue(key, out var existing)) return existing;
        try
        {
            var path = SoundAssetProvider.PathFor(key);
            // Missing files are not cached, so a later call retries once generation writes them.
            if (!File.Exists(path)) return null;

            var player = new MediaPlayer();
            player.Open(new Uri(path, UriKind.Absolute));
            // Players are cached per key and never released.
            _players[key] = player;
            return player;
        }
        catch
        {
            return null;
        }
    }

    private void PlayAt(string key, double vol)
    {
        var d = Dispatcher();
        if (d == null) return;
        // Off-thread callers are marshalled to the dispatcher; with no application, nothing plays.
        if (d.CheckAccess()) DoPlay(key, vol);
        else d.BeginInvoke(new Action(() => DoPlay(key, vol)));
    }

    private void DoPlay(string key, double vol)
    {
        try
        {
            var mp = EnsurePlayer(key);
            if (mp == null) return;

            mp.Volume = Math.Clamp(vol, 0.0, 1.0);
            // Rewinding lets a rapid repeat restart the same player instead of being ignored
            // mid-play.
            mp.Position = TimeSpan.Zero;
            mp.Play();
        }
        catch (Exception)
        {
            // ignore
        }
    }
}
