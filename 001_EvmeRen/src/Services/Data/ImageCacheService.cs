using System;
using System.Collections.Generic;

namespace EvmeRen.Services.Data
{
    /// <summary>
    /// Process-wide cache of decoded images by key and decode width, so the library grid, the
    /// detail panel and the converters decode each cover once. Least recently used entries are
    /// dropped past the capacity; a loader that returns null (or throws) caches nothing.
    /// </summary>
    public static class ImageCacheService
    {
        private const int Capacity = 800;
        private static readonly object Gate = new object();
        private static readonly Dictionary<string, LinkedListNode<(string Key, object Value)>> Map = new(StringComparer.Ordinal);
        private static readonly LinkedList<(string Key, object Value)> Order = new();

        public static T? GetOrLoad<T>(string key, Func<T?> loader, int decodeWidth = 0) where T : class
        {
            if (loader == null) return null;
            if (string.IsNullOrEmpty(key)) return SafeLoad(loader);
            string full = key + "|" + decodeWidth;
            lock (Gate)
            {
                if (Map.TryGetValue(full, out var node) && node.Value.Value is T hit)
                {
                    Order.Remove(node);
                    Order.AddFirst(node);
                    return hit;
                }
            }
            T? value = SafeLoad(loader);
            if (value == null) return null;
            lock (Gate)
            {
                if (Map.TryGetValue(full, out var existing)) Order.Remove(existing);
                Map[full] = Order.AddFirst((full, value));
                while (Map.Count > Capacity && Order.Last != null)
                {
                    Map.Remove(Order.Last.Value.Key);
                    Order.RemoveLast();
                }
            }
            return value;
        }

        /// <summary>Drops the entry for a key at every decode width.</summary>
        public static void Invalidate(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            RemoveWhere(k => k.StartsWith(key + "|", StringComparison.Ordinal));
        }

        /// <summary>Drops every entry whose key starts with the prefix.</summary>
        public static void InvalidateByPrefix(string prefix)
        {
            if (prefix == null) return;
            RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal));
        }

        private static void RemoveWhere(Func<string, bool> match)
        {
            lock (Gate)
            {
                var node = Order.First;
                while (node != null)
                {
                    var next = node.Next;
                    if (match(node.Value.Key))
                    {
                        Map.Remove(node.Value.Key);
                        Order.Remove(node);
                    }
                    node = next;
                }
            }
        }

        private static T? SafeLoad<T>(Func<T?> loader) where T : class
        {
            try { return loader(); }
            catch { return null; }
        }
    }
}
