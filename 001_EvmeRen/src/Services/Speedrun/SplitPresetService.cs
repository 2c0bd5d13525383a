/*
 * Loads the split presets from a JSON resource embedded in the executing assembly on the first
 * call to GetPresets, then returns that cached list to every later caller, with the lock making
 * sure only one thread loads it. A missing resource, unreadable JSON or null result yields an
 * empty list, and presets with no game name or no splits are dropped.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using EvmeRen.Models.Speedrun;

namespace EvmeRen.Services.Speedrun;

/// <summary>
///     Provides speedrun split presets, loaded once from the embedded
///     resource below and cached.
/// </summary>
public sealed class SplitPresetService
{
    private readonly object _gate = new();
    private IReadOnlyList<SpeedrunSplitPreset> _cache;

    /// <summary>
    /// Must match the manifest resource name exactly, otherwise the stream is null and no presets
    /// load.
    /// </summary>
    private const string ResourceName = "speedrun.split-presets.json";

    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public IReadOnlyList<SpeedrunSplitPreset> GetPresets()
    {
        lock (_gate)
        {
            // An empty list is cached too, so a failed load is never retried.
            if (_cache is not null) return _cache;
            _cache = Load();
            return _cache;
        }
    }

    /// <summary>
    ///     Reads the preset list from the embedded JSON resource.
    /// </summary>
    private static IReadOnlyList<SpeedrunSplitPreset> Load()
    {
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            using var stream = asm.GetManifestResourceStream(ResourceName);
            if (stream is null) return Array.Empty<SpeedrunSplitPreset>();
            using var reader = new StreamReader(stream);
            var json = reader.ReadToEnd();
            var list = JsonSerializer.Deserialize<List<SpeedrunSplitPreset>>(json, Options);
            if (list is null) return Array.Empty<SpeedrunSplitPreset>();
            list.RemoveAll(p => p is null || string.IsNullOrWhiteSpace(p.Game) || p.Splits is null || p.Splits.Count == 0);
            return list;
        }
        catch
        {
            return Array.Empty<SpeedrunSplitPreset>();
        }
    }
}
