using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.SessionState;
using Obnevio.RepositoryAccess;
using Obnevio.WebAccessMobile.Base;
using Obnevio.WebAccessMobile.Helper;
using Obnevio.WebAccessMobile.Listings;
using Obnevio.WebAccessMobileCommon;
using Obnevio.WebAccessMobileCommon.Connection;
using Obnevio.WebAccessMobileCommon.Search;
using Obnevio.WebAccessMobileCommon.UserSettings;
using Obnevio.WebAccessMobileCommon.Util;
using Obnevio.WebAccessMobileConfig;
using Obnevio.WebAccessMobileConfig.Configurations;
using Obnevio.WebAccessMobileResources;

namespace Obnevio.WebAccessMobile.HttpHandlers
{
	public class CreateSearchHandler : BaseWAIHttpHandler, IReadOnlySessionState, IRequiresSessionState
	{
        #region Web Accessible Methods

		/// <summary>
		/// Create a quick search listing and returns the listing id.
		/// </summary>
		/// <param name="repository">Repository for the search.</param>
		/// <param name="searchString">Keyword search string.</param>
		/// <param name="searchText">True if searching the Document Text of the Database.</param>
		/// <param name="searchNames">True if searching the Names of Entries.</param>
		/// <param name="searchFields">True if searching the Fields of Entries.</param>
		/// <param name="searchAnnotations">True if searching the Annotations of Documents.</param>
		/// <param name="searchCurrentFolder">True if searching the currently browsed folder.</param>
		/// <param name="currentFolderString">Id and prominent field value of the currently browsed folder.</param>
		/// <param name="templateSearchName">The template to be searched.</param>
		/// <param name="notemplateassigned">True if searching for entries with no template assigned</param>
		/// <returns>The search id.</returns>
		[WAMWebMethod]
		public string CreateQuickSearch(string repository, string searchString, bool searchText,
            bool searchNames, bool searchFields, bool searchAnnotations, bool searchCurrentFolder,
            string currentFolderString, string templateSearchName, bool notemplateassigned = false,
            bool supportStreamedSearch = false)
		{
            AppServerLogger.TraceMessage("CreateQuickSearch called with search string: " + searchString);

			WAMRepository wamRepository = GetRepositoryByName(repository);
			Session session = wamRepository.Session;
			Search search = new Search(session);
			search.IsSearchInRecycleBin = false;

            var version = RAHelper.GetVersion(wamRepository.Server);

            bool hasKeyword = !string.IsNullOrWhiteSpace(searchString);
            // Streaming needs client support, a non-blank keyword and a server at version 10.2 or
            // later. An unknown version falls back to conventional execution.
            search.ExecutionMode = supportStreamedSearch && hasKeyword && version != null && version >= new Version(10, 2)
                ? SearchExecutionMode.Stream
                : SearchExecutionMode.Conventional;

            string id = string.Empty;

            // The work runs inside a delegate so that RunActionWithReconnect can re-run it after
            // reconnecting. Settings are therefore reread and the command rebuilt on each attempt.
            // The id is only assigned inside the delegate, so it stays empty if the action never
            // completes.
            Action actionToConnectAndPerformWith = new Action(() =>
            {
                WebAccessMobileSession sessionObject = WebAccessMobileSession.GetSessionObject(Context.Session);
                WAMUserSettings settings = sessionObject.ConnectionManager.GetLoggedInUserSettings(sessionObject);

                search = setFuzzy(search, settings);

                search.WillIncludeShortcuts = string.Equals(settings["[Search]IncludeShortcuts"], "Yes");

                search.Command = GenerateQuickSearch(repository, settings, searchString, searchText, searchNames, searchFields,
                    searchAnnotations, searchCurrentFolder, currentFolderString, templateSearchName, notemplateassigned);

                AppServerLogger.TraceMessage("CreateQuickSearch calls LFS with advanced search search string: " + search.Command);

                // Streamed searches get a listing built without the quick-search flags. Both kinds
                // are sorted by relevance and then hit count, descending.
                var listingForSearch = search.ExecutionMode == SearchExecutionMode.Stream
                    ? WAMSearchListing.AddListingForStreamedSearch(repository, search, Session, ListSortingType.RelevanceRanking_Desc_HitCount_Desc)
                    : WAMSearchListing.AddListingForQuickSearch(repository, search, searchString, searchNames, searchFields, searchAnnotations, Session, ListSortingType.RelevanceRanking_Desc_HitCount_Desc);
                id = listingForSearch.MobileSearchId;

            });

            WAMConnectionManager.RunActionWithReconnect(repository, HttpContext.Current, actionToConnectAndPerformWith);

            return id;
		}

