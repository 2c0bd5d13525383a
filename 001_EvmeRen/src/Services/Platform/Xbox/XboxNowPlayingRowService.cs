using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using EvmeRen.Models;

namespace EvmeRen.Services.Platform.Xbox
{
    /// <summary>
    /// Drives the library tile highlight from Xbox presence — the library's "Now Playing"
    /// row follows whatever title is being played on the console.
    /// </summary>
    public sealed class XboxNowPlayingRowService : IDisposable
    {
        private readonly XboxPresenceService _presence;
        // Returns the library rows currently shown; called on every resolve.
        private readonly Func<IReadOnlyList<GameData>> _gamesAccessor;
        // The highlight property is a UI-bound GameData property — every write must land on
        // the UI thread.
        private readonly Action<Action> _toUi;

        /// <summary>
        /// Only touched on the UI thread via _toUi, so it needs no lock.
        /// </summary>
        private GameData? _marked;          // the row we last highlighted (so we can un-highlight it)
        private bool _liveActive;           // true once presence has said "a title is being played"
        private string _liveTitleId = string.Empty;
        private string _liveTitleName = string.Empty;

        // The library's collection, watched for the rest of our lifetime so a row that shows
        // up later can still pick up the highlight while a title is being played.
        private INotifyCollectionChanged? _watchedCollection;
        private bool _disposed;

        public XboxNowPlayingRowService(XboxPresenceService presence,
            Func<IReadOnlyList<GameData>> gamesAccessor, Action<Action> toUi)
        {
            _presence = presence ?? throw new ArgumentNullException(nameof(presence));
            _gamesAccessor = gamesAccessor ?? throw new ArgumentNullException(nameof(gamesAccessor));
            _toUi = toUi ?? throw new ArgumentNullException(nameof(toUi));
            _presence.PresenceChanged += OnPresenceChanged;
        }

        private void OnPresenceChanged(XboxPresenceService.XboxPresence presence)
        {
            if (presence is null || _disposed) return;
            try
            {
                // An unknown verdict keeps the last known highlight; only a CONFIRMED
                // transition changes it.
                if (presence.IsUnknown) return;
                // The live fields are written on the presence thread but read on the UI thread;
                // the delegate queued through _toUi runs after these writes.
                if (!presence.IsPlaying) { _liveActive = false; _liveTitleId = string.Empty; _liveTitleName = string.Empty; _toUi(ClearOnUi); return; }

                _liveTitleId = presence.TitleId ?? string.Empty;
                _liveTitleName = presence.TitleName ?? string.Empty;
                _liveActive = true;
                // Each update queues a fresh resolve. A resolve uses the latest live fields, not
                // the ones current when it was queued.
                _toUi(ApplyOnUi);
            }
            catch
            {
                // Never let a highlight bug take the app down.
            }
        }

        private void ApplyOnUi()
        {
            try
            {
                EnsureWatchingLibrary();
                // A stop that arrives after this was queued leaves _liveActive false, so a stale
                // apply does nothing.
                if (!_liveActive) return;
                var target = FindRow(_liveTitleId, _liveTitleName);
                // Re-resolve on every presence change, not just on title change, so a row that
                // appears later is picked up.
                if (ReferenceEquals(target, _marked)) return;

                if (_marked is not null) _marked.IsXboxConsolePlaying = false;
                _marked = target;
                if (_marked is not null) _marked.IsXboxConsolePlaying = true;
            }
            catch
            {
            }
        }

        private void ClearOnUi()
        {
            try
            {
                if (_marked is not null) { _marked.IsXboxConsolePlaying = false; _marked = null; }
            }
            catch
            {
            }
        }

        // Hooks the library's collection (first highlight attempt) so later changes to it
        // re-resolve the highlighted row.
        private void EnsureWatchingLibrary()
        {
            // Watches only the first collection it sees; if the accessor later returns a different
            // collection, that one is not watched.
            if (_watchedCollection is not null) return;
            try
            {
                // A plain list without change notification is not watched, so a row added to it is
                // picked up only on the next presence change.
                if (_gamesAccessor() is INotifyCollectionChanged ncc)
                {
                    _watchedCollection = ncc;
                    ncc.CollectionChanged += OnLibraryChanged;
                }
            }
            catch
            {
                // Best-effort — without the watcher the highlight only moves on presence changes.
            }
        }

        private void OnLibraryChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Only resolve while a title is being played and no row is highlighted yet — a row
            // that arrives with a later change picks up the highlight.
            if (_disposed || !_liveActive || _marked is not null) return;
            try { ApplyOnUi(); } catch { }
        }

        private GameData? FindRow(string? titleId, string? titleName)
        {
            var games = _gamesAccessor();
            if (games is null || games.Count == 0) return null;

            // A row that is already running locally yields — its own running state is the
            // more informative signal.
            var xbox = games.Where(g => g is not null && IsXboxRow(g) && !g.IsRunning).ToList();
            if (xbox.Count == 0) return null;

            if (!string.IsNullOrWhiteSpace(titleId))
            {
                var byId = xbox.FirstOrDefault(g => !string.IsNullOrWhiteSpace(g.AppId) &&
                    string.Equals(g.AppId.Trim(), titleId.Trim(), StringComparison.OrdinalIgnoreCase));
                if (byId is not null) return byId;
            }

            string wanted = Normalize(titleName);
            // A title id with no matching row falls through to name matching; an empty name then
            // gives no match.
            if (wanted.Length == 0) return null;

            var exact = xbox.FirstOrDefault(g => Normalize(g.Name) == wanted);
            if (exact is not null) return exact;
            return xbox.FirstOrDefault(g =>
            {
                var n = Normalize(g.Name);
                // Prefix matches need at least 4 normalized characters on both sides, so a short
                // name such as "go" cannot claim "gods". Otherwise "halo" would match "halo3" in
                // either direction, and the first such row wins.
                if (n.Length < 4 || wanted.Length < 4) return false;
                return n.StartsWith(wanted, StringComparison.Ordinal) ||
                       wanted.StartsWith(n, StringComparison.Ordinal);
            });
        }

        private static bool IsXboxRow(GameData g)
        {
            try
            {
                // EXACT and case-insensitive — a Contains match would also claim rows such as
                // 'XboxY'/'MyXbox'.
                return string.Equals(g.Platform?.Trim(), "Xbox", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // Punctuation/space-insensitive matcher, so "Halo: The Master Chief Collection" still
        // matches a library row without the colon.
        private static string Normalize(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            return sb.ToString();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            try { _presence.PresenceChanged -= OnPresenceChanged; } catch { }
            try
            {
                if (_watchedCollection is not null)
                {
                    _watchedCollection.CollectionChanged -= OnLibraryChanged;
                    _watchedCollection = null;
                }
            }
            catch { }
            // The clear is queued through _toUi, so it can run after _disposed is set; ClearOnUi
            // does not check _disposed.
            try { _toUi(ClearOnUi); } catch { }
        }
    }
}
