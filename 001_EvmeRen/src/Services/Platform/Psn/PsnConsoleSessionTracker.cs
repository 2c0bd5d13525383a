using System.Collections.Generic;
using System.Threading.Tasks;
using EvmeRen.Models.Psn;

namespace EvmeRen.Services.Platform.Psn;

/// <summary>
/// Turns live presence into discrete play SESSIONS (a start time + a total
/// time), so PS3/PS4/PS5/Vita Play Time - which PSN doesn't report itself -
/// is actually computed.
///
/// PSN reports play time only as a live, free-text estimate - there is no API
/// for lifetime hours per title. So this derives hours by WATCHING presence:
/// when the user's console transitions from not-playing to playing, a session
/// begins (title + start time); when they stop playing it's closed with its
/// total duration, which is the observed session length. Summed, that is the
/// time this machine has actually watched them play that title.
///
/// It is honest about what it is: hours measured by observation, accruing from
/// the moment the app is running - NOT a retroactive total of play that
/// happened before it was installed (PSN never recorded that, and
/// nothing can recover it). It is a real measured figure, not an estimate.
///
/// A single dropped sample doesn't fragment a session: the session only closes
/// after PSN actively reports the user has STOPPED playing, not after one
/// missed poll. A nil/absent presence response (fetch failed or timed out)
/// leaves any in-flight session untouched rather than closing it.
/// </summary>
public sealed class PsnConsoleSessionTracker : System.IDisposable
{
    // Sessions shorter than this are dropped: they're almost always a flicker
    // or a title briefly launching, not real play.
    private const long MinRecordedSeconds = 60;

    /// <summary>Raised when a session is recorded or a new one starts, so the
    /// page can refresh its history without polling.</summary>
    public event System.Action? Changed;

    /// <summary>
    /// Everything below this line up to _disposed is read and written only under _lock, because
    /// presence samples arrive on the polling thread while the page reads the properties.
    /// </summary>
    private readonly PsnPresenceService _presence;
    private readonly PsnConsoleSessionStore _store;
    private readonly object _lock = new();

    private bool _active;
    private string _titleId = string.Empty;
    private string _titleName = string.Empty;
    private string _console = string.Empty;
    private string _iconUrl = string.Empty;
    private System.DateTime _startedUtc;

    // Latest known state, kept so the page can show present tense:
    // "Not playing" always reads in the past, so a player can't tell whether
    // their console is switched off, asleep, or just not in a game right now.
    // _unknown is true while the latest presence sample couldn't tell.
    private bool _online;
    private bool _unknown;
    private bool _disposed;

    public PsnConsoleSessionTracker(PsnPresenceService presence, PsnConsoleSessionStore store)
    {
        _presence = presence ?? throw new System.ArgumentNullException(nameof(presence));
        _store = store ?? throw new System.ArgumentNullException(nameof(store));

        // This is the only subscription. Dispose removes it, so a disposed tracker stops receiving
        // samples.
        _presence.PresenceChanged += OnPresenceChanged;

        // Load history off the UI thread; fine if it lands after the first refresh.
        _ = WarmAsync();
    }

    /// <summary>
    /// Errors from the load are swallowed, and Changed still fires afterwards so the page refreshes
    /// either way, even when the load failed.
    /// </summary>
    private async Task WarmAsync()
    {
        // The result is deliberately ignored: an empty or unreadable history only means no past
        // sessions are shown.
        try { await _store.LoadAsync().ConfigureAwait(false); } catch { }
        try { Changed?.Invoke(); } catch { }
    }

    public bool IsSessionActive { get { lock (_lock) return _active; } }
    public string TitleName { get { lock (_lock) return _titleName; } }
    public string NpTitleId { get { lock (_lock) return _titleId; } }
    public string ConsolePlatform { get { lock (_lock) return _console; } }
    /// <summary>Cover art of the game currently being played.</summary>
    public string IconUrl { get { lock (_lock) return _iconUrl; } }

    /// <summary>True while the latest known presence reports the console online.</summary>
    public bool IsOnline { get { lock (_lock) return _online; } }

    /// <summary>True when the latest presence sample was unknown - the console's
    /// state genuinely isn't known, which is different from "it's off".</summary>
    public bool IsUnknown { get { lock (_lock) return _unknown; } }

    /// <summary>How long the current session has run; 0 when nothing is in
    /// progress. Computed on read - PSN's presence carries no length of its own.</summary>
    public long ElapsedSeconds
    {
        get
        {
            lock (_lock)
            {
                if (!_active) return 0;
                // A clock set backwards can make this negative, so it is clamped to 0 rather than
                // showing a negative elapsed time.
                var s = (long)(System.DateTime.UtcNow - _startedUtc).TotalSeconds;
                return s > 0 ? s : 0;
            }
        }
    }

    /// <summary>Recent sessions across all titles, newest first, for the page's history line.</summary>
    public IReadOnlyList<PsnConsoleSession> RecentSessions() => _store.GetRecent(HistoryDisplayCount);

    /// <summary>How many past sessions the page shows at once.</summary>
    public const int HistoryDisplayCount = 8;

    // ----------------------------------------------------------------- core

