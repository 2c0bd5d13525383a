using System.IO;
using System.Linq;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Social;

/// <summary>
/// Friend-request cooldowns, kept sealed in the account's data folder so a restart doesn't reset
/// them. After any request the add buttons wait <see cref="Cooldown"/> (the donut they show), and
/// the same sender can't ask the same person again for <see cref="PairCooldown"/>.
/// </summary>
public sealed class FriendRequestThrottle
{
    public static readonly TimeSpan Cooldown = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan PairCooldown = TimeSpan.FromHours(24);
    internal const string FileName = "friend_request_throttle.dat";

    private readonly SecureFileService _files;
    private readonly object _gate = new();
    private State? _state;
    private string? _loadedPath;
    private System.Threading.Timer? _ticker;

    public FriendRequestThrottle(SecureFileService files)
    {
        _files = files;
    }

    /// <summary>Raised when a request is recorded and about once a second while cooling down.</summary>
    public event Action? Changed;

    public bool IsCoolingDown => Remaining() > TimeSpan.Zero;
    public bool CanSend => !IsCoolingDown;

    /// <summary>Whole seconds left, rounded up, so the last second shows 1 rather than 0.</summary>
    public int CooldownSecondsLeft => (int)Math.Ceiling(Remaining().TotalSeconds);

    /// <summary>The share of the cooldown still to run: 1 right after a send, 0 when done.</summary>
    public double CooldownFraction => Math.Clamp(Remaining().TotalSeconds / Cooldown.TotalSeconds, 0, 1);

    /// <summary>False during the shared cooldown, or while this sender's last request to
    /// <paramref name="toPublicId"/> is younger than the pair cooldown.</summary>
    public bool CanSendTo(string toPublicId)
    {
        if (!CanSend) return false;
        lock (_gate)
        {
            var s = Load();
            return !(s.Pairs.TryGetValue(PairKey(toPublicId), out var at) && DateTime.UtcNow - at < PairCooldown);
        }
    }

    /// <summary>Records a request that went out, and starts the cooldowns.</summary>
    public void RecordSent(string toPublicId)
    {
        if (string.IsNullOrWhiteSpace(toPublicId)) return;
        State copy;
        string path;
        lock (_gate)
        {
            var s = Load();
            var now = DateTime.UtcNow;
            s.LastSentUtc = now;
            s.Pairs[PairKey(toPublicId)] = now;
            // Expired pairs are dropped on each write, so the file stays small.
            foreach (var k in s.Pairs.Where(p => now - p.Value >= PairCooldown).Select(p => p.Key).ToList())
                s.Pairs.Remove(k);
            copy = new State { LastSentUtc = s.LastSentUtc, Pairs = new Dictionary<string, DateTime>(s.Pairs) };
            path = _loadedPath!;
            _ticker ??= new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1));
        }
        _ = Persist(path, copy);
        Raise();
    }

    private async Task Persist(string path, State state)
    {
        try { await _files.WriteSecure(path, state).ConfigureAwait(false); }
        catch { /* the cooldown still holds for this session */ }
    }

    private TimeSpan Remaining()
    {
        lock (_gate)
        {
            var s = Load();
            if (s.LastSentUtc is not DateTime last) return TimeSpan.Zero;
            var left = Cooldown - (DateTime.UtcNow - last);
            // A clock set back would otherwise stretch the wait; the cooldown never exceeds its length.
            return left <= TimeSpan.Zero ? TimeSpan.Zero : (left > Cooldown ? Cooldown : left);
        }
    }

    private void Tick()
    {
        bool done = !IsCoolingDown;
        if (done)
        {
            lock (_gate) { _ticker?.Dispose(); _ticker = null; }
        }
        Raise();
    }

    /// <summary>Loaded once per data folder, so a change of account reads that account's file.
    /// Caller holds the lock.</summary>
    private State Load()
    {
        var path = Path.Combine(SettingsService.GetDataFolderPath(), FileName);
        if (_state != null && _loadedPath == path) return _state;
        State? read = null;
        try { read = _files.ReadSecure<State>(path).GetAwaiter().GetResult(); } catch { }
        _state = read ?? new State();
        _state.Pairs = new Dictionary<string, DateTime>(_state.Pairs ?? new(), StringComparer.Ordinal);
        _loadedPath = path;
        return _state;
    }

    /// <summary>From the signed-in account to the target, so two accounts on one machine don't
    /// share pair cooldowns.</summary>
    private static string PairKey(string toPublicId)
        => (SettingsService.GetCurrentAccountUserId()?.ToString() ?? "0") + ">" + toPublicId.Trim().ToLowerInvariant();

    private void Raise()
    {
        try { Changed?.Invoke(); } catch { /* UI subscriber */ }
    }

    internal sealed class State
    {
        public DateTime? LastSentUtc { get; set; }
        public Dictionary<string, DateTime> Pairs { get; set; } = new();
    }
}
