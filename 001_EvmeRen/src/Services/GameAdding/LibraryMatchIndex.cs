using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using EvmeRen.Helpers;
using EvmeRen.Models;

namespace EvmeRen.Services.GameAdding
{
    /// <summary>
    /// Identity index over a library collection. An index is built only for a
    /// collection that raises change notifications. An append at the end is
    /// indexed in place; any other collection change marks the index dirty and
    /// it is rebuilt on its next use. Identity changes on a tracked row reach the
    /// index through <see cref="NotifyIdentityChanged"/>, which marks just that
    /// row for re-indexing. The index returns what the per-item scan in
    /// <see cref="LibraryDuplicateIndex"/> would: the platform (and console
    /// edition) bucket comes first, and the earliest matching row in library
    /// order wins across the app id, Epic pair, name, loose name and
    /// install-folder keys; only when all of those are empty may the
    /// folder+not-installed set answer. A failed lookup returns usable=false so
    /// callers run the scan unchanged.
    /// </summary>
    public sealed class LibraryMatchIndex
    {
        /// <summary>
        /// Separates the parts of a composite key, so that for example a platform plus a name
        /// cannot run into a different platform plus another name.
        /// </summary>
        private const string KeySeparator = "\u0001";
        /// <summary>
        /// Rows whose platform equals this value, compared case-insensitively, count as locally
        /// added for the cross-locality sets.
        /// </summary>
        private const string LocalPlatformToken = "EvmeRen";

        // One index per collection object; the ConditionalWeakTable lets the index go away together
        // with its collection.
        private static readonly ConditionalWeakTable<object, LibraryMatchIndex> _byCollection
            = new ConditionalWeakTable<object, LibraryMatchIndex>();

        private readonly object _lock = new object();
        private readonly IEnumerable<GameData> _library; // the object we subscribed to
        private readonly List<GameData> _rows = new List<GameData>();

        /// <summary>
        /// Records the keys each row was indexed under, so the row can be removed from exactly
        /// those lists after its fields change.
        /// </summary>
        private sealed class RowKeys
        {
            /// <summary>
            /// Position of the row in the library; every bucket stores ordinals, and the lowest
            /// ordinal is the earliest row.
            /// </summary>
            public int Ordinal;
            public bool NoAppId;
            public string AppIdKey;      // bucket+appid, lowercased              (null if none)
            public string EpicKey;       // bucket+ns/cid pair, both lowercased   (null if not both)
            public string ExactNameKey;  // bucket+normalized name                (null if none)
            public string LooseKey;      // bucket+loose name                     (null if none)
            public string FolderKey;     // bucket+install folder (NoAppId rows only)  (null if none)
            public string NotInstalledFolderKey; // bucket+install folder, any row whose status is not INSTALLED
            // Cross-locality (local-vs-store) snapshot, captured at index time so the
            // RemoveKeysLocked path can drop the row from whichever set it joined without
            // re-reading the (now possibly mutated) row. Null LocalityNormKey means the row
            // has no usable name and was never indexed for cross-locality.
            public string LocalityNormKey; // raw NormalizeGameName bucket, e.g. "complete collection"
            /// <summary>
            /// Decides which cross-locality set the row was added to, so removal goes to the same
            /// set.
            /// </summary>
            public bool IsLocalRow;        // true = Platform == "EvmeRen"
        }

        /// <summary>
        /// Keyed by reference, so two rows that are equal by value still get separate entries.
        /// </summary>
        private readonly Dictionary<GameData, RowKeys> _rowKeys = new Dictionary<GameData, RowKeys>(ReferenceComparer.Instance);
        private readonly HashSet<GameData> _dirtyRows = new HashSet<GameData>(ReferenceComparer.Instance);
        private readonly Dictionary<string, List<int>> _byAppId = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<int>> _byEpic = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<int>> _byExactName = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<int>> _byExactNameNoAppId = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<int>> _byLoose = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<int>> _byLooseNoAppId = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<int>> _byFolderNoAppId = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<int>> _byFolderNotInstalled = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        // Cross-locality index: rows keyed by the exact normalized name, partitioned by whether they
        // are locally-added (Platform == "EvmeRen") or real-store.
        private readonly Dictionary<string, List<int>> _localByNorm = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        private readonly Dictionary<string, List<int>> _storeByNorm = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        /// <summary>
        /// Starts dirty, so the first lookup builds the whole index.
        /// </summary>
        private bool _dirty = true;

