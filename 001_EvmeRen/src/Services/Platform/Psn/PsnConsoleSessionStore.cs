using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvmeRen.Models.Psn;
using EvmeRen.Services.Core;

namespace EvmeRen.Services.Platform.Psn;

/// <summary>
/// Persisted history of console play sessions (PlayStation and Xbox trackers each use their own
/// file key), newest last on disk and newest first when read. Encrypted through
/// <see cref="SecureFileService"/>; keeps at most <see cref="MaxSessions"/> sessions.
/// </summary>
public sealed class PsnConsoleSessionStore
{
    public const int MaxSessions = 500;

    private readonly SecureFileService _secure;
    private readonly string _fileKey;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    private PsnConsoleSessionData _data = new();
    private bool _loaded;

    public PsnConsoleSessionStore(SecureFileService secure, string fileKey)
    {
        _secure = secure ?? throw new System.ArgumentNullException(nameof(secure));
        _fileKey = string.IsNullOrWhiteSpace(fileKey) ? "PZQ4M" : fileKey.Trim();
    }

    private string FilePath => Path.Combine(SettingsService.GetDataFolderPath(), _fileKey + ".sysdat");

    public async Task LoadAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_loaded) return;
            var saved = await _secure.ReadSecure<PsnConsoleSessionData>(FilePath).ConfigureAwait(false);
            lock (_sync)
            {
                if (saved?.Sessions != null) _data = saved;
                _loaded = true;
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>The newest sessions first, at most <paramref name="count"/>.</summary>
    public IReadOnlyList<PsnConsoleSession> GetRecent(int count)
    {
        lock (_sync)
            return _data.Sessions.OrderByDescending(s => s.EndedUtc).Take(System.Math.Max(0, count)).ToList();
    }

    /// <summary>Adds (or replaces by id) a finished session and writes the file.</summary>
    public async Task AddAsync(PsnConsoleSession session)
    {
        if (session == null) return;
        await LoadAsync().ConfigureAwait(false);
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            PsnConsoleSessionData snapshot;
            lock (_sync)
            {
                if (!string.IsNullOrEmpty(session.Id)) _data.Sessions.RemoveAll(s => s.Id == session.Id);
                _data.Sessions.Add(session);
                if (_data.Sessions.Count > MaxSessions)
                    _data.Sessions = _data.Sessions.OrderBy(s => s.EndedUtc).Skip(_data.Sessions.Count - MaxSessions).ToList();
                snapshot = new PsnConsoleSessionData { Sessions = _data.Sessions.ToList(), SchemaVersion = _data.SchemaVersion };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await _secure.WriteSecure(FilePath, snapshot).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }
}
