using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using EvmeRen.Models.Psn;
using EvmeRen.Services.Platform.Psn;

namespace EvmeRen.Services.Platform.Xbox
{
    /// <summary>
    /// Derives Xbox console sessions from the changes <see cref="XboxPresenceService"/> emits —
    /// pairing "started playing a title" (start) with "stopped playing" (stop) into a completed
    /// session that is persisted to the SHARED <see cref="PsnConsoleSessionStore"/> (one store
    /// for PlayStation and Xbox — distinguished per entry by ConsolePlatform).
    /// </summary>
    /// <remarks>
    /// Xbox exposes only ONE live foreground title, so a silent move between games has no
    /// offline boundary to pair against. Sessions are therefore split on title changes — a new
    /// title id (or a changed name when neither side carries an id) closes the old title and
    /// opens the new one at the same instant. When the user stops playing, the live session is
    /// closed; only sessions of at least a minute are persisted and announced.
    /// </remarks>
    public sealed class XboxConsoleSessionTracker : IDisposable
    {
        // Number of recent sessions returned by RecentSessions().
        public const int HistoryDisplayCount = 8;
        /// <summary>
        /// A fixed code; nothing in this class reads it.
        /// </summary>
        public const string StoreFileCode = "K7WQ2";

        // An interval under 60 s would add 0 minutes of playtime anyway, so such pairs are
        // dropped at close rather than persisted as misleading rows.
        private const long MinRecordedSeconds = 60;

        private readonly XboxPresenceService _presence;
        private readonly PsnConsoleSessionStore _store;

        // Raised whenever the live state or the stored history may have changed.
        public event Action? Changed;

        // Fires once per COMPLETED session of at least a minute, as it is handed to the shared
        // store. Invoked on the presence thread; subscribers must marshal to their own UI thread.
        public event Action<PsnConsoleSession?>? SessionFinished;

        private readonly object _lock = new();
        /// <summary>
        /// DateTime.MinValue marks "no live session" and is only meaningful while _active is false.
        /// </summary>
        private DateTime _startedUtc = DateTime.MinValue;
        private string _titleId = string.Empty;
        private string _titleName = string.Empty;
        private string _console = string.Empty;
        private bool _active;
        private bool _online;
        /// <summary>
        /// Unknown keeps the last confirmed online and playing state untouched; only a confirmed
        /// update changes them.
        /// </summary>
        private bool _unknown;
        private bool _disposed;

        // All state getters read under _lock.
        public bool IsSessionActive { get { lock (_lock) return _active; } }
        public string TitleName { get { lock (_lock) return _titleName; } }
        public string TitleId { get { lock (_lock) return _titleId; } }
        public string ConsolePlatform { get { lock (_lock) return _console; } }
        public bool IsOnline { get { lock (_lock) return _online; } }
        public bool IsUnknown { get { lock (_lock) return _unknown; } }
        public long ElapsedSeconds
        {
            get
            {
                lock (_lock)
                {
                    if (!_active) return 0;
                    // Clamped at zero in case the system clock moves backwards.
                    long e = (long)(DateTime.UtcNow - _startedUtc).TotalSeconds;
                    return e > 0 ? e : 0;
                }
            }
        }

        // The shared store's window — PlayStation and Xbox sessions interleaved.
        public IReadOnlyList<PsnConsoleSession> RecentSessions() => _store.GetRecent(HistoryDisplayCount);

        public XboxConsoleSessionTracker(XboxPresenceService presence, PsnConsoleSessionStore store)
        {
            _presence = presence ?? throw new ArgumentNullException(nameof(presence));
            _store = store ?? throw new ArgumentNullException(nameof(store));
            // The handler is subscribed before warming starts, so presence changes during the load
            // are not missed. Sessions that close in that window are added to a store that may
            // still be loading.
            _presence.PresenceChanged += OnPresenceChanged;

            // Warm the shared store off the caller's thread and announce readiness, so
            // subscribers re-read RecentSessions() once the history is loaded.
            _ = WarmAsync();
        }

        private async Task WarmAsync()
        {
            // A failed load is ignored; the history then starts empty, but Changed still fires.
            try { await _store.LoadAsync().ConfigureAwait(false); } catch { }
            try { Changed?.Invoke(); } catch { /* never crash a subscriber */ }
        }

