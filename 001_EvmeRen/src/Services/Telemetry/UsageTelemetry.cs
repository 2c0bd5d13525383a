using EvmeRen.Services.Server;

namespace EvmeRen.Services.Telemetry;

/// <summary>
/// Counts usage events (an action such as "game.open", a changed setting with its new value, a
/// library search) in memory and sends them as per-type counts through
/// <see cref="ServerActivityClient.RecordBatchAsync"/> once a batch has gathered or a minute has
/// passed since the last send. A failed send keeps the counts for the next one.
/// </summary>
public static class UsageTelemetry
{
    private const int BatchSize = 50;
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);

    private static readonly object Gate = new();
    private static readonly Dictionary<(string Type, string? Detail), int> Pending = new();
    private static int _pendingEvents;
    private static DateTime _lastSendUtc = DateTime.UtcNow;
    private static int _sending;

    public static Task Action(string? detail) => Record("action", detail);

    public static Task Setting(string? key, string? newValue)
        => string.IsNullOrWhiteSpace(key) ? Task.CompletedTask : Record("setting", key.Trim() + "=" + (newValue ?? string.Empty));

    public static Task SearchQuery(string? query)
        => string.IsNullOrWhiteSpace(query) ? Task.CompletedTask : Record("search", query.Trim());

    private static Task Record(string type, string? detail)
    {
        bool due;
        lock (Gate)
        {
            var key = (type, string.IsNullOrWhiteSpace(detail) ? null : detail.Trim());
            Pending[key] = Pending.TryGetValue(key, out var n) ? n + 1 : 1;
            _pendingEvents++;
            due = _pendingEvents >= BatchSize || DateTime.UtcNow - _lastSendUtc >= MaxAge;
        }
        return due ? FlushAsync() : Task.CompletedTask;
    }

    /// <summary>Sends what has gathered; one send at a time, and the counts stay queued when it fails.</summary>
    public static async Task FlushAsync()
    {
        var client = App.Services?.GetService<ServerActivityClient>();
        if (client == null || Interlocked.Exchange(ref _sending, 1) == 1) return;
        try
        {
            List<UsageCount> batch;
            lock (Gate)
            {
                if (Pending.Count == 0) return;
                batch = Pending.Select(p => new UsageCount(p.Key.Type, p.Key.Detail, p.Value)).ToList();
                Pending.Clear();
                _pendingEvents = 0;
                _lastSendUtc = DateTime.UtcNow;
            }
            bool ok = false;
            try { ok = await client.RecordBatchAsync(batch).ConfigureAwait(false); } catch { }
            if (!ok)
            {
                lock (Gate)
                {
                    foreach (var c in batch)
                    {
                        var key = (c.Type, c.Detail);
                        Pending[key] = Pending.TryGetValue(key, out var n) ? n + c.Count : c.Count;
                        _pendingEvents += c.Count;
                    }
                }
            }
        }
        finally { Interlocked.Exchange(ref _sending, 0); }
    }
}