        private LibraryMatchIndex(IEnumerable<GameData> library) => _library = library;

        // Exact-collection identity: the ConditionalWeakTable keys on the collection object, so each
        // collection gets its own index, created on first use.
        public static LibraryMatchIndex? For(IEnumerable<GameData>? library)
        {
            // A collection that raises no change events can't be kept current, so callers fall
            // back to the scan.
            if (library is not System.Collections.Specialized.INotifyCollectionChanged) return null; // only track collections that announce changes
            try
            {
                if (_byCollection.TryGetValue(library, out var existing)) return existing;
                var created = new LibraryMatchIndex(library);
                // GetValue handles a race: when two threads build an index for the same
                // collection, only the published one is kept and the other is thrown away.
                var kept = _byCollection.GetValue(library, _ => created);
                // Attaching the losing instance would leave an extra event handler and a stale
                // registry entry behind.
                if (ReferenceEquals(kept, created)) created.Attach();  // attach only the one we published
                return kept;
            }
            catch { return null; }
        }

        // ---- dirty-marking registry + tiny entry point ----
        // Live indexes are held by weak reference so they can be collected without manual unregistration.
        private static readonly List<WeakReference<LibraryMatchIndex>> _live = new List<WeakReference<LibraryMatchIndex>>();
        private static readonly object _registryLock = new object();
        /// <summary>
        /// Volatile copy of the count, so NotifyIdentityChanged can skip the lock when no index is
        /// live.
        /// </summary>
        private static volatile int _liveCount;

        private void Attach()
        {
            try
            {
                if (_library is INotifyCollectionChanged inpc) inpc.CollectionChanged += OnCollectionChanged;
                lock (_registryLock) { _live.Add(new WeakReference<LibraryMatchIndex>(this)); _liveCount = _live.Count; }
            }
            catch { /* the index just won't live-track; it stays usable */ }
        }

