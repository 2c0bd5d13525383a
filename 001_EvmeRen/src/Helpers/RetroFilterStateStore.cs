using System.IO;
using System.Text.Json;
using EvmeRen.Services.Core;
using EvmeRen.Services.Security;

namespace EvmeRen.Helpers;

/// <summary>
/// The retro filter bar's last state — the active filter chips ("favorites", "region:USA", ...)
/// and the group-by tag — in its own small encrypted file. A missing or corrupt file reads as no
/// filters and no grouping; a failed save is swallowed.
/// </summary>
public static class RetroFilterStateStore
{
    private sealed class FilterState
    {
        public List<string> Filters { get; set; } = new();
        public string? GroupBy { get; set; }
    }

    private static readonly object _lock = new();

    private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), "RF2CB.sysdat");

    public static IReadOnlyList<string> LoadFilters() => Read().Filters;

    public static string? LoadGroupBy() => Read().GroupBy;

    public static void Save(IEnumerable<string> filters, string? groupBy)
    {
        lock (_lock)
        {
            try
            {
                var dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var json = JsonSerializer.Serialize(new FilterState { Filters = filters?.ToList() ?? new(), GroupBy = groupBy });
                File.WriteAllText(FilePath, EncryptionService.EncryptString(json));
            }
            catch
            {
                // Best-effort
            }
        }
    }

    private static FilterState Read()
    {
        lock (_lock)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    var json = EncryptionService.DecryptString(File.ReadAllText(FilePath));
                    if (!string.IsNullOrWhiteSpace(json))
                        return JsonSerializer.Deserialize<FilterState>(json) ?? new FilterState();
                }
            }
            catch
            {
                // Best-effort: defaults below
            }
            return new FilterState();
        }
    }
}
