/*
 * Resolves third-party credentials by name. Values come from apikeys.local.json, merged from the
 * exe folder, then the global data folder, then an embedded resource; only when none has a
 * non-blank value is an environment variable read. Loading happens once, lazily, on the first
 * property read, under one lock that also guards every lookup. A key found nowhere yields an empty
 * string, which Has reports as missing.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using EvmeRen.Services.Core;

namespace EvmeRen.Helpers
{
    public static class ApiKeyStore
    {
        private const string FileName = "apikeys.local.json";

        private static readonly object _lock = new();
        private static Dictionary<string, string>? _values;

        public static string IgdbClientId => Get("igdbClientId", "EVMEREN_IGDB_CLIENT_ID");
        public static string IgdbClientSecret => Get("igdbClientSecret", "EVMEREN_IGDB_CLIENT_SECRET");
        public static string SteamGridDbApiKey => Get("steamGridDbApiKey", "EVMEREN_STEAMGRIDDB_KEY");
        public static string GogClientId => Get("gogClientId", "EVMEREN_GOG_CLIENT_ID");
        public static string GogClientSecret => Get("gogClientSecret", "EVMEREN_GOG_CLIENT_SECRET");

        public static bool Has(string value) => !string.IsNullOrWhiteSpace(value);

        public static string MissingKeyMessage =>
            EvmeRen.Helpers.Localization.LocalizationManager.Tr("Extra game details aren't available right now. Everything else works normally.");

        private static string Get(string jsonKey, string envVar)
        {
            EnsureLoaded();
            lock (_lock)
            {
                if (_values != null && _values.TryGetValue(jsonKey, out var fromFile) && !string.IsNullOrWhiteSpace(fromFile))
                    return fromFile;
            }
            try
            {
                var env = System.Environment.GetEnvironmentVariable(envVar);
                if (!string.IsNullOrWhiteSpace(env))
                    return env.Trim();
            }
            catch { }
            return string.Empty;
        }

        private static void EnsureLoaded()
        {
            lock (_lock)
            {
                if (_values != null) return;
                // The dictionary is assigned before any file is read, so a load that finds nothing
                // or fails is never retried. Lookups are case-insensitive.
                _values = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

                foreach (var path in CandidatePaths())
                {
                    string json;
                    try
                    {
                        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                        json = File.ReadAllText(path);
                        // A file that fails to read or parse, including one whose values are not
                        // all strings, is skipped as a whole, and the next candidate is tried.
                        MergeJson(json);
                    }
                    catch
                    {
                        continue;
                    }
                }

                // Last-resort embedded fallback so the published exe still works
                // when the file isn't on disk.
                try { MergeJson(ReadEmbeddedJson()); } catch { }
            }
        }

        private static void MergeJson(string? json)
        {
            // Relies on EnsureLoaded holding _lock and having already created _values.
            if (string.IsNullOrWhiteSpace(json) || _values == null) return;
            var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            if (parsed == null) return;
            foreach (var kv in parsed)
            {
                if (string.IsNullOrWhiteSpace(kv.Key) || string.IsNullOrWhiteSpace(kv.Value)) continue;
                // The first source wins: a key already merged from an earlier path is never
                // overwritten. Blank keys or values are dropped so they can't shadow later
                // sources.
                if (!_values.ContainsKey(kv.Key))
                    _values[kv.Key] = kv.Value.Trim();
            }
        }

        private static string? ReadEmbeddedJson()
        {
            var asm = Assembly.GetExecutingAssembly();
            using var stream = asm.GetManifestResourceStream(FileName);
            if (stream == null) return null;
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        private static IEnumerable<string> CandidatePaths()
        {
            string? exeDir = null;
            try { exeDir = System.AppDomain.CurrentDomain.BaseDirectory; } catch { }
            if (!string.IsNullOrWhiteSpace(exeDir))
                yield return Path.Combine(exeDir, FileName);

            string? dataDir = null;
            try { dataDir = SettingsService.GetGlobalDataFolderPath(); } catch { }
            if (!string.IsNullOrWhiteSpace(dataDir))
                yield return Path.Combine(dataDir, FileName);
        }
    }
}
