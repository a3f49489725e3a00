using Obnevio.DocumentServices;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.ImportAppendImage;
using Obnevio.WebAccessMobile.Listings;
using Obnevio.WebAccessMobile.Operation;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Xml.Serialization;
using WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;
using static Obnevio.WebAccessMobileCommon.Util.AppServerLogger;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
    public class EntryHandler : BaseWAIHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        private const int min_server_major_version = 10;

        #region GetEntryPath
        /// <summary>
        /// Gets the ids of the entries at the entryPages and also the isFolder given
        /// </summary>
        /// <returns>-1 if there is more hitcount</returns>
        private int[] GetEntryIDFromPages(string repository, int[] entryPages, int isFolder, string listingID, ListSortingType lsort)
        {
            return WAMEntryListing.GetEntryIDFromPages(repository, entryPages, isFolder, listingID, Session, lsort);
        }


        #endregion

        #region GetEntryAncestors
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetEntryAncestors(string repository, int entryID)
        {
            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();

            WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
            Session sess = repo.Session;
            List<int> ancestors = new List<int>();

            // The entry is fetched without following shortcuts, so a shortcut's own parents are
            // listed, not its target's parents.
            EntryInfo entry = repo.OpenEntries.GetEntry(entryID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);

            try
            {
                Action action = () =>
                {
                    try
                    {
                        FolderInfo currentFolder = entry.GetParentFolder();
                        int parentFolderEntryID = currentFolder.Id;


                        // The walk climbs parents until it reaches id 1, the repository root. For
                        // an entry in folder 57, which sits in folder 12 under the root, the list
                        // collects 57 and 12, then 1 is added and the order is reversed to 1, 12,
                        // 57.
                        while (parentFolderEntryID > 1)
                        {
                            ancestors.Add(parentFolderEntryID);
                            currentFolder = currentFolder.GetParentFolder();
                            parentFolderEntryID = currentFolder.Id;
                        }

                        // The root is added after the loop because the loop condition stops before
                        // id 1. The reverse puts the root first and the direct parent last.
                        ancestors.Add(1); //always add repository
                        ancestors.Reverse();
                    }
                    catch (ObnevioRepositoryException ex)
                    {
                        // Error 9013 (access denied) while climbing leaves an empty list instead
                        // of a partial chain. The client gets no ancestors rather than a path with
                        // gaps.
                        if (ex.ErrorCode == 9013) //Access is denied
                        {
                            ancestors.Clear();
                        }
                        else
                        {
                            throw;
                        }
                    }
                };

                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
            }
            catch (ObnevioRepositoryException ex)
            {
                // The same 9013 check repeats outside the reconnect wrapper, because the entry
                // lookup and the wrapper itself can also raise access denied. Every other error
                // propagates.
                if (ex.ErrorCode == 9013) //Access is denied. Don't show parents
                {
                    ancestors.Clear();
                }
                else
                {
                    throw;
                }
            }


            // An empty id array is summarized as well, so a denied walk still returns an Ancestors
            // key.
            retVal["Ancestors"] = WAMEntryListing.SummarizeEntries(repository, ancestors.ToArray());
            return retVal;
        }
        #endregion


        #region Lock/Unlock/Checkout/Checkin
        [WAMWebMethod]
        public bool LockEntry(string repository, int entryID, bool lockEdoc = true)
        {
            try
            {
                bool isLocked = false;
                Action action = () =>
                {
                    WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
                    Session sess = repo.Session;

                    EntryInfo entry = repo.OpenEntries.OpenEntry(entryID, OpenOption.UseCached);
                    if (entry.EntryType == EntryType.Document)
                    {
                        DocumentInfo document = (DocumentInfo)entry;
                        PersistentLock pLock = document.PersistentLock;
                        // A persistent lock held by this user already counts as locked, so no
                        // session lock is taken and true is returned.
                        if (document.IsPersistentlyLocked && pLock.Owner == sess.UserIdentity)
                        {
                            //this document is already persistent locked
                            isLocked = true;
                            return;
                        }
                    }

                    // An entry that is already locked is not locked again. The result reports
                    // IsLocked whoever holds the lock, so a lock held elsewhere also returns true.
                    if (!entry.IsLocked)
                    {
                        Version v = RAHelper.GetVersion(repo.Server);
                        // A null version counts the same as an old server. Below 10.4, or for any
                        // non-document entry, the whole entry is locked (ENTIRE). Only documents
                        // on 10.4 or later may use the FOLDER extent.
                        if (v == null || v < new Version(10, 4) || entry.EntryType != EntryType.Document)//for servers below 10.4, don't use LockWithCheck.
                                                                                                          //Performance suffers if we call LockWithCheck when there are thousands of rows, regardless of many of them are docs or folders.
                                                                                                          //So we prefer lock() unless we must have LockWithCheck. This introduces a bit of technical debt because we cannot set the lockExtent to FILE
                                                                                                          //in the case of a certain version of the server.         
                        {
                            entry.LockWithCheck(LockType.Check, extent: LockExtent.ENTIRE);
                        }
                        else
                        {
                            // lockEdoc = false locks with the FOLDER extent rather than ENTIRE.
                            // This is only reachable for documents on servers at 10.4 or later.
                            var locktype = lockEdoc ? LockExtent.ENTIRE : LockExtent.FOLDER;
                            entry.LockWithCheck(LockType.Check, extent: locktype);
                        }
                    }

                    // Read after the lock attempt, so the value reflects what the server applied
                    // rather than what was requested.
                    isLocked = entry.IsLocked;
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);

                return isLocked;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                throw;
            }
        }

        [WAMWebMethod]
        public bool CheckoutEntry(string repository, int entryID, string comment)
        {
            bool retVal = false;
            if (comment == null)
            {
                comment = "";
            }

            try
            {
                Action action = () =>
                {
                    WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
                    Session sess = repo.Session;

                    EntryInfo entry = repo.OpenEntries.OpenEntry(entryID, OpenOption.UseCached);
                    if (entry == null)
                    {
                        return;
                    }

                    EntryType entryType = entry.EntryType;
                    // Every entry type ordered at or after Folder is treated as not a document and
                    // is skipped, so only documents reach the cast below. Skipped entries return
                    // false.
                    if (entryType >= EntryType.Folder)
                    {
                        return;
                    }

                    //This person is allowed to checkout the doc
                    DocumentInfo doc = (DocumentInfo)entry;
                    // A document with no electronic file extension that is also not under version
                    // control has nothing to check out, so it returns false without locking.
                    if (string.IsNullOrEmpty(doc.Extension) && !doc.IsUnderVersionControl)
                    {
                        return;
                    }

                    //The doc is permitted to be checked out

                    if (!doc.IsPersistentlyLocked || doc.PersistentLock.Owner != repo.Session.UserIdentity)//if it's not locked, or not locked by me
                    {
                        // The checkout comment doubles as the persistent lock comment. A null
                        // comment was replaced by an empty string above.
                        PersistentLock pLock = doc.LockPersistently(comment, LockExtent.ENTIRE); //lock the doc
                        pLock.Save();

                        retVal = true;
                    }

                    // Versioned documents are also checked out. Non-versioned documents are only
                    // persistently locked, and either step alone makes the method return true.
                    if (doc.IsUnderVersionControl && !doc.IsCheckedOut)
                    {
                        doc.CheckOut();

                        // The comment is written after CheckOut so it is attached to the
                        // checked-out state that later check-in uses.
                        doc.Comment = comment;
                        doc.Save();

                        retVal = true;
                    }

                    // Refresh reloads the lock and checkout flags so the cached DocumentInfo
                    // matches the server for later requests in this session.
                    doc.Refresh(true);
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
                return retVal;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                // Errors are logged and turned into a result. retVal holds whatever was set before
                // the failure, so a lock taken before a failed checkout still returns true.
                return retVal;
            }
        }

        [WAMWebMethod]
        public bool CheckinEntry(string repository, int entryID, string comment, string uploadToken = null)
        {
            bool retVal = false;
            if (comment == null)
            {
                comment = "";
            }

            try
            {
                Action action = () =>
                {
                    WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
                    Session sess = repo.Session;

                    EntryInfo entry = repo.OpenEntries.OpenEntry(entryID, OpenOption.UseCached);
                    if (entry == null)
                    {
                        return;
                    }

                    EntryType entryType = entry.EntryType;
                    if (entryType >= EntryType.Folder)
                    {
                        return;//Folder can't be checked in
                    }

                    //This person is allowed to checkin the doc
                    DocumentInfo doc = (DocumentInfo)entry;

                    // Replacing the content is optional. With no upload token the existing
                    // electronic file is checked in unchanged.
                    if (!string.IsNullOrEmpty(uploadToken))
                    {
                        var token = Token.Parse(uploadToken);
                        var mimeType = WAMUploadManager.GetMimeType(token);
                        doc.Extension = WAMUploadManager.GetFileExt(token);
                        // When the upload carries no MIME type, the file extension is passed in
                        // its place.
                        if (mimeType == null)
                        {
                            mimeType = doc.Extension;
                        }
                        // The target stream is opened with the source length up front, so the full
                        // upload size must be known before writing begins.
                        using (var sourceStream = WAMUploadManager.OpenFileReadStream(token))
                        using (var targetStream = doc.WriteEdoc(mimeType, sourceStream.Length))
                        {
                            sourceStream.CopyTo(targetStream);
                        }
                        // The uploaded temp file is removed right after the copy and before Save.
                        // If Save throws, the upload is already gone and cannot be retried with
                        // the same token.
                        WAMUploadManager.RemoveFile(token);
                        doc.Save();
                    }

                    // Check-in happens only when this user holds the checkout. The comment is
                    // saved first so it becomes the new version's comment.
                    if (doc.IsCheckedOut && doc.CheckedOutBy == sess.UserIdentity)//do checkin
                    {
                        doc.Comment = comment;
                        doc.Save();

                        doc.CheckIn(CheckInOptions.None);
                        retVal = true;
                    }

                    // The persistent lock is released even when no check-in happened, so a plain
                    // locked document is unlocked by this call too.
                    PersistentLock pLock = doc.PersistentLock;//release lock
                    if (doc.IsPersistentlyLocked && pLock.Owner == sess.UserIdentity)
                    {
                        // The lock is refreshed before it is deleted so the comment and delete
                        // apply to its current server state.
                        pLock.Refresh(false);
                        pLock.Comment = comment;
                        pLock.Delete();
                        pLock.Save();
                        doc.Refresh(true);

                        retVal = true;
                    }

                    repo.OpenEntries.Close(entryID); //Close DocumentInfo Handle, or else we cannot update recent document list
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
                return retVal;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                return retVal;
            }
        }


        [WAMWebMethod]
        public bool CheckinEntryasNewVersion(string repository, int entryID, string comment, string uploadToken = null)
        {
            bool retVal = false;
            if (comment == null)
            {
                comment = "";
            }

            try
            {
                Action action = () =>
                {
                    WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
                    Session sess = repo.Session;

                    EntryInfo entry = repo.OpenEntries.OpenEntry(entryID, OpenOption.UseCached);
                    if (entry == null)
                    {
                        return;
                    }

                    EntryType entryType = entry.EntryType;
                    if (entryType >= EntryType.Folder)
                    {
                        return;//Folder can't be checked in
                    }

                    //This person is allowed to checkin the doc
                    DocumentInfo doc = (DocumentInfo)entry;

                    // The document is put under version control before the content is written, so
                    // the upload is tracked as a version change rather than an overwrite.
                    if (!doc.IsUnderVersionControl)
                    {
                        doc.PutUnderVersionControl();
                    }

                    if (!string.IsNullOrEmpty(uploadToken))
                    {
                        var token = Token.Parse(uploadToken);
                        var mimeType = WAMUploadManager.GetMimeType(token);
                        doc.Extension = WAMUploadManager.GetFileExt(token);
                        if (mimeType == null)
                        {
                            mimeType = doc.Extension;
                        }
                        using (var sourceStream = WAMUploadManager.OpenFileReadStream(token))
                        using (var targetStream = doc.WriteEdoc(mimeType, sourceStream.Length))
                        {
                            sourceStream.CopyTo(targetStream);
                        }
                        WAMUploadManager.RemoveFile(token);
                        doc.Save();
                    }

                    // Without a prior checkout by this user no check-in occurs here, even though
                    // version control was just enabled.
                    if (doc.IsCheckedOut && doc.CheckedOutBy == sess.UserIdentity)//do checkin
                    {
                        doc.Comment = comment;
                        doc.Save();

                        doc.CheckIn(CheckInOptions.None);
                        retVal = true;
                    }

                    PersistentLock pLock = doc.PersistentLock;//release lock
                    if (doc.IsPersistentlyLocked && pLock.Owner == sess.UserIdentity)
                    {
                        pLock.Refresh(false);
                        pLock.Comment = comment;
                        pLock.Delete();
                        pLock.Save();
                        doc.Refresh(true);
                        retVal = true;
                    }

                    repo.OpenEntries.Close(entryID); //Close DocumentInfo Handle, or else we cannot update recent document list
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
                return retVal;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                return retVal;
            }
        }


        [WAMWebMethod]
        public bool PutUnderVersionControl(string repository, int entryID, string comment = "", bool applytosubFolder = false, bool trackallDoc = false, bool isStop = false)
        {
            bool retVal = false;

            try
            {
                Action action = () =>
                {
                    WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
                    Session sess = repo.Session;

                    // ForceRefresh and Follow mean a shortcut is judged by its target's current
                    // type. The folder branch, however, reopens the id without following.
                    EntryInfo entry = repo.OpenEntries.GetEntry(entryID, OpenOption.DiscardCached, ShortcutOption.FollowShortcut);
                    if (entry == null)
                    {
                        return;
                    }

                    EntryType entryType = entry.EntryType;
                    if (entryType >= EntryType.Folder)
                    {
                        // For folders, only the auto-version setting and, per the flags, child
                        // documents and subfolders change. The method returns false in this case.
                        VersionChildrenRecursive((FolderInfo)repo.OpenEntries.OpenEntry(entryID, OpenOption.UseCached), applytosubFolder, trackallDoc, isStop);
                        return;
                    }

                    DocumentInfo doc = (DocumentInfo)repo.OpenEntries.OpenEntry(entryID, OpenOption.UseCached);

                    if (doc != null)
                    {
                        // A comment is saved before version control starts so it becomes the first
                        // version's comment. Documents already under version control keep their
                        // comment.
                        if (!doc.IsUnderVersionControl)//if it's not under version control
                        {
                            doc.Comment = comment == null ? "" : comment;
                            doc.Save();

                            doc.PutUnderVersionControl();
                            doc.Save();

                        }
                        // The open-entry cache is refreshed so later calls see the new
                        // version-control state.
                        repo.OpenEntries.Refresh(entryID);
                        retVal = true;
                    }
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
                return retVal;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                return retVal;
            }
        }
        private void AutoVersionSingle(FolderInfo folder, bool autoVersion)
        {
            folder.AutoVersionChildren = autoVersion;
            folder.Save();
        }

        private void VersionDocument(DocumentInfo doc)
        {
            // Documents already under version control are left untouched, which makes repeated
            // runs harmless.
            if (doc != null && !doc.IsUnderVersionControl)
            {
                doc.PutUnderVersionControl();
            }
        }
        /// <summary>
        /// Sets AutoVersionChildren to the opposite of isStop on this folder, then walks the
        /// children. Subfolders are recursed into when applytosubFolder is set; shortcut rows are
        /// passed over, since their targets are not children of this folder.
        /// </summary>
        private void VersionChildrenRecursive(FolderInfo folder, bool applytosubFolder, bool trackallDoc, bool isStop)
        {
            AutoVersionSingle(folder, !isStop);
            EntryListingSettings settings = new EntryListingSettings();
            settings.AddColumn(SystemColumn.EntryId);
            settings.AddColumn(SystemColumn.Type);
            // Only the entry id and type columns are fetched. That is all the walk reads, which
            // keeps large folders cheap to list.
            settings.EntryFilter = EntryTypeFilter.Any;
            using (FolderListing listing = folder.OpenFolderListing(settings))
            {
                foreach (EntryListingRow row in listing)
                {
                    EntryType entryType = (EntryType)row[SystemColumn.Type];
                    switch (entryType)
                    {
                        case EntryType.Document:
                            // With trackallDoc false, existing documents keep their state; only
                            // the folder flag changes.
                            if (trackallDoc)
                            {
                                // Each child document is opened and disposed per row, so only one
                                // child handle is held at a time during the walk.
                                using (DocumentInfo childDoc = Obnevio.RepositoryAccess.Document.GetDocumentInfo((int)row[SystemColumn.EntryId], folder.Session))
                                {
                                    VersionDocument(childDoc);
                                }
                            }
                            break;
                        case EntryType.Folder:
                        case EntryType.Shortcut:
                            if (applytosubFolder && entryType == EntryType.Folder)
                            {
                                using (FolderInfo childFolder = Obnevio.RepositoryAccess.Folder.GetFolderInfo((int)row[SystemColumn.EntryId], folder.Session))
                                {
                                    VersionChildrenRecursive(childFolder, applytosubFolder, trackallDoc, isStop);
                                }
                            }
                            break;
                    }
                }
            }

        }

        [WAMWebMethod]
        public bool UndoCheckoutEntry(string repository, int[] entryID)
        {
            bool retVal = false;

            try
            {
                Action action = () =>
                {
                    WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
                    Session sess = repo.Session;

                    foreach (var entry_ID in entryID)
                    {

                        EntryInfo entry = repo.OpenEntries.GetEntry(entry_ID, OpenOption.DiscardCached, ShortcutOption.FollowShortcut);
                        if (entry == null)
                        {
                            // A missing entry or a folder is skipped, and the remaining ids in the
                            // array are still processed.
                            continue;
                        }

                        EntryType entryType = entry.EntryType;
                        if (entryType >= EntryType.Folder)
                        {
                            continue; //Folder can't be checked out
                        }

                        //This person is allowed to checkout the doc
                        DocumentInfo doc = (DocumentInfo)entry;
                        // A forced refresh before reading the lock avoids acting on a lock state
                        // cached from an earlier request.
                        doc.Refresh(true);

                        EntryLockListing listing = null;

                        //Person can change lock on an unlocked document
                        PersistentLock pLock = doc.PersistentLock;
                        if (doc.IsPersistentlyLocked)
                        {
                            // The lock owner is compared with this repository's trustee SID rather
                            // than Session.UserIdentity.
                            if (pLock.Owner == repo.TrusteeInfo.Sid)
                            {
                                pLock.Comment = string.Empty;
                                pLock.Delete();
                                pLock.Save();

                                if (doc.IsCheckedOut)
                                {
                                    //Make sure comment is cleared as it won't be if admin manually checks in.
                                    doc.Comment = "";
                                    doc.Save();
                                    doc.UndoCheckOut();
                                }
                                retVal = true;
                            }
                            else if (!string.IsNullOrEmpty(pLock.LockToken))
                            {
                                pLock.Comment = string.Empty;
                                pLock.Delete();
                                pLock.Save();

                                if (doc.IsCheckedOut)
                                {
                                    //Make sure comment is cleared as it won't be if admin manually checks in.
                                    doc.Comment = "";
                                    doc.Save();
                                    doc.UndoCheckOut();
                                }
                                retVal = true;
                            }
                            else
                            {
                                bool isFound = false;

                                // The listing is built once per entry iteration because it is
                                // declared inside the loop. It contains every persistent lock in
                                // the repository, sorted by lock id.
                                if (listing == null)
                                {
                                    EntryLockListingSettings settings = new EntryLockListingSettings();
                                    settings.IdentityReference = null;
                                    settings.PersistentLocksOnly = true;
                                    settings.SortColumn = PersistentLockColumn.LockId;
                                    settings.SortDirection = SortDirection.Ascending;

                                    listing = Obnevio.RepositoryAccess.EntryLockListing.GetListing(0, settings, repo.Session);
                                }

                                // Listing rows are 1-based, so the loop runs from 1 to RowCount
                                // inclusive.
                                for (int i = 1; i <= listing.RowCount; ++i)
                                {
                                    EntryLockListingRow locker = listing.GetRow(i);
                                    if (locker.EntryId == doc.Id)
                                    {
                                        // Unlocking by token through the static call releases a
                                        // lock whose token was not readable from the document
                                        // object.
                                        Obnevio.RepositoryAccess.Entry.Unlock(doc.Id, locker.LockToken, repo.Session);
                                        if (doc.IsCheckedOut)
                                        {
                                            //Make sure comment is cleared as it won't be if admin manually checks in.
                                            doc.Comment = "";
                                            doc.Save();
                                            doc.UndoCheckOut();
                                        }
                                        isFound = true;
                                        break;
                                    }
                                }

                                // retVal is shared across all ids, so a later entry can overwrite
                                // an earlier true or false. The final value reflects the last
                                // entry that set it.
                                if (!isFound)
                                {
                                    retVal = false;
                                }
                            }
                        }
                        else if (doc.IsCheckedOut)
                        {
                            //Make sure comment is cleared as it won't be if admin manually checks in.
                            doc.Comment = "";
                            doc.Save();
                            doc.UndoCheckOut();
                        }
                        doc.Refresh(true);
                    }
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
                return retVal;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                return retVal;
            }
        }

        [WAMWebMethod]
        public SerializableDictionary<string, object> GetCheckOutDetail(string repository, int entryID)
        {
            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();

            try
            {
                Action action = () =>
                {
                    WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
                    Session sess = repo.Session;

                    EntryInfo entry = repo.OpenEntries.GetEntry(entryID, OpenOption.DiscardCached, ShortcutOption.FollowShortcut);
                    if (entry == null)
                    {
                        return;
                    }

                    EntryType entryType = entry.EntryType;
                    if (entryType >= EntryType.Folder)
                    {
                        return; //Folder can't be checked out
                    }

                    //This person is allowed to checkout the doc
                    DocumentInfo doc = (DocumentInfo)entry;

                    try
                    {
                        // The parent path gets a trailing backslash unless it already has one, as
                        // the root does. Parent "\Docs" and name "a.pdf" in repository R give
                        // "R\Docs\a.pdf".
                        string dir = ((EntryInfo)doc.GetParentFolder()).Path;
                        if (!dir.EndsWith("\\"))
                        {
                            dir += "\\";
                        }
                        retVal["Path"] = repo.Name + dir + ((EntryInfo)doc).Name;
                    }
                    catch (ObnevioRepositoryException)
                    {
                        //ignore
                    }


                    PersistentLock pLock = doc.PersistentLock;
                    // Persistent lock details win over checkout details. CheckoutDate is only
                    // reported from a persistent lock.
                    if (pLock != null)
                    {
                        retVal["CheckoutDate"] = WAMDateTimeUtil.GetString(pLock.CreationTimestamp, null, sess.GetSessionLocale());
                        retVal["CheckoutOwner"] = AccountNameCache.Lookup(pLock.Owner, sess);
                        retVal["VersionComment"] = pLock.Comment;
                    }
                    else if (doc.IsCheckedOut)
                    {
                        retVal["CheckoutOwner"] = AccountNameCache.Lookup(doc.CheckedOutBy, sess);
                        retVal["VersionComment"] = doc.Comment;
                    }
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);

            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                return retVal;
            }
            return retVal;
        }

        [WAMWebMethod]
        public bool ChangeCheckOutComment(string repository, int entryID, string comment)
        {
            bool retVal = false;

            if (comment == null)
            {
                comment = "";
            }

            try
            {
                Action action = () =>
                {
                    WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
                    Session sess = repo.Session;

                    EntryInfo entry = repo.OpenEntries.GetEntry(entryID, OpenOption.DiscardCached, ShortcutOption.FollowShortcut);
                    if (entry == null)
                    {
                        return;
                    }

                    EntryType entryType = entry.EntryType;
                    if (entryType >= EntryType.Folder)
                    {
                        return; //Folder can't be checked out
                    }

                    //This person is allowed to checkout the doc
                    DocumentInfo doc = (DocumentInfo)entry;

                    PersistentLock pLock = doc.PersistentLock;
                    // When another user holds the persistent lock, nothing changes and the method
                    // returns false.
                    if (doc.IsPersistentlyLocked && pLock != null && pLock.Owner != repo.Session.UserIdentity) //I shouldn't change the lock if the doc is locked by other person
                    {
                        return;
                    }

                    if (doc.IsUnderVersionControl && doc.IsCheckedOut)//is it under version control and checked out
                    {
                        // A versioned document checked out by someone else returns false without
                        // touching either comment.
                        if (doc.CheckedOutBy == repo.Session.UserIdentity)//checked out by me
                        {
                            doc.Comment = comment;
                            doc.Save();

                            // The lock comment is kept in step with the checkout comment, so both
                            // views show the same text.
                            if (doc.IsPersistentlyLocked) //if this comment has also been used for lock comment, change that too
                            {
                                pLock.Comment = comment;
                                pLock.Save();
                            }

                            retVal = true;
                        }
                        return;
                    }

                    // An unlocked, non-checked-out document is persistently locked by this call,
                    // with the comment as the lock comment.
                    if (pLock == null) //if doc not persistently locked, we'll change lock
                    {
                        pLock = doc.LockPersistently(comment, LockExtent.ENTIRE);//do lock
                        pLock.Save();

                        retVal = true;
                        return;
                    }

                    pLock.Comment = comment;
                    pLock.Save();

                    retVal = true;
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
                return retVal;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                return retVal;
            }
        }

        /// <summary>
        /// Unlocks the given entryID. By default, this doesn't check the lock owner.
        /// </summary>
        [WAMWebMethod]
        public bool UnlockEntry(string repository, int entryID, string comment = "")
        {
            // When the entry is still held open and locked by this session, the normal unlock
            // runs. Otherwise the import job for this device is told that all pages have arrived,
            // and the unlock is left to that job.
            if (IsUnlockingADocThatWeAreAddingPagesFromImagesTo(entryID, repository))
            {
                return OriginalUnlockEntry(repository, entryID, comment);
            }
            SignalNewDocPageImporterThatItRecievedAllPages(entryID, repository);

            // False here means the unlock is deferred, not that it failed. The caller cannot tell
            // these two apart from the return value.
            return false; // it is not yet unlocked from here, but when did work is done
        }

        /// <summary>
        /// Unlocks the given entryID. By default, this doesn't check the lock owner.
        /// </summary>
        [WAMWebMethod]
        public bool OriginalUnlockEntry(string repository, int entryID, string comment = "")
        {
            // This branch repeats the routing test so the method can also be called directly. Only
            // a held, locked entry unlocks here with the caller's comment; any other entry first
            // signals the importer and then unlocks with an empty comment.
            if (IsUnlockingADocThatWeAreAddingPagesFromImagesTo(entryID, repository))
            {
                WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
                Session sess = repo.Session;

                var entry = repo.OpenEntries.OpenEntry(entryID, OpenOption.UseCached);
                try
                {
                    // The comment is saved while the lock is still held, because the entry cannot
                    // be saved after Unlock. Refresh afterwards re-reads the persistent-lock and
                    // checkout state the checks below depend on.
                    if (entry.IsLocked)
                    {
                        entry.Comment = comment ?? "";
                        entry.Save();
                        entry.Unlock();
                        entry.Refresh(true);
                        if (entry.EntryType == EntryType.Document)
                        {
                            DocumentInfo doc = (DocumentInfo)entry;

                            var pLock = doc.PersistentLock;//release lock, if it's me
                            // The session lock is gone at this point, but a persistent lock owned
                            // by this user stays, so the method reports success without touching
                            // the checkout.
                            if (doc.IsPersistentlyLocked && pLock.Owner == sess.UserIdentity)
                            {
                                return true;
                            }

                            if (doc.IsPersistentlyLocked)//still locked, but by another user
                            {
                                return false;
                            }

                            // A checked-out document with no remaining persistent lock is checked
                            // in with KeepCheckedOut. This commits a new version while the user
                            // keeps the checkout.
                            if (doc.IsCheckedOut)
                            {
                                doc.Save(); //If the comment was changed, commit it (ie - if they were checking in a new version of the doc with a comment)
                                doc.CheckIn(CheckInOptions.KeepCheckedOut);
                                doc.Refresh(true);
                            }
                        }
                    }
                    // The entry is closed only when no early return was taken above. A document
                    // still under a persistent lock stays open in the cache.
                    repo.OpenEntries.Close(entryID); //Close DocumentInfo Handle, the object is useless as soon as the lock is released
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex);
                    return false;
                }

                return true;
            }

            // Reached for entries that are not open and locked in the cache. The importer is
            // signalled first, so an import job that finishes early is not waiting on this
            // request.
            SignalNewDocPageImporterThatItRecievedAllPages(entryID, repository);

            {
                WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
                Session sess = repo.Session;

                var entry = repo.OpenEntries.OpenEntry(entryID, OpenOption.UseCached);
                try
                {
                    if (entry.IsLocked)
                    {
                        entry.Comment = "";
                        entry.Save();
                        entry.Unlock();
                        entry.Refresh(true);
                        if (entry.EntryType == EntryType.Document)
                        {
                            DocumentInfo doc = (DocumentInfo)entry;

                            var pLock = doc.PersistentLock;//release lock, if it's me
                            if (doc.IsPersistentlyLocked && pLock.Owner == sess.UserIdentity)
                            {
                                return true;
                            }

                            if (doc.IsPersistentlyLocked)//still locked, but by another user
                            {
                                return false;
                            }

                            if (doc.IsCheckedOut)
                            {
                                doc.Save(); //If the comment was changed, commit it (ie - if they were checking in a new version of the doc with a comment)
                                doc.CheckIn(CheckInOptions.KeepCheckedOut);
                                doc.Refresh(true);
                            }
                        }
                    }
                    repo.OpenEntries.Close(entryID); //Close DocumentInfo Handle, the object is useless as soon as the lock is released
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Marks the import job for this device, repository and entry as complete and detaches it
        /// from the device connection. Failures are logged and swallowed, so the unlock flow goes
        /// on even if no job exists.
        /// </summary>
        public void SignalNewDocPageImporterThatItRecievedAllPages(int entryID, string repo)
        {
            // The device id comes first and the repository name second in this constructor call.
            var entryCacheID = new ImportEntryCacheID(WAMConnectionManager.GetDeviceId(HttpContext.Current.Request), repo);
            try
            {
                NewDocumentPageImporter.Instance.AllInputForJobRecieved(entryCacheID, entryID);
                var importJobId = new ImportJobID(entryCacheID, entryID, HttpContext.Current.Session);
                WAMConnectionManager.DissociateAsyncJobFromConnection(importJobId.ToAsyncJobID());
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }

        public bool IsUnlockingADocThatWeAreAddingPagesFromImagesTo(int entryID, string repo)
        {
            WebAccessMobileCommon.Connection.WAMRepository repoObj = GetRepositoryByName(repo);

            // True only when the entry is already held open in this repository's open-entry cache
            // and is either locked or persistently locked. When IsLocked is true the cast to
            // DocumentInfo is never evaluated. An entry that is not open yields false without
            // being opened.
            return (repoObj.OpenEntries.IsEntryOpen(entryID)) && (repoObj.OpenEntries.OpenEntry(entryID).IsLocked || ((DocumentInfo)repoObj.OpenEntries.OpenEntry(entryID)).IsPersistentlyLocked);
        }
        #endregion
        #region GetEntryPath

        [WAMWebMethod]
        public string GetEntryPath(string repository, int entryID)
        {
            WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);

            EntryInfo entry = repo.OpenEntries.GetEntry(entryID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);

            return entry.Path;
        }

        #endregion

        #region GetEntryIDFromPath
        [WAMWebMethod]
        public int GetEntryIdFromPath(string repository, string path)
        {
            WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
            return Entry.GetEntryInfo(path, repo.Session).Id;
        }

        #endregion

        #region RenameEntry
        /// <summary>
        /// Rename an entry
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="entryID"></param>
        /// <param name="newName"></param>
        /// <param name="autoRename"></param>
        /// <returns>Entry Name</returns>
        [WAMWebMethod]
        public string RenameEntry(string repository, int entryID, string newName, bool autoRename)
        {
            WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);
            var entryName = string.Empty;

            Action action = () =>
            {
                EntryInfo en = repo.OpenEntries.GetEntry(entryID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                string oldPath = en.Path;

                GeneralRenameEntryHelper(repo, en, newName, autoRename);

                UpdateRecentEntryPath(repo, repository + oldPath, repository + en.Path, en.EntryType);
                entryName = en.Name;
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
            return entryName;
        }

        /// <summary>
        /// Updates paths of recent documents/folders stored in the user settings
        /// </summary>
        /// <param name="repo">Repository</param>
        /// <param name="oldPath">Old file path</param>
        /// <param name="newPath">New file path</param>
        /// <param name="eType">Is the entry a document or a folder</param>
        /// <returns>True if there is a match, false in othe cases</returns>
        public static bool UpdateRecentEntryPath(WAMRepository repo, string oldPath, string newPath, EntryType eType)
        {
            // Entry types at or after Folder use the folder keys. Slot keys are formed as the
            // prefix plus a number, for example "[RECENTITEMS]RecentFolder3".
            string sKeyPrefix = eType >= EntryType.Folder ?
                "[RECENTITEMS]RecentFolder" :
                "[RECENTITEMS]RecentDocument";              // Key prefix to identify recent docs or recent folders

            // Both paths are normalized before comparing so that differently written paths to the
            // same entry match.
            oldPath = EntryPath.Normalize(oldPath);
            newPath = EntryPath.Normalize(newPath);

            var userSettings = repo.SettingsCache.GetUserSettings(repo, true);

            // Slots 1 to 11 are scanned, and only the first slot whose path matches
            // case-insensitively is rewritten and saved.
            for (int i = 1; i <= 11; i++)
            {
                string availablePath = userSettings[sKeyPrefix + i];
                if (!string.IsNullOrEmpty(availablePath) && availablePath.ToLower() == oldPath.ToLower())
                {
                    userSettings[sKeyPrefix + i] = newPath;
                    // Settings are saved once per match. Returning immediately leaves any later
                    // duplicate slots holding the old path.
                    userSettings.Update();
                    return true; // Found match, break and returns true
                }
            }

            return false;
        }
        /// <summary>
        /// Renames an entry, and gets the the position in which we should add a row
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="entryID"></param>
        /// <param name="newName"></param>
        /// <param name="autoRename"></param>
        /// <param name="lsort"></param>
        /// <returns>A pagenum and rownum</returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> RenameEntryReturnRow(string repository, int entryID, string newName, bool autoRename, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod(methodProgress: AppServerLogger.MethodProgress.Start);
            EntryInfo en = null;

            Action action = () =>
            {
                en = GeneralRenameEntry(repository, entryID, newName, autoRename);
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);

            // Listing cache keys use repository, parent id and the integer sort value joined by
            // underscores, for example "R_42_0". The cached listing is dropped and rebuilt so the
            // renamed row lands in its new sort position.
            WAMFolderListing.RemoveListingForBrowse(repository + "_" + en.GetParentFolder().Id + "_" + (int)lsort, Session);
            var listing = WAMFolderListing.AddListingForBrowse(repository, en.GetParentFolder().Id, Session, 0, lsort); //will cache the listing

            //we get the page number and row number
            var rowNum = listing.GetRowNumberForName(newName, 1);

            var retVal = WAMEntryListing.SummarizeEntries(repository, new[] { en.Id });
            retVal["rowNum"] = rowNum;
            retVal["Name"] = en.Name;

            listing.Dispose();
            return retVal;
        }
        #endregion

        [WAMWebMethod]
        public SerializableDictionary<string, object> GetDeleteReasons(string repository)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            WAMRepository repo = GetRepositoryByName(repository);
            Session sess = repo.Session;

            // Delete reasons are read from the FieldChanged event type. CheckDeleteReason uses the
            // same type, so both agree on what counts as valid.
            using (var reasons = Auditing.GetAuditReasons(sess.UserName, AuditEventType.FieldChanged, sess)) //I'm not sure if we are forcing to use FieldChanged.
            {
                var reasonsList = reasons.Select((reason) => new Dictionary<string, object>() { { "ReasonID", reason.Id }, { "ReasonText", reason.ReasonText } }).ToList();  // ReasonList is ListingRow
                var retVal = new SerializableDictionary<string, object>() { { "Reasons", reasonsList } };

                return retVal;
            }
        }

        private void CheckDeleteReason(string repository, int auditReasonID)
        {
            WAMRepository repo = GetRepositoryByName(repository);
            Session sess = repo.Session;
            // A reason id of zero or below skips validation entirely, so deletes without a reason
            // are allowed.
            if (auditReasonID > 0)
            {
                using (var reasons = Auditing.GetAuditReasons(sess.UserName, AuditEventType.FieldChanged, sess))//I'm not sure if we are forcing to use FieldChanged.
                {
                    bool found = false;
                    int count = 0;
                    foreach (AuditReason reason in reasons)
                    {
                        // If the user has no reasons configured, the count stays 0 and any id is
                        // accepted. Only a non-empty list that lacks the id throws.
                        ++count; //If count == 0, there is no audit reason setuped for FieldChanged, so we don't throw an exception.
                        if (reason.Id == auditReasonID)
                        {
                            found = true;
                            break;
                        }
                    }
                    if (found == false && count > 0)
                    {
                        throw new Exception(StringTable.GetErrorString("LFCR_E_AUDIT_INVALID_REASON"));
                    }
                }
            }
        }

        #region DeleteEntry
        [WAMWebMethod]
        public bool DeleteEntry(string repository, int entryID, int auditReasonID, string auditComment)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

            // The reason is checked before the operation is built, so an invalid reason stops the
            // call without touching entries.
            CheckDeleteReason(repository, auditReasonID);

            WAMEntryMovementOperation op = new WAMEntryMovementOperation();
            WAMEntryMovementParameters parameters = new WAMEntryMovementParameters()
            {
                DeleteOrigin = true,
                EntryIDs = new[] { entryID },
                TgtFolderID = -1,
                AuditReasonID = auditReasonID,
                AuditComment = auditComment
            };

            op.SetProperties(parameters);

            op.Start(repository);
            // Start runs synchronously, so Status is final when it is read after PreEnd.
            op.WaitUntilFinished(); //for move operations, this will always be completed at this state
            op.PreEnd();

            return op.Status.Success;
        }

        [WAMWebMethod]
        public string DeleteEntryAsync(string repository, int entryID, int auditReasonID, string auditComment)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

            CheckDeleteReason(repository, auditReasonID);

            WAMEntryMovementOperation op = new WAMEntryMovementOperation();
            WAMEntryMovementParameters parameters = new WAMEntryMovementParameters()
            {
                DeleteOrigin = true,
                EntryIDs = new[] { entryID },
                TgtFolderID = -1,
                AuditReasonID = auditReasonID,
                AuditComment = auditComment
            };

            op.SetProperties(parameters);

            op.StartAsync(repository);
            // The async variant returns the operation token straight away, and the client polls
            // with it for the result.
            op.PreEnd();

            return op.Token;
        }


        [WAMWebMethod]
        public bool DeleteMultiEntries(string repository, int[] entryIDs, int[] entryPages, int isFolder, string listingID, int auditReasonID, string auditComment, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

            CheckDeleteReason(repository, auditReasonID);

            // isFolder must be 0 to 9 because it selects the cached listing type used to turn page
            // numbers into entry ids.
            if (isFolder < 0 || isFolder > 9) //this should be a valid listingID, constants defined in WAMEntryListing.cs
            { //cannot delete the root, for example. If one really has to, we can add an option to indicate it's a pageNum set (Folder/SmartFolder/SancFolder/SearchFolder)
                throw new Exception(StringTable.GetErrorString("LFCR_E_OUT_OF_RANGE"));
            }
            int[] totalEntryIDs;
            // Ids from whole selected pages are appended to the individually chosen ids.
            // Duplicates are not removed here.
            if (entryPages.Length != 0)
            {
                int[] pagesEntryIDs = GetEntryIDFromPages(repository, entryPages, isFolder, listingID, lsort);
                totalEntryIDs = entryIDs.Concat(pagesEntryIDs).ToArray();
            }
            else
            {
                totalEntryIDs = entryIDs;
            }

            WAMEntryMovementOperation op = new WAMEntryMovementOperation();
            WAMEntryMovementParameters parameters = new WAMEntryMovementParameters()
            {
                DeleteOrigin = true,
                EntryIDs = totalEntryIDs,
                TgtFolderID = -1,
                AuditReasonID = auditReasonID,
                AuditComment = auditComment,
                Lsort = lsort
            };

            op.SetProperties(parameters);

            op.Start(repository);
            op.WaitUntilFinished(); //for move operations, this will always be completed at this state
            op.PreEnd();
            return op.Status.Success;
        }


        [WAMWebMethod]
        public string DeleteMultiEntriesAsync(string repository, int[] entryIDs, int[] entryPages, int isFolder, string listingID, int auditReasonID, string auditComment, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

            CheckDeleteReason(repository, auditReasonID);

            if (isFolder < 0 || isFolder > 9) //this should be a valid listingID, constants defined in WAMEntryListing.cs
            { //cannot delete the root, for example. If one really has to, we can add an option to indicate it's a pageNum set (Folder/SmartFolder/SancFolder/SearchFolder)
                throw new Exception(StringTable.GetErrorString("LFCR_E_OUT_OF_RANGE"));
            }
            int[] totalEntryIDs;
            if (entryPages.Length != 0)
            {
                int[] pagesEntryIDs = GetEntryIDFromPages(repository, entryPages, isFolder, listingID, lsort);
                totalEntryIDs = entryIDs.Concat(pagesEntryIDs).ToArray();
            }
            else
            {
                totalEntryIDs = entryIDs;
            }

            WAMEntryMovementOperation op = new WAMEntryMovementOperation();
            WAMEntryMovementParameters parameters = new WAMEntryMovementParameters()
            {
                DeleteOrigin = true,
                EntryIDs = totalEntryIDs,
                TgtFolderID = -1,
                AuditReasonID = auditReasonID,
                AuditComment = auditComment,
                Lsort = lsort
            };

            op.SetProperties(parameters);

            op.StartAsync(repository);
            // This async variant also waits for completion before returning its token, so the
            // client receives a token for a finished operation.
            op.WaitUntilFinished(); //for move operations, this will always be completed at this state
            op.PreEnd();
            return op.Token;
        }

        #endregion

        #region CreateNewFolderReturnRow
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetNewFolderNameSuggestion(string repository, int parentFolderID, string newFolderName, bool autoRename)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

            // Only names containing a backslash are rejected here. Null or whitespace names pass
            // this check and are left to the repository.
            if (!string.IsNullOrWhiteSpace(newFolderName) && newFolderName.Contains("\\")) //if this is required, there is no util to check the folder name validity?
            {
                throw new InvalidDataException(StringTable.GetString("EXCEPTION_ENTRY_NAME_INVALID"));
            }

            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            WAMRepository repo = GetRepositoryByName(repository);

            Session sess = repo.Session;

            FolderInfo pFolder = (FolderInfo)repo.OpenEntries.GetEntry(parentFolderID, OpenOption.UseCached, ShortcutOption.FollowShortcut);

            if (autoRename)
            {
                string nameSuggestion = pFolder.GetNameSuggestionForChild(newFolderName);
                retVal["NewFolderNameSuggestion"] = nameSuggestion;

                // A suggestion that differs from the requested name, ignoring case, means the name
                // is taken. The existing entry is then checked so the client can offer a new
                // version when it is a versioned document.
                if (!nameSuggestion.Equals(newFolderName, StringComparison.OrdinalIgnoreCase))
                {
                    FolderInfo parentFolder = (FolderInfo)repo.OpenEntries.GetEntry(parentFolderID, OpenOption.DiscardCached, ShortcutOption.ReturnShortcut);
                    try
                    {
                        var existingEntry = Entry.GetEntryInfo(parentFolder, newFolderName, parentFolder.Session);
                        if (existingEntry != null && existingEntry.EntryType == EntryType.Document)
                        {
                            retVal["IsUnderVersionControl"] = (existingEntry as DocumentInfo).IsUnderVersionControl;
                        }
                        repo.OpenEntries.Close(parentFolderID);
                    }
                    catch { }
                }
            }
            else
            {
                retVal["NewFolderNameSuggestion"] = "";
            }

            return retVal;
        }

        [WAMWebMethod]
        public SerializableDictionary<string, object> CreateNewFolder(string repository, int parentFolderID, string newFolName, bool autoRename)
        {
            try
            {
                AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
                WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);

                Session sess = repo.Session;

                SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();

                FolderInfo pFolder = (FolderInfo)repo.OpenEntries.GetEntry(parentFolderID, OpenOption.UseCached, ShortcutOption.FollowShortcut);

                //According to this article http://stackoverflow.com/questions/2075805/how-to-use-multiple-replacement-tokens
                //it's best to replace ad-hoc. Unless we get lambda on .NET 5
                WAMTokenReplacer replacer = new WAMTokenReplacer(repo);
                // Tokens are replaced before the backslash check so a token value cannot slip a
                // backslash past validation.
                newFolName = replacer.ReplaceTokens(newFolName);

                if (!string.IsNullOrWhiteSpace(newFolName) && newFolName.Contains("\\")) //if this is required, there is no util to check the folder name validity?
                {
                    throw new InvalidDataException(StringTable.GetString("EXCEPTION_ENTRY_NAME_INVALID"));
                }

                try
                {
                    FolderInfo folder = new FolderInfo(sess);

                    if (autoRename)
                    {
                        newFolName = pFolder.GetNameSuggestionForChild(newFolName);
                    }

                    // EntryNameOption.Rename lets the server pick a free name if this one collides
                    // between the suggestion and the create.
                    folder.Create(pFolder, newFolName, EntryNameOption.Rename);

                    retVal["ID"] = folder.Id;

                    // This is the workaround for a new folder not inheriting the Class Level set on its parent folder.
                    // Check if the Class Level remains the same after the folder is created
                    if (folder.ClassificationLevel != pFolder.ClassificationLevel)
                    {
                        // Overwrite the Class Level on the new folder with the parent folder's Class Level
                        folder.ClassificationLevel = pFolder.ClassificationLevel;
                    }

                    // Save the new folder, even if Class Level didn't change (this is attempt #2 to try to set the class level).
                    folder.Save();

                    folder.Dispose();

                    retVal["Name"] = newFolName;
                    retVal["AvailableName"] = pFolder.GetNameSuggestionForChild(newFolName);
                    pFolder.Dispose();

                    // The token counter advances only after a successful create, so failed
                    // attempts do not consume a number.
                    replacer.UpdateCount();
                }
                catch (Exception ex) when (ex is ObnevioRepositoryException)
                {
                    LfErrorEnum eCode = (LfErrorEnum)(ex as ObnevioRepositoryException).ErrorCode;

                    switch (eCode)
                    {
                        // A name collision is reported through AvailableName instead of an
                        // exception. ID and Name stay unset in that case.
                        case LfErrorEnum.ENTRYNAME_ALREADY_EXISTS: //9002
                            string availName = pFolder.GetNameSuggestionForChild(newFolName);
                            retVal["AvailableName"] = availName;
                            break;

                        default:
                            throw ex; //Any other error, we'll just throw the message.
                    }
                }

                return retVal;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex, WebAccessMobileConfig.Configurations.WAMLoggingOptions.LogLevel.Critical);
            }
        }

        [WAMWebMethod]
        public SerializableDictionary<string, object> CreateNewFolderGetPosition(string repository, int parentFolderID, string newFolName, bool autoRename, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

            var retVal = CreateNewFolder(repository, parentFolderID, newFolName, autoRename);
            WAMFolderListing.RemoveListingForBrowse(repository + "_" + parentFolderID + "_" + (int)lsort, Session);
            var listing = WAMFolderListing.AddListingForBrowse(repository, parentFolderID, Session, 0, lsort); //after folder created, we'll recache the folder listing

            // pageNum is always 0 here; the row position is given by rowNum.
            int pageNum = 0;
            retVal["pageNum"] = pageNum;

            // The row is looked up by the final stored name, which may differ from the requested
            // one after token replacement or auto-rename.
            newFolName = retVal["Name"] as string;
            var rowNum = listing.GetRowNumberForName(newFolName, 1);

            retVal["rowNum"] = rowNum;
            listing.Dispose();
            return retVal;
        }

        #endregion

        #region CreateNewDocumentReturnRow
        /// <summary>
        /// Given a repo, parent folder, and name, this creates a new document and does not add any pages.
        /// It then returns the page and row containing that new document. It also returns DocumentCreated, IsImageProcessingAvailable, and Volumes with the new doc information.
        /// It also begins an async job to add pages to this document.
        /// </summary>
        /// <param name="repository">The repository to orgin the doc creation from</param>
        /// <param name="parentFolderID">The parent folder id to add the new doc too</param>
        /// <param name="newDocName">The new doc name</param>
        /// <param name="autoRename">Whether to auto rename the doc</param>
        /// <param name="volumeId">The volumeID to create the doc on</param>
        /// <param name="willAddPages">Whether to add images to the doc. Determines whether to create a new version or modify the existing version of the doc</param>
        /// <param name="newVersion">True for versioning and false for modifying existing version</param>
        /// <param name="lsort">Determines the sorting of the listing</param>
        /// <returns></returns>
        [WAMWebMethod]
        public WAMListing<WAMEntryListing.Row>.Page CreateNewDocument(string repository, int parentFolderID, string newDocName, bool autoRename, int volumeId, bool willAddPages, bool newVersion = false, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            return CreateNewDocumentWithImageProcessingCheck(repository, parentFolderID, newDocName, autoRename, volumeId, willAddPages, true, newVersion, lsort);
        }

        /// <summary>
        /// Same as create new document, but there is an argument for image processing check.
        /// </summary>
        /// <param name="repository">The repository to orgin the doc creation from</param>
        /// <param name="parentFolderID">The parent folder id to add the new doc too</param>
        /// <param name="newDocName">The new doc name</param>
        /// <param name="autoRename">Whether to auto rename the doc</param>
        /// <param name="volumeId">The volumeID to create the doc on</param>
        /// <param name="willAddPages">Whether to add images to the doc. Determines whether to create a new version or modify the existing version of the doc</param>
        /// <param name="skipImageProcessingCheck">True to not check for image processing availability. False to check it.</param>
        /// <param name="newVersion">True for versioning and false for modifying existing version</param>
        /// <param name="lsort">Determines the sorting of the listing</param>
        /// <returns></returns>
        [WAMWebMethod]
        public WAMListing<WAMEntryListing.Row>.Page CreateNewDocumentWithImageProcessingCheck(string repository, int parentFolderID, string newDocName, bool autoRename, int volumeId, bool willAddPages, bool skipImageProcessingCheck, bool newVersion = false, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            // Check for any issues
            if (!string.IsNullOrWhiteSpace(newDocName) && newDocName.Contains("\\")) //if this is required, there is no util to check the folder name validity?
            {
                throw new InvalidDataException(StringTable.GetString("EXCEPTION_ENTRY_NAME_INVALID"));
            }

            bool isImageProcessingAvailable = true;

            // This branch returns a response with DocumentCreated false and no document when the
            // check is requested and processing is reported unavailable.
            if (!skipImageProcessingCheck && !isImageProcessingAvailable)
            {
                return PrepareCreateNewDocumentResponse(repository, null, isImageProcessingAvailable);
            }

            //// Get DocumentInfo
            DocumentInfo newDocument = null;
            try
            {
                // Create Document with no pages or with pages to be added later
                newDocument =  willAddPages ? 
                    CreateNewDocumentToAddPagesTo(repository, parentFolderID, newDocName, autoRename, volumeId, willAddPages, newVersion) : 
                    CreateNewDocumentWithNoPages(repository, parentFolderID, newDocName, autoRename, volumeId, willAddPages, newVersion);

                var response = PrepareCreateNewDocumentResponse(repository, newDocument, isImageProcessingAvailable);

                WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);

                // Get the row number
                if (newDocument == null)
                {
                    FolderInfo pFolder = (FolderInfo)repo.OpenEntries.GetEntry(parentFolderID, OpenOption.DiscardCached, ShortcutOption.FollowShortcut);
                    try
                    {
                        var existingDoc = Entry.GetEntryInfo(pFolder, newDocName, pFolder.Session);
                        response = PrepareCreateNewDocumentResponse(repository, newDocument, isImageProcessingAvailable);

                        if (existingDoc != null && existingDoc.EntryType == EntryType.Document)
                        {
                            response["IsUnderVersionControl"] = (existingDoc as DocumentInfo).IsUnderVersionControl;
                        }

                        repo.OpenEntries.Close(parentFolderID);

                        return response;
                    }
                    catch
                    {
                        // No entry of that name: nothing was created.
                        return response;
                    }
                }
                // The browse listing for the parent and sort order is rebuilt so rowNum reflects
                // the newly added document.
                WAMFolderListing.RemoveListingForBrowse(repository + "_" + parentFolderID + "_" + (int)lsort, Session);
                var listing = WAMFolderListing.AddListingForBrowse(repository, parentFolderID, Session, 0, lsort); //after folder created, we'll recache the folder listing
                var rowNum = listing.GetRowNumberForName(response["Name"].ToString(), 1);
                response["rowNum"] = rowNum;

                listing.Dispose();
                return response;
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                return ProcessCreateNewDocumentException(ex, repository, newDocument, newDocName, isImageProcessingAvailable);
            }
        }
        #endregion

        #region Import and Append to Browse
        [WAMWebMethod]
        public WAMEntryMovementStatus MoveEntries(string repository, int[] entryIDs, int tgtFolderID, bool allowAutoRename) //for asks interface, it will handle its own queuing
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            WAMEntryMovementOperation op = new WAMEntryMovementOperation();
            WAMEntryMovementParameters parameters = new WAMEntryMovementParameters()
            {
                DeleteOrigin = true,
                EntryIDs = entryIDs,
                AllowAutoRename = allowAutoRename,
                TgtFolderID = tgtFolderID,
            };

            op.SetProperties(parameters);

            op.Start(repository);
            op.WaitUntilFinished(); //for move operations, this will always be completed at this state
            op.PreEnd();
            return op.Status;
        }

        [WAMWebMethod]
        public string MoveEntriesAsync(string repository, int[] entryIDs, int tgtFolderID, bool allowAutoRename) //for asks interface, it will handle its own queuing
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            WAMEntryMovementOperation op = new WAMEntryMovementOperation();
            WAMEntryMovementParameters parameters = new WAMEntryMovementParameters()
            {
                DeleteOrigin = true,
                EntryIDs = entryIDs,
                AllowAutoRename = allowAutoRename,
                TgtFolderID = tgtFolderID,
            };
            // IsAsync is set before SetProperties so the parameters are applied to an asynchronous
            // operation.
            op.IsAsync = true;
            op.SetProperties(parameters);

            op.StartAsync(repository);
            op.PreEnd();
            return op.Token;
        }

        [WAMWebMethod]
        public WAMEntryMovementStatus MoveEntriesGetIndex(string repository, int[] entryIDs, int tgtFolderID, bool allowAutoRename, int[] entryPages, int isFolder, string listingID, ListSortingType lsort = ListSortingType.Name_Asc) //for asks interface, it will handle its own queuing
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            if (isFolder < 0 || isFolder > 9) //this should be a valid listingID, constants defined in WAMEntryListing.cs
            { //cannot delete the root, for example. If one really has to, we can add an option to indicate it's a pageNum set (Folder/SmartFolder/SancFolder/SearchFolder)
                throw new Exception(StringTable.GetErrorString("LFCR_E_OUT_OF_RANGE"));
            }
            int[] totalEntryIDs;
            if (entryPages.Length != 0)
            {
                int[] pagesEntryIDs = GetEntryIDFromPages(repository, entryPages, isFolder, listingID, lsort);
                totalEntryIDs = entryIDs.Concat(pagesEntryIDs).ToArray();
            }
            else
            {
                totalEntryIDs = entryIDs;
            }

            WAMEntryMovementOperation op = new WAMEntryMovementOperation();
            WAMEntryMovementParameters parameters = new WAMEntryMovementParameters()
            {
                DeleteOrigin = true,
                EntryIDs = totalEntryIDs,
                AllowAutoRename = allowAutoRename,
                TgtFolderID = tgtFolderID,
                Lsort = lsort
            };

            op.SetProperties(parameters);

            op.Start(repository);
            op.WaitUntilFinished(); //for move operations, this will always be completed at this state
            op.PreEnd();
            return op.Status;
        }


        [WAMWebMethod]
        public string MoveEntriesGetIndexAsync(string repository, int[] entryIDs, int tgtFolderID, bool allowAutoRename, int[] entryPages, int isFolder, string listingID, ListSortingType lsort = ListSortingType.Name_Asc) //for asks interface, it will handle its own queuing
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            if (isFolder < 0 || isFolder > 9) //this should be a valid listingID, constants defined in WAMEntryListing.cs
            { //cannot delete the root, for example. If one really has to, we can add an option to indicate it's a pageNum set (Folder/SmartFolder/SancFolder/SearchFolder)
                throw new Exception(StringTable.GetErrorString("LFCR_E_OUT_OF_RANGE"));
            }
            int[] totalEntryIDs;
            if (entryPages.Length != 0)
            {
                int[] pagesEntryIDs = GetEntryIDFromPages(repository, entryPages, isFolder, listingID, lsort);
                totalEntryIDs = entryIDs.Concat(pagesEntryIDs).ToArray();
            }
            else
            {
                totalEntryIDs = entryIDs;
            }

            WAMEntryMovementOperation op = new WAMEntryMovementOperation();
            WAMEntryMovementParameters parameters = new WAMEntryMovementParameters()
            {
                DeleteOrigin = true,
                EntryIDs = totalEntryIDs,
                AllowAutoRename = allowAutoRename,
                TgtFolderID = tgtFolderID,
                Lsort = lsort
            };
            op.IsAsync = true;
            op.SetProperties(parameters);

            op.StartAsync(repository);
            op.PreEnd();
            return op.Token;
        }

        [WAMWebMethod]
        public WAMEntryMovementStatus CopyEntries(string repository, int[] entryIDs, int tgtFolderID, bool allowAutoRename) //for asks interface, it will handle its own queuing
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            WAMEntryMovementOperation op = new WAMEntryMovementOperation();
            WAMEntryMovementParameters parameters = new WAMEntryMovementParameters()
            {
                DeleteOrigin = false,
                AllowAutoRename = allowAutoRename,
                EntryIDs = entryIDs,
                TgtFolderID = tgtFolderID,
            };

            op.SetProperties(parameters);

            op.Start(repository);
            op.WaitUntilFinished(); //for move operations, this will always be completed at this state
            op.PreEnd();
            return op.Status;
        }

        [WAMWebMethod]
        public string CopyEntriesAsync(string repository, int[] entryIDs, int tgtFolderID, bool allowAutoRename) //for asks interface, it will handle its own queuing
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            WAMEntryMovementOperation op = new WAMEntryMovementOperation();
            WAMEntryMovementParameters parameters = new WAMEntryMovementParameters()
            {
                DeleteOrigin = false,
                AllowAutoRename = allowAutoRename,
                EntryIDs = entryIDs,
                TgtFolderID = tgtFolderID,
            };
            op.IsAsync = true;
            op.SetProperties(parameters);

            op.StartAsync(repository);
            op.WaitUntilFinished(); //for move operations, this will always be completed at this state
            return op.Token;
        }

        [WAMWebMethod]
        public WAMEntryMovementStatus CopyEntriesGetIndex(string repository, int[] entryIDs, int tgtFolderID, bool allowAutoRename, int[] entryPages, int isFolder, string listingID, ListSortingType lsort = ListSortingType.Name_Asc) //for asks interface, it will handle its own queuing
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            if (isFolder < 0 || isFolder > 9) //this should be a valid listingID, constants defined in WAMEntryListing.cs
            { //cannot delete the root, for example. If one really has to, we can add an option to indicate it's a pageNum set (Folder/SmartFolder/SancFolder/SearchFolder)
                throw new Exception(StringTable.GetErrorString("LFCR_E_OUT_OF_RANGE"));
            }
            int[] totalEntryIDs;
            if (entryPages.Length != 0)
            {
                int[] pagesEntryIDs = GetEntryIDFromPages(repository, entryPages, isFolder, listingID, lsort);
                totalEntryIDs = entryIDs.Concat(pagesEntryIDs).ToArray();
            }
            else
            {
                totalEntryIDs = entryIDs;
            }

            WAMEntryMovementOperation op = new WAMEntryMovementOperation();
            WAMEntryMovementParameters parameters = new WAMEntryMovementParameters()
            {
                DeleteOrigin = false,
                AllowAutoRename = allowAutoRename,
                EntryIDs = totalEntryIDs,
                TgtFolderID = tgtFolderID,
            };

            op.SetProperties(parameters);

            op.Start(repository);
            op.WaitUntilFinished(); //for move operations, this will always be completed at this state
            op.PreEnd();
            return op.Status;
        }

        [WAMWebMethod]
        public string CopyEntriesGetIndexAsync(string repository, int[] entryIDs, int tgtFolderID, bool allowAutoRename, int[] entryPages, int isFolder, string listingID, ListSortingType lsort = ListSortingType.Name_Asc) //for asks interface, it will handle its own queuing
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            if (isFolder < 0 || isFolder > 9) //this should be a valid listingID, constants defined in WAMEntryListing.cs
            { //cannot delete the root, for example. If one really has to, we can add an option to indicate it's a pageNum set (Folder/SmartFolder/SancFolder/SearchFolder)
                throw new Exception(StringTable.GetErrorString("LFCR_E_OUT_OF_RANGE"));
            }
            int[] totalEntryIDs;
            if (entryPages.Length != 0)
            {
                int[] pagesEntryIDs = GetEntryIDFromPages(repository, entryPages, isFolder, listingID, lsort);
                totalEntryIDs = entryIDs.Concat(pagesEntryIDs).ToArray();
            }
            else
            {
                totalEntryIDs = entryIDs;
            }

            WAMEntryMovementOperation op = new WAMEntryMovementOperation();
            WAMEntryMovementParameters parameters = new WAMEntryMovementParameters()
            {
                DeleteOrigin = false,
                AllowAutoRename = allowAutoRename,
                EntryIDs = totalEntryIDs,
                TgtFolderID = tgtFolderID,
                Lsort = lsort
            };
            op.IsAsync = true;
            op.SetProperties(parameters);

            op.StartAsync(repository);
            op.PreEnd();
            return op.Token;
        }
        #endregion

        #region CopySelectedAndCreate
        [WAMWebMethod]
        public SerializableDictionary<string, object> CreateNewLibrary(string repository, string newLibraryName, int[] entryIDs, int[] entryPages, int isFolder, string listingID, bool autoRename)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

            WAMRepository repo = GetRepositoryByName(repository);
            int uaId = 0;
            try
            {
                AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

                Action action = () =>
                {
                    var ua = UserArea.Create(new UserAreaInfo() { Name = newLibraryName }, repo.Session);
                    uaId = ua.Id;
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
            }
            catch (Exception ex)
            {
                SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>() { { "Message", ex.Message }, { "StackTrace", ex.StackTrace }, { "Type", ex.GetType().ToString() } };
                return retVal;
            }

            // The library is created first, and entries are added only if creation succeeds. A
            // creation failure returns the exception's message, stack trace and type as a
            // dictionary instead of throwing.
            return AddEntriesToLibrary(repository, entryIDs, entryPages, isFolder, listingID, uaId);
        }
        #endregion

        #region RemoveLibrary
        [WAMWebMethod]
        public SerializableDictionary<string, object> RemoveLibrary(string repository, int libraryID)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

            WAMRepository repo = GetRepositoryByName(repository);

            Action action = () =>
            {
                UserArea.Delete(libraryID, repo.Session);
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
            return new SerializableDictionary<string, object>();
        }

        #endregion

        #region RenameLibrary
        [WAMWebMethod]
        public SerializableDictionary<string, object> RenameLibrary(string repository, int libraryID, string newLibraryName)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

            WAMRepository repo = GetRepositoryByName(repository);

            Action action = () =>
            {
                UserAreaInfo ua = UserArea.GetInfo(libraryID, repo.Session);
                ua.Name = newLibraryName;
                ua.Save();
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
            return new SerializableDictionary<string, object>();
        }

        #endregion

        #region AddEntriesToLibrary
        [WAMWebMethod]
        public SerializableDictionary<string, object> AddEntriesToLibrary(string repository, int[] entryIDs, int[] entryPages, int isFolder, string listingID, int libraryID, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            WAMRepository repo = GetRepositoryByName(repository);

            UserAreaInfo ua = null;

            Action action = () =>
            {
                ua = UserArea.GetInfo(libraryID, repo.Session);
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);

            // isFolder is validated after the library is fetched, so an invalid value still costs
            // one repository round trip.
            if (isFolder < 0 || isFolder > 9) //this should be a valid listingID, constants defined in WAMEntryListing.cs
            { //cannot delete the root, for example. If one really has to, we can add an option to indicate it's a pageNum set (Folder/SmartFolder/SancFolder/SearchFolder)
                throw new Exception(StringTable.GetErrorString("LFCR_E_OUT_OF_RANGE"));
            }
            int[] totalEntryIDs;
            if (entryPages.Length != 0)
            {
                int[] pagesEntryIDs = GetEntryIDFromPages(repository, entryPages, isFolder, listingID, lsort);
                totalEntryIDs = entryIDs.Concat(pagesEntryIDs).ToArray();
            }
            else
            {
                totalEntryIDs = entryIDs;
            }

            // The library is saved after every added entry. Entries added before a failing id stay
            // in the library.
            foreach (var id in totalEntryIDs)
            {
                var entry = repo.OpenEntries.GetEntry(id, OpenOption.UseCached, ShortcutOption.ReturnShortcut);

                ua.AddEntry(entry);
                ua.Save();
            }

            ua.Save();

            // The cached listing is refreshed before it is rebuilt, so NumberOfEntries counts the
            // new contents.
            WAMLibraryListing.RefreshLibraryListing(repository, libraryID, Session, lsort); //delete listing first

            retVal["NumberOfEntries"] = WAMLibraryListing.AddListingForBrowse(repository, libraryID, Session, 0, lsort, isRecent: false).RowCount; //cache

            return retVal;
        }

        [WAMWebMethod]
        public SerializableDictionary<string, object> AddEntriesToStarred(string repository, int[] entryIDs, int[] entryPages, int isFolder, string listingID, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

            WAMRepository repo = GetRepositoryByName(repository);
            Version version = new Version(repo.Server.VersionNumber / 100, repo.Server.VersionNumber % 100);
            // The server reports its version as one integer, major times one hundred plus minor,
            // so 1004 becomes 10.4. It is compared against min_server_major_version taken as a major
            // version, so any server below 10.0 is rejected before the starred area is touched.
            if (version < new Version(min_server_major_version, 0))
            {
                throw new Exception(WebAccessMobileResources.StringTable.GetErrorString("EIC_UNSUPPORTED_SERVER_VERSION"));
            }

            UserAreaInfo ua = null;

            Action action = () =>
            {
                ua = WAMLibraryListing.GetOrCreateStarredArea(repo.Session);
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);

            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            if (isFolder < 0 || isFolder > 9) //this should be a valid listingID, constants defined in WAMEntryListing.cs
            { //cannot delete the root, for example. If one really has to, we can add an option to indicate it's a pageNum set (Folder/SmartFolder/SancFolder/SearchFolder)
                throw new Exception(StringTable.GetErrorString("LFCR_E_OUT_OF_RANGE"));
            }
            int[] totalEntryIDs;
            if (entryPages.Length != 0)
            {
                int[] pagesEntryIDs = GetEntryIDFromPages(repository, entryPages, isFolder, listingID, lsort);
                totalEntryIDs = entryIDs.Concat(pagesEntryIDs).ToArray();
            }
            else
            {
                totalEntryIDs = entryIDs;
            }

            foreach (var id in totalEntryIDs)
            {
                var entry = repo.OpenEntries.GetEntry(id, OpenOption.UseCached, ShortcutOption.ReturnShortcut);

                ua.AddEntry(entry);
                ua.Save();
            }

            ua.Save();

            WAMLibraryListing.RefreshLibraryListing(repository, ua.Id, Session, lsort); //delete listing first

            retVal["NumberOfEntries"] = WAMLibraryListing.AddListingForBrowse(repository, ua.Id, Session, 0, lsort, isRecent: false).RowCount; //cache

            return retVal;
        }

        [WAMWebMethod]
        public SerializableDictionary<string, object> AddEntriesToRecent(string repository, int[] entryIDs, int[] entryPages, int isFolder, string listingID, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            WAMRepository repo = GetRepositoryByName(repository);
            // Same version split as the starred path: 903 becomes 9.3, which is below 10.0 and
            // throws the unsupported-server error before any listing or user area work starts.
            Version version = new Version(repo.Server.VersionNumber / 100, repo.Server.VersionNumber % 100);
            if (version < new Version(min_server_major_version, 0))
            {
                throw new Exception(WebAccessMobileResources.StringTable.GetErrorString("EIC_UNSUPPORTED_SERVER_VERSION"));
            }

            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            if (isFolder < 0 || isFolder > 9) //this should be a valid listingID, constants defined in WAMEntryListing.cs
            { //cannot delete the root, for example. If one really has to, we can add an option to indicate it's a pageNum set (Folder/SmartFolder/SancFolder/SearchFolder)
                throw new Exception(StringTable.GetErrorString("LFCR_E_OUT_OF_RANGE"));
            }
            int[] totalEntryIDs;
            if (entryPages.Length != 0)
            {
                int[] otherEntryIds = null;
                Action action = () =>
                {
                    otherEntryIds = GetEntryIDFromPages(repository, entryPages, isFolder, listingID, lsort);
                };
                WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
                totalEntryIDs = entryIDs.Concat(otherEntryIds).ToArray();
            }
            else
            {
                totalEntryIDs = entryIDs;
            }

            UserAreaInfo recentDocumentUserArea = null;
            UserAreaInfo recentFolderUserArea = null;
            Action action2 = () =>
            {
                recentDocumentUserArea = WAMLibraryListing.GetOrCreateRecentDocumentsArea(repo);
                recentFolderUserArea = WAMLibraryListing.GetOrCreateRecentFoldersArea(repo);
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action2); //Wrapped recent doc and folder area creation in an action so that we don't fail on concurrency issues while creating the area

            bool containsDoc = false;
            bool containsFolder = false;

            foreach (var id in totalEntryIDs)
            {
                // Shortcuts are followed here, so a shortcut is recorded in the recent list for
                // its target's type.
                var entry = repo.OpenEntries.GetEntry(id, OpenOption.UseCached, ShortcutOption.FollowShortcut);
                UserAreaInfo userArea = entry.EntryType == EntryType.Document ? recentDocumentUserArea : recentFolderUserArea;
                if (entry.EntryType == EntryType.Document)
                {
                    containsDoc = true;
                }
                else
                {
                    containsFolder = true;
                }
                // An entry not yet in the recent area raises ENTRYID_NOT_FOUND, and it is then
                // added. Either way it is moved to the bottom, which marks it as the most recent.
                UserAreaEntryInfo uaEntry = null;
                try
                {
                    uaEntry = UserArea.GetUserAreaEntryInfo(userArea, entry.Id, repo.Session);
                }
                catch (ObnevioRepositoryException ex)
                {
                    if (ex.ErrorCode != (int)LfErrorEnum.ENTRYID_NOT_FOUND)
                    {
                        throw;
                    }
                    uaEntry = UserArea.CreateUserAreaEntryInfo(userArea, entry.Id, repo.Session);
                    uaEntry.Save();
                }
                uaEntry.MoveToBottom();

                userArea.Save();
            }

            // Refresh Recent Doc/Recent Folder if we recently document/folder to it
            if (containsDoc)
            {
                WAMLibraryListing.RefreshLibraryListing(repository, recentDocumentUserArea.Id, Session, lsort);
                retVal["NumberOfEntries"] = WAMLibraryListing.AddListingForBrowse(repository, recentDocumentUserArea.Id, Session, 0, lsort, isRecent: true).RowCount; //cache
            }
            if (containsFolder)
            {
                WAMLibraryListing.RefreshLibraryListing(repository, recentFolderUserArea.Id, Session, lsort);
                retVal["NumberOfFolderEntries"] = WAMLibraryListing.AddListingForBrowse(repository, recentFolderUserArea.Id, Session, 0, lsort, isRecent: true).RowCount; //cache
            }

            return retVal;
        }


        #endregion

        #region RemoveEntriesFromLibrary
        [WAMWebMethod]
        public SerializableDictionary<string, object> RemoveEntriesFromStarred(string repository, int[] entryIDs, int[] entryPages)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

            WAMRepository repo = GetRepositoryByName(repository);

            // The version number is split into major (integer divided by 100) and minor
            // (remainder), so 1100 gives 11.0. Servers below major min_server_major_version are refused
            // before the starred area is looked up or created.
            Version version = new Version(repo.Server.VersionNumber / 100, repo.Server.VersionNumber % 100);
            if (version < new Version(min_server_major_version, 0))
            {
                throw new Exception(WebAccessMobileResources.StringTable.GetErrorString("EIC_UNSUPPORTED_SERVER_VERSION"));
            }

            SerializableDictionary<string, object> ret = null;


            Action action = () =>
            {
                UserAreaInfo ua = WAMLibraryListing.GetOrCreateStarredArea(repo.Session);

                ret = RemoveEntriesFromLibrary(repository, entryIDs, entryPages, ua.Id);
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);

            return ret;
        }
        [WAMWebMethod]
        public SerializableDictionary<string, object> RemoveEntriesFromRecent(string repository, int[] entryIDs, int[] entryPages)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);

            WAMRepository repo = GetRepositoryByName(repository);

            // Same major and minor split as the other recent and starred methods; the check must
            // run before the recent areas are looked up, because those lookups may create them.
            Version version = new Version(repo.Server.VersionNumber / 100, repo.Server.VersionNumber % 100);
            if (version < new Version(min_server_major_version, 0))
            {
                throw new Exception(WebAccessMobileResources.StringTable.GetErrorString("EIC_UNSUPPORTED_SERVER_VERSION"));
            }

            UserAreaInfo recentDocumentUserArea = null;
            UserAreaInfo recentFolderUserArea = null;
            SerializableDictionary<string, object> results = null;
            Action action = () =>
            {
                recentDocumentUserArea = WAMLibraryListing.GetOrCreateRecentDocumentsArea(repo);
                results = RemoveEntriesFromLibrary(repository, entryIDs, entryPages, recentDocumentUserArea.Id);
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
            
            // The folder area is handled after the document area, and its count is merged into the
            // document result as NumberOfFolderEntries.
            recentFolderUserArea = WAMLibraryListing.GetOrCreateRecentFoldersArea(repo);

            results["NumberOfFolderEntries"] = RemoveEntriesFromLibrary(repository, entryIDs, entryPages, recentFolderUserArea.Id)["NumberOfEntries"];
            return results;
        }

        /// <summary>
        /// Returns the total count of rows
        /// </summary>
        /// <param name="repository"></param>
        /// <param name="entryIDs"></param>
        /// <param name="entryPages"></param>
        /// <param name="libraryID"></param>
        /// <param name="lsort"></param>
        /// <returns></returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> RemoveEntriesFromLibrary(string repository, int[] entryIDs, int[] entryPages, int libraryID, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            WAMRepository repo = GetRepositoryByName(repository);
            UserAreaInfo ua = null;
            int[] totalEntryIds = null;

            Action action = () =>
            {
                ua = UserArea.GetInfo(libraryID, repo.Session);

                if (entryPages.Length != 0)
                {
                    // Library pages are resolved with listing type 2, using the library id as the
                    // listing id.
                    int[] pagesEntryIDs = GetEntryIDFromPages(repository, entryPages, 2, libraryID.ToString(), lsort);
                    totalEntryIds = entryIDs.Concat(pagesEntryIDs).ToArray();
                }
                else
                {
                    totalEntryIds = entryIDs;
                }
            };
            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);

            foreach (var id in totalEntryIds)
            {
                var entry = repo.OpenEntries.GetEntry(id, OpenOption.UseCached, ShortcutOption.ReturnShortcut);

                // Removals are saved once after the loop. A failure partway leaves none of the
                // removals saved.
                ua.RemoveEntry(entry);

            }

            ua.Save();

            WAMLibraryListing.RefreshLibraryListing(repository, libraryID, Session, lsort);

            retVal["NumberOfEntries"] = WAMLibraryListing.AddListingForBrowse(repository, libraryID, Session, 0, lsort, isRecent: false).RowCount; //cache

            return retVal;
        }

        #endregion

        /// <summary>
        /// Checks if the repository has image processing enabled. If this server is clustered and the cluster nodes are distributed,
        /// or there is only one image processing server, with no image process plugin, it can successfully perform an image processing call.
        /// Otherwise, image processing is not available.
        /// </summary>
        /// <returns>true if imageprocessing is available, otherwise false. See above to see when image processing is available.</returns>
        private bool CheckIfImageProcessingIsAvailable()
        {
            return WebAccessMobile.ImportAppendImage.IsImageProcessingServiceAvailable || NewDocumentPageImporter.Instance.DistributedImageProcessingReachable;
        }

        /// <summary>
        /// Gets the Volume ID stored in Weblink.Config for the configured volume for creating new documents
        /// </summary>
        /// <returns>An int representing (but not guaranteeing) the existence of the volume.</returns>
        private int GetVolumeIDStoredInConfig()
        {
            var session = WebAccessMobileSession.GetSessionObject(Context.Session);
            var settings = session.ConnectionManager.GetLoggedInUserSettings(session);
            var defaultVolume = settings.DefaultImportVolume;

            int defaultVolumeIDToImport;
            // A missing or non-numeric default volume setting gives -1, which callers pass on as
            // the volume id.
            var valid = Int32.TryParse(defaultVolume, out defaultVolumeIDToImport);

            if (!valid)
            {
                return -1;
            }
            return defaultVolumeIDToImport;
        }

        /// <summary>
        /// Generates the lfmobile and weblink links for the entry.
        /// </summary>
        /// <param name="repository">The repository the entry is on</param>
        /// <param name="entry">The entry to generate to link for</param>
        /// <returns>A dictionary mapping a string of "WALink" or "MobileLink" to their respective links</returns>
        private SerializableDictionary<string, string> GenerateLFLink(string repository, EntryInfo entry)
        {
            SerializableDictionary<string, string> retVal = new SerializableDictionary<string, string>();
            retVal["WALink"] = "";
            retVal["MobileLink"] = "";

            var repo = GetRepositoryByName(repository);
            var session = repo.Session;
            string relativeMobilePath;
            string relativeWAWebPath;
            bool isDemo = false;

            if (entry.EntryType == EntryType.Document)
            {
                var doc = repo.OpenEntries.GetEntry(entry.Id, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as DocumentInfo;
                try
                {
                    var docStats = doc.GetStatistics();
                    // Documents with image or text pages link to the page view. Documents with no
                    // pages and no electronic file link to metadata. Everything else links to the
                    // electronic file. Any failure falls back to metadata.
                    if (docStats.ImagePageCount > 0 || docStats.TextPageCount > 0)
                    {
                        relativeMobilePath = string.Format("index.aspx?db={0}&demomode={1}#id={2};view={3}", repository, isDemo?1:0, entry.Id, "pages");
                        relativeWAWebPath = string.Format("index.aspx?db={0}#id={1};view={2}", repository, entry.Id, "pages");
                    }
                    else if (doc.ElecDocumentSize == 0)
                    {
                        relativeMobilePath = string.Format("index.aspx?db={0}&demomode={1}#id={2};view={3}", repository, isDemo ? 1 : 0, entry.Id, "metadata");
                        relativeWAWebPath = string.Format("index.aspx?db={0}#id={1};view={2}", repository, entry.Id, "metadata");
                    }
                    else
                    {
                        relativeMobilePath = string.Format("electronicfile.aspx?db={0}&id={1}&demomode={2}", repository, (entry as DocumentInfo).Id, isDemo ? 1 : 0);
                        relativeWAWebPath = string.Format("electronicfile.aspx?db={0}&id={1}", repository, (entry as DocumentInfo).Id);
                    }
                }
                catch (Exception ex)
                {
                    AppServerLogger.LogException(ex);
                    relativeMobilePath = string.Format("index.aspx?db={0}&demomode={1}#id={2};view={3}", repository, isDemo?1:0, entry.Id, "metadata");
                    relativeWAWebPath = string.Format("index.aspx?db={0}#id={1};view={2}", repository, entry.Id, "metadata");
                }
            }
            else
            {
                relativeMobilePath = string.Format("index.aspx?db={0}&demomode={1}#id={2};view={3}", repository, isDemo ? 1 : 0, entry.Id, "browser");
                relativeWAWebPath = string.Format("index.aspx?db={0}#id={1};view={2}", repository, entry.Id, "browser");
            }


            //Checking if we are mobile
            //This is not necessary, but if we want to create the links from a non mobile (repository) standpoint, we can set up
            //email domains for the repository and use that instead. They'd have to remember to edit configwalaunch.aspx just like a user
            //would need to with the mobile link. In other words, it would be one more setting, that may or may not be the same as
            //emaillink options.
            string baseUrl = WebAccessMobileConfig.Configuration.Instance.GetConfiguration().EmailLinkOptions.WABaseURL;
            if (OperationMode.Mode == Mode.Cloud && WebAccess.WebStorage.WebStorageUtil.GetWebStorageMode() == WebAccess.WebStorage.WebStorageMode.Sharepoint)
            {
                baseUrl = WebAccessMobileConfig.CloudConfigurationCache.Instance.GetConfiguration().EmailLinkOptions.WABaseURL;
            }
            else
            {
                baseUrl = WebAccessMobileConfig.Configuration.Instance.GetConfiguration().EmailLinkOptions.WABaseURL;
            }
            // The web link's scheme, host and port come from the configured base URL. The mobile
            // link's host and port come from the current request.
            Uri uri = new Uri(baseUrl);
            Uri mobileUri = HttpContext.Current.Request.Url;

            string mobilePathType = uri.Scheme.ToLower();
            string webPathType = mobileUri.Scheme.ToLower();

            //Electron has issues when solely depending on HTTP and HTTPS, so we override that.
            webPathType = (webPathType == "http") ? "lfmobile" : "lfmobile";

            string baseNameMobile = uri.Host;
            string baseNameWeb = mobileUri.Host;

            int basePortNumberMobile = uri.Port;
            int basePortNumberWeb = mobileUri.Port;


            //just in case there is a problem splitting we have a backup.
            try
            {
                var mobileRepo = uri.Segments[1];
                var webRepo = mobileUri.Segments[1];

                // Port 80 is left out of the host part and any other port is appended, so https on
                // 443 shows ":443".
                retVal["WALink"] = String.Format("{0}://{1}/{2}{3}", mobilePathType, (basePortNumberMobile == 80) ? baseNameMobile : baseNameMobile + ":" + basePortNumberMobile, mobileRepo, relativeWAWebPath);
                retVal["MobileLink"] = String.Format("{0}://{1}/{2}{3}", webPathType, (basePortNumberWeb == 80) ? baseNameWeb : baseNameWeb + ":" + basePortNumberWeb, webRepo, relativeMobilePath);

            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
                retVal["WALink"] = String.Format("{0}://{1}/{2}", mobilePathType, (basePortNumberMobile == 80) ? baseNameMobile : baseNameMobile + ":" + basePortNumberMobile, relativeWAWebPath);
                retVal["MobileLink"] = String.Format("{0}://{1}/{2}", webPathType, (basePortNumberWeb == 80) ? baseNameWeb : baseNameWeb + ":" + basePortNumberWeb, relativeMobilePath);
            }

            return retVal;
        }

        /// <summary>
        /// Converts a string to a hyperlink string: url -> &lt;a href="url"&gt;url&lt;/a&gt;
        /// </summary>
        /// <param name="url">The url to represent as a string (no checks for validity)</param>
        /// <returns>An html anchor tag</returns>
        private string MakeLink(string url)
        {
            return string.Format("<a href=\"{0}\">{0}</a>", url);
        }

        /// <summary>
        /// Prepares a response based on the entryName of the document and the imageEnabled.
        /// It returns the same response as SummarizeEntries, but with extra fields describing if
        /// the entry was created succesfully, whether image processing is available and the name that the document was created with
        /// in case name conflicts occured. This is used within create new doc and create new doc with pages.
        /// </summary>
        /// <param name="repository">The repository the entry belongs to</param>
        /// <param name="newDocument">The document that is created. Passing in a null value indicates unsuccessful doc creation.</param>
        /// <param name="isImageProcessingAvailable">Whether image processing is available</param>
        /// <returns></returns>
        private WAMListing<WAMEntryListing.Row>.Page PrepareCreateNewDocumentResponse(string repository, DocumentInfo newDocument, bool isImageProcessingAvailable)
        {
            WAMListing<WAMEntryListing.Row>.Page retVal = new WAMListing<WAMEntryListing.Row>.Page();
            
            // If the document was created succesfully.
            if (newDocument != null)
            {
                retVal = WAMEntryListing.SummarizeEntries(repository, new[] { newDocument.Id });
                retVal["ID"] = newDocument.Id;
                retVal["Name"] = newDocument.Name;
                retVal["AvailableName"] = newDocument.Name;
                retVal["DocumentCreated"] = true;
            }
            else
            {
                retVal["DocumentCreated"] = false;
            }
                        
            retVal["IsImageProcessingAvailable"] = isImageProcessingAvailable;
            if (newDocument != null)
            {
                AppServerLogger.TraceMessage(string.Format("Document Created. DocId = {0}", newDocument.Id));
            }
            return retVal;
        }

        /// <summary>
        /// Creates the document given the required info.
        /// </summary>
        /// <param name="repoName">The repository to create the document on</param>
        /// <param name="parentFolderID">The folder to create the document under</param>
        /// <param name="newDocName">The name of the document to create</param>
        /// <param name="autoRename">Whether to auto rename the document</param>
        /// <param name="volumeID">The volumeId chosen by the user to create the document on. Pass in a negative number to use the default. Note: volume id's are positive.</param>
        /// <param name="volumeIDFromConfig">The stored volume id stored in the LFMobile.Config. Use GetVolumeIDStoredInConfig()</param>
        /// <param name="deviceID">The current device id.</param>
        /// <returns></returns>
        private DocumentInfo CreateDocument(string repoName, int parentFolderID, string newDocName, bool autoRename, int volumeID, int volumeIDFromConfig, string deviceID)
        {
            DocumentInfo newDocument = null;

            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            WebAccessMobileCommon.Connection.WAMRepository repo = session.ConnectionManager.GetRepositoryByName(repoName, false, "", "");
            FolderInfo pFolder = (FolderInfo)repo.OpenEntries.GetEntry(parentFolderID, OpenOption.DiscardCached, ShortcutOption.FollowShortcut);

            // Convert strings to VolumeInfo
            VolumeInfo volumeInfo = null;
            // A negative id selects the configured volume. The callers have already replaced ids
            // of zero or below with the configured one.
            if (volumeID >= 0)
            {
                volumeInfo = repo.VolumeCache.GetVolumeInfo(volumeID, repo.Session);
            }
            else
            {
                volumeInfo = repo.VolumeCache.GetVolumeInfo(volumeIDFromConfig, repo.Session);
            }


            // Apply tokens
            WAMTokenReplacer replacer = new WAMTokenReplacer(repo);
            newDocName = replacer.ReplaceTokens(newDocName);
            // The name is suggested after token replacement, so the collision check sees the final
            // name.
            if (autoRename)
            {
                newDocName = pFolder.GetNameSuggestionForChild(newDocName);
            }

            try
            {
                newDocument = new DocumentInfo(repo.Session);
                newDocument.Create(pFolder, newDocName, volumeInfo.Name, EntryNameOption.Rename);
                replacer.UpdateCount();

            }
            catch (ObnevioRepositoryException ex)
            {
                // This error code is rewritten to a message that documents cannot be created
                // directly under a record series.
                if (ex.ErrorCode == (int)LfErrorEnum.FAILED_ADD_DOCUMENT_TO_FLDR)
                {
                    throw new Exception("Only folders are allowed to be created directly under a record series.");
                }

                throw ex;
            }

            return newDocument;
        }

        /// <summary>
        /// Creates a new document with no pages. It updates the count as well. Also starts the prepare async job.
        /// </summary>
        /// <param name="repository">The repository to create the document on</param>
        /// <param name="parentFolderID">The folderID of the folder to create the document under</param>
        /// <param name="newDocName">The name of the new document</param>
        /// <param name="autoRename">Whether to auto rename the new document</param>
        /// <param name="volumeID">Either -1 or the chosen volumeid</param>
        /// <param name="willAddPages">Whether to add pages to the doc. This affects the last step, in which we acquire the correct information to package back</param>
        /// <param name="newVersion">True for versioning and false for modifying existing version</param>
        /// <returns>The DocumentInfo of the new document</returns>
        private DocumentInfo CreateNewDocumentToAddPagesTo(string repository, int parentFolderID, string newDocName, bool autoRename, int volumeID, bool willAddPages, bool newVersion)
        {
            int volumeIDFromConfig = GetVolumeIDStoredInConfig();

            WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);

            var deviceID = WAMConnectionManager.GetDeviceId(HttpContext.Current.Request);

            //// Know Volume IDs

            // If no volume was specified, use the volume in the Config
            if (volumeID <= 0)
            {
                volumeID = volumeIDFromConfig;
            }

            // Convert volumeid to volume name and check if the user has rights to view it
            VolumeInfo volumeInfo = repo.VolumeCache.GetVolumeInfo(volumeID, repo.Session);
            VolumeRights rights = volumeInfo.GetEffectiveRights();
            // Creating a document that will receive pages needs both create and metadata rights on
            // the volume. Read-only or locked volumes raise VOLUME_LOCKED so the client can offer
            // another volume.
            if (!rights.HasAll(VolumeRights.ENTRY_ACCESS_RIGHTS_CREATE) || !rights.HasAll(VolumeRights.ENTRY_ACCESS_RIGHTS_ADD_OR_UPDATE_METADATA))
            {
                throw new Exception(WebAccessMobileResources.StringTable.GetString("ACCESS_IS_DENIED"));
            }
            if (volumeInfo.IsReadOnly || volumeInfo.IsLocked)
            {
                throw new COMException("", ((int)LfErrorEnum.VOLUME_LOCKED));
            }

            // Get document and prepare job for further manipulation
            DocumentInfo newDocument = null;

            try
            {
                newDocument = CreateDocument(repository, parentFolderID, newDocName, autoRename, volumeID, volumeIDFromConfig, deviceID);
                PrepareAsyncJob(repository, newDocument.Id);
            }
            catch(Exception ex)
            {
                // With newVersion set, a failed create falls back to the existing versioned
                // document of the same name. It is locked if unlocked, emptied of all pages, and
                // reused as the import target.
                if (newVersion)
                {
                    FolderInfo pFolder = (FolderInfo)repo.OpenEntries.GetEntry(parentFolderID, OpenOption.DiscardCached, ShortcutOption.FollowShortcut);
                    try
                    {
                        var existingDoc = Entry.GetEntryInfo(pFolder, newDocName, pFolder.Session);
                        if (existingDoc != null && existingDoc.EntryType == EntryType.Document && (existingDoc as DocumentInfo).IsUnderVersionControl)
                        {
                            newDocument = existingDoc as DocumentInfo;
                            newDocument.Refresh(true);
                            if (!newDocument.IsLocked && !newDocument.IsPersistentlyLocked)
                            {
                                newDocument.Lock(LockType.Check);
                            }
                            newDocument.DeletePages(newDocument.AllPages);

                            PrepareAsyncJob(repository, newDocument.Id);
                        }
                    }
                    catch
                    {
                        // Any failure while reusing returns null, which the caller reports as
                        // DocumentCreated false.
                        return null;
                    }
                }
                else
                {
                    throw ex;
                }
            }

            // With newVersion and no versioned document of that name there is nothing to reuse.
            if (newDocument == null)
            {
                return null;
            }
            // The document is opened and its object pinned in the open-entry cache so later
            // page-import and unlock calls find the same handle.
            repo.OpenEntries.OpenEntry(newDocument.Id); // Open and persist the doc to the cache
            repo.OpenEntries.PersistEntry(newDocument.Id, newDocument);
            return newDocument;
        }

        /// <summary>
        /// Creates a new document with no pages. It updates the count as well. 
        /// </summary>
        /// <param name="repository">The repository to create the document on</param>
        /// <param name="parentFolderID">The folderID of the folder to create the document under</param>
        /// <param name="newDocName">The name of the new document</param>
        /// <param name="autoRename">Whether to auto rename the new document</param>
        /// <param name="volumeID">Either -1 or the chosen volumeid</param>
        /// <param name="willAddPages">Whether to add pages to the doc. This affects the last step, in which we acquire the correct information to package back</param>
        /// <param name="newVersion">True for versioning and false for modifying existing version</param>
        /// <returns>The DocumentInfo of the new document</returns>
        private DocumentInfo CreateNewDocumentWithNoPages(string repository, int parentFolderID, string newDocName, bool autoRename, int volumeID, bool willAddPages, bool newVersion)
        {
            int volumeIDFromConfig = GetVolumeIDStoredInConfig();

            WebAccessMobileCommon.Connection.WAMRepository repo = GetRepositoryByName(repository);

            //// Know Volume IDs

            // If no volume was specified, use the volume in the Config
            if (volumeID <= 0)
            {
                volumeID = volumeIDFromConfig;
            }

            // Convert volumeid to volume name and check if the user has rights to view it
            VolumeInfo volumeInfo = repo.VolumeCache.GetVolumeInfo(volumeID, repo.Session);
            VolumeRights rights = volumeInfo.GetEffectiveRights();
            // The no-pages path only requires create rights and does not check read-only or locked
            // volumes.
            if (!rights.HasAll(VolumeRights.ENTRY_ACCESS_RIGHTS_CREATE))
            {
                throw new Exception(WebAccessMobileResources.StringTable.GetString("ACCESS_IS_DENIED"));
            }

            var deviceID = WAMConnectionManager.GetDeviceId(HttpContext.Current.Request);

            // Get document and prepare job for further manipulation
            DocumentInfo newDocument = null;

            try
            {
                newDocument = CreateDocument(repository, parentFolderID, newDocName, autoRename, volumeID, volumeIDFromConfig, deviceID);
            }
            catch
            {
                // Without newVersion any create failure returns null instead of throwing, unlike
                // the path that adds pages.
                if (newVersion)
                {
                    FolderInfo pFolder = (FolderInfo)repo.OpenEntries.GetEntry(parentFolderID, OpenOption.DiscardCached, ShortcutOption.FollowShortcut);
                    try
                    {
                        var existingDoc = Entry.GetEntryInfo(pFolder, newDocName, pFolder.Session);
                        if (existingDoc != null && existingDoc.EntryType == EntryType.Document && (existingDoc as DocumentInfo).IsUnderVersionControl)
                        {
                            newDocument = existingDoc as DocumentInfo;
                            newDocument.Refresh(true);
                            if (!newDocument.IsLocked && !newDocument.IsPersistentlyLocked)
                            {
                                // The reused document is locked but keeps its pages, and an import
                                // job is still prepared for it.
                                newDocument.Lock(LockType.Check);
                            }

                            PrepareAsyncJob(repository, newDocument.Id);
                        }
                    }
                    catch
                    {
                        return null;
                    }
                }
                else
                {
                    return null;
                }
            }

            // With newVersion and no versioned document of that name there is nothing to reuse.
            if (newDocument == null)
            {
                return null;
            }
            repo.OpenEntries.OpenEntry(newDocument.Id); // Open and persist the doc to the cache
            repo.OpenEntries.PersistEntry(newDocument.Id, newDocument);
            return newDocument;
        }

        /// <summary>
        /// Ties the import job for a newly created or reused document to this device's connection
        /// so later page uploads reach it. Errors are only logged, so document creation still
        /// succeeds without a job.
        /// </summary>
        private void PrepareAsyncJob(string repo, int docId)
        {
            // The device id comes first and the repository name second, as where the job is
            // signalled and dissociated.
            var entryCacheID = new ImportEntryCacheID(WAMConnectionManager.GetDeviceId(HttpContext.Current.Request), repo);
            try
            {
                var importJobId = new ImportJobID(entryCacheID, docId, HttpContext.Current.Session);
                WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(Context.Session);
                session.ConnectionManager.AssociateAsyncJobWithDeviceConnection(importJobId.ToAsyncJobID(), WAMConnectionManager.GetDeviceId(Context.Request));
            }

            catch (Exception ex)
            {
                AppServerLogger.LogException(ex);
            }
        }

        private WAMListing<WAMEntryListing.Row>.Page ProcessCreateNewDocumentException(Exception ex, string repository, DocumentInfo newDocument, string givenDocumentName, bool isImageProcessingAvailable)
        {
            WAMListing<WAMEntryListing.Row>.Page retVal = new WAMListing<WAMEntryListing.Row>.Page();
            // The exception's HResult is converted to a repository error code to choose the reply.
            // Codes not listed are rethrown unchanged.
            LfErrorEnum errorCode = (LfErrorEnum)ErrorHandler.ConvertToLfError(ex.HResult);
            switch (errorCode)
            {
                case LfErrorEnum.ENTRYNAME_ALREADY_EXISTS:
                    retVal["AlreadyExists"] = true;
                    retVal["Message"] = String.Format(StringTable.GetString("OBJECT_WITH_NAME_ALREADY_EXIST_FORMATTER_ERROR"),
                        givenDocumentName);

                    break;

                // Name-too-long and locked-volume errors return the writable volumes as "id:name"
                // pairs so the client can retry elsewhere.
                case LfErrorEnum.NAME_TOO_LONG:                 //For folders its ENTRYNAME_ALREADY_EXISTS, but for docs its NAME_TOO_LONG
                case LfErrorEnum.VOLUME_LOCKED:
                    retVal["DocumentCreated"] = false;
                    retVal["IsImageProcessingAvailable"] = isImageProcessingAvailable;
                    retVal["Volumes"] = GetVolumesString(repository);

                    break;

                case LfErrorEnum.ENTRY_ACCESS_DENIED:
                    throw new Exception(WebAccessMobileResources.StringTable.GetString("EXCEPTION_CREATE_DOCUMENT_PERMISSION_DENIED"));

                //// Misc
                default:
                    throw ex;
            }

            retVal["AvailableName"] = (newDocument != null) ? newDocument.Name : givenDocumentName;
            return retVal;
        }

        public static string GetVolumesString(string repository)
        {
            StringBuilder sb = new StringBuilder();

            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            WebAccessMobileCommon.Connection.WAMRepository repo = session.ConnectionManager.GetRepositoryByName(repository, false, "", "");

            // "first" turns true after the first volume, so a comma goes before every later entry:
            // "3:Main,5:Scans". With no writable volumes the result is an empty string.
            bool first = false;
            foreach (VolumeInfo vol in repo.VolumeCache.GetWritableVolumes(repo.Session))
            {
                if (first)
                {
                    sb.Append(",");
                }

                sb.Append(vol.Id + ":" + vol.Name);
                first = true;
            }

            return sb.ToString();
        }
        #region GeneralRename
        private EntryInfo GeneralRenameEntry(string repository, int entryID, string newName, bool autoRename)
        {
            AssertThatEntryNameIsValid(newName);
            WebAccessMobileSession session = WebAccessMobileSession.GetSessionObject(Context.Session);
            WebAccessMobileCommon.Connection.WAMRepository repo = session.ConnectionManager.GetRepositoryByName(repository, false, username: "");

            EntryInfo en = repo.OpenEntries.GetEntry(entryID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
            try
            {
                // On any failure the cached entry is closed and reopened, and the rename is tried
                // once more. A second failure propagates.
                return GeneralRenameEntryHelper(repo, en, newName, autoRename);
            }
            catch (Exception)
            {
                repo.OpenEntries.Close(entryID);
                en = repo.OpenEntries.GetEntry(entryID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                return GeneralRenameEntryHelper(repo, en, newName, autoRename);
            }
        }

        private EntryInfo GeneralRenameEntryHelper(WAMRepository repo, EntryInfo en, string newName, bool autoRename)
        {
            string oldPath = en.Path;
            // The auto-rename suggestion is taken before token replacement, so the name checked
            // for collisions is not the one written. EntryNameOption.Rename on the move still
            // avoids a clash.
            if (autoRename)
            {
                newName = en.GetParentFolder().GetNameSuggestionForChild(newName);
            }

            //According to this article http://stackoverflow.com/questions/2075805/how-to-use-multiple-replacement-tokens
            //it's best to replace ad-hoc. Unless we get lambda on .NET 5
            WAMTokenReplacer replacer = new WAMTokenReplacer(repo);
            newName = replacer.ReplaceTokens(newName);
            en.MoveTo(en.GetParentFolder(), newName, EntryNameOption.Rename);

            // Recent slots store repository name plus path, so both paths are prefixed the same
            // way before matching.
            UpdateRecentEntryPath(repo, repo.Name + oldPath, repo.Name + en.Path, en.EntryType);
            replacer.UpdateCount();
            return en;
        }

        /// <summary>
        /// Asserts whether the entry name is valid (not null, not empty, and does not support "\"). Raises an exception otherwise
        /// </summary>
        /// <param name="name">The name to check</param>
        private void AssertThatEntryNameIsValid(string name)
        {
            if (string.IsNullOrEmpty(name)) //if this is required, there is no util to check the folder name validity?
            {
                AppServerLogger.TraceMessage("RenameEntry (newName cannot be null or empty)");
                throw new InvalidDataException(StringTable.GetString("ENTRY_NAME_CANNOT_BE_EMPTY"));
            }
            // A name made only of whitespace is rejected, as is any backslash, because the
            // backslash separates path levels.
            if (string.IsNullOrEmpty(name.Trim()) || name.Contains("\\")) //for now we don't support "\"
            {
                AppServerLogger.TraceMessage("RenameEntry (newName is invalid)");

                throw new InvalidDataException(StringTable.GetString("EXCEPTION_ENTRY_NAME_INVALID"));
            }
        }
        #endregion

        public void initRecent(string repository)
        {
            WAMRepository repo = GetRepositoryByName(repository);
            Session sess = repo.Session;
            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            List<SerializableDictionary<string, object>> libraryList = new List<SerializableDictionary<string, object>>();
            UserAreaInfoReader uaReader = UserArea.EnumAll(sess);
            bool created = false;

            // All user areas are enumerated to see whether the fixed-name area exists. It is
            // created once, only when no area with that exact name is present.
            foreach (UserAreaInfo info in uaReader)
            {
                if (info.Name.Equals("{CB414B2B-F51B-4cef-ACF1-C54ACA333A40}"))
                {
                    created = true;
                }
            }
            if (!created)
            {
                SerializableDictionary<string, object> temp = new SerializableDictionary<string, object>();
                UserAreaInfo info = new UserAreaInfo();
                info.Name = "{CB414B2B-F51B-4cef-ACF1-C54ACA333A40}";
                info.Session = sess;
                info = UserArea.Create(info, sess);
            }

        }

        /// <summary>
        /// Gets a list of related audit reasons for exporting briefcase
        /// </summary>
        /// <param name="repository"></param>
        /// <returns>A dictionary containing the KVP of audit reason id and audit reason</returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> GetExportBriefcaseReasons(string repository)
        {
            AppServerLogger.TraceMethod(methodProgress: MethodProgress.Start);
            WAMRepository repo = GetRepositoryByName(repository);
            Session sess = repo.Session;

            using (var reasons = Auditing.GetAuditReasons(sess.UserName, AuditEventType.BriefcaseExport, sess))
            {
                var reasonsList = reasons.Select((reason) => new Dictionary<string, object>() { { "ReasonID", reason.Id }, { "ReasonText", reason.ReasonText } }).ToList();
                var retVal = new SerializableDictionary<string, object>() { { "Reasons", reasonsList } };

                return retVal;
            }
        }


        /// <summary>
        /// Purge entries from the recycle bin.
        /// </summary>
        /// <param name="repository">The repository database name.</param>
        /// <param name="entryIDs">A list containing all the entries' IDs to be purged.</param>
        /// <returns>
        /// A dictionary that indicates if the operation succeed,
        /// and contains a list of entry ID that failed to be purged if the operation fails.
        /// </returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> PurgeEntriesFromRecycleBin(string repository, List<int> entryIDs)
        {
            WAMRepository repo = GetRepositoryByName(repository);
            Session sess = repo.Session;
            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            List<int> failedList = new List<int>();
            bool succeed = true;

            Action action = () =>
            {
                foreach (var entryId in entryIDs)
                {
                    // Each entry is purged on its own. A failed purge is recorded and the loop
                    // moves on to the rest.
                    bool purged = RecycleBin.PurgeEntry(entryId, sess);
                    if (!purged)
                    {
                        failedList.Add(entryId);
                        // Succeed is false if any entry failed, and FailedList names exactly those
                        // ids.
                        succeed = false;
                    }
                }
            };

            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);

            retVal.Add("Succeed", succeed);
            retVal.Add("FailedList", failedList);

            return retVal;
        }

        /// <summary>
        /// A plain class containng the information of an entry in the recycle bin.
        /// </summary>
        public class RecycledRow
        {
            /// <summary>
            /// Gets or sets the ID of the entry.
            /// </summary>
            public int EntryId { get; set; }

            /// <summary>
            /// Gets or sets the file ID of the entry.
            /// Normally this does not matter and can set to 0 unless it is a picture page.
            /// </summary>
            public long FileId { get; set; }

            /// <summary>
            /// Gets or sets the type of the recycled object.
            /// A picture page should have the type 'Page', everything else is accepted.
            /// </summary>
            public RecycleBinObjectType ObjectType { get; set; }
        }

        /// <summary>
        /// Purge entries from the recycle bin.
        /// </summary>
        /// <param name="repository">The repository database name.</param>
        /// <param name="rows">A list containing all the entries to be purged.</param>
        /// <returns>
        /// A dictionary that indicates if the operation succeed,
        /// and contains a list of entry ID that failed to be purged if the operation fails.
        /// </returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> PurgeEntriesFromRecycleBinWithFileIds(string repository, List<RecycledRow> rows)
        {
            WAMRepository repo = GetRepositoryByName(repository);
            Session sess = repo.Session;
            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            List<RecycledRow> failedList = new List<RecycledRow>();
            bool succeed = true;

            Action action = () =>
            {
                foreach (var row in rows)
                {
                    // The row is rebuilt from the id, file id and object type, so page rows can be
                    // purged on their own, separately from their document.
                    RecycleBinListingRow listingRow = RecycleBinListingRow.ConstructRow(row.EntryId, row.FileId, row.ObjectType, sess);
                    bool purged = listingRow.Purge();
                    if (!purged)
                    {
                        failedList.Add(row);
                        succeed = false;
                    }
                }
            };

            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);

            retVal.Add("Succeed", succeed);
            retVal.Add("FailedList", failedList);

            return retVal;
        }

        /// <summary>
        /// Restores entries from the recycle bin.
        /// </summary>
        /// <param name="repository">The repository database name.</param>
        /// <param name="itemList">The entries to be restored, with their restoring destinations.</param>
        /// <param name="NeedRestoreOriginalLocation">Whether the entries are restored at their original location.</param>
        /// <returns>
        /// A dictionary that indicates if the operation succeed, the parent folders restored into,
        /// and the entries whose destination did not exist or was not accessible.
        /// </returns>
        [WAMWebMethod]
        public SerializableDictionary<string, object> RestoreEntriesFromRecycleBin(string repository, List<ItemToRestore> itemList, bool NeedRestoreOriginalLocation)
        {
            WAMRepository repo = GetRepositoryByName(repository);
            Session sess = repo.Session;
            SerializableDictionary<string, object> retVal = new SerializableDictionary<string, object>();
            List<int> originalLocationNotExistEntryIds = new List<int>();
            List<int> originalLocationNotAccessibleEntryIds = new List<int>();
            bool succeed = true;
            List<int> succeedParentIds = new List<int>();

            Action action = () =>
            {
                foreach (var item in itemList)
                {
                    // The full target path is the parent path, a backslash and the name; "\A\B"
                    // with "x" gives "\A\B\x".
                    string target_path = item.TargetParentPath + "\\" + item.TargetName;
                    FolderInfo fi = null;
                    // The target parent is resolved only when restoring to a chosen location. A
                    // missing parent records the entry as not existing and skips it, while other
                    // errors abort the whole batch.
                    if (!NeedRestoreOriginalLocation)//only  needed when we restore to original location, because recyclebin will do autorename for us if we restore to its original location
                    {
                        try
                        {
                            fi = Folder.GetFolderInfo(item.TargetParentPath, sess);
                        }
                        catch (ObnevioRepositoryException ex)
                        {
                            if (ex.ErrorCode == (int)LfErrorEnum.ENTRYID_NOT_FOUND)
                            {
                                succeed = false;
                                originalLocationNotExistEntryIds.Add(item.EntryId);
                                continue;
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                    }
                    try
                    {
                        // Page rows are restored through a listing row with all page parts. Whole
                        // entries use RestoreEntry.
                        if (item.ObjectType == RecycleBinObjectType.Page)
                        {
                            var row = RecycleBinListingRow.ConstructRow(item.EntryId, item.FileId, item.ObjectType, sess);
                            row.RestorePage(target_path, PageRestoreOption.All);
                        }
                        else
                        {
                            RecycleBin.RestoreEntry(item.EntryId, target_path, sess);
                        }

                        // Parent ids are collected once each so the client can reload those
                        // folders, where the restore may have renamed rows.
                        if (fi != null && (!succeedParentIds.Contains(fi.Id))) //If the original folder where the entry is from is not deleted. we'll add it to the list. This is because we need to refresh all rows in that folder, concaern auto-rename can cause the row there changed.
                        {
                            succeedParentIds.Add(fi.Id);
                        }
                    }
                    catch (ObnevioRepositoryException ex)
                    {
                        // Access denied on one item is recorded and the loop continues. Any other
                        // repository error aborts the remaining items.
                        if (ex.ErrorCode == (int)LfErrorEnum.ENTRY_ACCESS_DENIED)
                        {
                            succeed = false;
                            originalLocationNotAccessibleEntryIds.Add(item.EntryId);
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                }
            };

            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, action);
            retVal.Add("Succeed", succeed);
            retVal.Add("succeedParentIds", succeedParentIds);
            retVal.Add("OriginalLocationNotExistEntryIds", originalLocationNotExistEntryIds);
            retVal.Add("OriginalLocationNotAccessibleEntryIds", originalLocationNotAccessibleEntryIds);
            return retVal;
        }

        /// <summary>
        /// A plain class containing the information of an entry to restore.
        /// </summary>
        public class ItemToRestore
        {
            /// <summary>
            /// Gets or sets the <see cref="EntryId"/>.
            /// </summary>
            public int EntryId { get; set; }

            /// <summary>
            /// Gets or sets the <see cref="FileId"/>.
            /// Normally this does not matter and can set to 0 unless it is a picture page.
            /// </summary>
            public long FileId { get; set; }

            /// <summary>
            /// Gets or sets the <see cref="RecycleBinObjectType"/>.
            /// A picture page should have the type 'Page', everything else is accepted.
            /// </summary>
            public RecycleBinObjectType ObjectType { get; set; }

            /// <summary>
            /// Gets or sets the <see cref="TargetParentPath"/>.
            /// </summary>
            public string TargetParentPath { get; set; }

            /// <summary>
            /// Gets or sets the <see cref="TargetName"/>.
            /// </summary>
            public string TargetName { get; set; }
        }
    }
}