        /// <summary>
        /// This sets the fuzzy type from the user settings, then the factor from "[Search]Error".
        /// Defaults are 1 letter or 25 percent when the setting is absent. A value that is present
        /// but not an integer leaves the factor at 0, because int.TryParse writes 0 on failure. The
        /// same Search instance is returned.
        /// </summary>
        private Search setFuzzy(Search search, WAMUserSettings userSettingsObj)
        {
            search.FuzzyType = WAMFuzzyTypeTranslation.ClientFuzzyTypeToFuzzyType(userSettingsObj.TypeOfFuzzySearch);
            string settings = userSettingsObj["[Search]Error"];
            switch (search.FuzzyType)
            {
                case FuzzyType.NumberOfLetters:
                    int factor = 1;
                    if (settings != null) int.TryParse(settings, out factor);
                    search.FuzzyFactor = factor;
                    break;
                case FuzzyType.Percentage:
                    int f = 25;
                    if (settings != null) int.TryParse(settings, out f);
                    search.FuzzyFactor = f;
                    break;
                case FuzzyType.None:
                    break;
            }
            return search;
        }


        /// <summary>
        /// Get the names of the currently saved searches.
        /// </summary>
        /// <param name="repository">Repository name.</param>
        /// <returns>List of search names.</returns>
        [WAMWebMethod]
        public List<string> GetSavedSesarches(string repository)
        {
            // Any failure is logged and turned into an empty list, so callers cannot tell an error
            // from having no saved searches.
            try
            {
                AppServerLogger.TraceMethod();

                return WAMSavedSearches.GetSavedSearches(Context, repository)
                    .Select(x => x.Name)
                    .ToList();
            }
            catch (Exception ex)
            {
                AppServerLogger.LogException(ex, WAMLoggingOptions.LogLevel.Critical);
                return new List<string>();
            }

        }

