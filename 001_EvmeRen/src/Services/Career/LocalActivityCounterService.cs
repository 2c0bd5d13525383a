using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Career;

/// <summary>
/// Local activity counters behind the achievement and game-score metrics that no other store
/// keeps: lifetime totals by key, counts for today (reset at local midnight), counts for this
/// run of the program only, the distinct settings the user has changed, and a short window of
/// game additions for the "many games in five minutes" check. Totals, today's counts and the
/// settings persist encrypted in the data folder; the session counts and the window don't.
/// </summary>
public class LocalActivityCounterService
{
    private const string FileName = "LA4CT.sysdat";

    private readonly SecureFileService _secureFileService;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _lock = new();
    private readonly Dictionary<string, long> _session = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<DateTime> _gameAdds = new();
    private CounterData _data = new();
    private Task? _loading;

    public LocalActivityCounterService(SecureFileService secureFileService)
    {
        _secureFileService = secureFileService;
    }

    private static string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), FileName);

    /// <summary>True once the stored counters were read (or found missing or unreadable).</summary>
    public bool IsLoaded { get; private set; }

    /// <summary>Reads the stored counters once; later calls return the same load.</summary>
    public Task EnsureLoadedAsync()
    {
        lock (_lock) return _loading ??= LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var stored = await _secureFileService.ReadSecure<CounterData>(FilePath).ConfigureAwait(false);
            if (stored != null)
            {
                lock (_lock)
                {
                    // Counts taken before the load finished add onto the stored ones.
                    foreach (var kv in _data.Totals) stored.Totals[kv.Key] = stored.Totals.GetValueOrDefault(kv.Key) + kv.Value;
                    if (stored.DailyDate == _data.DailyDate)
                        foreach (var kv in _data.Daily) stored.Daily[kv.Key] = stored.Daily.GetValueOrDefault(kv.Key) + kv.Value;
                    stored.Settings.UnionWith(_data.Settings);
                    stored.Totals = new Dictionary<string, long>(stored.Totals, StringComparer.OrdinalIgnoreCase);
                    stored.Daily = new Dictionary<string, long>(stored.Daily, StringComparer.OrdinalIgnoreCase);
                    _data = stored;
                }
            }
        }
        catch { }
        IsLoaded = true;
    }

    /// <summary>The lifetime count of <paramref name="key"/>; 0 for a key never counted.</summary>
    public long Get(string key)
    {
        lock (_lock) return _data.Totals.TryGetValue(key, out var v) ? v : 0;
    }

    /// <summary>Today's count of <paramref name="key"/>; 0 once the day has turned.</summary>
    public long GetDaily(string key)
    {
        lock (_lock)
        {
            RollDay();
            return _data.Daily.TryGetValue(key, out var v) ? v : 0;
        }
    }

    /// <summary>The count of <paramref name="key"/> since the program started.</summary>
    public long GetSession(string key)
    {
        lock (_lock) return _session.TryGetValue(key, out var v) ? v : 0;
    }

    public int DistinctSettingsChanged
    {
        get { lock (_lock) return _data.Settings.Count; }
    }

    /// <summary>Games added within the last five minutes.</summary>
    public int GamesAddedInLast5Minutes
    {
        get
        {
            lock (_lock)
            {
                var since = DateTime.UtcNow.AddMinutes(-5);
                _gameAdds.RemoveAll(t => t < since);
                return _gameAdds.Count;
            }
        }
    }

    public void RecordGameAddedForBurst()
    {
        lock (_lock) _gameAdds.Add(DateTime.UtcNow);
    }

    public void IncrementSession(string key, long by = 1)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        lock (_lock) _session[key] = _session.GetValueOrDefault(key) + by;
    }

    public Task IncrementAsync(string key, long by = 1)
    {
        if (string.IsNullOrWhiteSpace(key)) return Task.CompletedTask;
        lock (_lock) _data.Totals[key] = _data.Totals.GetValueOrDefault(key) + by;
        return SaveAsync();
    }

    public Task IncrementDailyAsync(string key, long by = 1)
    {
        if (string.IsNullOrWhiteSpace(key)) return Task.CompletedTask;
        lock (_lock)
        {
            RollDay();
            _data.Daily[key] = _data.Daily.GetValueOrDefault(key) + by;
        }
        return SaveAsync();
    }

    /// <summary>Records a changed setting; a setting counts once however often it changes.</summary>
    public Task AddDistinctSettingAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return Task.CompletedTask;
        bool added;
        lock (_lock) added = _data.Settings.Add(key);
        return added ? SaveAsync() : Task.CompletedTask;
    }

    /// <summary>Clears today's counts when the stored day is not today.</summary>
    private void RollDay()
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (_data.DailyDate == today) return;
        _data.DailyDate = today;
        _data.Daily.Clear();
    }

    private async Task SaveAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            CounterData copy;
            lock (_lock)
            {
                copy = new CounterData
                {
                    Totals = new Dictionary<string, long>(_data.Totals),
                    Daily = new Dictionary<string, long>(_data.Daily),
                    DailyDate = _data.DailyDate,
                    Settings = new HashSet<string>(_data.Settings),
                };
            }
            await _secureFileService.WriteSecure(FilePath, copy).ConfigureAwait(false);
        }
        catch { }
        finally { _gate.Release(); }
    }

    public sealed class CounterData
    {
        public Dictionary<string, long> Totals { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, long> Daily { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        public string DailyDate { get; set; } = DateTime.Now.ToString("yyyy-MM-dd");
        public HashSet<string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
