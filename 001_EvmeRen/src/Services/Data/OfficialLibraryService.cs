/*
 * Keeps overrides for each console's region and for the count tied to each console and region,
 * stored as encrypted JSON in a file under the data folder. The constructor loads the store once,
 * and every setter changes the in-memory dictionaries and then rewrites the whole file. Getters
 * fall back to defaults: the region to the caller's default or "NTSC-U", the count to the seeds in
 * OfficialLibraryDenominators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Live editor for the official-library numbers.
    /// </summary>
    public class OfficialLibraryService
    {
        private readonly string _filePath;
        private OverrideStore _store;
        /// <summary>
        /// Serializes Load and Save; the dictionary writes in the setters happen outside it.
        /// </summary>
        private readonly object _lock = new();

        public OfficialLibraryService()
        {
            _filePath = Path.Combine(SettingsService.GetDataFolderPath(), "BB3CD.sysdat");
            _store = Load();
        }

        private OverrideStore Load()
        {
            lock (_lock)
            {
                try
                {
                    // A missing, blank, undecryptable or unparsable file yields an empty store, so
                    // every value falls back to its default.
                    if (!File.Exists(_filePath)) return new OverrideStore();
                    var raw = File.ReadAllText(_filePath);
                    if (string.IsNullOrWhiteSpace(raw)) return new OverrideStore();
                    var json = EncryptionService.DecryptString(raw);
                    if (string.IsNullOrWhiteSpace(json)) return new OverrideStore();
                    return JsonSerializer.Deserialize<OverrideStore>(json) ?? new OverrideStore();
                }
                catch (Exception)
                {
                    return new OverrideStore();
                }
            }
        }

        private void Save()
        {
            lock (_lock)
            {
                try
                {
                    var json = JsonSerializer.Serialize(_store, JsonOptionsProvider.Compact);
                    File.WriteAllText(_filePath, EncryptionService.EncryptString(json));
                }
                catch (Exception)
                {
                }
            }
        }

        public string GetRegion(string? console, string defaultRegion)
        {
            if (!string.IsNullOrWhiteSpace(console)
                && _store.Regions.TryGetValue(console, out var stored)
                && !string.IsNullOrWhiteSpace(stored))
                return stored;
            // Example: a stored "PAL" wins; with nothing stored and a blank default the result is
            // "NTSC-U".
            return string.IsNullOrWhiteSpace(defaultRegion) ? "NTSC-U" : defaultRegion;
        }

        public void SetRegion(string? console, string? region)
        {
            if (string.IsNullOrWhiteSpace(console)) return;
            // A null region is saved as "NTSC-U"; a blank one is saved but ignored by GetRegion.
            _store.Regions[console] = region ?? "NTSC-U";
            Save();
        }

        public int GetDenominator(string? console, string? region)
        {
            if (string.IsNullOrWhiteSpace(console)) return 0;
            var r = string.IsNullOrWhiteSpace(region) ? "NTSC-U" : region;
            // Keys join console and region with a bar, so console "X" in region "PAL" uses
            // "X|PAL"; a stored count of 0 or less is ignored, so setting 0 restores the seed.
            if (_store.Denominators.TryGetValue(console + "|" + r, out var stored) && stored > 0)
                return stored;
            return OfficialLibraryDenominators.GetSeed(console, r);
        }

        public void SetDenominator(string? console, string? region, int count)
        {
            if (string.IsNullOrWhiteSpace(console)) return;
            var r = string.IsNullOrWhiteSpace(region) ? "NTSC-U" : region;
            _store.Denominators[console + "|" + r] = count;
            Save();
        }

        private sealed class OverrideStore
        {
            public Dictionary<string, int> Denominators { get; set; } =
                new(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, string> Regions { get; set; } =
                new(StringComparer.OrdinalIgnoreCase);
        }
    }
}
