/*
 * Keeps one overlay layout per target id in memory and persists the whole map through
 * SecureFileService. EnsureLoadedAsync must run before reads return saved data. If the local file
 * was missing at load, server data is pulled in the background. Otherwise the local map is offered
 * once to the sync bridge. One semaphore serializes loading, hydration and saving. The lock on the
 * dictionary guards in-memory reads and writes, including GetForTarget, which takes no semaphore.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Helpers.Sync;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Speedrun
{
	
	public sealed class SpeedrunOverlayStore
	{
		private readonly SecureFileService _secure;
		private readonly string _path;

		/// <summary>
		/// Keys are compared ordinally, so target ids that differ only in case are stored as
		/// separate layouts.
		/// </summary>
		private readonly Dictionary<string, OverlayLayoutConfig> _byTarget =
			new Dictionary<string, OverlayLayoutConfig>(StringComparer.Ordinal);

		private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
		private bool _loaded;

		
		public SpeedrunOverlayStore(SecureFileService secure)
		{
			_secure = secure ?? throw new ArgumentNullException(nameof(secure));
			_path = Path.Combine(SettingsService.GetDataFolderPath(), "SP6OV.sysdat");
		}

		
		public async Task EnsureLoadedAsync()
		{
			// The check here and again after taking the gate lets callers skip the semaphore once
			// loading is done. It also stops two concurrent callers from both reading the file.
			if (_loaded) return;
			await _gate.WaitAsync().ConfigureAwait(false);
			try
			{
				if (_loaded) return;
				bool existed = File.Exists(_path);
				var saved = await _secure
					.ReadSecure<Dictionary<string, OverlayLayoutConfig>>(_path)
					.ConfigureAwait(false);
				if (saved != null)
				{
					foreach (var kv in saved)
						if (kv.Value != null) _byTarget[kv.Key] = kv.Value;
				}
				_loaded = true;
				// `existed` is captured before the read. A missing file triggers a pull from the
				// server, while an existing file is pushed, but only if it has never been pushed
				// before.
				if (!existed) HydrateFromServerFireAndForget();
				else SyncedStoreBridge.PushIfNeverPushed("speedrun.overlaylayouts", () =>
				{
					Dictionary<string, OverlayLayoutConfig> snap;
					lock (_byTarget) snap = new Dictionary<string, OverlayLayoutConfig>(_byTarget, StringComparer.Ordinal);
					return System.Text.Json.JsonSerializer.Serialize(snap, JsonOptionsProvider.Compact);
				});
			}
			finally
			{
				_gate.Release();
			}
		}

		private void HydrateFromServerFireAndForget()
		{
			_ = Task.Run(async () =>
			{
				try
				{
					var pulled = await SpeedrunSyncHelper
						.TryPullAsync<Dictionary<string, OverlayLayoutConfig>>("speedrun.overlaylayouts")
						.ConfigureAwait(false);
					if (pulled == null || pulled.Count == 0) return;

					await _gate.WaitAsync().ConfigureAwait(false);
					try
					{
						bool changed = false;
						lock (_byTarget)
						{
							foreach (var kv in pulled)
							{
								// Only keys absent locally are added, so a layout saved on this
								// machine is never overwritten by the server copy. The file is
								// rewritten only when at least one key was added.
								if (kv.Value != null && !_byTarget.ContainsKey(kv.Key))
								{
									
									_byTarget[kv.Key] = kv.Value;
									changed = true;
								}
							}
						}
						if (changed)
							await _secure.WriteSecure(_path, _byTarget).ConfigureAwait(false);
					}
					finally
					{
						_gate.Release();
					}
				}
				catch { }
			});
		}

		
		public OverlayLayoutConfig GetForTarget(string targetId)
		{
			lock (_byTarget)
			{
				if (!string.IsNullOrEmpty(targetId) &&
					_byTarget.TryGetValue(targetId, out var c) && c != null)
					return c;

			}
			// An unknown, empty or null-valued id returns a fresh default config that is not
			// stored; changing it has no effect until it is passed to SaveForTargetAsync.
			return new OverlayLayoutConfig();
		}

		
		public async Task SaveForTargetAsync(string targetId, OverlayLayoutConfig config)
		{
			if (string.IsNullOrEmpty(targetId) || config == null) return;
			await EnsureLoadedAsync().ConfigureAwait(false);
			await _gate.WaitAsync().ConfigureAwait(false);
			try
			{
				// The whole map is written and pushed on every save, not just the changed entry.
				lock (_byTarget) _byTarget[targetId] = config;
				await _secure.WriteSecure(_path, _byTarget).ConfigureAwait(false);
				SpeedrunSyncHelper.PushFireAndForget("speedrun.overlaylayouts", _byTarget);
			}
			finally
			{
				_gate.Release();
			}
		}
	}
}
