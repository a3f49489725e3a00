/*
 * Runs a move, copy or delete over a list of repository entries and reports the outcome as a
 * client status and as a stored status. SetProperties loads the request. PreStart runs with an
 * HTTP context to open the repository and re-register the target folder listing. Run processes the
 * entries one by one, and PreEnd refreshes that listing afterwards. Synchronous failures, and move
 * failures in either mode, collect in m_failedMessages. In async mode, deletes and copies become
 * long operations kept in _longOpEntryList, and entries whose operation could not start go to
 * _uninitiatedLongOpError. GetProgress and StatusForStorage poll those long operations, and
 * CancelAsync cancels and closes them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.WebAccessMobile.HttpHandlers;
using Obnevio.WebAccessMobile.Listings;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;
using Newtonsoft.Json;

namespace Obnevio.WebAccessMobile.Operation
{
    /// <summary>
    /// tgtListing is marked NonSerialized, so it is not carried when this object is serialized;
    /// every other field is.
    /// </summary>
    [Serializable]
    public class WAMEntryMovementOperation : WAMAsynchronousOperation
    {
        /// <summary>
        /// One failed entry: its ID, its name where it could be read (empty otherwise), and the
        /// text shown to the user.
        /// </summary>
        public class ErrorMessage
        {
            public int EntryId { get; set; }
            public string EntryName { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Entries to process, in order; the array length is the denominator for move progress and
        /// the count that completion is checked against in GetProgress.
        /// </summary>
        private int[] m_entryIDs;
        /// <summary>
        /// -1 means there is no target, which turns a delete-origin request into a plain delete and
        /// skips the listing work in PreStart and PreEnd.
        /// </summary>
        private int m_tgtFolderID;
        private ListSortingType m_lsort;
        private bool m_allowAutoRename;
        /// <summary>
        /// With a target folder, true makes the operation a move; false always makes it a copy.
        /// </summary>
        private bool m_deleteOrigin;
        /// <summary>
        /// Only values above zero cause an audit event to be reported before each deletion.
        /// </summary>
        private int m_auditReasonID;
        private string m_auditComment;

        private string m_time;
        /// <summary>
        /// Set by PreEnd from the refreshed target listing.
        /// </summary>
        private int m_smallestRowNum;
        /// <summary>
        /// Parallel arrays of the IDs and names of moved or copied entries, filled in at the end of
        /// Run.
        /// </summary>
        private int[] m_tgtLocIDs;
        private string[] m_tgtLocNames;
        /// <summary>
        /// Set true once the loop finishes, even if some entries failed; set false only when an
        /// audit reason is rejected.
        /// </summary>
        private bool m_success;
        /// <summary>
        /// "Move", "Delete" or "Copy", chosen at the start of Run and written to the stored status.
        /// </summary>
        private string m_opType;
        private List<ErrorMessage> m_failedMessages;

        /// <summary>
        /// Created once on the first read of StatusForStorage, then updated in place on each later
        /// read.
        /// </summary>
        private WAMAsyncOpStatusForStorage _status;

        /// <summary>
        /// Registered in PreStart and refreshed in PreEnd; because it is not serialized, PreEnd
        /// needs the same instance that ran PreStart.
        /// </summary>
        [NonSerialized]
        private WAMFolderListing tgtListing;
        /// <summary>
        /// Keyed by source entry ID, so TryAdd keeps only the first long operation if an ID appears
        /// twice; the values are iterated as LongOpEntryContainer.
        /// </summary>
        private ConcurrentDictionary<int, LongOpContainer> _longOpEntryList;
        /// <summary>
        /// These count toward completion in GetProgress but are excluded from the percentage
        /// divisor.
        /// </summary>
        private List<ErrorMessage> _uninitiatedLongOpError;

        /// <summary>
        /// Failed IDs and messages come only from m_failedMessages, as parallel arrays, and are
        /// left unset while that list is null; long-operation errors are not included here.
        /// </summary>
        public WAMEntryMovementStatus Status
        {
            get
            {
                WAMEntryMovementStatus status = new WAMEntryMovementStatus(this);
                status.SmallestRowNum = m_smallestRowNum;
                status.Success = m_success;
                status.TgtLocIDs = m_tgtLocIDs;
                status.TgtLocNames = m_tgtLocNames;
                status.Time = m_time;
                if (m_failedMessages != null)
                {
                    status.FailedEntryIDs = m_failedMessages.Select(m => m.EntryId).ToArray();
                    status.FailedMessages = m_failedMessages.Select(m => m.Message).ToArray();
                }
                return status;
            }
        }

        /// <summary>
        /// Reading this has side effects: in async mode it calls GetProgress, which refreshes and
        /// may close long operations, and GetLongOpError refreshes the open ones.
        /// </summary>
        public override WAMAsyncOpStatusForStorage StatusForStorage
        {
            get
            {
                if (_status == null)
                {
                    _status = new WAMAsyncOpStatusForStorage(Token);
                }

                EntryMovementStatusForStoragExtraInfo info = new EntryMovementStatusForStoragExtraInfo();
                info.SmallestRowNum = m_smallestRowNum;
                info.Success = m_success;
                info.TgtLocIDs = m_tgtLocIDs;
                info.TgtLocNames = m_tgtLocNames;
                info.Time = m_time;
                // -1 means Run has not yet created the list.
                info.ActiveLongOp = _longOpEntryList == null ? -1 : _longOpEntryList.Count;
                info.UninitLongOp = _uninitiatedLongOpError == null ? 0 : _uninitiatedLongOpError.Count;
                // This is the number of entries requested, not the number of long operations
                // started.
                info.LongOpsNum = m_entryIDs.Length;

                // GetLongOpError never returns null, so the failed arrays are always set, though
                // they may be empty.
                List<ErrorMessage> errors = GetLongOpError();
                if (errors != null)
                {
                    info.FailedEntryIDs = errors.Select(m => m.EntryId).ToArray();
                    info.FailedMessages = errors.Select(m => m.Message).ToArray();
                }

                // -1 marks a synchronous operation.
                _status.Progress = IsAsync ? GetProgress() : -1;
                _status.LongOps = _longOpEntryList == null ? null : _longOpEntryList.Values.ToList();
                _status.Error = GetErrorString();
                _status.OperationType = m_opType;
                // All extra fields reach storage only as this JSON string.
                _status.ExtraInfo = JsonConvert.SerializeObject(info);
                return _status;
            }
        }

        /// <summary>
        /// PreStart and Run both read the target folder, sort type and entry IDs set here, so this
        /// is called first.
        /// </summary>
        public void SetProperties(WAMEntryMovementParameters args)
        {
            m_allowAutoRename = args.AllowAutoRename;
            m_deleteOrigin = args.DeleteOrigin;
            m_entryIDs = args.EntryIDs;
            m_tgtFolderID = args.TgtFolderID;
            m_auditReasonID = args.AuditReasonID;
            m_auditComment = args.AuditComment;
            m_lsort = args.Lsort;
        }

        // pre-process session info on the frontend
        protected override void PreStart(string repoName)
        {
            m_repoName = repoName;
            WebAccessMobileCommon.Util.WebAccessMobileSession wamSession =
                WebAccessMobileCommon.Util.WebAccessMobileSession.GetSessionObject(HttpContext.Current.Session);
            // Run works against the repository opened here through the user's session connection
            // manager.
            m_repo = wamSession.ConnectionManager.GetRepositoryByName(repoName, false, "", "");
            if (m_tgtFolderID != -1)
            {
                // Drops any cached listing under the key repoName_folderID_sortType, for example
                // "Repo_42_1", then registers a fresh one, so PreEnd refreshes a listing created
                // for this run.
                WAMFolderListing.RemoveListingForBrowse(repoName + "_" + m_tgtFolderID + "_" + (int) m_lsort, HttpContext.Current.Session);
                tgtListing = WAMFolderListing.AddListingForBrowse(repoName, m_tgtFolderID, HttpContext.Current.Session, 0, m_lsort);
            }
        }

        /// <summary>
        /// Merges three sources in this order: synchronous failures, errors of open long operations
        /// with a nonzero error code, and async entries that never started. It returns an empty
        /// list rather than null.
        /// </summary>
        private List<ErrorMessage> GetLongOpError()
        {
            var errorMessages = new List<ErrorMessage>();
            if(m_failedMessages != null && m_failedMessages.Count != 0)
            {
                errorMessages.AddRange(m_failedMessages);
            }
            if (_longOpEntryList != null && _longOpEntryList.Count != 0)
            {
                foreach (LongOpEntryContainer entry in _longOpEntryList.Values)
                {
                    LongOperation longOp = entry.LongOp;
                    // Only operations reporting IsOpen are refreshed and checked for errors.
                    if (longOp.IsOpen)
                    {
                        longOp.Refresh();
                        if (longOp.ErrorCode != 0)
                        {
                            LongOperationError[] subErrors = longOp.GetSubErrors();
                            if (subErrors.Count() > 0)
                            {
                                // The sub-error messages are joined into one message for the
                                // entry, with a line break between each pair; for example, two
                                // sub-errors give two lines.
                                string allSubErrors = "";
                                foreach (LongOperationError error in subErrors)
                                {
                                    if (allSubErrors.Length > 0)
                                        allSubErrors += "\n";
                                    allSubErrors += error.Message;
                                }

                                errorMessages.Add(new ErrorMessage
                                {
                                    EntryId = entry.EntryId,
                                    Message = allSubErrors
                                });
                            }
                            else
                            {
                                // With no sub-errors, the message is taken from the exception that
                                // ErrorHandler builds for the long operation.
                                errorMessages.Add(new ErrorMessage
                                {
                                    EntryId = entry.EntryId,
                                    Message = ErrorHandler.GetErrorObjectMessage(ErrorHandler.GetLongOperationException(entry.LongOp))
                                });
                            }
                        }
                    }
                }
            }
            if(_uninitiatedLongOpError != null)
            {
                errorMessages.AddRange(_uninitiatedLongOpError);
            }
            return errorMessages;
        }

        /// <summary>
        /// Recomputes Progress from the long operations, each adding PercentComplete divided by the
        /// number of entries that started. For example, 4 entries with 1 uninitiated leave 3
        /// operations; at 60, 30 and 0 percent, progress is 30. Without long operations, Progress
        /// keeps the value accumulated by Run.
        /// </summary>
        public override int GetProgress()
        {
            bool allComplete = true;

            //SET PROGRESS
            if (_longOpEntryList != null && _longOpEntryList.Count > 0
                && m_entryIDs.Length > 0)
            {
                Progress = 0;
                foreach (LongOpEntryContainer entry in _longOpEntryList.Values)
                {
                    LongOperation longOp = entry.LongOp;
                    if (longOp.IsOpen)
                    {
                        longOp.Refresh();
                    }
                    allComplete = longOp.IsCompleted && allComplete;
                    // Uninitiated entries are excluded from the divisor, so the operations that
                    // did start can still reach 100 together.
                    Progress += longOp.PercentComplete * (1.0/(m_entryIDs.Length - (_uninitiatedLongOpError == null ? 0 : _uninitiatedLongOpError.Count)));
                }
                // Capped so the reported progress never exceeds 100.
                Progress = Math.Min(100, Progress);
            }


            //CLOSE STATUS AND RETURN PROGRESS
            if (m_entryIDs.Length > 0 && allComplete && ((_longOpEntryList == null ? 0 : _longOpEntryList.Count) + (_uninitiatedLongOpError == null ? 0 : _uninitiatedLongOpError.Count)) == m_entryIDs.Length)
            {
                // Reached when every long operation has completed and every entry is either a long
                // operation or an uninitiated failure. For example, 3 entries with 2 completed
                // operations and 1 uninitiated give 100. If every entry failed to start, there are
                // no operations, allComplete stays true, and the result is also 100.
                foreach (var entry in _longOpEntryList.Values)
                {
                    entry.LongOp.Close();
                }
                return 100;
            }
            else
            {
                // Convert.ToInt32 rounds to the nearest integer, with halves going to even; for
                // example, 32.5 becomes 32.
                return Convert.ToInt32(Progress);
            }
        }

        /// <summary>
        /// A delete with a target becomes a move, a delete without a target is a plain delete, and
        /// anything else is a copy.
        /// </summary>
        protected override void Run(CancellationToken cToken)
        {
            int behavior;
            if (m_deleteOrigin)
            {
                if (m_tgtFolderID != -1)
                {
                    behavior = 0; //MOVE
                    m_opType = "Move";
                }
                else
                {
                    behavior = 1; //DELETE
                    m_opType = "Delete";
                }
            }
            else
            {
                behavior = 2; //COPY
                m_opType = "Copy";
            }

            // Outside in-process session state, a timer fires at once and then every second to
            // check for cancellation and clean up; for moves it also pushes the status. Under
            // InProc the using holds null and no timer runs. The timer is disposed when the block
            // ends.
            using (Config.Mode == System.Web.SessionState.SessionStateMode.InProc ? null : new System.Threading.Timer(state =>
             {
                 CheckIsCanceledAndCleanUp();
                 if (behavior == 0 && !IsCancelled)
                 {
                     UpdateOpStatus();
                 }
             }, null, 0, 1000))
            {

                // Both collections are recreated on every run, so long operations and uninitiated
                // errors from an earlier run are dropped.
                _longOpEntryList = new ConcurrentDictionary<int, LongOpContainer>();
                _uninitiatedLongOpError = new List<ErrorMessage>();

                DateTime startTime = DateTime.Now;
                FolderInfo targetFolder = null;
                List<string> names = new List<string>();
                List<int> returnedIDs = new List<int>();

                if (m_tgtFolderID != -1)
                {
                    // DiscardCached forces a fresh read of the target; the cast yields null if the
                    // entry is not a FolderInfo.
                    targetFolder = m_repo.OpenEntries.GetEntry(m_tgtFolderID, OpenOption.DiscardCached, ShortcutOption.ReturnShortcut) as FolderInfo;
                }
                m_failedMessages = new List<ErrorMessage>();
                foreach (int selectedID in m_entryIDs)
                {
                    // Cancellation returns at once, leaving m_success, the target names and IDs,
                    // and the time unset for this run.
                    if (cToken.IsCancellationRequested)
                        return;

                    EntryInfo tmpEntry = null;
                    string origPath;
                    switch (behavior)
                    {
                        case 0: // MOVE
                            tmpEntry = m_repo.OpenEntries.GetEntry(selectedID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);

                            try
                            {
                                origPath = tmpEntry.Path;
                                // AutoRename or FailIfExists decides what happens when the name is
                                // already taken in the target.
                                tmpEntry.MoveTo(targetFolder, m_allowAutoRename ? EntryNameOption.AutoRename : EntryNameOption.FailIfExists);
                                // The cached entry is disposed, closed and reopened, so Name and
                                // Path reflect the new location used for the recent-path update.
                                tmpEntry.Dispose();
                                m_repo.OpenEntries.Close(selectedID);
                                tmpEntry = m_repo.OpenEntries.GetEntry(selectedID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);

                                returnedIDs.Add(selectedID);
                                names.Add(tmpEntry.Name);

                                //update recent
                                EntryHandler.UpdateRecentEntryPath(m_repo, m_repoName + origPath, m_repoName + tmpEntry.Path, tmpEntry.EntryType);

                                // Each successful move adds an equal share, for example 25 per
                                // entry when there are 4; failed moves add nothing.
                                Progress += 100.0/m_entryIDs.Length;
                            }
                            catch (Exception ex)
                            {
                                // Repository error code 9035 is replaced by a localized message
                                // from the string table; any other exception keeps its own
                                // message.
                                m_failedMessages.Add(new ErrorMessage
                                {
                                    EntryId = tmpEntry.Id,
                                    EntryName = tmpEntry.Name,
                                    Message = ex is ObnevioRepositoryException && (ex as ObnevioRepositoryException).ErrorCode == 9035 ? StringTable.GetErrorString("LFCR_TOOMANY_OPERATION") : ex.Message
                                });
                            }
                            break;
                        case 1: // DELETE
                            try
                            {
                                try
                                {
                                    // The audit reason is checked and the event reported before
                                    // the entry is deleted.
                                    if (m_auditReasonID > 0)
                                    {
                                        AuditDeletion(selectedID, m_auditReasonID, m_auditComment);
                                    }
                                }
                                catch (Exception)
                                {
                                    // An audit failure stops the whole run: this entry is recorded
                                    // as failed, m_success is set false, the partial results are
                                    // saved, and the remaining entries are skipped. The end-of-run
                                    // delete exception is not raised on this path.
                                    tmpEntry = m_repo.OpenEntries.GetEntry(selectedID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                                    m_failedMessages.Add(new ErrorMessage
                                    {
                                        EntryId = selectedID,
                                        EntryName = tmpEntry != null ?  tmpEntry.Name : "",
                                        Message = "Invalid Audit reason."
                                    });
                                    m_success = false;
                                    m_tgtLocNames = names.ToArray();
                                    m_tgtLocIDs = returnedIDs.ToArray();
                                    m_time = (DateTime.Now - startTime).ToString();
                                    return;
                                }

                                // The cached copy of the entry is closed before the deletion is
                                // issued.
                                m_repo.OpenEntries.Close(selectedID);

                                // In async mode a long operation is started and tracked by entry
                                // ID; in sync mode the entry is deleted directly.
                                if (IsAsync)
                                {
                                    _longOpEntryList.TryAdd(selectedID, new LongOpEntryContainer(Entry.DeleteAsync(selectedID, m_repo.Session), selectedID));
                                }
                                else
                                {
                                    Entry.Delete(selectedID, m_repo.Session);
                                }
                                
                            }
                            catch (Exception ex)
                            {
                                // An async failure is recorded as uninitiated only if no long
                                // operation was registered for this ID.
                                if (IsAsync)
                                {
                                    if (_longOpEntryList.ContainsKey(selectedID) == false)
                                    {
                                        _uninitiatedLongOpError.Add(new ErrorMessage
                                        {
                                            EntryId = selectedID,
                                            EntryName = tmpEntry != null ? tmpEntry.Name : "",
                                            Message = ex is ObnevioRepositoryException && (ex as ObnevioRepositoryException).ErrorCode == 9035 ? StringTable.GetErrorString("LFCR_TOOMANY_OPERATION") : ex.Message
                                        });
                                    }
                                }
                                else if (!ex.Message.Contains("9001"))
                                {
                                    // In sync mode, messages containing "9001" are not recorded as
                                    // failures; other failures are recorded, with the name read
                                    // from the repository where possible.
                                    tmpEntry = m_repo.OpenEntries.GetEntry(selectedID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                                    m_failedMessages.Add(new ErrorMessage
                                    {
                                        EntryId = selectedID,
                                        EntryName = tmpEntry != null ? tmpEntry.Name : "",
                                        Message = ex.Message
                                    });
                                }
                            }
                            break;
                        case 2: // COPY
                            try
                            {
                                tmpEntry = m_repo.OpenEntries.GetEntry(selectedID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                                // Documents, shortcuts, folders and record series are copied;
                                // other entry types match no case and are neither copied nor
                                // recorded.
                                switch (tmpEntry.EntryType)
                                {
                                    case EntryType.Document:
                                        DocumentInfo originalDoc = tmpEntry as DocumentInfo;
                                        int newDocID;
                                        if (IsAsync)
                                        {
                                            // The destination is the target folder path plus a
                                            // backslash and the original name; CopyToAsync also
                                            // returns the new ID through its out parameter, and
                                            // that entry is then opened to record its name.
                                            _longOpEntryList.TryAdd(originalDoc.Id, new LongOpEntryContainer(originalDoc.CopyToAsync(targetFolder.Path + "\\" + originalDoc.Name, m_allowAutoRename ? EntryNameOption.AutoRename : EntryNameOption.FailIfExists, out newDocID), originalDoc.Id));
                                        }
                                        else
                                        {
                                            newDocID = originalDoc.CopyTo(targetFolder.Path + "\\" + originalDoc.Name, m_allowAutoRename ? EntryNameOption.AutoRename : EntryNameOption.FailIfExists);
                                        }

                                        var copiedDoc = m_repo.OpenEntries.GetEntry(newDocID, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as DocumentInfo;
                                        // The new entry's ID and name are appended together,
                                        // keeping the result lists parallel.
                                        returnedIDs.Add(copiedDoc.Id);
                                        names.Add(copiedDoc.Name);
                                        copiedDoc.Dispose();
                                        break;
                                    case EntryType.Shortcut:
                                        ShortcutInfo originalShortcut = tmpEntry as ShortcutInfo;
                                        int newShortcutID;
                                        if (IsAsync)
                                        {
                                            _longOpEntryList.TryAdd(originalShortcut.Id, new LongOpEntryContainer(originalShortcut.CopyToAsync(targetFolder.Path + "\\" + originalShortcut.Name, m_allowAutoRename ? EntryNameOption.AutoRename : EntryNameOption.FailIfExists, out newShortcutID), originalShortcut.Id));
                                        }
                                        else
                                        {
                                            newShortcutID = originalShortcut.CopyTo(targetFolder.Path + "\\" + originalShortcut.Name, m_allowAutoRename ? EntryNameOption.AutoRename : EntryNameOption.FailIfExists);
                                        }

                                        var copiedShortcut = m_repo.OpenEntries.GetEntry(newShortcutID, OpenOption.UseCached, ShortcutOption.ReturnShortcut) as ShortcutInfo;
                                        returnedIDs.Add(copiedShortcut.Id);
                                        names.Add(copiedShortcut.Name);
                                        copiedShortcut.Dispose();
                                        break;
                                    // Folders and record series share one path through the base
                                    // entry's copy methods.
                                    case EntryType.Folder:
                                    case EntryType.RecordSeries:
                                        int newID = 0;
                                        if (IsAsync)
                                        {
                                            _longOpEntryList.TryAdd(tmpEntry.Id, new LongOpEntryContainer(tmpEntry.CopyToAsync(targetFolder.Path + "\\" + tmpEntry.Name, m_allowAutoRename ? EntryNameOption.AutoRename : EntryNameOption.FailIfExists, out newID), tmpEntry.Id));
                                        }
                                        else
                                        {
                                            newID = tmpEntry.CopyTo(targetFolder.Path + "\\" + tmpEntry.Name, m_allowAutoRename ? EntryNameOption.AutoRename : EntryNameOption.FailIfExists);
                                        }

                                        var copiedEntry = m_repo.OpenEntries.GetEntry(newID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                                        returnedIDs.Add(copiedEntry.Id);
                                        names.Add(copiedEntry.Name);
                                        copiedEntry.Dispose();
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // This follows the same split as delete, except that in sync mode
                                // every failure is recorded.
                                if (IsAsync)
                                {
                                    if (_longOpEntryList.ContainsKey(selectedID) == false)
                                    {
                                        _uninitiatedLongOpError.Add(new ErrorMessage
                                        {
                                            EntryId = selectedID,
                                            EntryName = tmpEntry != null ? tmpEntry.Name : "",
                                            Message = ex is ObnevioRepositoryException && (ex as ObnevioRepositoryException).ErrorCode == 9035 ? StringTable.GetErrorString("LFCR_TOOMANY_OPERATION") : ex.Message
                                        });
                                    }
                                }
                                else
                                {
                                    tmpEntry = m_repo.OpenEntries.GetEntry(selectedID, OpenOption.UseCached, ShortcutOption.ReturnShortcut);
                                    m_failedMessages.Add(new ErrorMessage
                                    {
                                        EntryId = selectedID,
                                        EntryName = tmpEntry != null ? tmpEntry.Name : "",
                                        Message = ex.Message
                                    });
                                }
                            }
                            break;
                    }
                }
                // Reached after the loop whatever the per-entry results were.
                m_success = true;
                m_tgtLocNames = names.ToArray();
                m_tgtLocIDs = returnedIDs.ToArray();
                // The elapsed time is stored as the TimeSpan's string form.
                m_time = (DateTime.Now - startTime).ToString();

                // Outside InProc mode, a final status is pushed unless the run was cancelled.
                if (Config.Mode != System.Web.SessionState.SessionStateMode.InProc && !IsCancelled)
                {
                    UpdateOpStatus();
                }

                // Only deletes throw when entries fail; the message is built by
                // GenerateDeleteErrorMessage.
                if (behavior == 1  && m_failedMessages != null && m_failedMessages.Count > 0)
                {
                    throw new Exception(GenerateDeleteErrorMessage());
                }
            }
        }

        /// <summary>
        /// Builds a Delete audit event for the entry. The reason ID must be one of the Delete
        /// reasons available to the session's user; otherwise a bare Exception is thrown, which Run
        /// reports as an invalid audit reason.
        /// </summary>
        private void AuditDeletion(int entryId, int auditReasonID, string auditComment)
        {
            Session session = m_repo.Session;
            var auditEvent = new AuditEvent(AuditEventType.Delete, session);
            // The reasons collection is disposed after the search; only the matching ID is copied
            // onto the event.
            using (var auditReasons = Auditing.GetAuditReasons(session.UserName, AuditEventType.Delete, session))
            {
                bool found = false;
                foreach (var reason in auditReasons)
                {
                    var auditReason = (AuditReason) reason;
                    if (auditReason.Id == auditReasonID)
                    {
                        auditEvent.AuditReasonId = auditReason.Id;
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    throw new Exception();
                }
            }
            auditEvent.EntryId = entryId;
            // A null comment leaves the event's comment unset.
            if (auditComment != null)
            {
                auditEvent.Comment = auditComment;
            }
            auditEvent.ReportAuditEvent();
        }

        // post-process on the frontend
        public void PreEnd()
        {   
            // Uses the tgtListing registered by PreStart; the step is skipped when there is no
            // target folder.
            if (m_tgtFolderID != -1)
            {
                tgtListing.Refresh();                
                if (m_tgtLocIDs != null)
                {
                    // Needs the IDs set at the end of Run; if Run returned before setting them,
                    // m_smallestRowNum keeps its previous value.
                    m_smallestRowNum = tgtListing.GetSmallestRowNum(m_repoName, m_tgtLocIDs);
                }
            }
        }

        /// <summary>
        /// Produces a heading from the string table, then each failed entry name on its own line
        /// indented by two spaces; an entry whose name could not be read gives a line holding only
        /// the indent. Returns an empty string when nothing failed.
        /// </summary>
        private string GenerateDeleteErrorMessage()
        {
            if(m_failedMessages == null || m_failedMessages.Count == 0)
            {
                return "";
            }
            StringBuilder str = new StringBuilder();
            str.AppendLine(StringTable.GetString("FAILED_TO_DELETE_ENTRIES"));
            foreach (var failMessage in m_failedMessages)
            {
                str.AppendLine("  " + failMessage.EntryName);
            }
            return str.ToString();            
        }

        /// <summary>
        /// After the base cancellation, each registered long operation is cancelled and then
        /// closed.
        /// </summary>
        public override void CancelAsync()
        {
            base.CancelAsync();
            if(_longOpEntryList != null && _longOpEntryList.Count > 0)
            {
                foreach (var longOpInfo in _longOpEntryList.Values)
                {
                    longOpInfo.LongOp.Cancel();
                    longOpInfo.LongOp.Close();
                }
            }
        }

        public WAMEntryMovementOperation() : base(false) { }
    }
}
