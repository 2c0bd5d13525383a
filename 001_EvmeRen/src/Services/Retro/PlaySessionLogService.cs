/*
 * Keeps a log of play sessions in a file under the data folder. The file is loaded into memory
 * once, and appends and date-range reads are served from that cache. A single-permit semaphore
 * makes each append or read run alone, and every append rewrites the whole list through the secure
 * file service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Retro;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Retro
{
    public class PlaySessionLogService : IPlaySessionLog
    {
        private readonly SecureFileService _secureFileService;
        /// <summary>
        /// Recomputed on every use from the current data folder setting.
        /// </summary>
        private string _logPath => System.IO.Path.Combine(SettingsService.GetDataFolderPath(), "VX2QL.sysdat");
        private List<PlaySession>? _cachedSessions;
        private readonly SemaphoreSlim _lock = new(1, 1);

        public PlaySessionLogService(SecureFileService secureFileService)
        {
            _secureFileService = secureFileService;
            var dataFolder = SettingsService.GetDataFolderPath();
            // Moves an older log file to the current name only if no current file exists; errors
            // are ignored.
            try
            {
                var legacy = System.IO.Path.Combine(dataFolder, "rpl_9k2.sysdat");
                if (System.IO.File.Exists(legacy) && !System.IO.File.Exists(_logPath)) System.IO.File.Move(legacy, _logPath);
            }
            catch { }
        }

        public async Task AppendAsync(PlaySession session)
        {
            await _lock.WaitAsync();
            try
            {
                await EnsureLoadedAsync();
                // EnsureLoadedAsync has just set the cache, so it is not null here.
                _cachedSessions!.Add(session);
                await _secureFileService.WriteSecure(_logPath, _cachedSessions);
            }
            finally
            {
                _lock.Release();
            }
        }

        public async Task<IReadOnlyList<PlaySession>> ReadAsync(DateTime from, DateTime to)
        {
            await _lock.WaitAsync();
            try
            {
                await EnsureLoadedAsync();
                // Both bounds are inclusive, and results come newest first in a new list, so
                // callers never hold the cache itself.
                return _cachedSessions!
                    .Where(s => s.StartTime >= from && s.StartTime <= to)
                    .OrderByDescending(s => s.StartTime)
                    .ToList();
            }
            finally
            {
                _lock.Release();
            }
        }

        private async Task EnsureLoadedAsync()
        {
            // Loads only on first use. A null result from the read is treated as an empty log,
            // which later appends will save.
            if (_cachedSessions != null) return;
            var persisted = await _secureFileService.ReadSecure<List<PlaySession>>(_logPath);
            _cachedSessions = persisted ?? new List<PlaySession>();
        }
    }
}