    private void OnPresenceChanged(PsnPresenceService.PsnPresence presence)
    {
        // A null sample is treated like a failed fetch. It changes nothing: no session is closed
        // and no Changed event fires.
        if (presence is null) return;

        try
        {
            // The closed session is captured under the lock, but it is persisted and announced
            // only after the lock is released.
            PsnConsoleSession? closed = null;

            lock (_lock)
            {
                // An unknown sample marks the state unknown and leaves any
                // live session alone; any other sample clears it.
                if (presence.IsUnknown)
                {
                    _unknown = true;
                }
                else
                {
                    _unknown = false;

                    // Mirror raw availability - independent of playing/session edges below.
                    _online = presence.IsOnline;

                    var isPlaying = presence.IsPlaying;
                    // Null id and name become empty strings so SameTitleLocked always compares
                    // real strings.
                    var incomingId = presence.NpTitleId ?? string.Empty;
                    var incomingName = presence.TitleName ?? string.Empty;

                    if (!isPlaying)
                    {
                        // Not playing closes a live session; an unknown sample
                        // (handled above) never does.
                        closed = CloseLiveSessionLocked();
                    }
                    else if (!_active)
                    {
                        // Started playing: open a session at now.
                        StartLiveSessionLocked(incomingId, incomingName, presence.ConsolePlatform, presence.IconUrl);
                    }
                    else if (!SameTitleLocked(incomingId, incomingName))
                    {
                        // Time straight onto a different title: close the old one
                        // and start the new one, with no clean stop-start in between.
                        closed = CloseLiveSessionLocked();
                        // The new session starts at the same moment the old one ended, so no time
                        // is lost or counted twice across the switch.
                        StartLiveSessionLocked(incomingId, incomingName, presence.ConsolePlatform, presence.IconUrl);
                    }
                    else
                    {
                        // Same session. Only take non-empty console/icon values;
                        // never erase a good value.
                        if (!string.IsNullOrWhiteSpace(presence.ConsolePlatform))
                            _console = presence.ConsolePlatform!;
                        // If a whitespace-only value were taken here, it would replace a good icon
                        // picked up earlier in the session.
                        if (!string.IsNullOrWhiteSpace(presence.IconUrl))
                            _iconUrl = presence.IconUrl!;
                    }
                }
            }

            // Persist + notify off the lock.
            if (closed is not null && closed.TotalSeconds >= MinRecordedSeconds)
            {
                // This is fire-and-forget, and PersistAsync swallows store errors. A 45-second
                // session never gets here, because it is under MinRecordedSeconds and is
                // discarded.
                _ = PersistAsync(closed);
            }

            // This fires for every non-null sample, even one that changed nothing, so the page
            // always sees the latest online and unknown state.
            try { Changed?.Invoke(); } catch { }
        }
        catch
        {
            // Never let a bad presence sample take down the poll loop.
        }
    }

    private async Task PersistAsync(PsnConsoleSession session)
    {
        try { await _store.AddAsync(session).ConfigureAwait(false); } catch { }
        try { Changed?.Invoke(); } catch { }
    }

    /// <summary>
    /// If either side has an NP id, the ids decide, compared case-insensitively. A stored id
    /// against an empty incoming id therefore counts as a different title. Names are compared,
    /// case-sensitively, only when both ids are empty.
    /// </summary>
    private bool SameTitleLocked(string id, string name)
    {
        // Prefer the NP title id; fall back to the name for rows without one.
        if (!string.IsNullOrWhiteSpace(id) || !string.IsNullOrWhiteSpace(_titleId))
            return string.Equals(_titleId, id, System.StringComparison.OrdinalIgnoreCase);
        return string.Equals(_titleName, name, System.StringComparison.Ordinal);
    }

    /// <summary>
    /// The caller must hold _lock. Any session already in progress is overwritten without being
    /// recorded, so close it first.
    /// </summary>
    private void StartLiveSessionLocked(string id, string name, string console, string iconUrl)
    {
        _titleId = id ?? string.Empty;
        _titleName = name ?? string.Empty;
        _console = console ?? string.Empty;
        _iconUrl = iconUrl ?? string.Empty;
        _startedUtc = System.DateTime.UtcNow;
        _active = true;
    }

    /// <summary>
    /// Closes the current session at now, returning it (or null if there
    /// wasn't one in progress). The caller records it if it ran long enough -
    /// this never touches the store itself, so it's safe to call on the
    /// polling thread for a session that turned out to be a flicker.
    /// </summary>
    private PsnConsoleSession? CloseLiveSessionLocked()
    {
        if (!_active) return null;

        var end = System.DateTime.UtcNow;
        // The fraction is truncated: 59.9 seconds becomes 59 and falls below the 60-second
        // minimum.
        var seconds = (long)(end - _startedUtc).TotalSeconds;
        if (seconds < 0) seconds = 0;

        var session = new PsnConsoleSession
        {
            Id = System.Guid.NewGuid().ToString("N"),
            NpTitleId = _titleId,
            TitleName = _titleName,
            ConsolePlatform = _console,
            IconUrl = _iconUrl,
            StartedUtc = _startedUtc,
            EndedUtc = end,
            TotalSeconds = seconds,
        };

        // The state is reset so that the next playing sample starts a fresh session instead of
        // extending this one.
        _active = false;
        _titleId = string.Empty;
        _titleName = string.Empty;
        _console = string.Empty;
        _iconUrl = string.Empty;
        _startedUtc = default;

        return session;
    }

    public void Dispose()
    {
        // Disposing a second time does nothing.
        if (_disposed) return;
        _disposed = true;
        try { _presence.PresenceChanged -= OnPresenceChanged; } catch { }
    }
}
