using System;
using System.Collections.Generic;

namespace MiteVia.Map
{
    /// <summary>
    /// Keeps values by key while their total size stays within maxBytes; past it, the values
    /// used longest ago are dropped first.
    /// </summary>
    public class Cache<TKey, TValue> : IDisposable where TValue : CacheableImage
    {
        private int maxBytes;
        private int totalBytes;
        private Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> entries = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();
        private LinkedList<KeyValuePair<TKey, TValue>> usage = new LinkedList<KeyValuePair<TKey, TValue>>();

        public Cache(int maxBytes)
        {
            this.maxBytes = maxBytes;
        }

        /// <summary>
        /// Returns the value, or null when it is not (or no longer) in the cache.
        /// </summary>
        public TValue GetValue(TKey key)
        {
            LinkedListNode<KeyValuePair<TKey, TValue>> node;
            if (!entries.TryGetValue(key, out node))
            {
                return null;
            }
            usage.Remove(node);
            usage.AddFirst(node);
            return node.Value.Value;
        }

        public void Add(TKey key, TValue value)
        {
            Remove(key);
            entries[key] = usage.AddFirst(new KeyValuePair<TKey, TValue>(key, value));
            totalBytes += value.Size;
            while (totalBytes > maxBytes && usage.Count > 0)
            {
                Remove(usage.Last.Value.Key);
            }
        }

        private void Remove(TKey key)
        {
            LinkedListNode<KeyValuePair<TKey, TValue>> node;
            if (entries.TryGetValue(key, out node))
            {
                entries.Remove(key);
                usage.Remove(node);
                totalBytes -= node.Value.Value.Size;
            }
        }

        public void Dispose()
        {
            foreach (KeyValuePair<TKey, TValue> entry in usage)
            {
                entry.Value.Dispose();
            }
            usage.Clear();
            entries.Clear();
            totalBytes = 0;
        }
    }
}