        /// <summary>
        /// Get the details of the currently saved searches.
        /// </summary>
        /// <param name="repository">Repository name.</param>
        /// <returns>List of saved searches.</returns>
        [WAMWebMethod]
        public WAMSavedSearchItem[] GetDetailedSavedSearches(string repository)
        {
            try
            {
                AppServerLogger.TraceMethod();

                return WAMSavedSearches.GetSavedSearches(Context, repository);
            }
            catch (Exception ex)
            {
                // Unlike GetSavedSesarches, errors here are rethrown in standardized form rather
                // than swallowed.
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Grabs a Saved Search's content. This function used to only accept search names, now the GUID
        /// is also used and optional parameters are included for disambiguation
        /// </summary>
        /// <param name="repository">Repository containing the saved search</param>
        /// <param name="searchname">The name of the saved search to retrieve</param>
        /// <param name="searchGuidString">GUID of the saved search to retrieve</param>
        /// <param name="type">the type of saved search (optional, used if the user and global scopes have identical saved searches)</param>
        /// <returns>WAMSavedSearchContent containing information about the saved search requested</returns>
        [WAMWebMethod]
        public WAMSavedSearchContent GetSavedSearch(string repository, string searchname, string searchGuidString, ObjectOwnerType type, string groupSid)
        {
            try
            {
			    AppServerLogger.TraceMethod();

                WebAccessMobileSession sessionObj = WebAccessMobileSession.GetSessionObject(Context.Session);

                // An empty name returns null before any lookup, even when a GUID is supplied.
                if (string.IsNullOrEmpty(searchname))
                    return null;
                // When no GUID is given, a newly generated one is passed on, so it cannot identify
                // an existing search. A malformed GUID string throws and is standardized below.
                Guid searchGuid = (string.IsNullOrEmpty(searchGuidString) ? Guid.NewGuid() : new Guid(searchGuidString));

                return WAMSavedSearches.GetSavedSearch(sessionObj.ConnectionManager.GetRepositoryByName(repository), sessionObj, repository, searchname, searchGuid, type, groupSid);    

            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// Saves a search from it's xml representation
        /// </summary>
        /// <param name="repository">Repository to save the search in</param>
        /// <param name="searchName">the name of the saved search</param>
        /// <param name="searchXml">xml representation of the search that will be saved</param>
        /// <param name="searchGuidString">search guid to save with this search</param>
        /// <param name="overwrite">wether or not to overwrite an existing search</param>
        /// <param name="groupSids">If provided will save these search to each of these groups. These will be added to the list in the XML specified... should be empty or the same as that list</param>
        /// <param name="type">the type of owner ownin the search: server, user, or group</param>
        /// <returns>Result of saving the search</returns>
        [WAMWebMethod]
        public bool SaveSearchXML(string repository, string searchName, string searchXml, string searchGuidString, bool overwrite, ObjectOwnerType type, string[] groupSids, string profileName, ObjectOwnerType profileType, string[] profileGroupSids)
        {
            AppServerLogger.TraceMethod();

            try
            {
                WebAccessMobileSession sessionObj = WebAccessMobileSession.GetSessionObject(Context.Session);
                // When no GUID is supplied, the saved search is stored under a newly generated
                // one.
                Guid searchGuid = (string.IsNullOrEmpty(searchGuidString) ? Guid.NewGuid() : new Guid(searchGuidString));
                return WAMSavedSearches.SaveSearchXML(sessionObj.ConnectionManager.GetRepositoryByName(repository), sessionObj, searchName, searchXml, searchGuid, overwrite, type, groupSids, profileName, profileType, profileGroupSids);
            }
            catch (Exception ex)
            {
                throw ErrorHandler.Standardize(ex);
            }
        }

        /// <summary>
        /// This decodes the JSON query, then reuses the advanced search path. Streaming is
        /// requested only when the client supports it and the decoded definition allows it.
        /// </summary>
        [WAMWebMethod]
        public string CreateAdvancedSearchbyJson(string repository, string jsonquery, bool supportStreamedSearch = false)
        {
            AppServerLogger.TraceMethod();
            WebAccessMobileSession sessionObj = WebAccessMobileSession.GetSessionObject(Context.Session);
            var search = SearchDecoder.GetSearchObjectFromJson(sessionObj, jsonquery);
            return CreateAdvancedSearch(repository, search.query, search.recyclebin, supportStreamedSearch && search.def.SupportStreamedSearch());
        }

        /// <summary>
        /// Creates an advanced search.
        /// </summary>
        /// <param name="repository">Repository name.</param>
        /// <param name="searchQuery">The query to search with.</param>
        /// <param name="recyclebin">If search will be performed in recycle bin.</param>
        /// <returns>The search id.</returns>
        private string CreateAdvancedSearch(string repository, string searchQuery, bool recyclebin, bool useStreamSearch)
        {
            WAMRepository wamRepository = GetRepositoryByName(repository);
            Session session = wamRepository.Session;
            WebAccessMobileSession sessionObj = WebAccessMobileSession.GetSessionObject(Context.Session);

            // Recycle bin searches need server version number 1000 or higher. Older servers get an
            // error string in place of an id instead of an exception.
            if (recyclebin && wamRepository.Server.VersionNumber < 1000)
            {
                return "Exception: server does not support recycle bin search";
            }

            Search search = new Search(wamRepository.Session);
            WAMUserSettings settings = sessionObj.ConnectionManager.GetLoggedInUserSettings(sessionObj);
            
            var version = RAHelper.GetVersion(wamRepository.Server);
            // Unlike quick search, no keyword is required for streaming here. Client support and a
            // server at version 10.2 or later are enough.
            search.ExecutionMode = useStreamSearch && version != null && version >= new Version(10, 2)
                ? SearchExecutionMode.Stream
                : SearchExecutionMode.Conventional;
            search = setFuzzy(search, settings);
            search.Command = searchQuery;
            search.IsSearchInRecycleBin = recyclebin;
            search.WillIncludeShortcuts = string.Equals(settings["[Search]IncludeShortcuts"], "Yes");

            string id = WAMSearchListing.AddListingForAdvancedSearch(repository, search, searchQuery, Session, ListSortingType.RelevanceRanking_Desc_HitCount_Desc).MobileSearchId;

            return id;
        }

        /// <summary>
        /// This public overload never streams.
        /// </summary>
        [WAMWebMethod]
        public string CreateAdvancedSearch(string repository, string searchQuery, bool recyclebin = false)
        {
            AppServerLogger.TraceMethod();
            return CreateAdvancedSearch(repository, searchQuery, recyclebin, false);
        }

        /// <summary>
        /// Creates a saved search.
        /// </summary>
        /// <param name="repository">Repository name.</param>
        /// <param name="searchName">The name of the saved search.</param>
        /// <returns>The search id.</returns>
        [WAMWebMethod]
        public string CreateSavedSearch(string repository, string searchName, string searchGuidString, int type, string groupSid, bool isGlobal)
        {
            WAMRepository wamRepository = GetRepositoryByName(repository);
            Session session = wamRepository.Session;
            WebAccessMobileSession sessionObj = WebAccessMobileSession.GetSessionObject(Context.Session);
            Guid searchGuid = (string.IsNullOrEmpty(searchGuidString) ? Guid.NewGuid() : new Guid(searchGuidString));

            ObjectOwnerType? ownerType = null;
            // Only values in the EVERYONE..GROUP range become an owner type. Anything else passes
            // null, leaving the owner type unspecified for the lookup.
            if (type >= (int)ObjectOwnerType.EVERYONE && type <= (int)ObjectOwnerType.GROUP)
            {
                ownerType = (ObjectOwnerType)type;
            }

            WAMSearchDefinition savedSearch = WAMSavedSearches.GetSavedSearchDefinition(sessionObj, repository, searchName, searchGuid, ownerType, groupSid, isGlobal);

            // A missing definition and a definition that cannot be turned into a query raise
            // separate localized errors.
            if (savedSearch == null)
            {
                throw new Exception(StringTable.GetString("EXCEPTION_SAVED_SEARCH_NOT_FOUND"));
            }

            string searchQuery = WAMSavedSearches.GetQueryStringFromSearch(sessionObj, repository, savedSearch);
            if (string.IsNullOrWhiteSpace(searchQuery))
            {
                throw new Exception(StringTable.GetString("EXCEPTION_SAVED_SEARCH_NOT_SUPPORTED"));
            }

            // Saved searches always run conventionally and never in the recycle bin. No execution
            // mode or recycle bin flag is set here.
            Search search = new Search(wamRepository.Session);
            WAMUserSettings settings = sessionObj.ConnectionManager.GetLoggedInUserSettings(sessionObj);
            search = setFuzzy(search, settings);
            search.Command = searchQuery;
            search.WillIncludeShortcuts = string.Equals(settings["[Search]IncludeShortcuts"], "Yes");


            string id = WAMSearchListing.AddListingForAdvancedSearch(repository, search, searchQuery, Session, ListSortingType.RelevanceRanking_Desc_HitCount_Desc).MobileSearchId;

            return id;
        }

        /// <summary>
        /// Cancels a search.
        /// </summary>
        /// <param name="repository">Repository name.</param>
        /// <param name="searchId">Search id.</param>
        /// <returns>If the search is successfully cancelled.</returns>
        [WAMWebMethod]
		public bool CancelSearch(string repository, string searchId)
		{
            // The running search is cancelled before its listing is removed. The return value
            // reflects only the removal.
            var listingForSearch = WAMSearchListing.GetListingForSearch(searchId, Session);
            listingForSearch.CancelSearch();

			WAMRepository wamRepository = GetRepositoryByName(repository);
			Session session = wamRepository.Session;
			return WAMSearchListing.RemoveListingForSearch(searchId, Session);
		}

		//Backwards-Compatability for HHV5. Same as CancelSearch.
		[WAMWebMethod]
		public bool DestroySearchListing(string repository, string searchId)
		{
            var listingForSearch = WAMSearchListing.GetListingForSearch(searchId, Session);
            listingForSearch.CancelSearch();

			WAMRepository wamRepository = GetRepositoryByName(repository);
			Session session = wamRepository.Session;
			return WAMSearchListing.RemoveListingForSearch(searchId, Session);
		}

		#endregion Web Accessible Methods

		#region Private Methods

		/// <summary>
		/// Generates the quick search syntax.
		/// </summary>
		/// <param name="keyword">Keyword search string.</param>
		/// <param name="searchText">True if searching the Document Text of the Database.</param>
		/// <param name="searchNames">True if searching the Names of Entries.</param>
		/// <param name="searchFields">True if searching the Fields of Entries.</param>
		/// <param name="searchAnnotations">True if searching the Annotations of Documents.</param>
		/// <param name="currentFolderString">Id and prominent field value of the currently browsed folder.</param>
		/// <returns>The Client Search Syntax of the search.</returns>
		private string GenerateQuickSearch(string repository, WAMUserSettings settingsobj, string keyword, bool searchText,
            bool searchNames, bool searchFields, bool searchAnnotations, bool searchCurrentFolder,
            string currentFolderString, string templateSearchName, bool notemplateassigned)
        {
            // Partial matching is on unless the setting is exactly "No", so a missing setting
            // enables it. Legacy search is on only when the setting is exactly "Yes".
            bool searchPartialMatches = !string.Equals(settingsobj["[SETTINGS]SearchPartialMatches"], "No");
            bool legacySearch = string.Equals(settingsobj["[SETTINGS]LegacySearch"], "Yes");
            bool useV2Syntax = false;
            WAMRepository wamRepository = GetRepositoryByName(repository);
            var version = RAHelper.GetVersion(wamRepository.Server);
            if (version != null)
            {
                // Version checks override the user settings. Servers below 9.1 always use legacy
                // syntax, and servers below 9.0 also need the V2 extra field term. When the
                // version is unknown, the settings are used unchanged.
                if (version < new Version(9, 1)) legacySearch = true;
                if (version < new Version(9, 0)) useV2Syntax = true;
            }

            if (!String.IsNullOrEmpty(keyword))
            {
                // A keyword wrapped in double quotes is rewritten with single quotes, because it
                // is later embedded inside a double-quoted value. For example "invoice 42" becomes
                // 'invoice 42'. The Length >= 2 check keeps a lone quote character from being
                // treated as both the opening and the closing quote.
                if (keyword.StartsWith("\"") && keyword.EndsWith("\"") && keyword.Length >= 2)
                {
                    keyword = "'" + keyword.Substring(1, keyword.Length - 2) + "'";
                }
            }

            StringBuilder regularSearch = new StringBuilder();
            if (!String.IsNullOrEmpty(keyword))
            {
                if (!legacySearch)
                {
                    string settingString = "";
                    if (searchText)
                        settingString += "D";
                    if (searchFields)
                        settingString += "F";
                    if (searchAnnotations)
                        settingString += "A";
                    if (searchNames)
                        settingString += "N";
                    // This check runs before "LT" is appended, so partial matching alone does not
                    // count as a search type. Any keyword without a type fails here, even when a
                    // template or folder is also given.
                    if (settingString == "")
                        throw new Exception("You must enable at least one search type or choose a template.");
                    if (searchPartialMatches)
                        settingString += "LT";
                    // The letters record which sources are searched, in a fixed order. For
                    // example, text, fields and names with partial matching on give
                    // option="DFNLT", so the term becomes {LF:Basic~="abc", option="DFNLT"}.
                    regularSearch.AppendFormat("{{LF:Basic~=\"{0}\", option=\"{1}\"}}", keyword, settingString);
                }
                else
                {
                    // Only the names, fields and annotations terms get the wildcard form. The
                    // document-text term always uses the keyword exactly as given.
                    string newKeyword = searchPartialMatches ? ("*" + keyword + "*") : keyword;

                    if (searchText)
                    {
                        // The text term is appended first, so this is the only term that never
                        // needs a leading " | " separator.
                        regularSearch.AppendFormat("\"{0}\"", keyword);
                    }
                    if (searchNames)
                    {
                        if (regularSearch.Length > 0)
                            regularSearch.Append(" | ");
                        regularSearch.AppendFormat("{{LF:name=\"{0}\", Type=\"DBF\"}}", newKeyword);
                    }
                    if (searchFields)
                    {
                        if (regularSearch.Length > 0)
                            regularSearch.Append(" | ");
                        regularSearch.AppendFormat("{{[]:[]=\"{0}\"}}", newKeyword);
                        // Servers older than 9.0 also get an exact-match field term alongside the
                        // wildcard term. For example, {[]:[]="*abc*"} | {[]:[]="abc"}.
                        if (searchPartialMatches && useV2Syntax)
                            regularSearch.AppendFormat(" | {{[]:[]=\"{0}\"}}", keyword);
                    }
                    if (searchAnnotations)
                    {
                        if (regularSearch.Length > 0)
                            regularSearch.Append(" | ");
                        regularSearch.AppendFormat("{{LF:sticky=\"{0}\"}} | {{LF:callout=\"{0}\"}} | {{LF:textbox=\"{0}\"}}", newKeyword);
                    }
                }
            }

            // The keyword alternatives are bracketed as one group so the folder and template terms
            // joined by " & " apply to all of them. For example, ("abc" | {LF:name="*abc*",
            // Type="DBF"}) & ({LF:LOOKIN="..."}).
            if (regularSearch.Length > 0)
            {
                regularSearch.Insert(0, "(");
                regularSearch.Append(")");
            }

            // Each extra restriction adds " & " only when something is already in the builder. An
            // empty keyword with only a folder therefore gives a query with no leading operator.
            // If every input is empty, the result is an empty string.
            if (searchCurrentFolder)
            {
                if (regularSearch.Length > 0)
                    regularSearch.Append(" & ");

                string options = "";
                regularSearch.AppendFormat("({{LF:LOOKIN=\"{0}\"{1}}})", currentFolderString, options);
            }

            if (!String.IsNullOrEmpty(templateSearchName))
            {
                if (regularSearch.Length > 0)
                    regularSearch.Append(" & ");

                regularSearch.Append("{[" + templateSearchName + "]}");
            }

            if (notemplateassigned)
            {
                if (regularSearch.Length > 0)
                    regularSearch.Append(" & ");

                regularSearch.Append("{LF:templateid=0}");
            }
            return regularSearch.ToString();
        }

		#endregion Private Methods

        [WAMWebMethod]
        public PreconfiguredSearch GetPreConfiguredSearch(string repository, string searchType)
        {
            // This returns the landing-page search configured for the repository and search type,
            // with no server call.
            return Configuration.Instance.GetConfiguration().AppLandingPageSettings.GetSearchItems(repository, searchType);
        }
    }
}
