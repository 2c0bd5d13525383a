/*
 * Orders GameData items for a grid column by reading a public property named by a path string. The
 * property is looked up once by reflection, and each item's value is read once and cached. Values
 * are then compared natively when both sides share a comparable type, and otherwise as
 * case-insensitive current-culture text. The descending direction negates every result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using EvmeRen.Models;

namespace EvmeRen.Helpers
{
    internal sealed class HistoryTextColumnComparer : IComparer
    {
        private readonly ListSortDirection _direction;
        private readonly PropertyInfo? _property;
        /// <summary>
        /// Values are cached per game instance for the comparer's lifetime, so changes made after
        /// the first read are not seen by this instance.
        /// </summary>
        private readonly Dictionary<GameData, object?> _cache = new();

        public HistoryTextColumnComparer(string path, ListSortDirection direction)
        {
            _direction = direction;
            // An empty path or an unknown property name leaves this null, so every item resolves
            // to null and all items compare equal.
            _property = string.IsNullOrEmpty(path)
                ? null
                : typeof(GameData).GetProperty(path, BindingFlags.Public | BindingFlags.Instance);
        }

        public int Compare(object? x, object? y)
        {
            var cmp = CompareValues(Resolve(x as GameData), Resolve(y as GameData));
            return _direction == ListSortDirection.Ascending ? cmp : -cmp;
        }

        private object? Resolve(GameData? g)
        {
            if (g == null || _property == null) return null;
            // A getter that throws is cached as null, so it is not retried for that item.
            if (_cache.TryGetValue(g, out var v)) return v;
            try
            {
                v = _property.GetValue(g);
            }
            catch
            {
                v = null;
            }

            _cache[g] = v;
            return v;
        }

        private static int CompareValues(object? a, object? b)
        {
            // If either side is null or a string, both are compared as text. Null becomes an empty
            // string, so in ascending order it sorts before any non-empty text.
            if (a is string || b is string || a == null || b == null)
            {
                var sa = a as string ?? a?.ToString() ?? string.Empty;
                var sb = b as string ?? b?.ToString() ?? string.Empty;
                return string.Compare(sa, sb, StringComparison.CurrentCultureIgnoreCase);
            }

            // Values of the same comparable type use their own ordering, so the integers 9 and 10
            // sort numerically rather than as text. Mixed types, or a CompareTo that throws, fall
            // back to text.
            if (a is IComparable ic && a.GetType() == b.GetType())
            {
                try
                {
                    return ic.CompareTo(b);
                }
                catch
                {
                    // fall through to string compare
                }
            }

            return string.Compare(a.ToString() ?? string.Empty, b.ToString() ?? string.Empty, StringComparison.CurrentCultureIgnoreCase);
        }
    }
}
