using Obnevio.RepositoryAccess;
using Obnevio.WebAccess.WebStorage;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileConfig.Configurations;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Obnevio.WebAccessMobileCommon.Util
{
    /// <summary>
    /// Manipulate entries on a per session basis
    /// </summary>
    public class WAMOpenEntries
    {
        private WAMRepository m_repo;
        /// <summary>
        /// Per-session list of open entry ids, stored as strings in web storage under
        /// "OpenEntries/" plus the repository name.
        /// </summary>
        private IPersistedObject<List<string>> m_openEntrySet;
        private IStateServer m_webStorage;

        public WAMOpenEntries(WAMRepository repo)
        {
            m_repo = repo;
            m_webStorage = WebStorageUtil.GetWebStorage(repo.SessionID);
            m_openEntrySet = LoadPersistOpenEntryList();

            // A session with no stored list starts with an empty one, so later Contains and Add
            // calls never see null.
            if (m_openEntrySet.Value == null) m_openEntrySet.Value = new List<string>();
        }

        /// <summary>
        /// Need to make a wrapper class to prevent the object from acquiring the "Entry" name. We don't want state server
        /// to do anything to the object so we can't have the object have a named object.
        /// </summary>
        [Serializable]
        private class WAMOpenEntryObject
        {
            public readonly EntryInfo Entry;
            public readonly WAMOpenEntryObject Target;
            /// <summary>
            /// Ids of shortcuts that point at this entry, so closing a target also closes its
            /// shortcuts.
            /// </summary>
            public readonly ConcurrentDictionary<int, bool> Shortcuts = new ConcurrentDictionary<int, bool>();

            public WAMOpenEntryObject(EntryInfo entry)
            {
                Entry = entry;
            }

            public WAMOpenEntryObject(EntryInfo entry, WAMOpenEntryObject target)
            {
                Entry = entry;
                Target = target;
            }
        }

        private IPersistedObject<WAMOpenEntryObject> LoadPersistentEntryObject(int id)
        {
            // One persisted object per entry, keyed by repository name and id, so the same id in
            // two repositories does not collide.
            return m_webStorage.GetPersistedObject<WAMOpenEntryObject>("OpenEntry/" + m_repo.Name + "/" + id);
        }

        public void PersistEntry(int id, EntryInfo entry)
        {
            var obj = LoadPersistentEntryObject(id);

            try
            {
                obj.Value = new WAMOpenEntryObject(entry);
                obj.Persist();
            }
            catch(Exception e)
            {
                AppServerLogger.LogException(e, WAMLoggingOptions.LogLevel.Critical, AppServerLogger.ErrorType.Generic);
                // Logged and rethrown, so the caller still learns that the persist failed.
                throw;
            }
        }

        private IPersistedObject<List<string>> LoadPersistOpenEntryList()
        {
            return m_webStorage.GetPersistedObject<List<string>>("OpenEntries/" + m_repo.Name);
        }

        /// <summary>
        /// Opens a entry by its id
        /// </summary>
        /// <param name="id">The id of an entry to open</param>
        /// <returns>Returns an a EntryInfo for the entry that was opened. 
        /// NOTE: This can be the target of a shortcut
        /// </returns>
        public EntryInfo OpenEntry(int id)
        {
            return OpenEntry(id, OpenOption.UseCached);
        }

        /// <summary>
        /// Opens a entry by its id
        /// </summary>
        /// <param name="id">The id of an entry to open</param>
        /// <param name="option">The option for doing the open</param>
        /// <returns>Returns an a EntryInfo for the entry that was opened.
        /// NOTE: This can be the target of a shortcut
        /// </returns>
        public EntryInfo OpenEntry(int id, OpenOption option)
        {
            if (m_openEntrySet.Value.Contains(id.ToString()))
            {
                // Get from LSM
                var wamObj = LoadPersistentEntryObject(id);

                // In theory because we force a close on this when done to destroy state data & locks, this shouldn't be needed
                // though it doesn't hurt. But because there are potentially 2 different objects that could be re-used we treat
                // each independent just in case
                if (wamObj.Value != null)
                {
                    // A cached entry is reused only when the caller allows it and either it has a
                    // target or it belongs to the current session; in any other case the entry is
                    // closed and opened again.
                    if ((option == OpenOption.UseCached) &&
                         wamObj.Value != null)
                    {
                        if (wamObj.Value.Target != null)
                        {
                            return wamObj.Value.Target.Entry;
                        }
                        else if (m_repo.MatchingSession(wamObj.Value.Entry.Session))
                        {
                            return wamObj.Value.Entry;
                        }
                    }

                    // Close the item state...
                    m_repo.PageCache.ClosePages(id);
                    // Closes the stale state first so its locks and the shortcut-to-target links
                    // are released before the entry is opened fresh.
                    Close(id);
                }
            }

            // Do an open
            EntryInfo entry = Entry.GetEntryInfo(id, m_repo.Session);

            var obj = LoadPersistentEntryObject(id);
            if (entry.EntryType == EntryType.Shortcut)
            {
                EntryInfo target = Entry.GetShortcutTarget(id, m_repo.Session);
                // The target gets its own record so it can be looked up and closed on its own; an
                // existing target record is reused so its current shortcuts are kept.
                var wamObj = LoadPersistentEntryObject(target.Id);

                // And the target...
                if (wamObj.Value == null)
                {
                    wamObj.Value = new WAMOpenEntryObject(target);
                    m_openEntrySet.Value.Add(target.Id.ToString());
                }

                obj.Value = new WAMOpenEntryObject(entry, wamObj.Value);
                // Records the link back from target to shortcut, so closing the target later also
                // closes this shortcut.
                wamObj.Value.Shortcuts[entry.Id] = true;
            }
            else
            {
                obj.Value = new WAMOpenEntryObject(entry);
            }
            // Marked open only after the records exist; the value returned is the target when the
            // id was a shortcut.
            m_openEntrySet.Value.Add(id.ToString());

            // Return the target entry if there is one...
            return ((obj.Value.Target != null) ? obj.Value.Target.Entry : obj.Value.Entry);
        }

        /// <summary>
        /// Get an entryinfo object
        /// </summary>
        /// <remarks>
        /// This should be the prefered way of obtainig the EntryInfo object
        /// </remarks>
        /// <param name="scoption">Specify the shortcut option</param>
        public EntryInfo GetEntry(int id, OpenOption ooption, ShortcutOption scoption)
        {
            EntryInfo entry;
            if (ooption == OpenOption.UseCached)
            {
                // Use the cached version if possible
                entry = GetEntryFromCache(id, scoption);
                // A cached entry that is no longer connected is ignored and the entry is read
                // again.
                if ((entry != null) && entry.IsConnected)
                {
                    return entry;
                }
            }

            // Do the open
            entry = Entry.GetEntryInfo(id, m_repo.Session);
            if (scoption == ShortcutOption.FollowShortcut &&
                entry.EntryType == EntryType.Shortcut)
            {
                entry = Entry.GetShortcutTarget(id, m_repo.Session);
            }

            // Because the cache may be open make sure that any pages are closed
            new PageCache(m_repo).ClosePages(entry.Id);
            // When the read follows a shortcut, the id returned is the target's, and that is whose
            // pages get closed.
            return entry;
        }

        private EntryInfo GetEntryFromCache(int id, ShortcutOption scoption)
        {
            var obj = LoadPersistentEntryObject(id);

            // Try the cache
            if (obj.Value != null)
            {
                if (scoption == ShortcutOption.FollowShortcut &&
                    obj.Value.Target != null)
                {
                    return obj.Value.Target.Entry;
                }
                else
                {
                    return obj.Value.Entry;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Close and re-open the entryinfo for id AND all of its shortcuts/targets
        /// </summary>
        /// <param name="id"></param>
        public void Refresh(int id)
        {
            try
            {
                if (IsEntryOpen(id))
                {
                    // Only entries already open are refreshed, and any failure is ignored, so
                    // calling this on a closed id does nothing.
                    OpenEntry(id, OpenOption.DiscardCached);
                }
            }
            catch (Exception)
            {
                // eat any error
            }
        }

        public void CloseAll()
        {
            foreach (string s in m_openEntrySet.Value)
            {
                try
                {
                    var obj = LoadPersistentEntryObject(int.Parse(s));
                    if (obj.Value != null)
                    {
                        EntryInfo entry = obj.Value.Entry;
                        // Locks held by the session are released before disposal; a failure on one
                        // entry is ignored so the others still close.
                        if (entry.IsLocked)
                        {
                            WAMEntryHelper.UnlockEntryHelper(entry);
                        }

                        entry.Dispose();
                    }
                }
                catch (Exception)
                {
                }
            }
            // The list is cleared even when some entries failed to close.
            m_openEntrySet.Value.Clear();
        }

        /// <summary>
        /// Close an entryinfo for a id
        /// </summary>
        /// <param name="id"></param>
        public bool Close(int id)
        {
            return CloseHelper(id, false);
        }

        /// <summary>
        /// Close an entryinfo for a id
        /// </summary>
        /// <remarks>
        /// This is needed for checkin
        /// </remarks>
        /// <param name="undoCheckout">Used when closing the document but undoing the checkout</param>
        public bool Close(int id, bool undoCheckout)
        {
            return CloseHelper(id, undoCheckout);
        }

        private bool CloseHelper(int id, bool undoCheckout)
        {
            // Returns false for an id not in the open list, which also ends the mutual recursion
            // between a shortcut and its target.
            if (!IsEntryOpen(id))
            {
                return false;
            }

            // No check if it is present.  if not, we just clean-up the open item entry
            var obj = LoadPersistentEntryObject(id);
            if (obj.Value == null)
            {
                // An id listed as open but with no stored record is only taken off the list.
                m_openEntrySet.Value.Remove(id.ToString());
                return false;
            }

            try
            {
                EntryInfo entry = obj.Value.Entry;
                if (entry.IsLocked)
                {
                    // Persistent locks on documents are left in place; every other lock is
                    // released.
                    if (entry.EntryType != EntryType.Document || !(entry as DocumentInfo).IsPersistentlyLocked)
                    {
                        WAMEntryHelper.UnlockEntryHelper(entry, undoCheckout);
                    }
                }

                // Removed before the related shortcuts or target are closed, so their recursive
                // Close does not return here.
                m_openEntrySet.Value.Remove(id.ToString());

                // If the entry is a shortcut - close the target & if its a target pull the shortcut out
                if (entry.EntryType == EntryType.Shortcut)
                {
                    if (obj.Value.Target != null)
                    {
                        Close(obj.Value.Target.Entry.Id, undoCheckout);
                    }
                }
                else
                {
                    foreach (var pair in obj.Value.Shortcuts)
                    {
                        Close(pair.Key, undoCheckout);
                    }
                }

                // Clears the stored record; any exception in the steps above is ignored and the
                // method still returns true.
                obj.Value = null;
                entry.Dispose();
            }
            catch (Exception)
            {
                // Ignore it
            }

            return true;
        }

        public bool IsEntryOpen(int id)
        {
            return m_openEntrySet.Value.Contains(id.ToString());
        }
    }
}
