// Stands in for Web.Util.Cache.ComputationCache (shared web library, not shipped): a cache over a
// dictionary the caller owns. QueryCache returns the stored value or computes it once, even when
// several threads ask for the same key at the same time, and stores it. Access to the store is
// made under a lock on the store, since callers pass plain dictionaries.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Web.Util.Cache
{
    public class ComputationCache<TKey, TValue>
    {
        private readonly IDictionary<TKey, TValue> m_store;
        private readonly ConcurrentDictionary<TKey, Lazy<TValue>> m_computing = new ConcurrentDictionary<TKey, Lazy<TValue>>();

        public ComputationCache(IDictionary<TKey, TValue> store)
        {
            m_store = store;
        }

        public TValue QueryCache(TKey key, Func<TKey, TValue> compute)
        {
            TValue value;
            if (TryGetValue(key, out value))
                return value;

            var computation = m_computing.GetOrAdd(key, k => new Lazy<TValue>(() => compute(k)));
            try
            {
                value = computation.Value;
                lock (m_store)
                    m_store[key] = value;
                return value;
            }
            finally
            {
                ((ICollection<KeyValuePair<TKey, Lazy<TValue>>>)m_computing).Remove(new KeyValuePair<TKey, Lazy<TValue>>(key, computation));
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (m_store)
                return m_store.TryGetValue(key, out value);
        }

        public bool Remove(TKey key)
        {
            lock (m_store)
                return m_store.Remove(key);
        }

        public void Clear()
        {
            lock (m_store)
                m_store.Clear();
        }
    }
}
