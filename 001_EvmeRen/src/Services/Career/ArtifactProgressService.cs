using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Career;

namespace EvmeRen.Services.Career;

/// <summary>
/// In-session Trophy Hunt progress cache. The server computes the whole cabinet's 0-100
/// percentages in one pass; this service fetches them ONCE per refresh cycle and hands the
/// artifact cards cheap <see cref="ArtifactProgressValue"/> objects to bind onto.
/// Memory-only by design (no file).
///
/// A failed/absent fetch just leaves values at 0, and the next refresh retries after the
/// throttle window.
/// </summary>
public sealed class ArtifactProgressService
{
    private static readonly Lazy<ArtifactProgressService> _instance =
        new(() => new ArtifactProgressService());

    public static ArtifactProgressService Instance => _instance.Value;

    /// <summary>
    /// Keys are compared case-insensitively, so "dragonsbreath" and "DragonsBreath" share one value
    /// object.
    /// </summary>
    private readonly ConcurrentDictionary<string, ArtifactProgressValue> _values =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();
    private DateTime _lastFetchUtc = DateTime.MinValue;
    private bool _fetching;
    // Minimum gap between two fetches unless forced.
    private static readonly TimeSpan MinFetchGap = TimeSpan.FromSeconds(3);

    private ArtifactProgressService() { }

    /// <summary>The shared value for a bare artifact key (auto-creates at 0 when unknown, so
    /// a card bound before the first fetch lands just starts computing).</summary>
    public ArtifactProgressValue For(string artifactKey)
    {
        var bare = Normalize(artifactKey);
        // The same instance is returned every time, so a card bound early gets later updates in
        // place.
        return _values.GetOrAdd(bare, _ => new ArtifactProgressValue());
    }

    /// <summary>Fire-and-forget refresh (throttled).</summary>
    public void Refresh()
    {
        _ = RefreshAsync();
    }

    public async Task RefreshAsync(bool force = false, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Only one fetch runs at a time, and concurrent callers return straight away rather
            // than waiting.
            if (_fetching) return;
            if (!force && DateTime.UtcNow - _lastFetchUtc < MinFetchGap) return;
            _fetching = true;
            // The timestamp is set when the fetch starts, so a failed fetch still holds off the
            // next one for 3 seconds.
            _lastFetchUtc = DateTime.UtcNow;
        }

        try
        {
            var client = App.Services?.GetService<ArtifactServerClient>();
            if (client == null) return;
            var answer = await client.GetProgressAsync(ct);
            // An empty reply leaves the existing values untouched rather than resetting them to 0.
            if (answer.Percents.Length == 0) return;
            // Guard against server and client disagreeing about cabinet order.
            if (!string.IsNullOrEmpty(answer.CatalogFingerprint) &&
                !string.Equals(answer.CatalogFingerprint, ArtifactOrdinals.Fingerprint(),
                    StringComparison.OrdinalIgnoreCase))
            {
                System.Diagnostics.Debug.WriteLine(
                    "[Artifacts] progress ignored -- catalog order mismatch");
                return;
            }
            Apply(answer.Percents);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Artifacts] progress fetch failed: {ex.Message}");
        }
        finally
        {
            // Cleared in finally so that an early return or an exception never leaves fetching
            // stuck on.
            lock (_gate) { _fetching = false; }
        }
    }

    private void Apply(byte[] percents)
    {
        for (var o = 0; o < percents.Length; o++)
        {
            // Percents are positional: index o maps to catalog ordinal o, and ordinals without a
            // name are skipped.
            var bare = ArtifactOrdinals.At(o);
            if (string.IsNullOrEmpty(bare)) continue;
            // A byte of 73 becomes 0.73. A byte above 100, such as 250, is clamped to 1.0.
            var ratio = Math.Clamp(percents[o] / 100.0, 0.0, 1.0);
            For(bare).Set(ratio);
        }
    }

    /// <summary>Optimistic bump for the card you just bought/found - the next real fetch
    /// replaces it with the server's number.</summary>
    public void MarkComplete(string artifactKey)
    {
        if (string.IsNullOrWhiteSpace(artifactKey)) return;
        For(artifactKey).Set(1.0);
    }

    private static string Normalize(string key)
    {
        var k = (key ?? string.Empty).Trim();
        // "Trinket.DragonsBreath" becomes "DragonsBreath" (the prefix is 8 characters). The prefix
        // match ignores case.
        return k.StartsWith("Trinket.", StringComparison.OrdinalIgnoreCase) ? k[8..] : k;
    }
}
