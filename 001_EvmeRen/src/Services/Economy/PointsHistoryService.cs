/*
 * Stores a history of points entries in one file, read and written through SecureFileService.
 * Entries are kept newest first, up to 1000. Adding and clearing share one semaphore, so each
 * read-modify-write finishes before the next starts; LoadAsync takes no lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Economy
{
    public class PointsHistoryService
    {
        private string _historyPath => Path.Combine(SettingsService.GetDataFolderPath(), "PH7XR.sysdat");
        /// <summary>
        /// Lets one writer in at a time. Both writers release it in finally, so a failed write
        /// cannot leave it held.
        /// </summary>
        private readonly SemaphoreSlim _saveLock = new(1, 1);
        private readonly SecureFileService _secureFileService;

        public PointsHistoryService(SecureFileService secureFileService)
        {
            _secureFileService = secureFileService ?? throw new ArgumentNullException(nameof(secureFileService));
        }

        /// <summary>
        /// Returns an empty list, never null, when the file is absent, unreadable or throws.
        /// </summary>
        public async Task<List<PointsHistory>> LoadAsync()
        {
            try
            {
                var data = await _secureFileService.ReadSecure<PointsHistoryData>(_historyPath);
                return data?.History ?? new List<PointsHistory>();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"Failed to load points history: {ex.Message}");
            }
            return new List<PointsHistory>();
        }

        public async Task AddEntryAsync(PointsHistory entry)
        {
            await _saveLock.WaitAsync();
            try
            {
                // A file that is there but could not be read (held open elsewhere, for example) is
                // left as it is: writing now would replace every entry it holds with this one.
                var read = await _secureFileService.ReadSecure<PointsHistoryData>(_historyPath);
                if (read == null && _secureFileService.CouldNotRead(_historyPath)) return;
                var history = read?.History ?? new List<PointsHistory>();
                history.Add(entry);
                
                // Keep only the latest 1000 entries
                history = history.OrderByDescending(h => h.Timestamp)
                                 .ToList();
                
                if (history.Count > 1000)
                {
                    // For example, 1000 stored entries plus a new one gives 1001 sorted newest
                    // first, and the oldest is dropped. If the new entry's Timestamp is older than
                    // all 1000, the new entry itself is the one dropped.
                    history = history.Take(1000).ToList();
                }

                var data = new PointsHistoryData { History = history };
                // Unlike LoadAsync, this method does not catch exceptions from reading or writing;
                // they reach the caller after the semaphore is released.
                await _secureFileService.WriteSecure(_historyPath, data);
            }
            finally
            {
                _saveLock.Release();
            }
        }

        public async Task ClearHistoryAsync()
        {
            await _saveLock.WaitAsync();
            try
            {
                // Writes an empty list rather than deleting the file, so LoadAsync then returns an
                // empty list.
                var data = new PointsHistoryData { History = new List<PointsHistory>() };
                await _secureFileService.WriteSecure(_historyPath, data);
            }
            finally
            {
                _saveLock.Release();
            }
        }
    }

    /// <summary>
    /// Wrapper serialized to the history file; History defaults to an empty list.
    /// </summary>
    public class PointsHistoryData
    {
        public List<PointsHistory> History { get; set; } = new();
    }
}
