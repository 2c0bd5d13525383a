/*
 * Holds the single recording configuration and persists it through SecureFileService. It is loaded
 * once, clamped by Sanitize on every load, save and pull, and exposed through Current. If no local
 * file existed at load, a background pull from the server may fill it in. Otherwise the local
 * config is offered once to the sync bridge. Saves write locally and push a copy that leaves out
 * the storage root, mic device id and window title.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Sync;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Speedrun
{
	
	public sealed class SpeedrunRecordingStore
	{
		private readonly SecureFileService _secure;
		private readonly string _path;

		private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
		private bool _loaded;
		/// <summary>
		/// Until a saved file is loaded or pulled, Current returns these defaults.
		/// </summary>
		private RecordingConfig _config = new RecordingConfig();

		
		public SpeedrunRecordingStore(SecureFileService secure)
		{
			_secure = secure ?? throw new ArgumentNullException(nameof(secure));
			_path = Path.Combine(SettingsService.GetDataFolderPath(), "SP7RC.sysdat");
		}

		
		public async Task EnsureLoadedAsync()
		{
			if (_loaded) return;
			await _gate.WaitAsync().ConfigureAwait(false);
			try
			{
				if (_loaded) return;
				bool existed = File.Exists(_path);
				var saved = await _secure.ReadSecure<RecordingConfig>(_path).ConfigureAwait(false);
				if (saved != null) _config = Sanitize(saved);
				_loaded = true;
				
				// `existed` was taken before the read, so a first run pulls server settings
				// instead of pushing local defaults.
				if (!existed) HydrateFromServerFireAndForget();
				else
				{
					// The closure reads the config captured here. It does not read whatever
					// _config becomes later.
					var cap = _config;
					SyncedStoreBridge.PushIfNeverPushed("speedrun.recordingprefs", () =>
					{
						var forSync = new RecordingConfig
						{
							Engine = cap.Engine,
							RegionMode = cap.RegionMode,
							Fps = cap.Fps,
							BitrateBitsPerSecond = cap.BitrateBitsPerSecond,
							RetentionDays = cap.RetentionDays,
							StorageRoot = null,
							AutoRecord = cap.AutoRecord,
							PreferDisplayCapture = cap.PreferDisplayCapture,
							CaptureMicrophone = cap.CaptureMicrophone,
							MicDeviceId = null,
							MicVolume = cap.MicVolume,
							WindowTitle = null,
							RegionX = cap.RegionX,
							RegionY = cap.RegionY,
							RegionWidth = cap.RegionWidth,
							RegionHeight = cap.RegionHeight
						};
						return System.Text.Json.JsonSerializer.Serialize(forSync, JsonOptionsProvider.Compact);
					});
				}
			}
			finally { _gate.Release(); }
		}

		
		private void HydrateFromServerFireAndForget()
		{
			_ = Task.Run(async () =>
			{
				try
				{
					var pulled = await SpeedrunSyncHelper
						.TryPullAsync<RecordingConfig>("speedrun.recordingprefs")
						.ConfigureAwait(false);
					if (pulled == null) return;
					// The pulled copy has storage root, mic device id and window title cleared, so
					// it keeps none of those values from the server.
					pulled.StorageRoot = null;
					pulled.MicDeviceId = null;
					pulled.WindowTitle = null;
					await _gate.WaitAsync().ConfigureAwait(false);
					try
					{
						// If a local file appeared while the pull was running, such as from
						// SaveAsync, the local file wins and the pulled config is discarded.
						if (File.Exists(_path)) return;
						_config = Sanitize(pulled);
						await _secure.WriteSecure(_path, _config).ConfigureAwait(false);
					}
					finally { _gate.Release(); }
				}
				catch { }
			});
		}

		
		public RecordingConfig Current => _config;

		
		public async Task SaveAsync(RecordingConfig config)
		{
			if (config == null) return;
			await EnsureLoadedAsync().ConfigureAwait(false);
			await _gate.WaitAsync().ConfigureAwait(false);
			try
			{
				_config = Sanitize(config);
				await _secure.WriteSecure(_path, _config).ConfigureAwait(false);
				
				// This sync copy carries the same fields as the one in EnsureLoadedAsync, with the
				// same three left null.
				var forSync = new RecordingConfig
				{
					Engine = _config.Engine,
					RegionMode = _config.RegionMode,
					Fps = _config.Fps,
					BitrateBitsPerSecond = _config.BitrateBitsPerSecond,
					RetentionDays = _config.RetentionDays,
					StorageRoot = null,
					AutoRecord = _config.AutoRecord,
					PreferDisplayCapture = _config.PreferDisplayCapture,
					CaptureMicrophone = _config.CaptureMicrophone,
					MicDeviceId = null,
					MicVolume = _config.MicVolume,
					WindowTitle = null,
					RegionX = _config.RegionX,
					RegionY = _config.RegionY,
					RegionWidth = _config.RegionWidth,
					RegionHeight = _config.RegionHeight
				};
				SpeedrunSyncHelper.PushFireAndForget("speedrun.recordingprefs", forSync);
			}
			finally { _gate.Release(); }
		}

		/// <summary>
		/// Clamps the values in place and returns the same object. For example, Fps 10 becomes 15,
		/// Fps 240 becomes 120, RetentionDays 0 becomes 1 and a region width of -5 becomes 0.
		/// </summary>
		private static RecordingConfig Sanitize(RecordingConfig c)
		{
			if (c.Fps < 15) c.Fps = 15;
			if (c.Fps > 120) c.Fps = 120;
			if (c.RetentionDays < 1) c.RetentionDays = 1;
			if (c.RetentionDays > 3650) c.RetentionDays = 3650;
			if (c.RegionWidth < 0) c.RegionWidth = 0;
			if (c.RegionHeight < 0) c.RegionHeight = 0;
			return c;
		}
	}
}
