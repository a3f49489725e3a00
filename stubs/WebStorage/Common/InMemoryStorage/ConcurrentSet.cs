// Stands in for the stored string set of Obnevio.WebAccess.WebStorage (shared web library, not
// shipped): a set that several requests may change at once. Every member takes one lock;
// enumeration walks a copy, so the set can be changed while a caller enumerates it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.WebAccess.WebStorage.Common.InMemoryStorage
{
    [Serializable]
    public class ConcurrentSet : ISet<string>
    {
        private readonly HashSet<string> m_items = new HashSet<string>();

        private TResult Locked<TResult>(Func<HashSet<string>, TResult> action)
        {
            lock (m_items)
                return action(m_items);
        }

        private void Locked(Action<HashSet<string>> action)
        {
            lock (m_items)
                action(m_items);
        }

        public int Count => Locked(s => s.Count);

        public bool IsReadOnly => false;

        public bool Add(string item) => Locked(s => s.Add(item));

        void ICollection<string>.Add(string item) => Add(item);

        public void Clear() => Locked(s => s.Clear());

        public bool Contains(string item) => Locked(s => s.Contains(item));

        public void CopyTo(string[] array, int arrayIndex) => Locked(s => s.CopyTo(array, arrayIndex));

        public bool Remove(string item) => Locked(s => s.Remove(item));

        public void ExceptWith(IEnumerable<string> other) => Locked(s => s.ExceptWith(other.ToList()));

        public void IntersectWith(IEnumerable<string> other) => Locked(s => s.IntersectWith(other.ToList()));

        public void SymmetricExceptWith(IEnumerable<string> other) => Locked(s => s.SymmetricExceptWith(other.ToList()));

        public void UnionWith(IEnumerable<string> other) => Locked(s => s.UnionWith(other.ToList()));

        public bool IsProperSubsetOf(IEnumerable<string> other) => Locked(s => s.IsProperSubsetOf(other.ToList()));

        public bool IsProperSupersetOf(IEnumerable<string> other) => Locked(s => s.IsProperSupersetOf(other.ToList()));

        public bool IsSubsetOf(IEnumerable<string> other) => Locked(s => s.IsSubsetOf(other.ToList()));

        public bool IsSupersetOf(IEnumerable<string> other) => Locked(s => s.IsSupersetOf(other.ToList()));

        public bool Overlaps(IEnumerable<string> other) => Locked(s => s.Overlaps(other.ToList()));

        public bool SetEquals(IEnumerable<string> other) => Locked(s => s.SetEquals(other.ToList()));

        public IEnumerator<string> GetEnumerator() => Locked(s => s.ToList()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
