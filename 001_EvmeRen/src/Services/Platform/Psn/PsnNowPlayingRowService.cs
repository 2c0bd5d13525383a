using System.Collections.Specialized;
using System.Windows;

namespace EvmeRen.Services.Platform.Psn
{
    // When PSN presence reports a title being played, the matching PSN
    // library row is marked IsConsolePlaying=true; it is cleared when Sony
    // reports nothing playing.
    public sealed class PsnNowPlayingRowService : IDisposable
    {
        private readonly PsnPresenceService _presence;
        private readonly Func<IReadOnlyList<EvmeRen.Models.GameData>> _gamesAccessor;
        private readonly Action<Action> _toUi;

        private EvmeRen.Models.GameData _marked;
        private bool _liveActive;
        private string _liveTitleId = string.Empty;
        private string _liveTitleName = string.Empty;
        private System.Collections.Specialized.INotifyCollectionChanged _watchedCollection;
        private bool _disposed;

        public PsnNowPlayingRowService(
            PsnPresenceService presence,
            Func<IReadOnlyList<EvmeRen.Models.GameData>> gamesAccessor,
            Action<Action> toUi)
        {
            _presence = presence ?? throw new ArgumentNullException(nameof(presence));
            _gamesAccessor = gamesAccessor ?? throw new ArgumentNullException(nameof(gamesAccessor));
            _toUi = toUi ?? throw new ArgumentNullException(nameof(toUi));

            _presence.PresenceChanged += OnPresenceChanged;
        }

        /// <summary>
        /// Runs on the presence polling thread. It only updates the live fields; all row changes
        /// are marshalled to the UI thread through _toUi.
        /// </summary>
        private void OnPresenceChanged(PsnPresenceService.PsnPresence presence)
        {
            if (presence == null || _disposed) return;
            try
            {
                // An unknown presence leaves any existing mark in place instead of clearing it.
                if (presence.IsUnknown) return; // endpoint unreadable — no claim either way
                if (!presence.IsPlaying)
                {
                    _liveActive = false;
                    _liveTitleId = string.Empty;
                    _liveTitleName = string.Empty;
                    _toUi(ClearOnUi);
                    return;
                }

                _liveTitleId = presence.NpTitleId ?? string.Empty;
                _liveTitleName = presence.TitleName ?? string.Empty;
                _liveActive = true;
                _toUi(ApplyOnUi);
            }
            catch { /* presence must never kill the service */ }
        }

        private void ApplyOnUi()
        {
            try
            {
                EnsureWatchingLibrary();
                // ApplyOnUi reads the live fields when it runs, not when it was queued, so a clear
                // that arrives in between wins.
                if (!_liveActive) return; // a later event may have cleared it first
                var target = FindRow(_liveTitleId, _liveTitleName);
                // A null target when nothing is marked also returns here. If a mark exists and no
                // row matches, the old mark is removed.
                if (ReferenceEquals(target, _marked)) return; // unchanged

                if (_marked != null) _marked.IsConsolePlaying = false;
                _marked = target;
                if (_marked != null) _marked.IsConsolePlaying = true;
            }
            catch { }
        }

        private void ClearOnUi()
        {
            try
            {
                if (_marked == null) return;
                _marked.IsConsolePlaying = false;
                _marked = null;
            }
            catch { }
        }

        // Presence may resolve before the library has loaded; if no row
        // matched at that moment, the next collection change picks the
        // claim up. Watched once, detached on dispose.
        private void EnsureWatchingLibrary()
        {
            if (_watchedCollection != null) return;
            try
            {
                if (_gamesAccessor() is System.Collections.Specialized.INotifyCollectionChanged source)
                {
                    _watchedCollection = source;
                    source.CollectionChanged += OnLibraryChanged;
                }
            }
            catch { /* no watch; the next presence event retries the mark */ }
        }

        private void OnLibraryChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Reacts only while a claim is live and unmatched. Once a row is marked, later
            // collection changes do not re-match it.
            if (_disposed || !_liveActive || _marked != null) return;
            try { ApplyOnUi(); } catch { /* never surface from library events */ }
        }

        // Only PSN rows are marked.
        private EvmeRen.Models.GameData FindRow(string npTitleId, string titleName)
        {
            var games = _gamesAccessor();
            if (games == null || games.Count == 0) return null;
            var psnRows = games
                .Where(g => g != null && IsPsnRow(g))
                .ToList();
            if (psnRows.Count == 0) return null;

            // AppId carries the NP title id for PSN library rows, so equality
            // is the authority when the endpoint supplied one.
            if (!string.IsNullOrWhiteSpace(npTitleId))
            {
                // Trimmed, case-insensitive equality is used, so an id differing only in case or
                // surrounding spaces still matches.
                var byId = psnRows.FirstOrDefault(g =>
                    !string.IsNullOrWhiteSpace(g.AppId) &&
                    string.Equals(g.AppId.Trim(), npTitleId.Trim(), StringComparison.OrdinalIgnoreCase));
                if (byId != null) return byId;
            }

            // Name is the backstop — exact normalized match first.
            var wanted = Normalize(titleName);
            if (wanted.Length == 0) return null;
            // Normalize keeps any Unicode letter or digit, unlike PsnLookupName.ForCompare, which
            // keeps only ASCII. The first matching row in library order wins.
            var exact = psnRows.FirstOrDefault(g => Normalize(g.Name) == wanted);
            if (exact != null) return exact;

            // Then a prefix match in either direction (one name carrying a
            // subtitle the other lacks), with both names at least 4 characters.
            return psnRows.FirstOrDefault(g =>
            {
                var row = Normalize(g.Name);
                if (row.Length < 4 || wanted.Length < 4) return false;
                // Example: "Gran Turismo 7" normalizes to "granturismo7". A row named "Gran
                // Turismo" ("granturismo") matches it as a prefix in the other direction.
                return row.StartsWith(wanted, StringComparison.Ordinal) || wanted.StartsWith(row, StringComparison.Ordinal);
            });
        }

        private static bool IsPsnRow(EvmeRen.Models.GameData g)
        {
            try { return string.Equals(g.Platform?.Trim(), "PSN", StringComparison.OrdinalIgnoreCase); }
            catch { return false; }
        }

        private static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var chars = new char[value.Length];
            int n = 0;
            foreach (char c in value)
                if (char.IsLetterOrDigit(c)) chars[n++] = char.ToLowerInvariant(c);
            return new string(chars, 0, n);
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _presence.PresenceChanged -= OnPresenceChanged; } catch { }
            try
            {
                if (_watchedCollection != null)
                {
                    _watchedCollection.CollectionChanged -= OnLibraryChanged;
                    _watchedCollection = null;
                }
            }
            catch { }
            // The clear is queued to the UI thread. ClearOnUi does not check _disposed, so the
            // mark is still removed after disposal.
            try { _toUi(ClearOnUi); } catch { }
        }
    }
}
