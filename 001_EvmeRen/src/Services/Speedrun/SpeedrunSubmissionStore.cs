/*
 * Holds one in-memory state (speedrun.com key and login, submission records, target-to-game map)
 * that is loaded lazily from a secure file and rewritten whole on every change. One semaphore
 * serializes loading and all writes. The getters take no lock and read whatever state is current.
 * Each mutating method awaits EnsureLoadedAsync before taking the gate itself, because
 * EnsureLoadedAsync also takes that non-reentrant gate.
 */
using System.IO;
using EvmeRen.Models.Speedrun;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Speedrun;

/// <summary>
/// Persists the speedrun.com key, the confirmed-link-back submission records, and the
/// target→speedrun.com-game mapping in one secure file (<c>SPASB.sysdat</c>) — credentials and
/// links are never plain JSON on disk.
/// </summary>
public sealed class SpeedrunSubmissionStore
{
    private readonly SecureFileService _secure;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _loaded;
    private SpeedrunSubmissionState _state = new();

    public SpeedrunSubmissionStore(SecureFileService secure)
    {
        _secure = secure ?? throw new ArgumentNullException(nameof(secure));
        _path = Path.Combine(SettingsService.GetDataFolderPath(), "SPASB.sysdat");
    }

    /// <summary>Fires once if the existing file failed authentication (tamper / wrong key).</summary>
    public event Action? Tampered;

    public async Task EnsureLoadedAsync()
    {
        // Unlocked fast path for the common case. The check is repeated under the gate so that two
        // concurrent first callers load the file only once.
        if (_loaded) return;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_loaded) return;
            try
            {
                var saved = await _secure.ReadSecure<SpeedrunSubmissionState>(_path).ConfigureAwait(false);
                // A file that could not be read is an I/O failure, and the store stays unloaded.
                if (saved is null && _secure.CouldNotRead(_path))
                    throw new IOException("Submission state could not be read: " + _path);
                // A null result from a readable file, such as one that does not exist yet, keeps
                // the default empty state.
                if (saved is not null) _state = saved;
            }
            catch (Exception ex) when (ex is not IOException)
            {
                // Other read failures, such as failed authentication, are swallowed and the store
                // still counts as loaded with empty state, so Tampered can fire at most once per
                // instance. An IOException skips this catch and propagates, which leaves _loaded
                // false so a later call retries the read.
                if (_secure.TamperDetected) { try { Tampered?.Invoke(); } catch { } }
            }
            _loaded = true;
        }
        finally { _gate.Release(); }
    }

    /// <summary>The loaded state (for the assembler/services to read credentials). Call EnsureLoadedAsync first.</summary>
    public SpeedrunSubmissionState State => _state;

    /// <summary>
    /// Sorted newest first by CreatedUtc and copied into a new list, so callers can iterate while
    /// writes modify the underlying collection.
    /// </summary>
    public IReadOnlyList<SpeedrunSubmission> GetAll()
        => _state.Submissions.OrderByDescending(s => s.CreatedUtc).ToList();

    public IReadOnlyList<SpeedrunSubmission> GetForTarget(string targetId)
        => _state.Submissions.Where(s => s.TargetId == targetId).OrderByDescending(s => s.CreatedUtc).ToList();

    public SpeedrunSubmission? GetForAttempt(string attemptId, string boardKey)
        => _state.Submissions
            .Where(s => s.AttemptId == attemptId && s.BoardKey == boardKey)
            .OrderByDescending(s => s.CreatedUtc)
            .FirstOrDefault();

    public async Task UpsertAsync(SpeedrunSubmission submission)
    {
        if (submission == null) return;
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Matching is by Id only: an existing record with the same Id is removed and the new
            // one appended. List order is not kept, which is fine because every getter sorts.
            var existing = _state.Submissions.FirstOrDefault(s => s.Id == submission.Id);
            if (existing != null) _state.Submissions.Remove(existing);
            _state.Submissions.Add(submission);
            // The whole state is rewritten, including credentials and the game map, not just this
            // record.
            await _secure.WriteSecure(_path, _state).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    // ---- credentials ----

    public bool IsSpeedrunComConnected => !string.IsNullOrWhiteSpace(_state.SpeedrunComApiKey);
    public string? SpeedrunComApiKey => _state.SpeedrunComApiKey;
    public string? SpeedrunComLogin => _state.SpeedrunComLogin;

    public async Task SetSpeedrunComAsync(string? apiKey, string? login)
    {
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A blank or null key clears the connection; SetSpeedrunComAsync(null, null) is how
            // disconnect works. The key is trimmed, but the login is stored as given.
            _state.SpeedrunComApiKey = string.IsNullOrWhiteSpace(apiKey) ? null : apiKey.Trim();
            _state.SpeedrunComLogin = string.IsNullOrWhiteSpace(login) ? null : login;
            await _secure.WriteSecure(_path, _state).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    public string? GetMappedGame(string targetId)
        => _state.SpeedrunComGameMap.TryGetValue(targetId, out var gameId) ? gameId : null;

    /// <summary>Persists one target's speedrun.com game mapping.</summary>
    public async Task SetMappedGameAsync(string targetId, string gameId)
    {
        // Empty ids are ignored without writing anything.
        if (string.IsNullOrEmpty(targetId) || string.IsNullOrEmpty(gameId)) return;
        await EnsureLoadedAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Replaces any earlier mapping for the target, so the last submitted game wins.
            _state.SpeedrunComGameMap[targetId] = gameId;
            await _secure.WriteSecure(_path, _state).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }
}
