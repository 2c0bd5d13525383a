/*
 * Keeps the user's library of saved crosshairs and which one is active, backed by the JSON and
 * active id stored in CrosshairPreferences. Every public member first calls EnsureLoaded, which
 * reads the stored library once, falls back to a five-entry seed set when nothing usable is
 * stored, and repairs a stale active id. Each successful edit changes the in-memory list under one
 * lock and then calls Persist, which writes the whole list plus the active id and raises Changed.
 * Edits that are rejected return early and neither persist nor raise Changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using EvmeRen.Helpers;
using EvmeRen.Models.Crosshair;

namespace EvmeRen.Services.Crosshair
{
    public sealed class CrosshairLibraryService
    {
        /// <summary>
        /// Guards _items, _activeId and _loaded; Persist serializes under it too.
        /// </summary>
        private readonly object _lock = new();
        private List<SavedCrosshair> _items = new();
        private string _activeId = string.Empty;
        private bool _loaded;

        public event Action Changed;

        /// <summary>
        /// Returns a new list, so callers can enumerate without holding the lock, but the
        /// SavedCrosshair objects in it are the same instances the service edits.
        /// </summary>
        public IReadOnlyList<SavedCrosshair> All { get { EnsureLoaded(); lock (_lock) return _items.ToList(); } }

        /// <summary>
        /// Falls back to the first item when the active id matches nothing.
        /// </summary>
        public SavedCrosshair Active { get { EnsureLoaded(); lock (_lock) return _items.FirstOrDefault(i => string.Equals(i.Id, _activeId, StringComparison.Ordinal)) ?? _items.FirstOrDefault(); } }

        public SavedCrosshair Create(string name, CrosshairSpec spec)
        {
            EnsureLoaded();
            var entry = new SavedCrosshair
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = string.IsNullOrWhiteSpace(name) ? Tr("New Crosshair") : name.Trim(),
                Spec = spec ?? new CrosshairSpec(),
                CreatedUtc = DateTime.UtcNow,
                ModifiedUtc = DateTime.UtcNow
            };
            // The caller's spec object is stamped with the new entry's id and name, so spec and
            // entry share one identity.
            entry.Spec.Id = entry.Id;
            entry.Spec.Name = entry.Name;
            // A newly created crosshair always becomes the active one.
            lock (_lock) { _items.Add(entry); _activeId = entry.Id; }
            Persist();
            return entry;
        }

        public void Save(SavedCrosshair item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Id)) return;
            EnsureLoaded();
            lock (_lock)
            {
                var idx = _items.FindIndex(i => string.Equals(i.Id, item.Id, StringComparison.Ordinal));
                // Acts as an upsert keyed by Id: it replaces a matching entry or appends the item,
                // stamps ModifiedUtc on the caller's object, and leaves the active id unchanged.
                item.ModifiedUtc = DateTime.UtcNow;
                if (idx >= 0) _items[idx] = item; else _items.Add(item);
            }
            Persist();
        }

        public bool Rename(string id, string name)
        {
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name)) return false;
            EnsureLoaded();
            lock (_lock)
            {
                var item = _items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.Ordinal));
                if (item == null) return false;
                item.Name = name.Trim();
                // Keeps the spec's name in step with the entry name, as Create and Duplicate do.
                item.Spec.Name = item.Name;
                item.ModifiedUtc = DateTime.UtcNow;
            }
            Persist();
            return true;
        }

        public SavedCrosshair Duplicate(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            EnsureLoaded();
            SavedCrosshair copy;
            lock (_lock)
            {
                var src = _items.FirstOrDefault(i => string.Equals(i.Id, id, StringComparison.Ordinal));
                if (src == null) return null;
                // Uses a localized "{0} Copy" template, so "Dot" becomes "Dot Copy"; the spec is
                // cloned so later edits to the copy leave the source untouched.
                copy = new SavedCrosshair
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = string.Format(System.Globalization.CultureInfo.CurrentCulture, Tr("{0} Copy"), src.Name),
                    Spec = CloneSpec(src.Spec),
                    CreatedUtc = DateTime.UtcNow,
                    ModifiedUtc = DateTime.UtcNow
                };
                copy.Spec.Id = copy.Id;
                copy.Spec.Name = copy.Name;
                _items.Add(copy);
                _activeId = copy.Id;
            }
            Persist();
            return copy;
        }

        public bool Delete(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            EnsureLoaded();
            lock (_lock)
            {
                // Deleting the last remaining item is refused, so the library stays non-empty and
                // Active keeps a value.
                if (_items.Count <= 1) return false;
                var idx = _items.FindIndex(i => string.Equals(i.Id, id, StringComparison.Ordinal));
                if (idx < 0) return false;
                var wasActive = string.Equals(_activeId, id, StringComparison.Ordinal);
                _items.RemoveAt(idx);
                if (wasActive)
                {
                    // Selects the entry that slid into the removed slot, or the new last entry.
                    // For example, deleting active C at index 2 from [A,B,C] gives min(2,1)=1, so
                    // B becomes active.
                    var next = Math.Min(idx, _items.Count - 1);
                    _activeId = _items[next].Id;
                }
            }
            Persist();
            return true;
        }

        public bool SetActive(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return false;
            EnsureLoaded();
            lock (_lock)
            {
                // An id that matches no entry is rejected rather than stored.
                if (_items.All(i => !string.Equals(i.Id, id, StringComparison.Ordinal))) return false;
                _activeId = id;
            }
            Persist();
            return true;
        }

        /// <summary>
        /// Copies the listed fields one by one into a fresh spec; a null input yields a default
        /// spec.
        /// </summary>
        public static CrosshairSpec CloneSpec(CrosshairSpec s)
        {
            if (s == null) s = new CrosshairSpec();
            return new CrosshairSpec
            {
                Id = s.Id, Name = s.Name, ReticleId = s.ReticleId,
                Thickness = s.Thickness, Length = s.Length, Gap = s.Gap,
                OutlineEnabled = s.OutlineEnabled, OutlineThickness = s.OutlineThickness,
                OutlineOpacity = s.OutlineOpacity, OutlineColorHex = s.OutlineColorHex,
                Opacity = s.Opacity, DotEnabled = s.DotEnabled, DotSize = s.DotSize,
                Rotation = s.Rotation, Scale = s.Scale,
                ColorMode = s.ColorMode, PrimaryColorHex = s.PrimaryColorHex,
                SecondaryColorHex = s.SecondaryColorHex, GradientAngle = s.GradientAngle,
                CycleSeconds = s.CycleSeconds
            };
        }

        private void EnsureLoaded()
        {
            lock (_lock)
            {
                if (_loaded) return;
                // The flag is set before the read, so a failed or corrupt load is not retried; the
                // library starts from seeds instead.
                _loaded = true;
                try
                {
                    var json = CrosshairPreferences.LibraryJson;
                    if (!string.IsNullOrWhiteSpace(json))
                        _items = JsonSerializer.Deserialize<List<SavedCrosshair>>(json) ?? new List<SavedCrosshair>();
                }
                catch { _items = new List<SavedCrosshair>(); }

                // Both a missing library and an unreadable one end up here with an empty list.
                if (_items.Count == 0) _items = BuildSeedSet();

                // A stored active id that no longer matches any entry falls back to the first
                // item.
                _activeId = CrosshairPreferences.ActiveId;
                if (_items.All(i => !string.Equals(i.Id, _activeId, StringComparison.Ordinal)))
                    _activeId = _items[0].Id;
            }
        }

        private static List<SavedCrosshair> BuildSeedSet()
        {
            // Each pair is a localized display name and a ReticleCatalog id; an id the catalog
            // does not know leaves that spec at its defaults.
            var seeds = new[]
            {
                (Tr("Classic Cross"), "classic_cross"),
                (Tr("Dot"), "precision_dot"),
                (Tr("Circle & Dot"), "ring_and_dot"),
                (Tr("T-Shape"), "t_shape"),
                (Tr("Duplex"), "duplex")
            };
            var list = new List<SavedCrosshair>(seeds.Length);
            foreach (var (name, reticleId) in seeds)
            {
                var spec = new CrosshairSpec();
                var reticle = ReticleCatalog.ById(reticleId);
                if (reticle != null) ReticleSpecSeeder.Seed(spec, reticle);
                var item = new SavedCrosshair
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Name = name,
                    Spec = spec,
                    CreatedUtc = DateTime.UtcNow,
                    ModifiedUtc = DateTime.UtcNow
                };
                item.Spec.Id = item.Id;
                item.Spec.Name = name;
                list.Add(item);
            }
            return list;
        }

        private void Persist()
        {
            try
            {
                string json; string act;
                // The JSON and active id are captured together under the lock, so the write
                // outside the lock sees a consistent pair.
                lock (_lock) { json = JsonSerializer.Serialize(_items); act = _activeId; }
                CrosshairPreferences.SaveLibrary(json, act);
            }
            catch { }
            // Changed is raised even when serializing or saving threw, and outside the lock, so
            // handlers can read All or Active.
            Changed?.Invoke();
        }

        /// <summary>
        /// Routes display names through the localization manager.
        /// </summary>
        private static string Tr(string s) => Helpers.Localization.LocalizationManager.Tr(s);
    }
}
