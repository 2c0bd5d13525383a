using System.IO;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Retro;

/// <summary>
/// The ROMs already recorded as completed from their RetroAchievements progress, kept through
/// SecureFileService, so the automatic completion of a ROM runs once and never again.
/// </summary>
public class RetroCompletionLedger
{
    private sealed class LedgerData
    {
        public List<string> CompletedIds { get; set; } = new();
    }

    private readonly SecureFileService _secureFileService;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private HashSet<string>? _completed;

    private string _dataPath => Path.Combine(SettingsService.GetDataFolderPath(), "RC8LD.sysdat");

    public RetroCompletionLedger(SecureFileService secureFileService)
    {
        _secureFileService = secureFileService;
    }

    public async Task EnsureLoadedAsync()
    {
        if (_completed != null) return;
        await _lock.WaitAsync().ConfigureAwait(false);
        try { await LoadInternalAsync().ConfigureAwait(false); }
        finally { _lock.Release(); }
    }

    /// <summary>False until EnsureLoadedAsync has run.</summary>
    public bool IsCompleted(string romId)
    {
        var set = _completed;
        return set != null && !string.IsNullOrEmpty(romId) && set.Contains(romId);
    }

    public async Task MarkCompletedAsync(string romId)
    {
        if (string.IsNullOrEmpty(romId)) return;
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            await LoadInternalAsync().ConfigureAwait(false);
            if (_completed!.Add(romId))
                await _secureFileService.WriteSecure(_dataPath, new LedgerData { CompletedIds = _completed.ToList() }).ConfigureAwait(false);
        }
        finally { _lock.Release(); }
    }

    private async Task LoadInternalAsync()
    {
        if (_completed != null) return;
        LedgerData? data = null;
        try { data = await _secureFileService.ReadSecure<LedgerData>(_dataPath).ConfigureAwait(false); }
        catch { /* unreadable file: start empty */ }
        _completed = new HashSet<string>(data?.CompletedIds ?? new List<string>(), StringComparer.Ordinal);
    }
}
