// Stands in for the in-process store of Obnevio.WebAccess.WebStorage.Common.InMemoryStorage (shared
// web library, not shipped): one scope (a session id or "<global>") of values kept in this process.
// Objects are stored by reference, so a change made in place is seen by every later reader.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Obnevio.WebAccess.WebStorage.Common.InMemoryStorage
{
    public class InMemoryStateServer : IStateServer
    {
        private readonly ConcurrentDictionary<string, object> m_values = new ConcurrentDictionary<string, object>();
        private MessageQueue<LongPollMessage> m_messageQueue;
        private long m_lastAccessTicks;
        private long m_expiresTicks;

        public InMemoryStateServer(string key)
        {
            Key = key;
        }

        public string Key { get; }

        /// <summary>When the scope was last pinged (UTC).</summary>
        public DateTime LastAccess => new DateTime(Interlocked.Read(ref m_lastAccessTicks), DateTimeKind.Utc);

        /// <summary>When the scope expires unless it is pinged and its timeout updated (UTC).</summary>
        public DateTime ExpiresAt => new DateTime(Interlocked.Read(ref m_expiresTicks), DateTimeKind.Utc);

        public void Touch(TimeSpan timeout)
        {
            DateTime now = DateTime.UtcNow;
            Interlocked.Exchange(ref m_lastAccessTicks, now.Ticks);
            if (ExpiresAt < now + timeout)
                Interlocked.Exchange(ref m_expiresTicks, (now + timeout).Ticks);
        }

        public void UpdateTimeout(TimeSpan timeout)
        {
            Interlocked.Exchange(ref m_expiresTicks, (LastAccess + timeout).Ticks);
        }

        public void Clear()
        {
            m_values.Clear();
            m_messageQueue = null;
        }

        public IStorageCell<T> GetStorage<T>(string key)
        {
            return new Cell<T>(this, key);
        }

        public IDictionary<string, T> GetDictionary<T>(string name, bool shared = false)
        {
            return (IDictionary<string, T>)m_values.GetOrAdd(name, _ => new ConcurrentDictionary<string, T>());
        }

        public ISet<string> GetSet(string name)
        {
            return (ISet<string>)m_values.GetOrAdd(name, _ => new ConcurrentSet());
        }

        public IPersistedObject<T> GetPersistedObject<T>(string key)
        {
            return new PersistedObject<T>(this, key);
        }

        public void AddPersistedObject<T>(string key, T value)
        {
            Write(key, value);
        }

        public IWebStorageQueue<LongPollMessage> GetLongPollMessageQueue()
        {
            return LazyInitializer.EnsureInitialized(ref m_messageQueue);
        }

        public object SerializeMessageQueue(IWebStorageQueue<LongPollMessage> queue)
        {
            // In one process the queue itself is handed on; it is [Serializable] for an
            // out-of-process session store.
            return queue;
        }

        public void SetSerializedMessageQueue(object messageQueue)
        {
            m_messageQueue = (MessageQueue<LongPollMessage>)messageQueue;
        }

        private T Read<T>(string key)
        {
            object value;
            return m_values.TryGetValue(key, out value) && value != null ? (T)value : default(T);
        }

        private void Write<T>(string key, T value)
        {
            object removed;
            if (value == null)
                m_values.TryRemove(key, out removed);
            else
                m_values[key] = value;
        }

        private sealed class Cell<T> : IStorageCell<T>
        {
            private readonly InMemoryStateServer m_server;
            private readonly string m_key;

            public Cell(InMemoryStateServer server, string key)
            {
                m_server = server;
                m_key = key;
            }

            public T Read() => m_server.Read<T>(m_key);

            public void Write(T value) => m_server.Write(m_key, value);
        }

        private sealed class PersistedObject<T> : IPersistedObject<T>
        {
            private readonly InMemoryStateServer m_server;
            private readonly string m_key;
            private T m_value;

            public PersistedObject(InMemoryStateServer server, string key)
            {
                m_server = server;
                m_key = key;
                m_value = server.Read<T>(key);
            }

            public T Value
            {
                get => m_value;
                set
                {
                    m_value = value;
                    m_server.Write(m_key, value);
                }
            }

            public void Persist() => m_server.Write(m_key, m_value);
        }

        [Serializable]
        private sealed class MessageQueue<T> : IWebStorageQueue<T>
        {
            private readonly ConcurrentQueue<T> m_messages = new ConcurrentQueue<T>();

            public void SendMessage(T message) => m_messages.Enqueue(message);
        }
    }
}
