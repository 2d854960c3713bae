// Stand-in for the host's caches (Sitecore.Caching): a named store that counts the size of what it
// holds, drops the oldest entries once past its maximum size, and is disabled at size 0.
using System;
using System.Collections.Generic;
using System.Linq;
using Sitecore.Diagnostics;

namespace Sitecore.Caching
{
    public delegate void DataLengthChangedDelegate(ICacheable obj);

    /// <summary>
    /// A value that reports its own size to the cache.
    /// </summary>
    public interface ICacheable
    {
        event DataLengthChangedDelegate DataLengthChanged;

        bool Cacheable { get; set; }

        bool Immutable { get; }

        long GetDataLength();
    }

    /// <summary>
    /// A cache keyed by any object; the string helpers match keys by their text.
    /// </summary>
    public class CustomCache : Generics.CustomCache<object>
    {
        public CustomCache(string name, long maxSize)
            : base(name, maxSize)
        {
        }

        public void RemoveKeysContaining(string value)
        {
            Assert.ArgumentNotNull(value, "value");
            foreach (var key in this.InnerCache.GetCacheKeys().Where(k => k.ToString().Contains(value)).ToArray())
                this.InnerCache.Remove(key);
        }
    }

    /// <summary>
    /// The host's caches kept per account. This host keeps no profile cache, so a clear is only
    /// recorded in the log.
    /// </summary>
    public static class CacheManager
    {
        public static void ClearUserProfileCache(string userName)
        {
            Log.Info("UserProfileCache cleared for " + userName, null);
        }
    }
}

namespace Sitecore.Caching.Generics
{
    /// <summary>
    /// Entries in insertion order with their sizes; past MaxSize the oldest go first.
    /// </summary>
    public class Cache<TKey>
    {
        private readonly object sync = new object();
        private readonly Dictionary<TKey, KeyValuePair<object, long>> entries = new Dictionary<TKey, KeyValuePair<object, long>>();
        private readonly LinkedList<TKey> order = new LinkedList<TKey>();

        public Cache(string name, long maxSize)
        {
            this.MaxSize = maxSize;
        }

        public long MaxSize { get; }

        public long Size { get; private set; }

        public int Count
        {
            get { lock (this.sync) return this.entries.Count; }
        }

        public object this[TKey key]
        {
            get
            {
                lock (this.sync)
                    return this.entries.TryGetValue(key, out var entry) ? entry.Key : null;
            }
        }

        public TKey[] GetCacheKeys()
        {
            lock (this.sync)
                return this.order.ToArray();
        }

        public void Add(TKey key, object value)
        {
            var size = GetSize(value);
            lock (this.sync)
            {
                this.Remove(key);
                if (this.MaxSize <= 0 || size > this.MaxSize)
                    return;
                while (this.Size + size > this.MaxSize)
                    this.Remove(this.order.First.Value);
                this.entries[key] = new KeyValuePair<object, long>(value, size);
                this.order.AddLast(key);
                this.Size += size;
            }
        }

        public void Remove(TKey key)
        {
            lock (this.sync)
            {
                if (this.entries.TryGetValue(key, out var entry))
                {
                    this.entries.Remove(key);
                    this.order.Remove(key);
                    this.Size -= entry.Value;
                }
            }
        }

        public void Clear()
        {
            lock (this.sync)
            {
                this.entries.Clear();
                this.order.Clear();
                this.Size = 0;
            }
        }

        private static long GetSize(object value)
        {
            if (value is ICacheable cacheable)
                return cacheable.GetDataLength();
            if (value is string text)
                return text.Length * 2;
            return IntPtr.Size;
        }
    }

    public class CustomCache<TKey>
    {
        public CustomCache(string name, long maxSize)
        {
            this.InnerCache = new Cache<TKey>(name, maxSize);
        }

        public Cache<TKey> InnerCache { get; }

        public bool Enabled => this.InnerCache.MaxSize > 0;

        public void SetObject(TKey key, object value)
        {
            Assert.ArgumentNotNull(key, "key");
            this.InnerCache.Add(key, value);
        }

        public void Remove(TKey key)
        {
            this.InnerCache.Remove(key);
        }

        public void Clear()
        {
            this.InnerCache.Clear();
        }
    }
}
