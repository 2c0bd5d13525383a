/*
 * Chooses a recorder for a speedrun, starts it and later stops it. When stopped, it binds the
 * resulting file and its SHA-256 to the attempt. StartAsync picks OBS, ffmpeg or WGC from the
 * stored config and falls back to ffmpeg if the chosen one fails to start. _active holds the
 * running recorder between StartAsync and one of the stop methods. After a bound stop, a
 * background pass deletes old recordings that no notable attempt refers to. RecordingStateChanged
 * and RecordingUnavailable report the outcome of each start and stop.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Career;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Speedrun
{
	
	public sealed class SpeedrunRecordingService
	{
		private readonly SpeedrunRecordingStore _store;
		private readonly SpeedrunDataStore _dataStore;
		private readonly FfmpegRecorder _ffmpeg;
		private readonly ObsRecorder _obs;
		private readonly WgcRecorder _wgc;
		private readonly SpeedrunStreamStore _streamStore;
		/// <summary>
		/// Null whenever nothing is recording; both stop methods clear it before awaiting the
		/// recorder, so a second stop call returns at once.
		/// </summary>
		private ISpeedrunRecorder _active;

		
		public event Action RecordingUnavailable;
		
		public event Action<bool> RecordingStateChanged;

		
		public IntPtr CurrentGameWindow { get; set; }

		
		public bool PreferDisplayCapture { get; set; }

		
		public static string GetRecordingsFolder()
			=> Path.Combine(SettingsService.GetGlobalDataFolderPath(), "video", "mp4");

		
		public SpeedrunRecordingService(SpeedrunRecordingStore store, SpeedrunDataStore dataStore,
			FfmpegRecorder ffmpeg, ObsRecorder obs, FfmpegProvisioner provisioner,
			WgcRecorder wgc, SpeedrunStreamStore streamStore)
		{
			_store = store ?? throw new ArgumentNullException(nameof(store));
			_dataStore = dataStore ?? throw new ArgumentNullException(nameof(dataStore));
			_ffmpeg = ffmpeg ?? throw new ArgumentNullException(nameof(ffmpeg));
			_obs = obs ?? throw new ArgumentNullException(nameof(obs));
			_wgc = wgc ?? throw new ArgumentNullException(nameof(wgc));
			_streamStore = streamStore ?? throw new ArgumentNullException(nameof(streamStore));
			// Any provisioning failure is reported through RecordingUnavailable.
			if (provisioner != null)
				provisioner.ProvisionFailed += _ => RecordingUnavailable?.Invoke();
		}

		
		public bool IsRecording => _active?.IsRecording ?? false;

		
		public RecordingConfig Config => _store.Current;

		
		public void SetMicEnabledLive(bool on)
		{
			// Live mic changes reach only the WGC recorder; with OBS or ffmpeg active these calls
			// do nothing.
			if (_active is WgcRecorder w) w.SetMicEnabledLive(on);
		}

		
		public void SetMicVolumeLive(float volume)
		{
			if (_active is WgcRecorder w) w.SetMicVolumeLive(volume);
		}

		
		public async Task<bool> StartAsync(SpeedrunTarget target, SpeedrunCategory category)
		{
			if (target == null || category == null) return false;
			await _store.EnsureLoadedAsync().ConfigureAwait(false);
			var cfg = _store.Current;

			
			// OBS connection settings come from the stream store and are applied before the
			// availability check that uses them.
			if (cfg.Engine == RecordingEngine.Obs)
			{
				await _streamStore.EnsureLoadedAsync().ConfigureAwait(false);
				var s = _streamStore.Current;
				_obs.Configure(s.ObsHost, s.ObsPort, s.ObsPassword);
			}

			bool obsAvailable = cfg.Engine == RecordingEngine.Obs
				&& await _obs.IsAvailableAsync().ConfigureAwait(false);

			// The order is OBS if chosen and reachable, then ffmpeg if chosen, then WGC if
			// available, else ffmpeg. For example, an Obs engine with OBS unreachable falls
			// through to the WGC check rather than going straight to ffmpeg.
			ISpeedrunRecorder recorder;
			if (obsAvailable)
			{
				recorder = _obs;
			}
			else if (cfg.Engine == RecordingEngine.Ffmpeg)
			{
				recorder = _ffmpeg;
			}
			else if (await _wgc.IsAvailableAsync().ConfigureAwait(false))
			{
				_wgc.TargetWindowHandle = CurrentGameWindow;
				
				// cfg is the store's own Current object, so these assignments also change what
				// Config returns afterwards.
				cfg.PreferDisplayCapture = PreferDisplayCapture;
				
				
				if (PreferDisplayCapture)
				{
					cfg.CaptureMicrophone = SpeedrunPreferences.StreamMicEnabled;
					cfg.MicDeviceId = SpeedrunPreferences.StreamMicDeviceId;
					cfg.MicVolume = SpeedrunPreferences.StreamMicVolume;
				}
				recorder = _wgc;
			}
			else
			{
				recorder = _ffmpeg;
			}

			string outputPath = BuildOutputPath(target, category, cfg);
			bool ok = await recorder.StartAsync(outputPath, cfg).ConfigureAwait(false);
			// A failed non-ffmpeg recorder gets one retry with ffmpeg at the same output path; a
			// failed ffmpeg start is not retried.
			if (!ok && !ReferenceEquals(recorder, _ffmpeg))
			{
				recorder = _ffmpeg;
				ok = await recorder.StartAsync(outputPath, cfg).ConfigureAwait(false);
			}

			if (ok)
			{
				_active = recorder;
				RecordingStateChanged?.Invoke(true);
			}
			else
			{
				_active = null;
				RecordingUnavailable?.Invoke();
			}
			return ok;
		}

		
		public async Task<string> StopAndBindAsync(SpeedrunAttempt attempt)
		{
			var rec = _active;
			_active = null;
			if (rec == null) return null;

			string path = await rec.StopAsync().ConfigureAwait(false);
			RecordingStateChanged?.Invoke(false);

			// The attempt is updated only when the recorder returned a path that exists. A null
			// hash from ComputeSha256Async is still stored.
			if (path != null && File.Exists(path) && attempt != null)
			{
				attempt.RecordingPath = path;
				attempt.RecordingSha256 = await ComputeSha256Async(path).ConfigureAwait(false);
				await _dataStore.UpdateAttemptAsync(attempt).ConfigureAwait(false);
								try
				{
					var engine = App.Services?.GetService<AchievementEngine>();
					if (engine != null)
						_ = engine.TriggerSpeedrunAchievementAsync("SPEEDRUN_DIRECTORS_CUT");
				}
				catch { }
			}

			
			// Retention runs after every stop that had an active recorder, even when no file was
			// produced. It uses the config as it is at that moment.
			_ = Task.Run(() => RunRetentionAsync(_store.Current));
			return path;
		}

		
		public async Task StopOnlyAsync()
		{
			var rec = _active;
			_active = null;
			if (rec == null) return;
			await rec.StopAsync().ConfigureAwait(false);
			RecordingStateChanged?.Invoke(false);
		}

		private static string BuildOutputPath(SpeedrunTarget target, SpeedrunCategory category,
			RecordingConfig cfg)
		{
			// An empty or whitespace StorageRoot falls back to the same folder GetRecordingsFolder
			// returns.
			string root = string.IsNullOrWhiteSpace(cfg.StorageRoot)
				? Path.Combine(SettingsService.GetGlobalDataFolderPath(), "video", "mp4")
				: cfg.StorageRoot;
			string game = Slug(target.Title);
			string cat = Slug(category.Name);
			// The local-time stamp has second resolution, so two starts in the same second for the
			// same game and category produce the same path.
			string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
			return Path.Combine(root, $"{game}_{cat}_{stamp}.mp4");
		}

		/// <summary>
		/// Turns a title into a file-name part. Every character that is not a letter or digit
		/// becomes '_', runs of '_' collapse to one and edge underscores are trimmed. For example,
		/// "Mario Kart: 8!" becomes "Mario_Kart__8_", then "Mario_Kart_8". The result is capped at
		/// 48 characters, and an empty result becomes "run".
		/// </summary>
		private static string Slug(string s)
		{
			if (string.IsNullOrWhiteSpace(s)) return "run";
			var chars = s.Trim().Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray();
			string v = new string(chars);
			while (v.Contains("__")) v = v.Replace("__", "_");
			v = v.Trim('_');
			if (v.Length > 48) v = v.Substring(0, 48);
			return v.Length == 0 ? "run" : v;
		}

		private async Task RunRetentionAsync(RecordingConfig cfg)
		{
			
			try
			{
				string root = string.IsNullOrWhiteSpace(cfg.StorageRoot)
					? Path.Combine(SettingsService.GetGlobalDataFolderPath(), "video", "mp4")
					: cfg.StorageRoot;
				if (!Directory.Exists(root)) return;

				await _dataStore.EnsureLoadedAsync().ConfigureAwait(false);
				// Recordings bound to notable attempts are never deleted. Matching is
				// case-insensitive but needs the stored path string to equal the enumerated file
				// path.
				var protectedPaths = new System.Collections.Generic.HashSet<string>(
					StringComparer.OrdinalIgnoreCase);
				foreach (var a in _dataStore.GetAllAttempts())
					if (a.IsNotable && !string.IsNullOrEmpty(a.RecordingPath))
						protectedPaths.Add(a.RecordingPath);

				// At least one day is kept. With RetentionDays 7, any .mp4 in the root whose last
				// write is more than seven days before now is deleted unless protected.
				int days = Math.Max(1, cfg.RetentionDays);
				var cutoff = DateTime.Now.AddDays(-days);
				foreach (var file in Directory.EnumerateFiles(root, "*.mp4"))
				{
					try
					{
						if (protectedPaths.Contains(file)) continue;
						var fi = new FileInfo(file);
						if (fi.LastWriteTime < cutoff) fi.Delete();
					}
					catch { }
				}
			}
			catch { }
		}

		/// <summary>
		/// Returns the lowercase hex SHA-256 of the file, or null if the file cannot be opened or
		/// read.
		/// </summary>
		private static async Task<string> ComputeSha256Async(string path)
		{
			try
			{
				using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
					FileShare.Read, 1024 * 1024, useAsync: true);
				using var sha = SHA256.Create();
				byte[] hash = await sha.ComputeHashAsync(fs).ConfigureAwait(false);
				return Convert.ToHexString(hash).ToLowerInvariant();
			}
			catch { return null; }
		}
	}
}