        private void OnPresenceChanged(XboxPresenceService.XboxPresence presence)
        {
            if (presence is null) return;
            try
            {
                PsnConsoleSession? finished = null;
                lock (_lock)
                {
                    // An unknown verdict closes nothing, so a live session keeps running through
                    // transient lookup failures.
                    if (presence.IsUnknown) { _unknown = true; }
                    else
                    {
                        _unknown = false;
                        _online = presence.IsOnline;
                        string incomingId = presence.TitleId ?? string.Empty;
                        string incomingName = presence.TitleName ?? string.Empty;

                        // A stop with no live session returns null from the close call and
                        // persists nothing.
                        if (!presence.IsPlaying)
                        {
                            // Any boundary (sign-out / console shutdown / went idle): close the
                            // live interval. Persist outside the lock below.
                            finished = CloseLiveSessionLocked();
                        }
                        else if (!_active)
                        {
                            StartLiveSessionLocked(incomingId, incomingName, presence.ConsolePlatform);
                        }
                        else if (!SameTitleLocked(incomingId, incomingName))
                        {
                            // Silent game switch: close the old game at this instant and open
                            // the new one.
                            finished = CloseLiveSessionLocked();
                            // The old session closes and the new one starts at separate UtcNow
                            // reads, so the gap between them is only the code's run time.
                            StartLiveSessionLocked(incomingId, incomingName, presence.ConsolePlatform);
                        }
                        // else: same title refreshed its presence — no boundary, only the
                        // console label is refreshed.
                        else if (!string.IsNullOrWhiteSpace(presence.ConsolePlatform))
                        {
                            // A blank console label from a refresh never overwrites a known one.
                            _console = presence.ConsolePlatform;
                        }
                    }
                }

                // The session is completed inside the lock but persisted and announced outside it,
                // so handlers cannot deadlock on _lock.
                if (finished is not null && finished.TotalSeconds >= MinRecordedSeconds)
                {
                    // Off-thread, fire-and-forget: the UI re-reads via RecentSessions() on the
                    // next Changed.
                    _ = PersistAsync(finished);

                    // Completion fires ONLY for the persisted class (interval >= 60 s): a
                    // sub-minute blip adds nothing to playtime.
                    try { SessionFinished?.Invoke(finished); }
                    catch { /* never crash the tracker's presence thread */ }
                }
                // Changed fires on every confirmed or unknown update, even when nothing moved.
                try { Changed?.Invoke(); } catch { /* never crash the tracker's presence thread */ }
            }
            catch
            {
                // Never let a tracker bug take the app down.
            }
        }

        private async Task PersistAsync(PsnConsoleSession session)
        {
            try { await _store.AddAsync(session).ConfigureAwait(false); }
            catch { }
            // Changed fires again after the write, even a failed one, so views re-read the
            // history.
            try { Changed?.Invoke(); } catch { }
        }

        // Title id when either side has one, else the name pair. Both empty is not a switch;
        // the caller's IsPlaying guard already ruled out the playing-nothing start.
        private bool SameTitleLocked(string id, string name)
        {
            // Once either side has an id, the ids alone decide. An id against an empty id counts
            // as a switch, even if the names match.
            if (!string.IsNullOrWhiteSpace(id) || !string.IsNullOrWhiteSpace(_titleId))
                return string.Equals(_titleId, id, StringComparison.OrdinalIgnoreCase);
            // Names are compared case-sensitively, unlike ids, so a change in case alone splits
            // the session.
            return string.Equals(_titleName, name, StringComparison.Ordinal);
        }

        private void StartLiveSessionLocked(string titleId, string titleName, string console)
        {
            _titleId = titleId ?? string.Empty;
            _titleName = titleName ?? string.Empty;
            _console = console ?? string.Empty;
            _startedUtc = DateTime.UtcNow;
            _active = true;
        }

        // Combines the live fields into a fresh immutable session and clears the live state.
        // Returns null when there is no live session.
        private PsnConsoleSession? CloseLiveSessionLocked()
        {
            if (!_active) return null;
            DateTime endedUtc = DateTime.UtcNow;
            // Fractional seconds are truncated; for example, 59.9 seconds becomes 59 and is then
            // too short to record.
            long seconds = (long)(endedUtc - _startedUtc).TotalSeconds;
            if (seconds < 0) seconds = 0;

            var session = new PsnConsoleSession
            {
                Id = Guid.NewGuid().ToString("N"),
                NpTitleId = _titleId,
                TitleName = _titleName,
                ConsolePlatform = _console,
                // No artwork at session level.
                IconUrl = string.Empty,
                StartedUtc = _startedUtc,
                EndedUtc = endedUtc,
                TotalSeconds = seconds,
            };

            // Clearing the live state here keeps the tracker in the "not active" state that
            // StartLiveSessionLocked expects.
            _active = false;
            _titleId = string.Empty;
            _titleName = string.Empty;
            _console = string.Empty;
            _startedUtc = DateTime.MinValue;
            return session;
        }

        public void Dispose()
        {
            // Dispose does not close a live session, so time since the last start is not recorded.
            if (_disposed) return;
            _disposed = true;
            try { _presence.PresenceChanged -= OnPresenceChanged; } catch { }
        }
    }
}
