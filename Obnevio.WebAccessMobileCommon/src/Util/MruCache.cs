using Obnevio.WebAccess.WebStorage;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Web;
using Web.Util;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// An MRU cache.
    /// </summary>
    /// 
    /// <remarks>
    /// This implements an IDictionary interface.
    /// 
    /// Writers will be calling <see cref="Remove"/>, <see cref="Add"/>, <see cref="ContainsKey"/> 
    /// or TrimCacheByAge.
    /// 
    /// Readers will be calling <see cref="TryGetValue"/>, <see cref="ContainsKey"/>, <see cref="Remove"/>
    /// or the read-only functions provided by the IDictionary interface.
    /// </remarks>
    public class MruCache<TKey, TValue> : IDictionary<TKey, TValue>
    {
        /// <summary>
        ///   A generic wrapper over the actual value of the dictionary.
        ///   <para>
        ///   This class marks the value as <see cref="IDisposable"/> if needed.
        ///   When the <see cref="Dispose"/> method is called, it disposes the 
        ///   value if it is <see cref="IDisposable"/>
        ///   </para>
        ///   <para>
        ///   When this value is removed from the cache the value will be disposed.
        ///   </para>
        /// </summary>
        private class Value : IDisposable
        {
            /// <summary>
            /// The cached value exactly as supplied; the wrapper adds only access bookkeeping and
            /// disposal.
            /// </summary>
            public readonly TValue Val;

            /// <summary>
            /// Ordering key for eviction, taken from the shared counter so a larger number always
            /// means a more recent access, even when two accesses share the same clock reading.
            /// </summary>
            public long LastAccess { get; set; }
            /// <summary>
            /// Wall-clock time of the last access, used only by TrimCacheByAge; eviction by count
            /// uses LastAccess instead.
            /// </summary>
            public DateTime LastAccessTimestamp { get; set; }

            private readonly bool m_disposable;

            public Value(TValue val,
                         long lastAccess)
            {
                this.Val = val;
                this.LastAccess = lastAccess;
                this.LastAccessTimestamp = DateTime.Now;
                // Decided once at construction, so Dispose needs no type test and a value that is
                // not IDisposable is simply left alone.
                this.m_disposable = val is IDisposable;
            }

            public void Dispose()
            {
                // Exceptions from the value's own Dispose are logged and swallowed so that
                // removing or evicting one entry cannot abort the surrounding removal loop.
                if (m_disposable)
                {
                    try
                    {
                        ((IDisposable)Val).Dispose();
                    }
                    catch (Exception e)
                    {
                        AppServerLogger.LogInformationalException(e);
                    }
                }
            }
        }

        /// <summary>
        /// Every read and write of this dictionary is meant to happen under m_lock; the Dictionary
        /// itself is not thread-safe.
        /// </summary>
        private Dictionary<TKey, Value> m_entries;
        private ReaderWriterLockSlim m_lock;
        /// <summary>
        /// Maximum number of entries kept; always at least 1 because both the constructor and
        /// SetCapacity reject smaller values.
        /// </summary>
        private int m_size;

        public const int DefaultCapacity = 10;

        /// <summary>
        /// Initializes a new instance of <see cref="MruCache{TKey,TValue}"/>
        /// </summary>
        public MruCache()
        {
            m_entries = new Dictionary<TKey, Value>();
            m_lock = new ReaderWriterLockSlim();
            m_size = DefaultCapacity;
        }

        /// <summary>
        /// Initializes a new instance of <see cref="MruCache{TKey,TValue}"/>.
        /// </summary>
        /// <param name="size">The initial capacity of the cache.</param>
        public MruCache(int size)
            : this()
        {
            // A capacity of zero or less would make every add evict the item just added, so it is
            // refused.
            if (size < 1) throw new ArgumentException("size has to be positive");
            this.m_size = size;
        }

        /// <summary>
        /// Sets the capacity of the cache.
        /// </summary>
        /// <param name="size">The new capacity of the cache.</param>
        public void SetCapacity(int size)
        {
            if (size < 1) throw new ArgumentException("size has to be positive");
            // The new capacity is stored before the lock is taken, then the cache is trimmed to it
            // under the writer lock; shrinking from 10 to 4 with 10 entries disposes the 6 least
            // recently used.
            m_size = size;

            using (Web.Util.Lock.GetWriterLock(m_lock))
            {
                TrimCache();
            }
        }

        /// <summary>
        /// Gets the capacity of the cache.
        /// </summary>
        /// <returns>The capacity of the cache.</returns>
        public int GetCapacity()
        {
            return m_size;
        }

        /// <summary>
        /// Caller must hold the writer lock. Removes the oldest entries by LastAccess until the
        /// count equals capacity, e.g. 12 entries with capacity 10 removes the two smallest
        /// LastAccess values.
        /// </summary>
        private void TrimCache()
        {
            var removalCounts = m_entries.Count - m_size;
            if (removalCounts > 0)
            {
                // ToArray materialises the victims first, because removing from a Dictionary while
                // enumerating it throws.
                foreach (var entry in m_entries
                    .OrderBy(entry => entry.Value.LastAccess)
                    .Take(removalCounts)
                    .ToArray())
                {
                    // The entry leaves the dictionary before disposal, so a failing Dispose never
                    // leaves a disposed value reachable in the cache.
                    m_entries.Remove(entry.Key);
                    try
                    {
                        entry.Value.Dispose();
                    }
                    catch (Exception e)
                    {
                        AppServerLogger.LogInformationalException(e);
                    }
                }
            }
        }

        /// <summary>
        /// Removes and disposes every entry not accessed for longer than maxAge. It takes the
        /// writer lock itself.
        /// </summary>
        public void TrimCacheByAge(TimeSpan maxAge)
        {
            using (Web.Util.Lock.GetWriterLock(m_lock))
            {
                foreach (var entry in m_entries
                    .Where(entry => DateTime.Now.Subtract(entry.Value.LastAccessTimestamp) > maxAge)
                    .ToArray())
                {
                    m_entries.Remove(entry.Key);
                    try
                    {
                        entry.Value.Dispose();
                    }
                    catch (Exception e)
                    {
                        AppServerLogger.LogInformationalException(e);
                    }
                }
            }
        }

        /// <summary>
        /// Updates both the ordering counter and the timestamp so the entry survives both
        /// count-based and age-based trimming.
        /// </summary>
        private Value MarkAccessed(Value v)
        {
            // Interlocked keeps the counter unique even when several readers call this at once
            // under the shared reader lock.
            v.LastAccess = Interlocked.Increment(ref m_lastAccessCounter);
            v.LastAccessTimestamp = DateTime.Now;
            return v;
        }

        /// <summary>
        /// Adds the key-value pair to the cache.
        /// </summary>
        /// <param name="key">The key to the cache item.</param>
        /// <param name="value">The value of the cache item.</param>
        /// <param name="existingVal">When the add succeeds, this will be null when adding there is already an item in the
        /// cache with the provided key, it will be the existing value in the cache for that key</param>
        /// <returns>True when the add succeeds. If there is already an item in the cache with the provided key, the add will fail and
        /// false will be returned.</returns>
        public bool TryAdd(TKey key, TValue value, out TValue existingVal)
        {
            using (Web.Util.Lock.GetWriterLock(m_lock))
            {
                Value val;
                // On a duplicate key the existing value is kept and counted as accessed, and the
                // new value is neither stored nor disposed; the caller still owns it.
                if (m_entries.TryGetValue(key, out val))
                {
                    existingVal = MarkAccessed(m_entries[key]).Val;
                    return false;
                }

                // The new entry has the highest counter, so the TrimCache that follows can only
                // evict it when capacity is exceeded by more than the older entries, which cannot
                // happen; the fresh item is always kept.
                m_entries[key] = new Value(value, Interlocked.Increment(ref m_lastAccessCounter));
                TrimCache();
                existingVal = default(TValue);
                return true;
            }
        }

        #region IDictionary<TKey,TValue> Members

        /// <summary>
        /// Adds the key-value pair to the cache.
        /// </summary>
        /// <param name="key">The key to the cache item.</param>
        /// <param name="value">The value of the cache item.</param>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is null.</exception>
        /// <exception cref="ArgumentException">An element with the same key already exists in the <see cref="IDictionary{TKey,TValue}"/>.</exception>
        /// <exception cref="NotSupportedException">The <see cref="IDictionary{TKey,TValue}"/> is read-only.</exception>
        public void Add(TKey key, TValue value)
        {
            using (Web.Util.Lock.GetWriterLock(m_lock))
            {
                // Dictionary.Add throws ArgumentException on a duplicate key before TrimCache
                // runs, leaving the cache unchanged.
                m_entries.Add(key, new Value(value, Interlocked.Increment(ref m_lastAccessCounter)));
                TrimCache();
            }
        }

        /// <summary>
        /// Determines whether the <see cref="IDictionary{TKey,TValue}"/> contains an element with the specified key.
        /// </summary>
        /// <returns>
        /// True if the <see cref="IDictionary{TKey,TValue}"/> contains an element with the key; otherwise, false.
        /// </returns>
        /// <param name="key">The key to locate in the <see cref="IDictionary{TKey,TValue}"/>.</param>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is null.</exception>
        public bool ContainsKey(TKey key)
        {
            using (Web.Util.Lock.GetReaderLock(m_lock))
            {
                return m_entries.ContainsKey(key);
            }
        }

        /// <summary>
        /// Gets an <see cref="ICollection{T}"/> containing the keys of the <see cref="IDictionary{TKey,TValue}"/>.
        /// </summary>
        /// <returns>
        /// An <see cref="ICollection{T}"/> containing the keys of the object that implements <see cref="IDictionary{TKey,TValue}"/>.
        /// </returns>
        public ICollection<TKey> Keys
        {
            get
            {
                using (Web.Util.Lock.GetReaderLock(m_lock))
                {
                    // The keys are copied into a list while the lock is held, so the caller gets
                    // a snapshot rather than a live view.
                    return m_entries.Keys.ToList();
                }
            }
        }

        /// <summary>
        /// Removes the element with the specified key from the <see cref="IDictionary{TKey,TValue}"/>.
        /// </summary>
        /// <returns>
        /// true if the element is successfully removed; otherwise, false.  This method also returns false if 
        /// <paramref name="key"/> was not found in the original <see cref="IDictionary{TKey,TValue}"/>.
        /// </returns>
        /// <param name="key">The key of the element to remove.</param>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is null.</exception>
        /// <exception cref="NotSupportedException">The <see cref="IDictionary{TKey,TValue}"/> is read-only. </exception>
        public bool Remove(TKey key)
        {
            using (Web.Util.Lock.GetWriterLock(m_lock))
            {
                Value val;
                // The value is disposed before being removed; the return value still reports
                // whether the key was present.
                if (m_entries.TryGetValue(key, out val) && val != null)
                {
                    val.Dispose();
                }

                return m_entries.Remove(key);
            }
        }

        /// <summary>
        /// Gets the value associated with the specified key.
        /// </summary>
        /// <returns>
        /// true if the object that implements <see cref="IDictionary{TKey,TValue}"/> contains an element 
        /// with the specified key; otherwise, false.
        /// </returns>
        /// <param name="key">The key whose value to get.</param>
        /// <param name="value">
        /// When this method returns, the value associated with the specified key, if the key is found; 
        /// otherwise, the default value for the type of the <paramref name="value"/> parameter.
        /// This parameter is passed uninitialized.
        /// </param>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is null.</exception>
        public bool TryGetValue(TKey key, out TValue value)
        {
            using (Web.Util.Lock.GetReaderLock(m_lock))
            {
                Value val;
                if (m_entries.TryGetValue(key, out val))
                {
                    // Reading counts as access, so a value that is read often stays in the cache.
                    value = MarkAccessed(val).Val;
                    return true;
                }
                value = default(TValue);
                return false;
            }
        }

        /// <summary>
        /// Gets an <see cref="ICollection{T}"/> containing the values in the <see cref="IDictionary{TKey,TValue}"/>.
        /// </summary>
        /// <returns>
        /// An <see cref="ICollection{T}"/> containing the values in the object that implements 
        /// <see cref="IDictionary{TKey,TValue}"/>.
        /// </returns>
        public ICollection<TValue> Values
        {
            get
            {
                using (Web.Util.Lock.GetReaderLock(m_lock))
                {
                    // The values are copied into a list while the lock is held, so the caller gets
                    // a snapshot rather than a live view.
                    return m_entries.Values.Select(item => item.Val).ToList();
                }
            }
        }

        /// <summary>
        /// Gets or sets the <typeparamref name="TValue"/> at the specified key.
        /// </summary>
        /// <returns>The <typeparamref name="TValue"/> with the specified key.</returns>
        /// <param name="key">The key of the value to get or set.</param>
        /// <exception cref="KeyNotFoundException">The property is retrieved and <paramref name="key"/> does not exist in the collection.</exception>
        /// <exception cref="ArgumentNullException"><paramref name="key"/> is null.</exception>
        /// <exception cref="ArgumentNullException">The property is set and <paramref name="key"/> is null.</exception>
        public TValue this[TKey key]
        {
            get
            {
                using (Web.Util.Lock.GetReaderLock(m_lock))
                {
                    // Throws KeyNotFoundException for an absent key, the same as Dictionary.
                    return MarkAccessed(m_entries[key]).Val;
                }
            }
            set
            {
                using (Web.Util.Lock.GetWriterLock(m_lock))
                {
                    // Overwriting an existing key replaces its wrapper without disposing the
                    // previous value.
                    m_entries[key] = new Value(value, Interlocked.Increment(ref m_lastAccessCounter));
                    TrimCache();
                }
            }
        }

        #endregion

        #region ICollection<KeyValuePair<TKey,TValue>> Members

        /// <summary>
        /// Adds an item to the <see cref="ICollection{T}"/>.
        /// </summary>
        /// <param name="item">The object to add to the <see cref="ICollection{T}"/>.</param>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public void Add(KeyValuePair<TKey, TValue> item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Removes all items from the <see cref="ICollection{T}"/>.
        /// </summary>
        /// <exception cref="NotSupportedException">The <see cref="IDictionary{TKey,TValue}"/> is read-only.</exception>
        public void Clear()
        {
            using (Web.Util.Lock.GetWriterLock(m_lock))
            {
                // Every value is disposed before the dictionary is cleared, and a failing Dispose
                // is logged so the remaining values are still disposed.
                foreach (KeyValuePair<TKey, Value> pair in m_entries)
                {
                    if(pair.Value != null)
                    {
                        try
                        {
                            pair.Value.Dispose();
                        }
                        catch (Exception e)
                        {
                            AppServerLogger.LogInformationalException(e);
                        }
                    }
                }
                m_entries.Clear();
            }
        }

        /// <summary>
        /// Determines whether the <see cref="ICollection{T}"/> contains a specific value.
        /// </summary>
        /// <param name="item">The object to locate in the <see cref="ICollection{T}"/>.</param>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public bool Contains(KeyValuePair<TKey, TValue> item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Copies the elements of the <see cref="ICollection{T}"/> to an <see cref="Array"/>, 
        /// starting at a particular <see cref="Array"/> index.
        /// </summary>
        /// <param name="array">
        /// The one-dimensional <see cref="Array"/> that is the destination of the elements copied from
        /// <see cref="ICollection{T}"/>. The <see cref="Array"/> must have zero-based indexing.
        /// </param>
        /// <param name="arrayIndex">The zero-based index in <paramref name="array"/> at which copying begins.</param>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the number of elements contained in the <see cref="ICollection{T}"/>.
        /// </summary>
        /// <returns>
        /// The number of elements contained in  <see cref="ICollection{T}"/>.
        /// </returns>
        public int Count
        {
            get
            {
                using (Web.Util.Lock.GetReaderLock(m_lock))
                {
                    return m_entries.Count;
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether the <see cref="ICollection{T}"/> is read-only.
        /// </summary>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public bool IsReadOnly
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Removes the first occurrence of a specific object from the <see cref="ICollection{T}"/>.
        /// </summary>
        /// <param name="item">The object to remove from the <see cref="ICollection{T}"/>.</param>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public bool Remove(KeyValuePair<TKey, TValue> item)
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable<KeyValuePair<TKey,TValue>> Members

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            throw new NotSupportedException();
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <exception cref="NotSupportedException">This operation is not supported.</exception>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Shared, monotonically increasing source for LastAccess; a long will not wrap in
        /// practice.
        /// </summary>
        private long m_lastAccessCounter;

        #endregion
    }
}