        private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            lock (_lock)
            {
                // Only an append exactly at the current end on a clean index keeps the ordinals
                // valid. For example, with 10 rows an Add at index 10 is indexed in place, while
                // an insert at index 3 would shift later ordinals and forces a rebuild.
                if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null
                    && e.NewStartingIndex == _rows.Count && !_dirty)
                {
                    foreach (var o in e.NewItems)
                    {
                        // A non-GameData item breaks the link between ordinal and position, so the
                        // whole index is rebuilt.
                        if (o is GameData g) AddRowLocked(g);
                        else { _dirty = true; break; }
                    }
                    return;
                }
                _dirty = true; // replace/move/remove/reset/unexpected shape: rebuild on next use
            }
        }

        /// <summary>
        /// Marks the given row dirty in every live index that holds it; the next lookup removes it from
        /// the buckets it joined and re-indexes it. Cost when no index is live: one comparison per call.
        /// </summary>
        public static void NotifyIdentityChanged(GameData? row)
        {
            if (row is null || _liveCount == 0) return;
            try
            {
                lock (_registryLock)
                {
                    // Iterates in reverse so RemoveAt can prune collected indexes without skipping
                    // entries.
                    for (int i = _live.Count - 1; i >= 0; i--)
                    {
                        // MarkRowDirty takes the index's own lock while the registry lock is held,
                        // so the lock order is always registry first, then index.
                        if (_live[i].TryGetTarget(out var idx)) idx.MarkRowDirty(row);
                        else _live.RemoveAt(i);
                    }
                    _liveCount = _live.Count;
                }
            }
            catch { /* cache maintenance only */ }
        }

        /// <summary>No-op for a dirty collection (the next lookup rebuilds); otherwise marks one exact row dirty.</summary>
        private void MarkRowDirty(GameData row)
        {
            lock (_lock)
            {
                // A full rebuild is already pending and will re-read every row.
                if (_dirty) return;
                if (_rowKeys.ContainsKey(row)) _dirtyRows.Add(row); // an unknown row can't be a library member
            }
        }

        /// <summary>
        /// Returns the row the scan in <c>LibraryDuplicateIndex.FindSameGame</c> would return, or null,
        /// with usable=true when the lookup succeeded. usable=false means "run the scan".
        /// </summary>
        public GameData? Find(string plat, string aid, string ens, string ecid, string nm, string looseName, string np, string? edition, out bool usable)
        {
            usable = false;
            try
            {
                lock (_lock)
                {
                    // Applies pending rebuilds and row refreshes before any key is read, under the
                    // same lock.
                    EnsureFreshLocked();
                    var bucket = Bucket(plat, edition);
                    bool hasAppId = aid.Length > 0;
                    int best = int.MaxValue;
                    // The candidate's app id is lowercased here because the stored keys were
                    // lowercased.
                    if (hasAppId) Consider(_byAppId, bucket + aid.ToLowerInvariant(), ref best);
                    if (ens.Length > 0 && ecid.Length > 0) Consider(_byEpic, bucket + ens.ToLowerInvariant() + "\u0001" + ecid.ToLowerInvariant(), ref best);
                    // A candidate with an app id consults only the NoAppId maps, matching the scan
                    // rule that a name match needs one side to lack an app id.
                    if (nm.Length > 0) Consider(hasAppId ? _byExactNameNoAppId : _byExactName, bucket + nm, ref best);
                    if (looseName.Length > 0) Consider(hasAppId ? _byLooseNoAppId : _byLoose, bucket + looseName, ref best);
                    // install-folder fallback: only for a candidate without an app id, and only against
                    // library rows without one
                    if (np.Length > 0 && !hasAppId) Consider(_byFolderNoAppId, bucket + np, ref best);
                    // The smallest ordinal across all keys is the row the scan's first loop would
                    // reach first.
                    if (best != int.MaxValue) { usable = true; return _rows[best]; }
                    // the scan's FOLDER, NOT-INSTALLED pass runs only after its entire first loop came back null
                    if (np.Length > 0 && !hasAppId)
                    {
                        Consider(_byFolderNotInstalled, bucket + np, ref best);
                        if (best != int.MaxValue) { usable = true; return _rows[best]; }
                    }
                    // Every key was checked with no hit, so null is a final answer and the scan
                    // must not run.
                    usable = true;
                    return null;
                }
            }
            catch { usable = false; return null; }
        }

        // Bucket = exact platform (case-insensitive, as the scan compares) + edition name key, so a Wii
        // export never even considers a Wii U row and vice versa. Non-console editions add nothing.
        private static string Bucket(string platform, string? edition)
        {
            var plat = (platform ?? string.Empty).Trim();
            // Platform is lowercased to match the case-insensitive comparison in the scan. The
            // edition suffix keeps different consoles on one platform in separate buckets.
            return plat.ToLowerInvariant() + "\u0001" + ConsoleEditionGuard.NameKeySuffix(plat, edition) + "\u0001";
        }

        /// <summary>
        /// Given the already-computed normalized name of a row the caller is about to add, returns the
        /// first row in the OPPOSITE locality (locals vs real-store) whose name normalizes to the exact
        /// same key, or null. Title-only: no AppId / Epic / folder rule.
        ///
        /// usable=false → fall back to a scan.
        /// </summary>
        public GameData? FindCrossLocalityMatch(string incomingNorm, bool incomingIsLocal, out bool usable)
        {
            usable = false;
            try
            {
                // An empty title can't match anything; it counts as a final null rather than a
                // reason to scan.
                if (string.IsNullOrEmpty(incomingNorm)) { usable = true; return null; }
                lock (_lock)
                {
                    EnsureFreshLocked();
                    // Looks in the opposite locality only: a local candidate is compared with
                    // store rows, and a store candidate with local rows.
                    var bucket = incomingIsLocal ? _storeByNorm : _localByNorm;
                    int best = int.MaxValue;
                    Consider(bucket, incomingNorm, ref best);
                    usable = true;
                    return best == int.MaxValue ? null : _rows[best];
                }
            }
            catch { usable = false; return null; }
        }

        // best = smallest ordinal across every alternative key a candidate could match through,
        // which is exactly the library-order policy of the scan
        private static void Consider(Dictionary<string, List<int>> map, string key, ref int best)
        {
            if (!map.TryGetValue(key, out var ords)) return;
            // Lists are not sorted once rows are removed and re-added, so the whole list is
            // scanned for the minimum.
            for (int i = 0; i < ords.Count; i++) if (ords[i] < best) best = ords[i];
        }

        private void EnsureFreshLocked()
        {
            if (_dirty) { RebuildLocked(); return; }
            if (_dirtyRows.Count == 0) return;
            // The set is copied first because re-indexing may run code that marks rows dirty
            // again.
            var dirty = new GameData[_dirtyRows.Count];
            _dirtyRows.CopyTo(dirty);
            _dirtyRows.Clear();
            foreach (var g in dirty)
            {
                if (g is null) continue;
                if (!_rowKeys.TryGetValue(g, out var k)) continue;
                RemoveKeysLocked(k);
                // The row keeps its ordinal. Only a change to its fields is handled here; a change
                // in its position goes through OnCollectionChanged and marks the whole index
                // dirty.
                _rowKeys[g] = IndexRowLocked(g, k.Ordinal);
            }
        }

        private void RebuildLocked()
        {
            _rows.Clear();
            _rowKeys.Clear();
            _dirtyRows.Clear();
            _byAppId.Clear(); _byEpic.Clear(); _byExactName.Clear(); _byExactNameNoAppId.Clear();
            _byLoose.Clear(); _byLooseNoAppId.Clear(); _byFolderNoAppId.Clear(); _byFolderNotInstalled.Clear();
            _localByNorm.Clear(); _storeByNorm.Clear();
            foreach (var row in _library)
            {
                // A null row still takes an ordinal, so later ordinals keep matching their
                // positions in the collection.
                if (row is null) { _rows.Add(null!); continue; }
                AddRowLocked(row);
            }
            _dirty = false;
        }

        private void AddRowLocked(GameData g)
        {
            int ordinal = _rows.Count;
            _rows.Add(g);
            if (g is null) return;
            _rowKeys[g] = IndexRowLocked(g, ordinal);
        }

        private RowKeys IndexRowLocked(GameData g, int ordinal)
        {
            var k = new RowKeys { Ordinal = ordinal };
            var p = (g.Platform ?? string.Empty).Trim();
            // A row with an empty platform gets no keys, but its ordinal stays reserved.
            if (p.Length == 0) return k; // "" never matched and its candidates were skipped by the scan
            var bucket = Bucket(p, g.EffectivePlatformEdition);
            var aid = (g.AppId ?? string.Empty).Trim();
            // NoAppId tests the untrimmed value with IsNullOrWhiteSpace, as the scan does, so the
            // two treat whitespace-only ids the same.
            bool noAppId = string.IsNullOrWhiteSpace(g.AppId);
            k.NoAppId = noAppId;
            if (aid.Length > 0) { k.AppIdKey = bucket + aid.ToLowerInvariant(); Put(_byAppId, k.AppIdKey, ordinal); }
            var ens = (g.EpicNamespace ?? string.Empty).Trim();
            var ecid = (g.EpicCatalogItemId ?? string.Empty).Trim();
            if (ens.Length > 0 && ecid.Length > 0) { k.EpicKey = bucket + ens.ToLowerInvariant() + "\u0001" + ecid.ToLowerInvariant(); Put(_byEpic, k.EpicKey, ordinal); }
            var nm = string.IsNullOrWhiteSpace(g.Name) ? string.Empty : GOGGameAdder.NormalizeGameName(g.Name);
            if (nm.Length > 0)
            {
                k.ExactNameKey = bucket + nm;
                Put(_byExactName, k.ExactNameKey, ordinal);
                if (noAppId) Put(_byExactNameNoAppId, k.ExactNameKey, ordinal);
                // Cross-locality bucket is keyed off the RAW normalized name (no platform prefix), and the
                // platform decides which set the row joins. Any row with a non-empty normalized name is
                // indexed regardless of its app id — the cross-locality contract is a pure title match.
                k.LocalityNormKey = nm;
                k.IsLocalRow = string.Equals(p, LocalPlatformToken, StringComparison.OrdinalIgnoreCase);
                Put(k.IsLocalRow ? _localByNorm : _storeByNorm, nm, ordinal);
            }
            var loose = GameMatchKey.Loose(g.Name);
            if (loose.Length > 0)
            {
                k.LooseKey = bucket + loose;
                Put(_byLoose, k.LooseKey, ordinal);
                if (noAppId) Put(_byLooseNoAppId, k.LooseKey, ordinal);
            }
            var np = InstallFolderKey.For(g.Path);
            if (np.Length > 0)
            {
                // Folder matching against a row with an app id is left to the not-installed set,
                // which is only consulted after every other key misses.
                if (noAppId) { k.FolderKey = bucket + np; Put(_byFolderNoAppId, k.FolderKey, ordinal); }
                if (!string.Equals((g.Status ?? string.Empty).Trim(), "INSTALLED", StringComparison.OrdinalIgnoreCase))
                {
                    k.NotInstalledFolderKey = bucket + np; Put(_byFolderNotInstalled, k.NotInstalledFolderKey, ordinal);
                }
            }
            return k;
        }

        private void RemoveKeysLocked(RowKeys k)
        {
            if (k.AppIdKey is not null) Drop(_byAppId, k.AppIdKey, k.Ordinal);
            if (k.EpicKey is not null) Drop(_byEpic, k.EpicKey, k.Ordinal);
            if (k.ExactNameKey is not null)
            {
                Drop(_byExactName, k.ExactNameKey, k.Ordinal);
                if (k.NoAppId) Drop(_byExactNameNoAppId, k.ExactNameKey, k.Ordinal);
            }
            if (k.LooseKey is not null)
            {
                Drop(_byLoose, k.LooseKey, k.Ordinal);
                if (k.NoAppId) Drop(_byLooseNoAppId, k.LooseKey, k.Ordinal);
            }
            if (k.FolderKey is not null) Drop(_byFolderNoAppId, k.FolderKey, k.Ordinal);
            if (k.NotInstalledFolderKey is not null) Drop(_byFolderNotInstalled, k.NotInstalledFolderKey, k.Ordinal);
            // Uses the locality recorded when the row was indexed, because Platform may have
            // changed since then.
            if (k.LocalityNormKey is not null) Drop(k.IsLocalRow ? _localByNorm : _storeByNorm, k.LocalityNormKey, k.Ordinal);
        }

        private static void Put(Dictionary<string, List<int>> map, string key, int ordinal)
        {
            if (!map.TryGetValue(key, out var list)) { list = new List<int>(1); map[key] = list; }
            list.Add(ordinal);
        }

        private static void Drop(Dictionary<string, List<int>> map, string key, int ordinal)
        {
            if (!map.TryGetValue(key, out var list)) return;
            // Removes one occurrence of the ordinal. A row indexed twice under the same key would
            // leave one behind.
            list.Remove(ordinal);
            if (list.Count == 0) map.Remove(key);
        }

        // Reference identity, used by the dirty-row tracking and the per-row key bookkeeping.
        private sealed class ReferenceComparer : IEqualityComparer<GameData>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(GameData? a, GameData? b) => ReferenceEquals(a, b);
            public int GetHashCode(GameData obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }
}
