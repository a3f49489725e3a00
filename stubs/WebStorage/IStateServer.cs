// Stands in for the storage interfaces of Obnevio.WebAccess.WebStorage (shared web library, not
// shipped): a store scoped to one ASP.NET session or to "<global>", holding single values (cells
// and persisted objects share one key space), live dictionaries and sets, and the session's
// long-poll message queue. The implementation is Common.InMemoryStorage.InMemoryStateServer.
using System;
using System.Collections.Generic;

namespace Obnevio.WebAccess.WebStorage
{
    public interface IStateServer
    {
        /// <summary>The value stored under <paramref name="key"/>, read and written through a cell.</summary>
        IStorageCell<T> GetStorage<T>(string key);

        /// <summary>
        /// The live, thread-safe dictionary stored under <paramref name="name"/>, created empty at
        /// the first call. <paramref name="shared"/> is passed by some callers; its meaning is not
        /// visible from them, and the in-process store treats every dictionary alike.
        /// </summary>
        IDictionary<string, T> GetDictionary<T>(string name, bool shared = false);

        /// <summary>The live, thread-safe set of strings stored under <paramref name="name"/>.</summary>
        ISet<string> GetSet(string name);

        /// <summary>The object stored under <paramref name="key"/> (Value null when there is none).</summary>
        IPersistedObject<T> GetPersistedObject<T>(string key);

        /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>.</summary>
        void AddPersistedObject<T>(string key, T value);

        /// <summary>The queue of messages for the long-poll connection of this scope.</summary>
        IWebStorageQueue<LongPollMessage> GetLongPollMessageQueue();

        /// <summary>A form of <paramref name="queue"/> that can be stored and handed to another session.</summary>
        object SerializeMessageQueue(IWebStorageQueue<LongPollMessage> queue);

        /// <summary>Makes this scope send its long-poll messages to a queue from <see cref="SerializeMessageQueue"/>.</summary>
        void SetSerializedMessageQueue(object messageQueue);
    }

    public interface IStorageCell<T>
    {
        /// <summary>The stored value, or default(T) when none is stored.</summary>
        T Read();

        /// <summary>Stores <paramref name="value"/>; null removes the value.</summary>
        void Write(T value);
    }

    public interface IPersistedObject<T>
    {
        /// <summary>The object loaded from the store; setting it stores the new object (null removes it).</summary>
        T Value { get; set; }

        /// <summary>Writes the current Value back to the store (after it was changed in place).</summary>
        void Persist();
    }

    public interface IWebStorageQueue<T>
    {
        void SendMessage(T message);
    }

    [Serializable]
    public class LongPollMessage
    {
        public string Key { get; set; }

        public object Message { get; set; }
    }
}
