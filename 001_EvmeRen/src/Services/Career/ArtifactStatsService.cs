using System.Net.Http;
using System.Text.Json;
using EvmeRen.Helpers.Localization;

namespace EvmeRen.Services.Career;

/// <summary>
/// Holds the Artifact System: cloud-fetched owner shares for every item.
/// Rarity is measured from how many real players own each item.
///
/// Singleton
/// ──────────────────────────────────────────────
/// One HTTP-backed snapshot, kept in memory.
/// Main endpoint:
///   GET /api/artifacts/stats      → { players, owners:{ordinal:count} }
/// Share per item:
///   owners / players * 100   (capped at 100)
/// ──────────────────────────────────────────────
///
/// Empty/loading state is intentional: until the first refresh lands the
/// screen keeps its old generic label, and if the server never answers we
/// keep it too rather than showing a wrong number.
/// </summary>
public sealed class ArtifactStatsService
{
    /// <summary>
    /// Shared singleton. Construction is cheap, but instantiated lazily on
    /// first access to keep startup untouched.
    /// </summary>
    private static readonly Lazy<ArtifactStatsService> _lazy = new(() => new ArtifactStatsService());
    public static ArtifactStatsService Instance => _lazy.Value;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private static readonly TimeSpan Freshness = TimeSpan.FromMinutes(15);

    private readonly object _gate = new();

    // Percentage per item (0..100), keyed by bit ordinal. Null until the
    // first successful download: callers treat that as "no server data".
    private Dictionary<int, double>? _percentByOrdinal;
    private DateTime _lastLoadUtc = DateTime.MinValue;
    private int _fetching; // 1 while a refresh is in flight

    private ArtifactStatsService() { }

    /// <summary>
    /// Fires after a refresh actually updated the stats map.
    /// May be invoked off the UI thread: subscribers must marshal themselves.
    /// </summary>
    public event EventHandler? StatsChanged;

    /// <summary>
    /// Cheap, non-blocking: kick off a refresh if there is no snapshot yet
    /// or the last one is stale. Safe to call on every Career entry.
    /// </summary>
    public void Prime()
    {
        bool stale;
        lock (_gate)
            stale = _percentByOrdinal == null || (DateTime.UtcNow - _lastLoadUtc) >= Freshness;
        if (stale)
            _ = RefreshAsync();
    }

    /// <summary>
    /// (Re)downloads the stats. Swallows every failure: the old snapshot
    /// keeps working and the next Prime() retries. One refresh at a time.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        // Exchange returns the previous flag, so a call made while a download is in flight returns
        // at once instead of queueing. Concurrent Prime() calls therefore start at most one
        // request. The finally block clears the flag even when the refresh fails.
        if (Interlocked.Exchange(ref _fetching, 1) == 1) return;
        try
        {
            using var resp = await Http.GetAsync("https://evmeren.example/api/artifacts/stats", ct);
            if (!resp.IsSuccessStatusCode) return;

            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            if (!root.TryGetProperty("players", out var playersEl)) return;

            double players = playersEl.GetDouble();
            if (players <= 0) return; // nobody has played yet (or a malformed reply)

            if (!root.TryGetProperty("owners", out var ownersEl)
                || ownersEl.ValueKind != JsonValueKind.Object) return;

            var map = new Dictionary<int, double>();
            foreach (var entry in ownersEl.EnumerateObject())
            {
                if (!int.TryParse(entry.Name, out int ordinal)) continue;
                // A non-numeric value throws here, and the outer catch then drops the whole
                // refresh. The old snapshot stays.
                double owners = entry.Value.GetDouble();
                if (owners < 0) owners = 0;
                // For example, 250 owners out of 1000 players gives 25.0. A count above the player
                // total, such as 1200 of 1000 (120), is clamped to 100.
                double pct = owners / players * 100d;
                map[ordinal] = pct > 100d ? 100d : pct;
            }
            // If the owners object has no integer keys, the previous snapshot is kept rather than
            // replaced with an empty one.
            if (map.Count == 0) return;

            lock (_gate)
            {
                // The map is built outside the lock and swapped in as one reference, so readers
                // never see it half-filled. The timestamp moves only on success, so after a
                // failure the data stays stale and the next Prime() tries again.
                _percentByOrdinal = map;
                _lastLoadUtc = DateTime.UtcNow;
            }

            // A throwing subscriber cannot fail the refresh. The event is raised on whatever
            // thread the await resumed on.
            try { StatsChanged?.Invoke(this, EventArgs.Empty); } catch { }
        }
        catch { }
        finally
        {
            Interlocked.Exchange(ref _fetching, 0);
        }
    }

    /// <summary>
    /// Looks up the measured share for an item key ("Trinket.X" or "X").
    /// False when there is no server data for it (yet).
    /// </summary>
    public bool TryGetPercent(string artKey, out double percent)
    {
        percent = 0;
        if (string.IsNullOrWhiteSpace(artKey)) return false;

        // "Trinket.X" and "X" resolve to the same ordinal.
        string baseName = artKey.StartsWith("Trinket.", StringComparison.Ordinal)
                          ? artKey["Trinket.".Length..]
                          : artKey;

        int ord = Models.Career.ArtifactOrdinals.Of(baseName);
        if (ord < 0) return false;

        lock (_gate)
        {
            if (_percentByOrdinal == null) return false;
            return _percentByOrdinal.TryGetValue(ord, out percent);
        }
    }

    /// <summary>True when there is a real server number for this item.</summary>
    public bool HasPercentFor(string artKey)
        => TryGetPercent(artKey, out _);

    /// <summary>
    /// Subtitle sentence for the glass tooltip, or empty when there is no
    /// server data (so the caller can keep its fallback label).
    /// </summary>
    public string PercentTextFor(string artKey)
    {
        if (!TryGetPercent(artKey, out double pct)) return string.Empty;

        if (pct <= 0)    return LocalizationManager.Tr("No one has found this one yet.");
        // Shares between 0 and 1 get their own wording so they never round down to "0%".
        if (pct < 1)     return LocalizationManager.Tr("Found by fewer than 1% of players.");
        // Rounded to whole percent, so 42.6 shows as "43".
        return string.Format(LocalizationManager.Instance["Found by {0}% of players."],
                             Math.Round(pct).ToString("N0"));
    }
}
