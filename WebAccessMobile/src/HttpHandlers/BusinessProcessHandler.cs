/*
 * Handles the mobile client's business-process requests. It lists the processes a user may start
 * on selected entries and starts one process on each entry. It also keeps the user's favorite
 * processes as a comma-separated list of ids in a user setting, lists the process instances that
 * run on an entry, and builds one instance's history and step instructions. The web methods get
 * the repository through the session and pass the work to static helpers, which other code can
 * call without a handler instance. GetStartableProcessesHelper combines the process cache, the
 * permission cache, the starting-instruction filters and each entry's effective rights into
 * per-process view and start flags. Most paths pass exceptions through ErrorHandler.Standardize
 * before they leave.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using System.Web.SessionState;
using Obnevio.RepositoryAccess;
using Obnevio.RepositoryAccess.Audit;
using Obnevio.Workflow.BusinessProcess;
using Obnevio.Workflow.BusinessProcess.Filters;
using Obnevio.Workflow.BusinessProcess.Instructions;
using Obnevio.Workflow.BusinessProcess.Messages;
using Obnevio.Workflow.BusinessProcess.Security;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobile.Listings;
using Obnevio.WebAccessMobile.Util;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileResources;
using Obnevio.WebAccessMobileConfig;


namespace Obnevio.WebAccessMobile.HttpHandlers
{
    /// <summary>
    /// Summary description for BusinessProcess
    /// </summary>
    public class BusinessProcessHandler : BaseWAIHttpHandler, IReadOnlySessionState, IRequiresSessionState
    {
        /// <summary>
        /// Lookup from three-letter right codes to EntryRights values. It stays null until the
        /// first ConvertAccessRights call builds it, and it is then shared by all requests.
        /// </summary>
        private static Dictionary<string, EntryRights> s_rights = null;
        /// <summary>
        /// User-setting key whose value is the favorite process ids joined by commas.
        /// AddFavoriteProcess and RemoveFavoriteProcess write it, and GetFavoriteIds reads it.
        /// </summary>
        public const string FavoriteBPAttribute = "[SETTINGS]FavoriteBusinessProcesses";

        /// <summary>
        /// Retrieves the startable processes.
        /// </summary>
        /// <param name="repository">The repository.</param>
        /// <param name="entryIDs">The entry IDs.</param>
        /// <param name="entryPages">The entry pages.</param>
        /// <param name="isFolder">The is folder.</param>
        /// <param name="listingID">The listing ID.</param>
        /// <param name="includeRetiredFavorites">Whether to include retired favorites, even if they are not within this folder.</param>
        /// <returns></returns>
        [WAMWebMethod]
        public WAMBusinessProcess[] GetStartableProcesses(string repository, int[] entryIDs, int[] entryPages, int isFolder, string listingID, bool includeRetiredFavorites)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetStartableProcesses");

            // Forwards to the static helper with the default sort, Name_Asc, which is used when
            // page numbers are expanded into entry ids.
            return GetStartableProcessesHelper(Context, repository, entryIDs, entryPages, isFolder, listingID, includeRetiredFavorites);
        }

        /// <summary>
        /// Splits the setting on commas and spaces and yields only the parts that parse as
        /// integers, lazily. For example, "12, x,7" yields 12 and then 7. A missing or empty
        /// setting yields nothing.
        /// </summary>
        private static IEnumerable<int> GetFavoriteIds(Obnevio.WebAccessMobileCommon.UserSettings.WAMUserSettings settings)
        {
            string favoriteBPs = settings[FavoriteBPAttribute];
            if (!string.IsNullOrEmpty(favoriteBPs))
            {
                string[] parts = favoriteBPs.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts)
                {
                    int id;
                    if (int.TryParse(part, out id))
                    {
                        yield return id;
                    }
                }
            }
        }

        /// <summary>
        /// used for calling this method outside of webmethod
        /// </summary>
        /// <param name="repoName"></param>
        /// <param name="context"></param>
        /// <param name="entryIDs"></param>
        /// <param name="isFolder"></param>
        /// <param name="listingID"></param>
        /// <returns></returns>
        public static WAMBusinessProcess[] GetStartableProcessesHelper(HttpContext context, string repoName, int[] entryIDs,
            int[] entryPages, int isFolder, string listingID, bool includeRetiredFavorites, ListSortingType lsort = ListSortingType.Name_Asc)
        {
            try
            {
                // Values of isFolder outside 0 to 9 are rejected with the out-of-range error
                // before the session or repository is touched.
                if (isFolder < 0 || isFolder > 9)
                {
                    throw new Exception(StringTable.GetErrorString("LFCR_E_OUT_OF_RANGE"));
                }
                // The context must carry session state, because the session object and its
                // connection manager come from it.
                WebAccessMobileSession WASession = WebAccessMobileSession.GetSessionObject(context.Session);
                WAMRepository repo = WASession.ConnectionManager.GetRepositoryByName(repoName, false);

                // Starts empty and is assigned inside the delegate below through closure capture.
                // The code after the reconnect call sees whatever the delegate last stored.
                int[] totalEntryIDs = new int[] { };
                Action OpenEntriesAction = delegate()
                {
                    if (entryPages.Length != 0)
                    {
                        // Listing pages are turned into entry ids through the listing, and these
                        // ids are appended after the explicit ids. An id given both ways appears
                        // twice and is checked twice below.
                        int[] detailEntryIds = WAMEntryListing.GetEntryIDFromPages(repoName, entryPages, isFolder, listingID,Session,lsort);
                        totalEntryIDs = entryIDs.Concat(detailEntryIds).ToArray();
                    }
                    else
                    {
                        totalEntryIDs = entryIDs;
                    }

                    foreach (int entryId in totalEntryIDs)
                    {
                        // Each selected entry is closed in the repository's open-entry set before
                        // the rights checks below fetch it again with GetEntry.
                        repo.OpenEntries.Close(entryId);
                    }
                };
                // Both this delegate and the process-list delegate run through the connection
                // manager's reconnect wrapper. They have to write their results to captured
                // locals, because an Action returns nothing.
                WAMConnectionManager.RunActionWithReconnect(repoName, HttpContext.Current, OpenEntriesAction);

                List<WAMBusinessProcess> res = new List<WAMBusinessProcess>();

                // With no entries selected, no process is evaluated and an empty array is
                // returned.
                if (totalEntryIDs.Length == 0)
                {
                    return res.ToArray();
                }

                SecurityPolicyEvaluator evaluator = new SecurityPolicyEvaluator(new Util.ObnevioSDK84(repo.Session));
                // The user's identity as a string is the trustee name that the permission cache
                // checks start and view rights against.
                string trusteeName = repo.Session.UserIdentity.ToString();
                BusinessProcessPermissionCache permCache = repo.BusinessProcessPermissionCache;
                List<BusinessProcessInfo> allBPs = new List<BusinessProcessInfo>();

                Action getAllBPsAction = delegate()
                {
                    // BusinessProcessCache.GetCache should be called within the Action since it might throw an exception.
                    BusinessProcessCache cache = BusinessProcessCache.GetCache(context.Application, repo.Session, repo.Name);
                    // Replaces the empty list declared above. If the delegate does not complete,
                    // allBPs stays empty and no processes are returned.
                    allBPs = cache.GetAllBusinessProcesses();
                };
                WAMConnectionManager.RunActionWithReconnect(repoName, HttpContext.Current, getAllBPsAction);

                bool readOnly = repo.Session.IsReadOnly;

                // A HashSet is used, so an id stored more than once in the favorites setting
                // counts once, and membership tests stay cheap inside the loop.
                var favoriteIds = new HashSet<int>(GetFavoriteIds(repo.SettingsCache.GetUserSettings(repo)));

                foreach (BusinessProcessInfo bp in allBPs)
                {
                    BpFlags flags = (BpFlags)bp.Flags;
                    // Active processes are always included. A retired process is included only
                    // when the caller asks for retired favorites and its id is a favorite. For
                    // example, a retired process 7 with favorites {7, 12} and
                    // includeRetiredFavorites true is listed, but without start or view rights.
                    if (!BpHelper.IsRetired(flags) || (includeRetiredFavorites && favoriteIds.Contains(bp.Id)))
                    {
                        // load up the starting instructions
                        StartingInstructionsDocument instr = new StartingInstructionsDocument();
                        instr.LoadXml(bp.StartInstructions);
                        SecurityPolicyDocument policy = new SecurityPolicyDocument();
                        policy.LoadXml(bp.SecurityPolicy);

                        // evaluate the security policy
                        SecurityPolicyToken rightsToken;
                        // Result says whether the user holds start rights. The token, when
                        // present, carries the entry-rights codes that the process requires on
                        // each entry.
                        bool result = permCache.HasStartRights(bp.Id, evaluator, trusteeName, repo.Session, out rightsToken);
                        // Without a token, an empty rights string is used. ConvertAccessRights
                        // then returns 0, so the entry-rights mask check below passes for every
                        // entry.
                        WAMBusinessProcess resBP = ToClientBP(bp, rightsToken ?? new SecurityPolicyToken()
                        {
                            EntryRightsString = "",
                        }, instr);
                        resBP.IsFavorite = favoriteIds.Contains(bp.Id);
                        // Retired processes are never viewable here, whatever the policy grants.
                        resBP.CanView = !BpHelper.IsRetired(flags) && permCache.HasViewRights(bp.Id, evaluator, trusteeName, repo.Session);
                        // Start needs four things together: the process is not retired, it is not
                        // disabled, the user has start rights, and the session is not read-only.
                        // Only then are the entries checked.
                        resBP.CanStart = !BpHelper.IsRetired(flags) && !BpHelper.IsDisabled(flags) && result && !readOnly;
                        if (resBP.CanStart)
                        {
                            foreach (var entryId in totalEntryIDs)
                            {
                                EntryInfo entry;
                                try
                                {
                                    // With FollowShortcut, a shortcut's rights and filter data
                                    // come from its target, which may be served from the
                                    // open-entry cache.
                                    entry = repo.OpenEntries.GetEntry(entryId, OpenOption.UseCached, ShortcutOption.FollowShortcut);
                                }
                                catch (Exception ex)
                                {
                                    throw ex;
                                }
                                if (entry == null)
                                {
                                    // A missing entry aborts the whole request, and the catch at
                                    // the end standardizes the error.
                                    throw new Exception("Entry not found. [9001]");
                                }
                                // The entry must grant every right the process requires (its rights
                                // token's codes, as ToClientBP converted them).
                                resBP.CanStart &= ((long)entry.GetEffectiveRights() & (uint)resBP.RequiredAccessRights) == (uint)resBP.RequiredAccessRights;
                                // Every entry must pass. For example, if the process requires
                                // Browse and Read and one entry grants only Browse, the masked
                                // value differs from the required one, CanStart becomes false and
                                // the remaining entries are skipped.
                                if (!resBP.CanStart)
                                    break;
                                // Apart from rights, the entry must also match the filters in the
                                // starting instructions, such as type, template, extension, MIME
                                // type and page count.
                                resBP.CanStart &= entryCanStart(entry, instr);
                                if (!resBP.CanStart)
                                    break;
                            }
                        }
                        if (favoriteIds.Contains(bp.Id))
                        {
                            // Favorites are put at the front while the list is built, and the sort
                            // below then orders the whole list by name.
                            res.Insert(0, resBP);
                        }
                        else
                        {
                            res.Add(resBP);
                        }
                    }
                }
                // The final order is by process name, compared case-insensitively in the current
                // culture. The retired suffix from ToClientBP is part of the name that is
                // compared.
                res.Sort(delegate (WAMBusinessProcess left, WAMBusinessProcess right)
                {
                    return String.Compare(left.Name, right.Name, StringComparison.CurrentCultureIgnoreCase);
                });

                return res.ToArray();
            }
            catch (Exception ex)
            {
                // Every failure in the helper, including the range check and a missing entry,
                // leaves through ErrorHandler.Standardize.
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Turns one entry into the filter data that the starting instructions test. A null
        /// template name becomes "". Entries that are not documents get an empty extension, an
        /// empty MIME type and a page count of 0.
        /// </summary>
        public static bool entryCanStart(EntryInfo entry, IStartingInstructionsDocument instr)
        {
            string trimmedTemplateName = "";
            if (entry.TemplateName != null)
            {
                trimmedTemplateName = entry.TemplateName;
            }
            string extString = "";
            string mimeType = "";
            int pageCount = 0;
            if (entry.EntryType == EntryType.Document)
            {
                // An entry whose type is Document is expected to be a DocumentInfo, because its
                // page count, extension and MIME type are read from it directly.
                DocumentInfo document = entry as DocumentInfo;
                pageCount = document.PageCount;
                extString = document.Extension;
                mimeType = document.MimeType;
            }
            EntryFilterData filterData = new EntryFilterData
            {
                EntryFullPath = entry.Path,
                EntryTemplateName = trimmedTemplateName,
                EntryType = GetBusinessProcessEntryType(entry),
                Extension = extString,
                Mimetype = mimeType,
                PageCount = pageCount
            };
            return instr.MatchesEntryFilterEx(filterData);
        }

        /// <summary>
        /// Maps an entry to the filter's entry-type choice. Shortcuts map by their target type:
        /// document and folder targets get the shortcut choices, and any other target stays _None.
        /// Plain documents, folders and record series map directly, and every other type stays
        /// _None.
        /// </summary>
        public static EntryTypeChoices GetBusinessProcessEntryType(EntryInfo entry)
        {
            EntryTypeChoices type = EntryTypeChoices._None;
            if (entry.EntryType == EntryType.Shortcut)
            {
                ShortcutInfo shortcut = entry as ShortcutInfo;
                switch (shortcut.TargetType)
                {
                    case EntryType.Document:
                        type = EntryTypeChoices.DocumentShortcuts;
                        break;

                    case EntryType.Folder:
                        type = EntryTypeChoices.FolderShortcuts;
                        break;
                }
            }
            else
            {
                switch (entry.EntryType)
                {
                    case EntryType.Document:
                        type = EntryTypeChoices.Documents;
                        break;

                    case EntryType.Folder:
                        type = EntryTypeChoices.Folders;
                        break;

                    case EntryType.RecordSeries:
                        type = EntryTypeChoices.RecordSeries;
                        break;
                }
            }
            return type;
        }

        /// <summary>
        /// Reads the rights string three characters at a time and ORs together the matching
        /// EntryRights values, skipping unknown codes. For example, "BrsRea" gives Browse | Read,
        /// and "" gives 0.
        /// </summary>
        private static int ConvertAccessRights(string rightString)
        {
            if (s_rights == null)
            {
                Dictionary<string, EntryRights> rights = new Dictionary<string, EntryRights>();
                rights["Brs"] = EntryRights.Browse;
                rights["Rea"] = EntryRights.Read;
                rights["MCn"] = EntryRights.WriteContent;
                rights["ADa"] = EntryRights.ModifyEntryProperties;
                rights["Del"] = EntryRights.Delete;
                rights["Ren"] = EntryRights.Rename;
                rights["DPg"] = EntryRights.DeletePages;
                rights["SAn"] = EntryRights.SeeAnnotations;
                rights["Ann"] = EntryRights.Annotate;
                rights["Red"] = EntryRights.SeeThroughRedactions;
                rights["WMe"] = EntryRights.WriteMetadata;
                rights["CrD"] = EntryRights.CreateDocuments;
                rights["CrF"] = EntryRights.CreateFolders;
                rights["RAc"] = EntryRights.ReadAccess;
                rights["WAc"] = EntryRights.WriteAccess;
                rights["COw"] = EntryRights.ChangeOwner;
                rights["SRD"] = EntryRights.SelectRenditionsForDeletion;
                rights["Frz"] = EntryRights.FreezeDocument;
                rights["EvT"] = EntryRights.EditTemplate;
                rights["Cls"] = EntryRights.ChangeSecurity;
                s_rights = rights;
            }

            int flags = 0;

            for (int i = 0; i < rightString.Length; i += 3)
            {
                string rightAbbrev = rightString.Substring(i, 3);
                EntryRights right;

                if (s_rights.TryGetValue(rightAbbrev, out right))
                {
                    flags |= (int)right;
                }
            }
            return flags;
        }

        private static WAMBusinessProcess ToClientBP(BusinessProcessInfo bp, SecurityPolicyToken rightsToken,
            StartingInstructionsDocument instr)
        {
            BpFlags flags = (BpFlags)bp.Flags;
            // A disabled or retired process gets client-side JavaScript whose function always
            // returns false, so the client never enables it. Other processes get their compiled
            // start filters.
            string func = BpHelper.IsDisabled(flags) || BpHelper.IsRetired(flags) ? "function(entry) { return false; }" : instr.CompileFiltersToJavaScript();
            // The retired state shows in the name as a space and the localized RETIRED word.
            // RequiredAccessRights is the rights token's codes converted to a flag mask.
            WAMBusinessProcess res = new WAMBusinessProcess
            {
                enableFunc = func,
                Name = bp.Name + (BpHelper.IsRetired(flags) ? " " + StringTable.GetString("RETIRED") : ""),
                Instructions = instr.Instructions,
                Id = bp.Id,
                RequiredAccessRights = ConvertAccessRights(rightsToken.EntryRightsString),
                IconIndex = instr.IconIndex,
                IsRetired = BpHelper.IsRetired(flags),
                IsDisabled = BpHelper.IsDisabled(flags)
            };
            return res;
        }

        /// <summary>
        /// Starts the process for a set of entries.
        /// </summary>
        /// <param name="repository">The repository.</param>
        /// <param name="processId">The process ID.</param>
        /// <param name="entryIDs">The array of entry IDs.</param>
        /// <param name="entryPages">The array of entry pages.</param>
        /// <param name="isFolder">The is folder.</param>
        /// <param name="listingID">The listing ID.</param>
        /// <returns></returns>
        [WAMWebMethod]
        public string StartProcess(string repository, int processId, int[] entryIDs, int[] entryPages, int isFolder, string listingID)
        {
            // Starts the process once for each id in entryIDs. It returns the starting-parameter
            // form URL instead of starting when the instructions define one, and returns null when
            // every start succeeds.
            try
            {
                AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "StartProcess");
                WAMRepository repo = GetRepositoryByName(repository);
                Session session = repo.Session;

                // A read-only session is refused before the process is looked up.
                if (session.IsReadOnly)
                {
                    throw new Exception(StringTable.GetString("ACCESS_IS_DENIED"));
                }

                BusinessProcessInfo bp = BusinessProcess.GetInfo(processId, session);
                StartingInstructionsDocument instr = new StartingInstructionsDocument();
                instr.LoadXml(bp.StartInstructions);

                // When a parameter form is set, nothing is started here. The client gets the URL,
                // and the workflow is expected to begin from that form.
                if (!String.IsNullOrEmpty(instr.StartingParameterFormURL))
                {
                    return instr.StartingParameterFormURL;
                }

                List<string> list = new List<string>();
                SecurityIdentifier sid = session.UserIdentity;

                string host = session.HostName;

                string repoId = string.Empty;

                //get repoId
                if (OperationMode.Mode == Mode.OnPremises && Obnevio.WebAccess.WebStorage.WebStorageUtil.GetWebStorageMode() == Obnevio.WebAccess.WebStorage.WebStorageMode.IntegratedServer)
                {
                    //NET Client + IWS
                    RepositoryAccess.Repository repo3 = new Obnevio.RepositoryAccess.Repository(session.Repository);
                    // On premises with integrated web storage, the repository id is always read
                    // from the repository's UUID.
                    repoId = repo3.Uuid.ToString();
                }
                else
                {
                    //Default from config file
                    repoId = Obnevio.WebAccessMobileConfig.Configuration.Instance.GetConfiguration().GetRepository(repo.Name).GUID;
                    // In every other mode, the GUID comes from the configuration. If it is empty,
                    // it is read from the repository once, stored in the configuration and saved,
                    // so later starts skip the lookup.
                    if (string.IsNullOrEmpty(repoId))
                    {
                        var repo2 = new Obnevio.RepositoryAccess.Repository(session.Repository);
                        repoId = repo2.Uuid.ToString();
                        //save it to config file
                        Obnevio.WebAccessMobileConfig.Configuration.Instance.GetConfiguration().GetRepository(repo.Name).GUID = repo2.Uuid.ToString();
                        Obnevio.WebAccessMobileConfig.Configuration.Instance.GetConfiguration().Save();
                    }

                }


                string userName = session.UserName;

                // The initiator's SID, name, server host and repository id are the same for every
                // start in this request. Only the entry fields change per iteration.
                foreach (int entryID in entryIDs)
                {
                    // This lookup is outside the per-entry try, so a failure here aborts the whole
                    // request instead of being collected.
                    EntryInfo myEntry = repo.OpenEntries.GetEntry(entryID, OpenOption.UseCached, ShortcutOption.FollowShortcut);
                    string fullPath = null;
                    // A path that cannot be read is tolerated, and the start request is then sent
                    // with FullPath left null.
                    try
                    {
                        fullPath = myEntry.Path;
                    }
                    catch
                    {
                        //it's ok if we are unable to get the existing access paths
                    }
                    try
                    {
                        StartingWorkflowInformation startInfo = new StartingWorkflowInformation();
                        startInfo.EntryID = entryID;
                        startInfo.BusinessProcessId = processId;
                        startInfo.InitiatorSID = sid.ToString();
                        startInfo.InitiatorName = userName;
                        startInfo.ObnevioRepository = repository;
                        startInfo.ObnevioServer = host;
                        startInfo.ObnevioRepositoryGuid= repoId;
                        
                        startInfo.EntryGuid = myEntry.Uuid.ToString();
                        startInfo.FullPath = fullPath;
                        startInfo.ApplicationName = "Obnevio Web Access";

                        // No extra parameter names or values are passed, only the filled-in start
                        // information.
                        var response = instr.StartWorkflow(startInfo, new string[] { }, new object[] { });

                        // A response other than Success becomes an exception carrying the server's
                        // detailed message, and it is handled like any other per-entry failure.
                        if (response.ResponseErrorCode != ResponseErrorCode.Success)
                        {
                            throw new System.Exception(response.DetailedErrorMessage);
                        }

                        // The audit event is reported only after a successful start, and only for
                        // that entry.
                        BusinessProcessAuditEvent audit = new BusinessProcessAuditEvent(bp, session);
                        audit.AddEntry(myEntry);
                        audit.Report();
                    }
                    catch (Exception ex)
                    {
                        AppServerLogger.LogException(ex);
                        // With a single entry, the original exception is rethrown. With several,
                        // each failure is logged, turned into a message with the entry's name and
                        // the error, and the loop goes on with the next entry.
                        if (entryIDs.Length == 1)
                        {
                            throw;
                        }
                        string errorText = String.Format(StringTable.GetString("ERR_START_BP2"), myEntry.Name, ex.Message);
                        list.Add(errorText);
                    }
                }
                // After all entries are tried, the collected failures are thrown together as one
                // message joined by commas. The entries that did start stay started.
                if (list.Count > 0)
                {
                    throw new Exception(String.Join(", ", list.ToArray()));
                }
                return null;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Adds the favorite process.
        /// </summary>
        /// <param name="repository">The repository.</param>
        /// <param name="processId">The process ID.</param>
        /// <returns></returns> 
        [WAMWebMethod]
        public bool AddFavoriteProcess(string repository, int processId)
        {
            try
            {
                AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "AddFavoriteProcess");
                WAMRepository repo = GetRepositoryByName(repository);
                Session session = repo.Session;
                //validate business process id exists
                BusinessProcessInfo bp = BusinessProcess.GetInfo(processId, session);

                WebAccessMobileSession WASession = WebAccessMobileSession.GetSessionObject(Context.Session);
                WAMUserSettings userSettings = WASession.ConnectionManager.GetLoggedInUserSettings(WASession);

                string favoriteBPs = userSettings[FavoriteBPAttribute];
                // Appends the id with a comma, so "" becomes "12", and "12" followed by adding 7
                // becomes "12,7". An id already in the list is appended again; readers
                // de-duplicate it, and removal drops every copy.
                if (string.IsNullOrEmpty(favoriteBPs))
                    favoriteBPs = processId.ToString();
                else
                    favoriteBPs += "," + processId;
                userSettings[FavoriteBPAttribute] = favoriteBPs;
                userSettings.Update();
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
            return true;
        }

        /// <summary>
        /// Removes the favorite process.
        /// </summary>
        /// <param name="processId">The process ID.</param>
        /// <param name="repository">The repository.</param>
        /// <returns></returns> 
        [WAMWebMethod]
        public bool RemoveFavoriteProcess(string repository, int processId)
        {
            try
            {
                AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "RemoveFavoriteProcess");
                WAMRepository repo = GetRepositoryByName(repository);
                Session session = repo.Session;
                //validate business process id exists
                BusinessProcessInfo bp = BusinessProcess.GetInfo(processId, session);


                WebAccessMobileSession WASession = WebAccessMobileSession.GetSessionObject(Context.Session);
                WAMUserSettings userSettings = WASession.ConnectionManager.GetLoggedInUserSettings(WASession);

                string favoriteBPs = userSettings[FavoriteBPAttribute];
                if (string.IsNullOrEmpty(favoriteBPs))
                {
                    return true;
                }

                // Splits on commas and spaces, drops every part equal to the id, and rejoins the
                // rest with commas. For example, removing 7 from "12, 7,7" gives "12".
                string newFavoriteBPs = String.Join(",", favoriteBPs.Split(new char[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Where(s => s != processId.ToString()).ToArray());
                // The setting is written only when the text changed. Removing an absent id from a
                // list that held spaces, such as "12, 5", still rewrites it as "12,5".
                if (favoriteBPs != newFavoriteBPs)
                {
                    userSettings[FavoriteBPAttribute] = newFavoriteBPs;
                    userSettings.Update();
                }
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }

            return true;
        }

        /// <summary>
        /// Yields the collection's items one by one, lazily, so callers see only an IEnumerable.
        /// </summary>
        private static IEnumerable<T> ToEnum<T>(System.Collections.ObjectModel.ReadOnlyCollection<T> coll)
        {
            foreach (T obj in coll)
            {
                yield return obj;
            }
        }

        /// <summary>
        /// Gets the business processes that a particular entry can have..
        /// </summary>
        /// <param name="repository">The repository.</param>
        /// <param name="entryId">The entry ID.</param>
        /// <returns></returns> 
        [WAMWebMethod]
        public BpEntity[] GetBusinessProcessesByEntry(string repository, int entryId)
        {
            AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetBusinessProcessesByEntry");
            WebAccessMobileSession WASession = WebAccessMobileSession.GetSessionObject(Context.Session);

            return GetBusinessProcessesByEntryHelper(WASession, repository, entryId);
        }

        public static BpEntity[] GetBusinessProcessesByEntryHelper(WebAccessMobileSession WASession, string repoName, int entryId)
        {
            try
            {
                List<BpEntity> result = new List<BpEntity>();
                WAMRepository repo = WASession.ConnectionManager.GetRepositoryByName(repoName, false);
                //because odd things can happen if we use the id if our shortcut listing
                entryId = repo.OpenEntries.GetEntry(entryId, OpenOption.UseCached, ShortcutOption.FollowShortcut).Id;
                Session session = repo.Session;
                string trusteeName = session.UserIdentity.ToString();
                BusinessProcessCache cache = BusinessProcessCache.GetCache(System.Web.HttpContext.Current.Application, session, repoName);
                SecurityPolicyEvaluator evaluator = new SecurityPolicyEvaluator(new Util.ObnevioSDK84(session));
                BusinessProcessPermissionCache permCache = repo.BusinessProcessPermissionCache;
                foreach (BusinessProcessEntityInfo bpe in BusinessProcessEntity.EnumByEntry(entryId, session))
                {
                    // Instances of processes the user may not view are left out of the result
                    // without any error.
                    if (permCache.HasViewRights(bpe.BusinessProcessId, evaluator, trusteeName, session))
                    {

                        string bpName, iconClass;

                        // The cache supplies the process name and an icon class built from the
                        // starting instructions' icon index. Only the icon class is used here, and
                        // the instance's own name is shown.
                        cache.GetInfo(bpe.BusinessProcessId, out bpName, out iconClass);
                        result.Add(new BpEntity
                        {
                            StartTime = bpe.StartTime.ToString("g"),
                            Name = bpe.Name,
                            Status = bpe.Status,
                            BpeId = bpe.Id,
                            IconClass = iconClass,
                            IsComplete = bpe.EndTime != default(DateTime),

                        });
                    }
                }
                // Ordering by the boolean puts running instances (false) before finished ones
                // (true). OrderBy is stable, so each group keeps the order that EnumByEntry
                // returned.
                return result.OrderBy((bpe) => { return bpe.IsComplete; }).ToArray();
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        [WAMWebMethod]
        public BpeInfo GetBpeHistory(string repository, long bpeid)
        {
            try
            {
                AppServerLogger.TraceMethod(null, AppServerLogger.MethodProgress.Start, "GetBpeHistory");
                WebAccessMobileSession WASession = WebAccessMobileSession.GetSessionObject(Context.Session);
                WAMRepository wamRepo = WASession.ConnectionManager.GetRepositoryByName(repository, false);
                Session session = wamRepo.Session;
                BusinessProcessEntityInfo bpeInfo = BusinessProcessEntity.GetInfo(bpeid, session);
                UserInstructionsDocument userInstr = new UserInstructionsDocument();
                userInstr.LoadXml(bpeInfo.UserInstructions);
                Journal journal = new Journal(bpeInfo);
                BusinessProcessInfo bpInfo = BusinessProcess.GetInfo(bpeInfo.BusinessProcessId, session);
                // The process's average run time in seconds, taken over its finished instances.
                var average = TimeSpan.FromSeconds(bpInfo.AverageDuration);
                // For an instance that is still running, the duration is measured up to now. Step
                // instructions are filtered by the user's name and inherited groups, and the
                // journal is read into history items.
                BpeInfo res = new BpeInfo
                {
                    Instructions = MakeInstructionTree(userInstr.Instructions, session.UserName, Trustee.EnumInheritedGroups(session.LFUserIdentity, session), session),
                    StartTime = bpeInfo.StartTime.ToString("g"),
                    History = ReadJournal(journal, session.GetSessionLocale()).ToArray(),
                    Milestone = bpeInfo.Status,
                    Duration = DateTimeUtil.GetShortDurationString((bpeInfo.EndTime == default(DateTime) ? DateTime.Now : bpeInfo.EndTime) - bpeInfo.StartTime),
                    AverageTime = DateTimeUtil.GetShortDurationString(average),
                    EntityName = bpeInfo.Name,
                    ProcessName = bpInfo.Name,
                    IsComplete = bpeInfo.EndTime != default(DateTime),
                };
                return res;
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Builds one history item per journal entry. This runs lazily but is materialized at once
        /// by the caller, which matters because it reads the current request's session to format
        /// times.
        /// </summary>
        private static IEnumerable<BpeHistoryItem> ReadJournal(Journal journal, SessionLocale locale)
        {
            DateBinner binner = new DateBinner();
            JournalMessageFactory fact = new JournalMessageFactory();
            List<JournalEntry> entries = new List<JournalEntry>();
            try
            {
                // All entries are read into a list first, so the 9506 ending can be caught here.
                // The yield below cannot sit inside a try that has a catch clause.
                JournalEntryReader reader = journal.Read();
                while (reader.Read())
                {
                    entries.Add(reader.Item);
                }
            }
            catch (ObnevioRepositoryException re)
            {
                // 9506: end of enumeration, no more journal entries are found
                if (re.ErrorCode != 9506)
                {
                    throw;
                }
            }
            foreach (var entry in entries)
            {
                BusinessProcessMessage msg = fact.ConstructMessage(entry.Schema, entry.Text, entry.TimeStamp, entry.Id, true);
                // Journal timestamps are converted to the session's local time before they are
                // binned and formatted.
                DateTime time = locale.ToLocalTime(msg.JournalTimeStamp);
                var items = new List<HistoryItem>();
                // The bin is the DateBinner category cast to an int, counting up from Today to
                // Older, which the client uses to group the entries.
                int bin = (int)binner.GetBin(time);
                string timeStr = DateTimeUtil.GetShortBPDateTimeString(time, System.Web.HttpContext.Current.Session);
                string dateStr = time.ToString("d");
                if (msg.Type == EntityMessageType.Step)
                {
                    IEntityStepMessage entMsg = msg as IEntityStepMessage;
                    // A step without an end time shows the localized running text in place of a
                    // duration. The average step time is shown next to it.
                    string duration = entMsg.HasEndTime ? DateTimeUtil.GetShortDurationString(entMsg.EndTime - entMsg.StartTime) : StringTable.GetString("BPH_RUNNING");
                    string duration2 = DateTimeUtil.GetShortDurationString(TimeSpan.FromSeconds(entMsg.StepAverage));
                    items.Add(new HistoryItem(StringTable.GetString("HISTORY_STEP_LABEL"), entMsg.StepName));
                    items.Add(new HistoryItem(StringTable.GetString("DURATION_PROMPT"), String.Format(StringTable.GetString("HISTORY_DURATION"), duration, duration2)));
                    if (!string.IsNullOrEmpty(entMsg.ResolutionMessage))
                    {
                        items.Add(new HistoryItem(String.Format(StringTable.GetString("HISTORY_RESOLUTION_LABEL"), ""), entMsg.ResolutionMessage));
                    }
                }
                else if (msg.Type == EntityMessageType.StatusUpdate)
                {
                    IStatusUpdateMessage statusMsg = msg as IStatusUpdateMessage;
                    // Three cases: an unchanged status shows the current stage, an empty old
                    // status shows only the new stage, and anything else shows the change from the
                    // old stage to the new one.
                    if (statusMsg.OldStatus == statusMsg.NewStatus)
                    {
                        items.Add(new HistoryItem(StringTable.GetString("BPH_CURR_STAGE") + statusMsg.NewStatus));
                    }
                    else if (string.IsNullOrEmpty(statusMsg.OldStatus))
                    {
                        items.Add(new HistoryItem(String.Format(StringTable.GetString("BPH_STAGE_TO"), statusMsg.NewStatus)));
                    }
                    else
                    {
                        items.Add(new HistoryItem(String.Format(StringTable.GetString("BPH_STAGE_FROM_TO"), statusMsg.OldStatus, statusMsg.NewStatus)));
                    }
                }
                // Message types other than steps and status updates still produce an item, with an
                // empty status list.
                yield return new BpeHistoryItem
                {
                    Status = items.ToArray(),
                    EventTime = timeStr,
                    Category = bin,
                    Date = dateStr
                };
            }
        }

        /// <summary>
        /// Builds a tree of step instructions. Each step whose ParentStepId names another step in
        /// the set is nested under that step, and the rest become the top level. Two instructions
        /// with the same StepId leave only the later one.
        /// </summary>
        private static BpStepInstructions[] MakeInstructionTree(IEnumerable<StepInstructions> instructions, string currentTrustee, AccountReferenceCollection groups, Session session)
        {
            Dictionary<long, BpStepInstructions> stepInstructionsMap = new Dictionary<long, BpStepInstructions>();

            //put in the instructions into a map for easy access **using the bestowed fully expanded instructions
            foreach (var instr in instructions)
            {
                stepInstructionsMap[instr.StepId] = new BpStepInstructions(instr, currentTrustee, groups, session);
            }

            //place the children within their parent and remove them from the top level
            var removeKeys = new List<long>();

            // Children are only collected here and removed afterwards, because removing keys while
            // enumerating the dictionary would throw. For example, steps 1, 2 and 3, with parents
            // 0, 1 and 2, end up as 3 under 2 and 2 under 1, with only 1 left at the top.
            foreach (var step in stepInstructionsMap)
            {
                BpStepInstructions parent;

                if (stepInstructionsMap.TryGetValue(step.Value.ParentStepId, out parent))
                {
                    parent.Children.Add(step.Value);
                    removeKeys.Add(step.Key);
                }
            }
            foreach (var key in removeKeys)
            {
                stepInstructionsMap.Remove(key);
            }
            var values = stepInstructionsMap.Values;

            return values.ToArray();
        }
    }
}
