/*
 * Stores provenance records keyed by attempt id in one secure file. They are loaded once on first
 * use and the whole list is rewritten on each save. Loading also raises Tampered when
 * SecureFileService reports tampering for this store's own file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Speedrun
{
	
	public sealed class SpeedrunProvenanceStore
	{
		private readonly SecureFileService _secure;
		private readonly string _path;

		
		private readonly Dictionary<string, RunProvenanceRecord> _records =
			new Dictionary<string, RunProvenanceRecord>();

		private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);
		private bool _loaded;

		
		public event Action<string> Tampered;

		
		public SpeedrunProvenanceStore(SecureFileService secure)
		{
			_secure = secure ?? throw new ArgumentNullException(nameof(secure));
			_path = Path.Combine(SettingsService.GetDataFolderPath(), "SP9PV.sysdat");
		}

		
		public async Task EnsureLoadedAsync()
		{
			if (_loaded) return;
			await _gate.WaitAsync().ConfigureAwait(false);
			try
			{
				if (_loaded) return;
				var list = await _secure
					.ReadSecure<List<RunProvenanceRecord>>(_path)
					.ConfigureAwait(false);

				// TamperDetected is checked against TamperedFilePath, which is compared
				// case-insensitively. A tamper flag raised for some other file therefore does not
				// fire this store's event.
				if (_secure.TamperDetected &&
					string.Equals(_secure.TamperedFilePath, _path, StringComparison.OrdinalIgnoreCase))
				{
					Tampered?.Invoke(_path);
				}

				if (list != null)
				{
					// Records with an empty AttemptId are dropped. For a repeated id the later
					// entry in the list replaces the earlier one.
					foreach (var r in list)
						if (!string.IsNullOrEmpty(r.AttemptId))
							_records[r.AttemptId] = r;
				}
				_loaded = true;
			}
			finally
			{
				_gate.Release();
			}
		}

		
		public async Task<RunProvenanceRecord> GetAsync(string attemptId)
		{
			await EnsureLoadedAsync().ConfigureAwait(false);
            // Returns null when no record has the given attempt id.
            return _records.TryGetValue(attemptId, out var r) ? r : null;
		}

		
		public async Task SaveAsync(RunProvenanceRecord record)
		{
			if (record == null || string.IsNullOrEmpty(record.AttemptId)) return;
			await EnsureLoadedAsync().ConfigureAwait(false);
			await _gate.WaitAsync().ConfigureAwait(false);
			try
			{
				_records[record.AttemptId] = record;
				// Saving an existing AttemptId replaces that record, and the full set of values is
				// written back as a list.
				await _secure.WriteSecure(_path, _records.Values.ToList()).ConfigureAwait(false);
			}
			finally
			{
				_gate.Release();
			}
		}
	}
}
