// Stands in for the repository's version groups (Obnevio.RepositoryAccess.VersionGroup): documents linked
// as the numbered versions of one group, kept per repository in the in-process store. A document is a
// version of one group at most.
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.RepositoryAccess
{
    internal class StoreVersionGroup
    {
        public int Id;
        public List<VersionGroupEntry> Entries = new List<VersionGroupEntry>();
    }

    internal partial class StoreRepository
    {
        public List<StoreVersionGroup> VersionGroups = new List<StoreVersionGroup>();
    }

    public partial class VersionGroup
    {
        readonly Session session;
        readonly List<VersionGroupEntry> entries = new List<VersionGroupEntry>();

        /// <summary>A new group; Save puts it into the repository.</summary>
        public VersionGroup(Session session) { this.session = session; }

        public VersionGroup(int linkGroupId, Session session)
        {
            this.session = session;
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var group = session.Store.VersionGroups.FirstOrDefault(g => g.Id == linkGroupId)
                    ?? throw new ObnevioRepositoryException(9001, "Version group " + linkGroupId + " not found.");
                Id = group.Id;
                entries.AddRange(group.Entries.Select(Copy));
            }
        }

        public int Id { get; private set; }
        public int MaxVersion => entries.Count == 0 ? 0 : entries.Max(e => e.Version);
        public IEnumerable<VersionGroupEntry> Versions => entries.OrderBy(e => e.Version).Select(Copy).ToList();

        /// <summary>Makes the document that version of this group (replacing its earlier place in it); Save stores it.</summary>
        public void SetDocumentVersion(int entryId, int version, string comment)
        {
            entries.RemoveAll(e => e.EntryId == entryId);
            entries.Add(new VersionGroupEntry { EntryId = entryId, Version = version, Note = comment });
        }

        /// <summary>Stores the group; its documents leave any other group they were in.</summary>
        public void Save()
        {
            session.CheckConnected();
            lock (RepositoryStore.Sync)
            {
                var store = session.Store;
                foreach (var e in entries) store.Entry(e.EntryId);
                if (Id == 0)
                {
                    Id = store.NewId();
                    store.VersionGroups.Add(new StoreVersionGroup { Id = Id });
                }
                var group = store.VersionGroups.First(g => g.Id == Id);
                foreach (var other in store.VersionGroups.Where(g => g != group))
                    other.Entries.RemoveAll(o => entries.Any(e => e.EntryId == o.EntryId));
                group.Entries = entries.Select(Copy).ToList();
            }
        }

        static VersionGroupEntry Copy(VersionGroupEntry e) => new VersionGroupEntry { EntryId = e.EntryId, Version = e.Version, Note = e.Note };
    }

    public partial class DocumentInfo
    {
        /// <summary>The version group the document is a version of; null when it is in none.</summary>
        public VersionGroup TryGetVersionGroup()
        {
            int groupId;
            lock (RepositoryStore.Sync)
                groupId = Store.VersionGroups.FirstOrDefault(g => g.Entries.Any(e => e.EntryId == Id))?.Id ?? 0;
            return groupId == 0 ? null : new VersionGroup(groupId, Session);
        }
    }
}
